using System.Windows;

namespace AssetCollector.Views;

/// <summary>
/// Read-only detail of one matched program. Its DataContext is a SoftwareMatchDetailViewModel.
/// </summary>
internal partial class SoftwareMatchDetailWindow : Window
{
    public SoftwareMatchDetailWindow()
    {
        InitializeComponent();
    }
}
