/*
 * Wires the main window's grid double-clicks and one button to the MainViewModel set as its
 * DataContext, and opens modal dialogs with data the view model returns. A double-click on a
 * matched row builds a detail view model asynchronously and shows it. A double-click on an
 * unmatched row opens the manual mapping dialog, seeded from that row and the window's current
 * manual filter values. After that dialog closes, the view model is notified if the dialog reports
 * a saved or deleted mapping. Each double-click handler first checks that the click hit a data
 * row, so clicks on the header or the blank area do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AssetCollector.ViewModels;

namespace AssetCollector.Views;

/// <summary>
/// The main window. Its DataContext is a MainViewModel; the code-behind only opens the dialogs and
/// forwards the double-clicks that the view model leaves to the view.
/// </summary>
internal partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The cast runs on every use and fails if DataContext is anything but a MainViewModel, and
    /// every handler below relies on it.
    /// </summary>
    private MainViewModel ViewModel => (MainViewModel)DataContext;

    /// <summary>
    /// async void because it is an event handler. The dialog opens only after the awaited build
    /// completes, and a null detail means nothing is shown.
    /// </summary>
    private async void SoftwareCveMatchRows_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!IsRowClick(sender, e))
        {
            return;
        }

        var detail = await ViewModel.BuildSoftwareMatchDetailAsync(ViewModel.SelectedSoftwareCveMatch);
        if (detail is null)
        {
            return;
        }

        new SoftwareMatchDetailWindow { Owner = this, DataContext = detail }.ShowDialog();
    }

    private void SoftwareCpeUnmatchedRows_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var row = ViewModel.SelectedSoftwareCpeUnmatched;
        // Two things must hold: the click must land on a data row, and a row must be selected.
        // Otherwise the dialog has no software to describe.
        if (!IsRowClick(sender, e) || row is null)
        {
            return;
        }

        var dialogViewModel = new ManualSoftwareMappingDialogViewModel(
            row.SoftwareName,
            row.SoftwareVersion,
            row.Publisher,
            ViewModel.ManualVendorFilter,
            ViewModel.ManualProductFilter,
            ViewModel.ManualVersionFilter);
        new ManualSoftwareMappingDialog { Owner = this, DataContext = dialogViewModel }.ShowDialog();

        // ShowDialog blocks until the dialog closes, so the flags are final here. Any one of the
        // three changes what the next matching run sees.
        if (dialogViewModel.MappingSaved || dialogViewModel.MappingDeleted || dialogViewModel.PublisherMappingSaved)
        {
            ViewModel.NotifyManualMappingSaved();
        }
    }

    private void ManualCpeCandidateRows_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (IsRowClick(sender, e))
        {
            ViewModel.ApplyManualCpeCandidate(ViewModel.SelectedManualCpeCandidate);
        }
    }

    private void ClearAllConfirmedSoftwareMatchingData_Click(object sender, RoutedEventArgs e)
    {
        // Deleting all confirmed matching data waits on a yes/no warning box owned by this window.
        // Any answer other than Yes leaves the data as it is.
        var answer = MessageBox.Show(
            this,
            "確定済みのマッチングデータをすべて削除します。よろしいですか？",
            "確認",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Yes)
        {
            ViewModel.ClearAllConfirmedSoftwareMatchingData();
        }
    }

    /// <summary>
    /// True when the double-click landed on a data row, not on a header or the empty area.
    /// </summary>
    private static bool IsRowClick(object sender, MouseButtonEventArgs e)
        => ItemsControl.ContainerFromElement((DataGrid)sender, (DependencyObject)e.OriginalSource) is DataGridRow;
}
