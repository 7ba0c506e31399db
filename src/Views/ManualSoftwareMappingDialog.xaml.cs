using System.Windows;
using AssetCollector.ViewModels;

namespace AssetCollector.Views;

/// <summary>
/// Manual mapping dialog for one installed program. Its DataContext is a
/// ManualSoftwareMappingDialogViewModel, whose flags the caller reads after the dialog closes.
/// </summary>
internal partial class ManualSoftwareMappingDialog : Window
{
    public ManualSoftwareMappingDialog()
    {
        InitializeComponent();
    }

    private ManualSoftwareMappingDialogViewModel ViewModel => (ManualSoftwareMappingDialogViewModel)DataContext;

    private void Assign_Click(object sender, RoutedEventArgs e) => ViewModel.Assign(false);

    private void AssignProductOnly_Click(object sender, RoutedEventArgs e) => ViewModel.AssignProductOnly();

    private void AssignVersionAndCpe_Click(object sender, RoutedEventArgs e) => ViewModel.AssignVersionAndCpe();

    private void DeleteMapping_Click(object sender, RoutedEventArgs e) => ViewModel.DeleteMapping();

    private void AssignPublisherVendorOnly_Click(object sender, RoutedEventArgs e) => ViewModel.AssignPublisherVendorOnly();
}
