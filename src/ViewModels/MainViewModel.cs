/*
 * Drives the main window of an asset collection tool. It scans the local machine and stores the
 * snapshot, keeps a device list with per-device collection history, and shows each collection's
 * assets with CPE vendor and product filled in. It also refreshes software-to-CPE matches for
 * every stored device, runs a cancellable CPE/CVE database update, and manages publisher-to-vendor
 * mappings, manual CPE assignments and pending matches, with export to Excel. Control flows
 * through selection setters: choosing a device rebuilds its history, which selects the newest
 * collection and reloads its assets and stored match results. Work that takes longer runs in
 * Task.Run, and the results are applied after the await; busy flags and RaiseCanExecuteChanged
 * calls keep the commands enabled only when their input exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AssetCollector.Models;
using AssetCollector.Services;
using AssetCollector.Services.Collectors;
using Microsoft.Win32;

namespace AssetCollector.ViewModels;

/// <summary>
/// Raises PropertyChanged by hand through OnPropertyChanged and SetField. Most setters compare
/// before notifying, so assigning the same value again triggers no reload.
/// </summary>
internal sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Each repository and service is created once per view model, and every method in this class
    /// shares these instances.
    /// </summary>
    private readonly AssetRepository _assetRepository = new();
    private readonly AssetSnapshotCollector _assetSnapshotCollector = new();
    private readonly CollectionRepository _collectionRepository = new();
    private readonly DeviceRepository _deviceRepository = new();
    /// <summary>
    /// Built in the constructor rather than inline so that it receives the same asset and match
    /// repository instances this class uses.
    /// </summary>
    private readonly ExcelExportService _excelExportService;
    private readonly LoggingService _loggingService = new();
    private readonly NvdSyncService _nvdSyncService = new();
    private readonly SoftwareCveMatchRepository _softwareCveMatchRepository = new();
    private readonly PublisherMappingRepository _publisherMappingRepository = new();
    private readonly RelayCommand _collectCommand;
    private readonly RelayCommand _updateDatabaseCommand;
    private readonly RelayCommand _cancelDbUpdateCommand;
    private readonly RelayCommand _saveDeviceMetadataCommand;
    private readonly RelayCommand _refreshSoftwareCveMatchesCommand;
    private readonly RelayCommand _refreshManualCpeCandidatesCommand;
    private readonly RelayCommand _assignManualMappingWithVersionCommand;
    private readonly RelayCommand _assignManualMappingVendorProductOnlyCommand;
    private readonly RelayCommand _exportToExcelCommand;
    private readonly RelayCommand _approvePendingMatchCommand;
    private readonly RelayCommand _denyPendingMatchCommand;
    private readonly RelayCommand _removeConfirmedMatchCommand;
    private readonly RelayCommand _addPublisherMappingCommand;
    private readonly RelayCommand _deletePublisherMappingCommand;
    private readonly RelayCommand _refreshPublisherMappingsCommand;
    /// <summary>
    /// Read once in the constructor. Every scan in the session is stored under this hostname,
    /// serial number and machine GUID, even though the Hostname property reads
    /// Environment.MachineName each time.
    /// </summary>
    private readonly DeviceIdentity _currentIdentity;
    /// <summary>
    /// Falls back to "0.0.0" when the assembly has no version. The value is saved with each
    /// snapshot and prefixed to the version text of each new history row.
    /// </summary>
    private readonly string _toolVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString() ?? "0.0.0";
    /// <summary>
    /// Master history list, kept newest first. HistoryRows is rebuilt from it by
    /// ApplyHistoryFilter, and SelectedDeviceHistoryRows by RefreshSelectedDeviceHistory, so rows
    /// must be added here to survive either rebuild.
    /// </summary>
    private readonly List<CollectionHistoryEntry> _allHistoryRows = new();
    private string _deviceFilterText = string.Empty;
    /// <summary>
    /// Starts at the first AssetCategoryOptions entry. MatchesAssetFilter treats this exact string
    /// as "no category filter", so the two must stay identical.
    /// </summary>
    private string _assetCategoryFilter = "(すべて)";
    private string _assetTextFilter = string.Empty;
    /// <summary>
    /// The entries after the first are compared case-insensitively with AssetRecord.Category in
    /// MatchesAssetFilter.
    /// </summary>
    public static IReadOnlyList<string> AssetCategoryOptions { get; } = new[]
    {
        "(すべて)",
        "ソフトウェア",
        "ハードウェア",
        "Windows Update"
    };

    public ObservableCollection<string> LogLines { get; } = new();
    public ObservableCollection<CollectionHistoryEntry> HistoryRows { get; } = new();
    public ObservableCollection<CollectionHistoryEntry> SelectedDeviceHistoryRows { get; } = new();
    public ObservableCollection<AssetRecord> AssetRows { get; } = new();
    public ObservableCollection<SoftwareCveMatchRow> SoftwareCveMatchRows { get; } = new();
    public ObservableCollection<SoftwareCpeUnmatchedRow> SoftwareCpeUnmatchedRows { get; } = new();
    public ObservableCollection<CpeDictionaryCandidateRow> ManualCpeCandidateRows { get; } = new();
    public ObservableCollection<CveMatchDetailRow> SelectedSoftwareCveRows { get; } = new();
    public ObservableCollection<PendingMatchRow> PendingMatchRows { get; } = new();
    private PendingMatchRow? _selectedPendingMatch;
    private string _pendingMatchStatusText = "確認待ちはありません。";
    public ObservableCollection<PublisherStatusRow> PublisherStatusRows { get; } = new();
    public ObservableCollection<SoftwareDetailRow> PublisherSoftwareRows { get; } = new();
    private string _publisherMappingStatusText = "Publisherを選択してCPEベンダーを割り当てられます。";
    private string _publisherSoftwareFilterText = string.Empty;
    private string _publisherSoftwareStatusText = "Publisherを選択するとソフトウェア一覧を表示します。";
    private PublisherStatusRow? _selectedPublisherStatus;
    private string? _selectedVendor;
    private string? _selectedProduct;
    private string _vendorSearchText = string.Empty;
    private string _productSearchText = string.Empty;
    /// <summary>
    /// One token source per debounced input. Each new keystroke cancels the previous delay, so only
    /// the last input within 250 ms starts a search.
    /// </summary>
    private CancellationTokenSource? _vendorSearchDelayCts;
    private CancellationTokenSource? _productSearchDelayCts;
    private CancellationTokenSource? _manualSearchDelayCts;
    /// <summary>
    /// Increased once per started manual CPE search. A finished search applies its rows only while
    /// its own number is still the latest.
    /// </summary>
    private int _manualSearchSequence;
    public ObservableCollection<string> VendorCandidates { get; } = new();
    public ObservableCollection<string> ProductCandidates { get; } = new();
    public ObservableCollection<string> VersionCandidates { get; } = new();
    public ObservableCollection<DeviceEntry> Devices { get; } = new();
    /// <summary>
    /// Keyed by DeviceKeyHelper.Build(hostname, serial, GUID), ignoring case.
    /// LoadDevicesFromDatabase and UpdateDeviceList both use it, so one physical device appears in
    /// Devices only once.
    /// </summary>
    private readonly Dictionary<string, DeviceEntry> _deviceLookup = new(StringComparer.OrdinalIgnoreCase);
    private DeviceEntry? _selectedDevice;
    private CollectionHistoryEntry? _selectedCollectionHistory;
    private SoftwareCveMatchRow? _selectedSoftwareCveMatch;
    private SoftwareCpeUnmatchedRow? _selectedSoftwareCpeUnmatched;
    private bool _isCollectRunning;
    private bool _isDbUpdateRunning;
    private int _dbUpdateProgressPercent;
    private bool _isSoftwareMatchRunning;
    private int _softwareMatchProgressPercent;
    private string _editDisplayName = string.Empty;
    private string _editLocation = string.Empty;
    private string _statusText = "準備完了";
    private string _lastRunText = "未収集";
    private string _assetsStatusText = "デバイスを選択してください。";
    private string _softwareCveMatchStatusText = "デバイスを選択してCPEマッチングを評価してください。";
    private string _dbUpdateProgressText = "待機中";
    private string _historyFilterText = string.Empty;
    /// <summary>
    /// Cleared only while a collection runs. The CanCollect getter also returns false during a
    /// database update.
    /// </summary>
    private bool _canCollect = true;
    private CancellationTokenSource? _dbUpdateCts;
    private string _softwareMatchProgressText = "待機中";
    private string _selectedSoftwareCveStatusText = "マッチしたソフトウェアを選択するとCVEが表示されます。";
    private string _softwareCpeUnmatchedStatusText = "未マッチ理由リストは空です。";
    private string _manualVendorFilter = string.Empty;
    private string _manualProductFilter = string.Empty;
    private string _manualVersionFilter = string.Empty;
    private string _manualCpeCandidatesStatusText = "未マッチ行を選択してCPE候補を検索してください。";
    private CpeDictionaryCandidateRow? _selectedManualCpeCandidate;

    /// <summary>
    /// The order here matters. Commands must exist before any setter calls RaiseCanExecuteChanged
    /// on them, and the filtered views must exist before rows are loaded. Devices load before
    /// history, so the first device selection sees an empty history; LoadHistoryFromDatabase then
    /// rebuilds it.
    /// </summary>
    public MainViewModel()
    {
        // Collects the identity synchronously, on the constructing thread, before the window has
        // any data.
        _currentIdentity = _assetSnapshotCollector.CollectDeviceIdentity();
        _excelExportService = new ExcelExportService(_assetRepository, _softwareCveMatchRepository);

        // Fire-and-forget: each async handler catches its own failures and reports them in a
        // status text.
        _collectCommand = new RelayCommand(() => _ = CollectAsync(), () => CanCollect);
        // The CanExecute predicates read the live properties. Whenever their inputs change, the
        // code calls RaiseCanExecuteChanged explicitly.
        _updateDatabaseCommand = new RelayCommand(() => _ = UpdateDatabaseAsync(), () => CanUpdateDatabase);
        _cancelDbUpdateCommand = new RelayCommand(CancelDatabaseUpdate, () => CanCancelDatabaseUpdate);
        _saveDeviceMetadataCommand = new RelayCommand(SaveDeviceMetadata, () => SelectedDevice is not null);
        _refreshSoftwareCveMatchesCommand = new RelayCommand(() => _ = RefreshSoftwareCveMatchesForSelectedDeviceAsync(), () => CanRefreshSoftwareCveMatches);
        _refreshManualCpeCandidatesCommand = new RelayCommand(() => _ = RefreshManualCpeCandidatesAsync(), () => CanRefreshManualCpeCandidates);
        _assignManualMappingWithVersionCommand = new RelayCommand(() => AssignManualMapping(true), () => CanAssignManualMapping);
        _assignManualMappingVendorProductOnlyCommand = new RelayCommand(() => AssignManualMapping(false), () => CanAssignManualMapping);
        _exportToExcelCommand = new RelayCommand(() => _ = ExportToExcelAsync(), () => Devices.Count > 0);
        _approvePendingMatchCommand = new RelayCommand(ApprovePendingMatch, () => SelectedPendingMatch is not null);
        _denyPendingMatchCommand = new RelayCommand(DenyPendingMatch, () => SelectedPendingMatch is not null);
        _removeConfirmedMatchCommand = new RelayCommand(RemoveConfirmedMatch, () => SelectedSoftwareCveMatch is not null);
        // Adding a mapping needs both a publisher row and a chosen vendor. Removing one needs a
        // publisher that already has a mapping.
        _addPublisherMappingCommand = new RelayCommand(AssignVendor, () => _selectedPublisherStatus is not null && _selectedVendor is not null);
        _deletePublisherMappingCommand = new RelayCommand(RemoveMapping, () => _selectedPublisherStatus?.IsAssigned == true);
        // Passed no predicate, so the refresh is not gated on any state.
        _refreshPublisherMappingsCommand = new RelayCommand(RefreshPublisherStatus);

        CollectCommand = _collectCommand;
        UpdateDatabaseCommand = _updateDatabaseCommand;
        CancelDatabaseUpdateCommand = _cancelDbUpdateCommand;
        SaveDeviceMetadataCommand = _saveDeviceMetadataCommand;
        RefreshSoftwareCveMatchesCommand = _refreshSoftwareCveMatchesCommand;
        RefreshManualCpeCandidatesCommand = _refreshManualCpeCandidatesCommand;
        ExportToExcelCommand = _exportToExcelCommand;
        RefreshHistoryCommand = new RelayCommand(RefreshHistory);
        // GetDefaultView returns the shared default view of the collection. The filter set here
        // therefore applies to every binding that uses the default view, and it is re-run on each
        // Refresh call.
        DevicesView = System.Windows.Data.CollectionViewSource.GetDefaultView(Devices);
        DevicesView.Filter = obj => obj is DeviceEntry d && MatchesDeviceFilter(d);
        AssetRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(AssetRows);
        AssetRowsView.Filter = obj => obj is AssetRecord r && MatchesAssetFilter(r);
        PublisherSoftwareRowsView = System.Windows.Data.CollectionViewSource.GetDefaultView(PublisherSoftwareRows);
        PublisherSoftwareRowsView.Filter = obj => obj is SoftwareDetailRow row && MatchesPublisherSoftwareFilter(row);

        LogLines.Add("収集の準備が完了しました。");
        LogLines.Add($"ログファイル: {_loggingService.LogFilePath}");
        _loggingService.Log("アプリケーション起動");
        // Selecting the first device here triggers the whole SelectedDevice cascade before the
        // history list is filled.
        LoadDevicesFromDatabase();
        LoadHistoryFromDatabase();
        RefreshPublisherStatus();
    }

    public ICommand CollectCommand { get; }

    public ICommand RefreshHistoryCommand { get; }

    public ICommand UpdateDatabaseCommand { get; }

    public ICommand CancelDatabaseUpdateCommand { get; }

    public ICommand SaveDeviceMetadataCommand { get; }

    public ICommand RefreshSoftwareCveMatchesCommand { get; }

    public ICommand RefreshManualCpeCandidatesCommand { get; }

    public ICommand AssignManualMappingWithVersionCommand => _assignManualMappingWithVersionCommand;

    public ICommand AssignManualMappingVendorProductOnlyCommand => _assignManualMappingVendorProductOnlyCommand;

    public ICommand ExportToExcelCommand { get; }

    public ICommand ApprovePendingMatchCommand => _approvePendingMatchCommand;

    public ICommand DenyPendingMatchCommand => _denyPendingMatchCommand;

    public ICommand RemoveConfirmedMatchCommand => _removeConfirmedMatchCommand;

    public ICommand AssignVendorCommand => _addPublisherMappingCommand;

    public ICommand RemoveMappingCommand => _deletePublisherMappingCommand;

    public ICommand RefreshPublisherStatusCommand => _refreshPublisherMappingsCommand;

    public ICollectionView DevicesView { get; }
    public ICollectionView AssetRowsView { get; }
    public ICollectionView PublisherSoftwareRowsView { get; }

    /// <summary>
    /// Changing the category only re-runs the view filter over AssetRows. Rows are not reloaded
    /// from the repository.
    /// </summary>
    public string AssetCategoryFilter
    {
        get => _assetCategoryFilter;
        set
        {
            if (_assetCategoryFilter == value)
            {
                return;
            }

            _assetCategoryFilter = value;
            OnPropertyChanged();
            AssetRowsView.Refresh();
        }
    }

    public string AssetTextFilter
    {
        get => _assetTextFilter;
        set
        {
            if (_assetTextFilter == value)
            {
                return;
            }

            _assetTextFilter = value;
            OnPropertyChanged();
            AssetRowsView.Refresh();
        }
    }

    public string DeviceFilterText
    {
        get => _deviceFilterText;
        set
        {
            if (_deviceFilterText == value)
            {
                return;
            }

            _deviceFilterText = value;
            OnPropertyChanged();
            DevicesView.Refresh();
        }
    }

    /// <summary>
    /// The side effects run in this order: editor fields are copied, history is rebuilt (which
    /// selects the newest collection and reloads its assets), and stored match results and pending
    /// matches are reloaded. The two commands that depend on the selection are then re-evaluated.
    /// </summary>
    public DeviceEntry? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (Equals(_selectedDevice, value))
            {
                return;
            }

            _selectedDevice = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedHostname));
            OnPropertyChanged(nameof(SelectedSerialNumber));
            OnPropertyChanged(nameof(SelectedMachineGuid));
            LoadDeviceMetadataEditor();
            RefreshSelectedDeviceHistory();
            LoadStoredSoftwareCveMatchesForSelectedDevice();
            _saveDeviceMetadataCommand.RaiseCanExecuteChanged();
            _refreshSoftwareCveMatchesCommand.RaiseCanExecuteChanged();
        }
    }

    public CollectionHistoryEntry? SelectedCollectionHistory
    {
        get => _selectedCollectionHistory;
        set
        {
            if (Equals(_selectedCollectionHistory, value))
            {
                return;
            }

            _selectedCollectionHistory = value;
            OnPropertyChanged();
            RefreshAssetsForSelectedCollection();
        }
    }

    /// <summary>
    /// With no device selected, this shows the local machine name, while serial number and GUID
    /// fall back to the "不明" text.
    /// </summary>
    public string SelectedHostname => SelectedDevice?.Hostname ?? Environment.MachineName;

    /// <summary>
    /// Selecting a match loads all of its CVE rows synchronously on the UI thread, through
    /// RefreshSelectedSoftwareCves.
    /// </summary>
    public SoftwareCveMatchRow? SelectedSoftwareCveMatch
    {
        get => _selectedSoftwareCveMatch;
        set
        {
            if (Equals(_selectedSoftwareCveMatch, value))
            {
                return;
            }

            _selectedSoftwareCveMatch = value;
            OnPropertyChanged();
            _removeConfirmedMatchCommand.RaiseCanExecuteChanged();
            RefreshSelectedSoftwareCves();
        }
    }

    public PendingMatchRow? SelectedPendingMatch
    {
        get => _selectedPendingMatch;
        set
        {
            if (Equals(_selectedPendingMatch, value))
            {
                return;
            }

            _selectedPendingMatch = value;
            OnPropertyChanged();
            _approvePendingMatchCommand.RaiseCanExecuteChanged();
            _denyPendingMatchCommand.RaiseCanExecuteChanged();
        }
    }

    public string PendingMatchStatusText
    {
        get => _pendingMatchStatusText;
        private set => SetField(ref _pendingMatchStatusText, value);
    }

    /// <summary>
    /// Resets the vendor and product search state for the new publisher. Setting the search texts
    /// to empty also schedules debounced searches, while the call below starts an unfiltered vendor
    /// search at once.
    /// </summary>
    public PublisherStatusRow? SelectedPublisherStatus
    {
        get => _selectedPublisherStatus;
        set
        {
            if (Equals(_selectedPublisherStatus, value))
            {
                return;
            }

            _selectedPublisherStatus = value;
            OnPropertyChanged();
            _addPublisherMappingCommand.RaiseCanExecuteChanged();
            _deletePublisherMappingCommand.RaiseCanExecuteChanged();
            VendorSearchText = string.Empty;
            ProductSearchText = string.Empty;
            ProductCandidates.Clear();
            VersionCandidates.Clear();
            _ = SearchVendorsAsync(string.Empty);
            LoadPublisherSoftware(value);
        }
    }

    /// <summary>
    /// Does not return early on an equal value, so every assignment, including empty, restarts the
    /// 250 ms debounce. The continuation runs on the thread pool and marshals the search to the
    /// dispatcher, reading _vendorSearchText at that moment, which is the latest text typed.
    /// </summary>
    public string VendorSearchText
    {
        get => _vendorSearchText;
        set
        {
            SetField(ref _vendorSearchText, value ?? string.Empty);
            _vendorSearchDelayCts?.Cancel();
            _vendorSearchDelayCts = new CancellationTokenSource();
            var cts = _vendorSearchDelayCts;
            // A delay whose token was cancelled by a newer keystroke completes as canceled, and
            // the check inside skips it.
            _ = Task.Delay(250, cts.Token).ContinueWith(
                t => { if (!t.IsCanceled) System.Windows.Application.Current?.Dispatcher.Invoke(() => SearchVendorsAsync(_vendorSearchText)); },
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// A new vendor invalidates the product. The backing field is cleared directly, so the
    /// SelectedProduct setter and its version search do not run, and then every product of the
    /// vendor is loaded.
    /// </summary>
    public string? SelectedVendor
    {
        get => _selectedVendor;
        set
        {
            if (_selectedVendor == value)
            {
                return;
            }

            _selectedVendor = value;
            OnPropertyChanged();
            _addPublisherMappingCommand.RaiseCanExecuteChanged();
            _selectedProduct = null;
            OnPropertyChanged(nameof(SelectedProduct));
            ProductCandidates.Clear();
            VersionCandidates.Clear();
            if (value is not null)
            {
                _ = SearchProductsAsync(value, string.Empty);
            }
        }
    }

    public string ProductSearchText
    {
        get => _productSearchText;
        set
        {
            SetField(ref _productSearchText, value ?? string.Empty);
            _productSearchDelayCts?.Cancel();
            _productSearchDelayCts = new CancellationTokenSource();
            var cts = _productSearchDelayCts;
            // The vendor is read when the delay fires, not when the text was typed. If no vendor
            // is selected by then, no product search runs.
            _ = Task.Delay(250, cts.Token).ContinueWith(
                t => { if (!t.IsCanceled) System.Windows.Application.Current?.Dispatcher.Invoke(() => { if (_selectedVendor is not null) _ = SearchProductsAsync(_selectedVendor, _productSearchText); }); },
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Versions are looked up only when both a vendor and a product are selected. Otherwise the
    /// version list stays cleared.
    /// </summary>
    public string? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            if (_selectedProduct == value)
            {
                return;
            }

            _selectedProduct = value;
            OnPropertyChanged();
            VersionCandidates.Clear();
            if (_selectedVendor is not null && value is not null)
            {
                _ = SearchVersionsAsync(_selectedVendor, value);
            }
        }
    }

    public string PublisherMappingStatusText
    {
        get => _publisherMappingStatusText;
        private set => SetField(ref _publisherMappingStatusText, value);
    }

    /// <summary>
    /// The status is updated after Refresh so that its visible count reflects the new filter.
    /// </summary>
    public string PublisherSoftwareFilterText
    {
        get => _publisherSoftwareFilterText;
        set
        {
            if (_publisherSoftwareFilterText == value)
            {
                return;
            }

            _publisherSoftwareFilterText = value ?? string.Empty;
            OnPropertyChanged();
            PublisherSoftwareRowsView.Refresh();
            UpdatePublisherSoftwareStatus();
        }
    }

    public string PublisherSoftwareStatusText
    {
        get => _publisherSoftwareStatusText;
        private set => SetField(ref _publisherSoftwareStatusText, value);
    }

    /// <summary>
    /// Copies the detected vendor, product and version into the manual filters and starts a search.
    /// Each filter setter also schedules a debounced search; each one cancels the previous delay,
    /// so one debounced search survives. Because it starts later, its higher sequence number makes
    /// the immediate search's rows be dropped if it has not finished by then.
    /// </summary>
    public SoftwareCpeUnmatchedRow? SelectedSoftwareCpeUnmatched
    {
        get => _selectedSoftwareCpeUnmatched;
        set
        {
            if (Equals(_selectedSoftwareCpeUnmatched, value))
            {
                return;
            }

            _selectedSoftwareCpeUnmatched = value;
            OnPropertyChanged();
            if (value is not null)
            {
                ManualVendorFilter = value.DetectedVendor;
                ManualProductFilter = value.DetectedProduct;
                ManualVersionFilter = value.DetectedVersion;
                // Started without waiting for the debounce, so candidates for the newly selected
                // row begin loading at once.
                _ = RefreshManualCpeCandidatesAsync();
            }
            _refreshManualCpeCandidatesCommand.RaiseCanExecuteChanged();
            _assignManualMappingWithVersionCommand.RaiseCanExecuteChanged();
            _assignManualMappingVendorProductOnlyCommand.RaiseCanExecuteChanged();
        }
    }

    public string SelectedSerialNumber => SelectedDevice?.SerialNumber ?? "不明";

    public string SelectedMachineGuid => SelectedDevice?.MachineGuid ?? "不明";

    public string EditDisplayName
    {
        get => _editDisplayName;
        set => SetField(ref _editDisplayName, value ?? string.Empty);
    }

    public string EditLocation
    {
        get => _editLocation;
        set => SetField(ref _editLocation, value ?? string.Empty);
    }

    public string Hostname => Environment.MachineName;

    public string SerialNumber => _currentIdentity.SerialNumber;

    public string MachineGuid => _currentIdentity.MachineGuid;

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    public string LastRunText
    {
        get => _lastRunText;
        private set => SetField(ref _lastRunText, value);
    }

    public string AssetsStatusText
    {
        get => _assetsStatusText;
        private set => SetField(ref _assetsStatusText, value);
    }

    public string SoftwareCveMatchStatusText
    {
        get => _softwareCveMatchStatusText;
        private set => SetField(ref _softwareCveMatchStatusText, value);
    }

    public int SoftwareMatchProgressPercent
    {
        get => _softwareMatchProgressPercent;
        private set => SetField(ref _softwareMatchProgressPercent, value);
    }

    public string SoftwareMatchProgressText
    {
        get => _softwareMatchProgressText;
        private set => SetField(ref _softwareMatchProgressText, value);
    }

    public string SelectedSoftwareCveStatusText
    {
        get => _selectedSoftwareCveStatusText;
        private set => SetField(ref _selectedSoftwareCveStatusText, value);
    }

    public string SoftwareCpeUnmatchedStatusText
    {
        get => _softwareCpeUnmatchedStatusText;
        private set => SetField(ref _softwareCpeUnmatchedStatusText, value);
    }

    /// <summary>
    /// CanRefreshManualCpeCandidates depends on all three filters, so each filter setter raises it
    /// and re-queries the command. A search is scheduled even when the value did not change.
    /// </summary>
    public string ManualVendorFilter
    {
        get => _manualVendorFilter;
        set
        {
            SetField(ref _manualVendorFilter, value ?? string.Empty);
            OnPropertyChanged(nameof(CanRefreshManualCpeCandidates));
            _refreshManualCpeCandidatesCommand.RaiseCanExecuteChanged();
            ScheduleManualCpeSearch();
        }
    }

    public string ManualProductFilter
    {
        get => _manualProductFilter;
        set
        {
            SetField(ref _manualProductFilter, value ?? string.Empty);
            OnPropertyChanged(nameof(CanRefreshManualCpeCandidates));
            _refreshManualCpeCandidatesCommand.RaiseCanExecuteChanged();
            ScheduleManualCpeSearch();
        }
    }

    public string ManualVersionFilter
    {
        get => _manualVersionFilter;
        set
        {
            SetField(ref _manualVersionFilter, value ?? string.Empty);
            OnPropertyChanged(nameof(CanRefreshManualCpeCandidates));
            _refreshManualCpeCandidatesCommand.RaiseCanExecuteChanged();
            ScheduleManualCpeSearch();
        }
    }

    public string ManualCpeCandidatesStatusText
    {
        get => _manualCpeCandidatesStatusText;
        private set => SetField(ref _manualCpeCandidatesStatusText, value);
    }

    public CpeDictionaryCandidateRow? SelectedManualCpeCandidate
    {
        get => _selectedManualCpeCandidate;
        set
        {
            if (Equals(_selectedManualCpeCandidate, value))
            {
                return;
            }

            _selectedManualCpeCandidate = value;
            OnPropertyChanged();
            _assignManualMappingWithVersionCommand.RaiseCanExecuteChanged();
            _assignManualMappingVendorProductOnlyCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Rebuilds HistoryRows from _allHistoryRows on each change. Whitespace around the text is
    /// trimmed in ApplyHistoryFilter.
    /// </summary>
    public string HistoryFilterText
    {
        get => _historyFilterText;
        set
        {
            if (Equals(_historyFilterText, value))
            {
                return;
            }

            SetField(ref _historyFilterText, value);
            ApplyHistoryFilter();
        }
    }

    /// <summary>
    /// The getter also returns false during a database update, but the setter raises its change
    /// only when _canCollect itself changes. For that reason UpdateDatabaseAsync raises the
    /// CanCollect notification itself.
    /// </summary>
    public bool CanCollect
    {
        get => _canCollect && !_isDbUpdateRunning;
        private set
        {
            if (Equals(_canCollect, value))
            {
                return;
            }

            _canCollect = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanCollect)));
            _collectCommand?.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// False during a collection (through _canCollect) and during a database update, so the two
    /// runs never overlap.
    /// </summary>
    public bool CanUpdateDatabase => !_isDbUpdateRunning && CanCollect;

    public bool CanCancelDatabaseUpdate => _isDbUpdateRunning;

    public bool IsCollectRunning => _isCollectRunning;

    public bool IsDbUpdateRunning => _isDbUpdateRunning;

    public bool CanRefreshSoftwareCveMatches => SelectedDevice is not null && !_isSoftwareMatchRunning;

    /// <summary>
    /// A single non-blank filter is enough. For example, vendor "acme" with an empty product and
    /// version enables the search.
    /// </summary>
    public bool CanRefreshManualCpeCandidates => !string.IsNullOrWhiteSpace(ManualVendorFilter)
        || !string.IsNullOrWhiteSpace(ManualProductFilter)
        || !string.IsNullOrWhiteSpace(ManualVersionFilter);

    public bool CanAssignManualMapping => SelectedSoftwareCpeUnmatched is not null && SelectedManualCpeCandidate is not null;

    /// <summary>
    /// Raises the change for the formatted percent text as well, because that text is derived from
    /// this value.
    /// </summary>
    public int DbUpdateProgressPercent
    {
        get => _dbUpdateProgressPercent;
        private set
        {
            if (Equals(_dbUpdateProgressPercent, value))
            {
                return;
            }

            _dbUpdateProgressPercent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DbUpdateProgressPercentText));
        }
    }

    public string DbUpdateProgressPercentText => $"{DbUpdateProgressPercent}%";

    public string DbUpdateProgressText
    {
        get => _dbUpdateProgressText;
        private set => SetField(ref _dbUpdateProgressText, value);
    }

    /// <summary>
    /// The guard also covers calls made outside the command. The finally block restores collect and
    /// database-update availability even when the scan fails.
    /// </summary>
    private async Task CollectAsync()
    {
        if (!CanCollect)
        {
            return;
        }

        try
        {
            // Collect and update are disabled before the first await, so a second click cannot
            // start another run.
            _isCollectRunning = true;
            OnPropertyChanged(nameof(IsCollectRunning));
            StatusText = "セキュリティデータを収集中...";
            CanCollect = false;
            OnPropertyChanged(nameof(CanUpdateDatabase));
            _updateDatabaseCommand.RaiseCanExecuteChanged();
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] セキュリティスキャンを開始...");
            _loggingService.Log("セキュリティスキャンを開始");

            // Resumes on the calling context, so the repository writes and collection updates
            // below run on the UI thread.
            var snapshot = await _assetSnapshotCollector.CollectAsync();
            var identity = _currentIdentity;
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] 資産スナップショットを収集しました");
            _loggingService.Log("資産スナップショットを収集しました");

            // Stores the device with the current UTC time in round-trip ("O") format and returns
            // the device id that the snapshot is saved under.
            var deviceId = _deviceRepository.UpsertDevice(
                identity.Hostname,
                identity.SerialNumber,
                identity.MachineGuid,
                DateTime.UtcNow.ToString("O"));
            var collectionId = _collectionRepository.SaveSnapshot(deviceId, _toolVersion, snapshot);
            // Adds the new run at the top of the history. Through UpdateDeviceList this also
            // selects the device; when it was already selected, the calls below reload it.
            AddHistoryRow(identity, "セキュリティスキャン", snapshot.Software.Count, collectionId);
            // Rebuilds HistoryRows from the master list, so the row AddHistoryRow inserted stays
            // visible only if it passes the current history filter.
            ApplyHistoryFilter();
            RefreshSelectedDeviceHistory();
            LoadStoredSoftwareCveMatchesForSelectedDevice();
            RefreshPublisherStatus();

            LastRunText = $"最終収集: {DateTime.Now:G}";
            StatusText = "待機中";
        }
        catch (Exception ex)
        {
            StatusText = "収集に失敗しました";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] 収集に失敗しました: {ex.Message}");
            _loggingService.LogException(ex);
        }
        finally
        {
            _isCollectRunning = false;
            OnPropertyChanged(nameof(IsCollectRunning));
            CanCollect = true;
            OnPropertyChanged(nameof(CanUpdateDatabase));
            _updateDatabaseCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The running flag and token source are set before the try block, so the finally block always
    /// sees them and resets them, on success, cancel or failure alike.
    /// </summary>
    private async Task UpdateDatabaseAsync()
    {
        if (!CanUpdateDatabase)
        {
            return;
        }

        // Setting this flag makes CanCollect and CanUpdateDatabase false and
        // CanCancelDatabaseUpdate true. The notifications below publish all three.
        _isDbUpdateRunning = true;
        _dbUpdateCts = new CancellationTokenSource();
        DbUpdateProgressPercent = 0;
        DbUpdateProgressText = "更新を準備中...";
        OnPropertyChanged(nameof(IsDbUpdateRunning));
        OnPropertyChanged(nameof(CanCollect));
        OnPropertyChanged(nameof(CanUpdateDatabase));
        OnPropertyChanged(nameof(CanCancelDatabaseUpdate));
        _updateDatabaseCommand.RaiseCanExecuteChanged();
        _cancelDbUpdateCommand.RaiseCanExecuteChanged();
        _collectCommand.RaiseCanExecuteChanged();
        try
        {
            StatusText = "CPE/CVEデータベースを更新中...";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] DBの更新を開始しました");
            _loggingService.Log("DBの更新を開始しました");

            // Progress<T> is created on the UI thread here, so each report is posted back to it
            // and the bound progress values can be set directly.
            var progress = new Progress<NvdSyncProgress>(item =>
            {
                DbUpdateProgressPercent = item.Percent;
                DbUpdateProgressText = FormatProgressText(item);
            });

            // Cancellation arrives as OperationCanceledException, which includes
            // TaskCanceledException, and is caught by the first catch so it is not reported as a
            // failure.
            var result = await _nvdSyncService.UpdateAsync(progress, _dbUpdateCts.Token);
            var message = $"DB更新完了: CPE={result.CpeCount}, CVE={result.CveCount}, マッチ={result.CveMatchCount}";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {message}");
            _loggingService.Log(message);
            DbUpdateProgressPercent = 100;
            DbUpdateProgressText = "完了";
            LoadStoredSoftwareCveMatchesForSelectedDevice();
            StatusText = "待機中";
        }
        catch (OperationCanceledException)
        {
            StatusText = "DB更新をキャンセルしました";
            DbUpdateProgressText = "キャンセル済";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] DB更新をキャンセルしました");
            _loggingService.Log("DB更新をキャンセルしました");
        }
        catch (Exception ex)
        {
            StatusText = "DB更新に失敗しました";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] DB更新に失敗しました: {ex.Message}");
            _loggingService.LogException(ex);
            DbUpdateProgressText = "失敗";
        }
        finally
        {
            // The token source is disposed and nulled, so CancelDatabaseUpdate does nothing once
            // no update runs.
            _isDbUpdateRunning = false;
            _dbUpdateCts?.Dispose();
            _dbUpdateCts = null;

            OnPropertyChanged(nameof(IsDbUpdateRunning));
            OnPropertyChanged(nameof(CanCollect));
            OnPropertyChanged(nameof(CanUpdateDatabase));
            OnPropertyChanged(nameof(CanCancelDatabaseUpdate));
            _updateDatabaseCommand.RaiseCanExecuteChanged();
            _cancelDbUpdateCommand.RaiseCanExecuteChanged();
            _collectCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Only signals the token. The update ends through the OperationCanceledException path in
    /// UpdateDatabaseAsync.
    /// </summary>
    private void CancelDatabaseUpdate()
    {
        _dbUpdateCts?.Cancel();
    }

    /// <summary>
    /// Re-applies the filter to the history already in memory. It does not read the repository
    /// again.
    /// </summary>
    private void RefreshHistory()
    {
        LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] 履歴を更新中");
        _loggingService.Log("履歴を更新しました");
        ApplyHistoryFilter();
    }

    /// <summary>
    /// Trims the edited text, writes it onto the selected DeviceEntry, and then persists it by
    /// device id.
    /// </summary>
    private void SaveDeviceMetadata()
    {
        if (SelectedDevice is null)
        {
            return;
        }

        SelectedDevice.DisplayName = (EditDisplayName ?? string.Empty).Trim();
        SelectedDevice.Location = (EditLocation ?? string.Empty).Trim();
        _deviceRepository.SaveDeviceMetadata(
            SelectedDevice.DeviceId,
            SelectedDevice.DisplayName,
            SelectedDevice.Location);
        _loggingService.Log($"Device metadata saved for {SelectedDevice.Hostname} (DisplayName='{SelectedDevice.DisplayName}', Location='{SelectedDevice.Location}')");
        LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] デバイスメタデータを保存しました");
    }

    private void AddHistoryRow(DeviceIdentity identity, string reason, int collectedItemCount, string collectionId)
    {
        var row = new CollectionHistoryEntry(
            DateTime.UtcNow.ToString("O"),
            identity.Hostname,
            identity.SerialNumber,
            identity.MachineGuid,
            _toolVersion + " (" + reason + ")",
            Math.Max(0, collectedItemCount),
            collectionId);
        HistoryRows.Insert(0, row);
        _allHistoryRows.Insert(0, row);
        UpdateDeviceList(row);
        RefreshSelectedDeviceHistory();
    }

    /// <summary>
    /// An empty or whitespace filter shows every row. Otherwise the match is on hostname, serial
    /// number or machine GUID, ignoring case; for example, "pc-01" matches hostname "PC-01-A".
    /// </summary>
    private void ApplyHistoryFilter()
    {
        HistoryRows.Clear();
        var f = (HistoryFilterText ?? string.Empty).Trim();

        foreach (var row in _allHistoryRows)
        {
            if (f.Length == 0 ||
                row.Hostname.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                row.SerialNumber.Contains(f, StringComparison.OrdinalIgnoreCase) ||
                row.MachineGuid.Contains(f, StringComparison.OrdinalIgnoreCase))
            {
                HistoryRows.Add(row);
            }
        }
    }

    /// <summary>
    /// Finds or creates the DeviceEntry for the row's identity and moves it to the top of Devices.
    /// </summary>
    private void UpdateDeviceList(CollectionHistoryEntry row)
    {
        var key = GetDeviceKey(row);
        if (!_deviceLookup.TryGetValue(key, out var device))
        {
            // A device first seen through this row is stored with the row's timestamp as last
            // seen. The extra DeviceEntry text fields start empty.
            var deviceId = _deviceRepository.UpsertDevice(
                row.Hostname,
                row.SerialNumber,
                row.MachineGuid,
                row.CollectedAtUtc);
            device = new DeviceEntry(deviceId, row.Hostname, row.SerialNumber, row.MachineGuid, row.CollectedAtUtc, "", "", "", "", "", "");
            _deviceLookup[key] = device;
            Devices.Insert(0, device);
            _exportToExcelCommand.RaiseCanExecuteChanged();
        }
        else
        {
            // IndexOf returns 0 when the device is already first and -1 when it is not in the
            // list; neither case moves it.
            device.LastSeenUtc = row.CollectedAtUtc;
            var idx = Devices.IndexOf(device);
            if (idx > 0)
            {
                Devices.Move(idx, 0);
            }
        }

        // Setting the selection here runs all the SelectedDevice side effects for the device that
        // was just collected, unless it is already the selected one.
        SelectedDevice = device;
    }

    private static string GetDeviceKey(CollectionHistoryEntry row)
    {
        return DeviceKeyHelper.Build(row.Hostname, row.SerialNumber, row.MachineGuid);
    }

    /// <summary>
    /// Keeps the repository's order. A later device with the same key as an earlier one is skipped,
    /// so the first one wins.
    /// </summary>
    private void LoadDevicesFromDatabase()
    {
        var devices = _deviceRepository.GetDevices();
        foreach (var device in devices)
        {
            var key = BuildDeviceKey(device.Hostname, device.SerialNumber, device.MachineGuid);
            if (_deviceLookup.ContainsKey(key))
            {
                continue;
            }

            _deviceLookup[key] = device;
            Devices.Add(device);
        }

        if (Devices.Count > 0)
        {
            SelectedDevice = Devices[0];
        }
    }

    /// <summary>
    /// Runs after the devices load, so it must rebuild the selected device's history itself. That
    /// rebuild also selects the newest collection and loads its assets.
    /// </summary>
    private void LoadHistoryFromDatabase()
    {
        _allHistoryRows.Clear();
        HistoryRows.Clear();

        var entries = _collectionRepository.GetHistoryEntries();
        foreach (var entry in entries)
        {
            _allHistoryRows.Add(entry);
            HistoryRows.Add(entry);
        }

        RefreshSelectedDeviceHistory();
    }

    /// <summary>
    /// For software assets, the CPE comes from the latest stored match with the same name and
    /// version, or else from a manual mapping. Vendor and product come from that CPE, with blanks
    /// filled first from a manual mapping, then from an automatic one, and last, for the vendor
    /// only, from the publisher mapping.
    /// </summary>
    private void RefreshAssetsForSelectedCollection()
    {
        AssetRows.Clear();
        if (SelectedDevice is null || SelectedCollectionHistory is null)
        {
            AssetsStatusText = "PCと収集日を選択すると資産を表示します。";
            return;
        }

        var assets = _assetRepository.GetAssetsForCollection(SelectedCollectionHistory.CollectionId);
        var latestMatches = _softwareCveMatchRepository.GetLatestMatchesForDevice(SelectedDevice.DeviceId)
            .Where(m => !string.IsNullOrEmpty(m.Cpe23Uri))
            .GroupBy(m => m.SoftwareName + "\u001F" + m.SoftwareVersion, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Cpe23Uri, StringComparer.OrdinalIgnoreCase);

        foreach (var asset in assets)
        {
            var matchKey = BuildSoftwareAssetMatchKey(asset);
            // Hardware and update rows keep whatever CPE the repository returned, and their vendor
            // and product are left untouched.
            if (asset.Category == "ソフトウェア" &&
                latestMatches.TryGetValue(matchKey, out var matchedCpe))
            {
                asset.Cpe23Uri = matchedCpe;
            }
            else if (asset.Category == "ソフトウェア")
            {
                asset.Cpe23Uri = _softwareCveMatchRepository.ResolveManualMappedCpe(asset.Name, asset.Version, asset.Publisher);
            }

            if (asset.Category == "ソフトウェア")
            {
                // For example, "cpe:2.3:a:acme:tool:1.0:*:*:*:*:*:*:*" yields vendor "acme" and
                // product "tool", so neither fallback below changes them.
                var (vendor, product) = ParseVendorProductFromCpe23Uri(asset.Cpe23Uri);

                if (_softwareCveMatchRepository.TryGetManualVendorProduct(
                        asset.Name, asset.Version, asset.Publisher,
                        out var manualVendor, out var manualProduct, out _))
                {
                    if (string.IsNullOrWhiteSpace(vendor)) vendor = manualVendor;
                    if (string.IsNullOrWhiteSpace(product)) product = manualProduct;
                }

                if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(product))
                {
                    if (_softwareCveMatchRepository.TryGetAutoVendorProduct(
                            asset.Name, asset.Version, asset.Publisher,
                            out var autoVendor, out var autoProduct))
                    {
                        if (string.IsNullOrWhiteSpace(vendor)) vendor = autoVendor;
                        if (string.IsNullOrWhiteSpace(product)) product = autoProduct;
                    }
                }

                // The publisher mapping can supply a vendor but never a product, so such an asset
                // may end up with a vendor and an empty product.
                if (string.IsNullOrWhiteSpace(vendor))
                {
                    vendor = _publisherMappingRepository.GetMappedVendorForPublisher(asset.Publisher) ?? string.Empty;
                }

                asset.CpeVendor = vendor;
                asset.CpeProduct = product;
            }

            AssetRows.Add(asset);
        }

        AssetsStatusText = assets.Count == 0
            ? "選択した収集日の資産はありません。"
            : $"収集日 {SelectedCollectionHistory.CollectedAtUtc} の資産 {assets.Count} 件を表示中。";
    }

    /// <summary>
    /// Builds the same name, separator and version form as the dictionary in
    /// RefreshAssetsForSelectedCollection, so the lookups line up. Non-software rows get an empty
    /// key.
    /// </summary>
    private static string BuildSoftwareAssetMatchKey(AssetRecord row)
    {
        if (row.Category != "ソフトウェア")
        {
            return string.Empty;
        }
        return row.Name + "\u001F" + row.Version;
    }

    /// <summary>
    /// Ensures a collection is selected before reloading assets, so freshly matched CPEs appear
    /// even if no collection was chosen.
    /// </summary>
    private void RefreshAssetsAfterSecurityUpdate()
    {
        if (SelectedDevice is null)
        {
            return;
        }

        if (SelectedCollectionHistory is null)
        {
            RefreshSelectedDeviceHistory();
        }

        // Sets the backing field and notifies instead of using the setter. This way the assets are
        // loaded once, by the call below, not twice.
        if (SelectedCollectionHistory is null && SelectedDeviceHistoryRows.Count > 0)
        {
            _selectedCollectionHistory = SelectedDeviceHistoryRows[0];
            OnPropertyChanged(nameof(SelectedCollectionHistory));
        }

        RefreshAssetsForSelectedCollection();
    }

    /// <summary>
    /// Returns two empty strings for blank input or for fewer than five colon-separated fields,
    /// such as "cpe:2.3:a".
    /// </summary>
    private static (string Vendor, string Product) ParseVendorProductFromCpe23Uri(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return (string.Empty, string.Empty);
        }

        var fields = cpe23Uri.Split(':');
        if (fields.Length < 5)
        {
            return (string.Empty, string.Empty);
        }

        // cpe:2.3:<part>:<vendor>:<product>:...
        return (fields[3], fields[4]);
    }

    /// <summary>
    /// Re-matches software for every stored device but shows only the selected device's results.
    /// Progress is weighted by each device's software count, and the grids stay empty until the
    /// worker returns.
    /// </summary>
    private async Task RefreshSoftwareCveMatchesForSelectedDeviceAsync()
    {
        if (SelectedDevice is null || _isSoftwareMatchRunning)
        {
            return;
        }

        // Set before the first await, so the guard above also blocks a second run started while
        // this one is in progress.
        _isSoftwareMatchRunning = true;
        OnPropertyChanged(nameof(CanRefreshSoftwareCveMatches));
        _refreshSoftwareCveMatchesCommand.RaiseCanExecuteChanged();
        ResetSoftwareMatchState();
        SoftwareMatchProgressText = "マッチング開始...";
        SoftwareCpeUnmatchedStatusText = "未マッチ理由を読み込み中...";
        ManualCpeCandidatesStatusText = "未マッチ理由を読み込み中...";
        SoftwareCveMatchStatusText = "ソフトウェアをCPEにマッチング中...";

        try
        {
            // The worker compares against this copied id, so the rows shown belong to the device
            // selected when the run started, even if the selection changes meanwhile.
            var selectedDeviceId = SelectedDevice.DeviceId;
            IProgress<SoftwareMatchProgress> overallProgress = new Progress<SoftwareMatchProgress>(item =>
            {
                SoftwareMatchProgressPercent = item.Percent;
                SoftwareMatchProgressText = item.Message;
            });

            // All repository work for every device runs on one pool thread. Only the progress
            // handler and the code after the await touch bound collections.
            var result = await Task.Run(() =>
            {
                var devices = _deviceRepository.GetDevices().ToList();
                if (devices.Count == 0)
                {
                    return (
                        Updated: (IReadOnlyList<SoftwareCveMatchRow>)Array.Empty<SoftwareCveMatchRow>(),
                        Unmatched: (IReadOnlyList<SoftwareCpeUnmatchedRow>)Array.Empty<SoftwareCpeUnmatchedRow>(),
                        DeviceCount: 0,
                        TotalMatches: 0,
                        TotalUnmatched: 0);
                }

                IReadOnlyList<SoftwareCveMatchRow> selectedUpdated = Array.Empty<SoftwareCveMatchRow>();
                IReadOnlyList<SoftwareCpeUnmatchedRow> selectedUnmatched = Array.Empty<SoftwareCpeUnmatchedRow>();
                var totalMatches = 0;
                var totalUnmatched = 0;
                var totalSoftwareCount = devices.Sum(d => _softwareCveMatchRepository.CountLatestSoftwareForDevice(d.DeviceId));
                var processedSoftwareCount = 0;

                for (var i = 0; i < devices.Count; i++)
                {
                    var device = devices[i];
                    var deviceSoftwareCount = _softwareCveMatchRepository.CountLatestSoftwareForDevice(device.DeviceId);
                    // Example: device A has 100 items and device B has 300, so the total is 400.
                    // When B reports 150 processed, the global count is 100 + 150 = 250, and the
                    // percent is 250 × 100 / 400 = 62.5, truncated to 62.
                    var perDeviceProgress = new InlineProgress<SoftwareMatchProgress>(item =>
                    {
                        var globalProcessed = processedSoftwareCount + item.Processed;
                        // Keeps the divisor at least 1, so a run with no software at all reports 0
                        // instead of dividing by zero.
                        var globalTotal = Math.Max(totalSoftwareCount, 1);
                        var percent = (int)Math.Clamp(globalProcessed * 100.0 / globalTotal, 0, 100);

                        overallProgress.Report(new SoftwareMatchProgress(
                            globalProcessed,
                            globalTotal,
                            percent,
                            $"{globalProcessed}/{globalTotal} 件を処理中 ({device.Hostname})"));
                    });

                    var updated = _softwareCveMatchRepository.RefreshMatchesForDevice(
                        device.DeviceId,
                        200,
                        perDeviceProgress);
                    var unmatched = _softwareCveMatchRepository.GetLatestUnmatchedForDevice(device.DeviceId, 500);

                    totalMatches += updated.Count;
                    totalUnmatched += unmatched.Count;
                    processedSoftwareCount += deviceSoftwareCount;

                    // Device ids are compared ignoring case; only the matching device's rows are
                    // kept for display.
                    if (device.DeviceId.Equals(selectedDeviceId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedUpdated = updated;
                        selectedUnmatched = unmatched;
                    }
                }

                return (
                    Updated: selectedUpdated,
                    Unmatched: selectedUnmatched,
                    DeviceCount: devices.Count,
                    TotalMatches: totalMatches,
                    TotalUnmatched: totalUnmatched);
            });

            var updated = result.Updated;
            var unmatched = result.Unmatched;

            foreach (var row in updated)
            {
                SoftwareCveMatchRows.Add(row);
            }

            foreach (var row in unmatched)
            {
                SoftwareCpeUnmatchedRows.Add(row);
            }

            // Selecting the first unmatched row copies its detected values into the manual filters
            // and starts a candidate search for it.
            if (SoftwareCpeUnmatchedRows.Count > 0)
            {
                SelectedSoftwareCpeUnmatched = SoftwareCpeUnmatchedRows[0];
            }
            else
            {
                ManualCpeCandidateRows.Clear();
                ManualCpeCandidatesStatusText = "絞り込む未マッチ行がありません。";
            }
            SoftwareMatchProgressPercent = 100;
            SoftwareMatchProgressText = "完了";
            SoftwareCveMatchStatusText = result.DeviceCount == 0
                ? "更新対象のデバイスがありません。"
                : $"全{result.DeviceCount}台を更新（マッチ {result.TotalMatches} 件 / 未マッチ {result.TotalUnmatched} 件）。選択中PCの結果を表示しています。";
            SoftwareCpeUnmatchedStatusText = unmatched.Count == 0
                ? "最新の実行で未マッチのソフトウェアはありません。"
                : $"{unmatched.Count} 件のソフトウェアに未マッチ理由が記録されました。";
            // Reloads the assets so their CPE vendor and product columns reflect the new matches.
            RefreshAssetsAfterSecurityUpdate();
            AssetRowsView.Refresh();
        }
        catch (Exception ex)
        {
            SoftwareCveMatchStatusText = "ソフトウェア/CPEのマッチングに失敗しました。";
            SoftwareMatchProgressText = "失敗";
            SoftwareCpeUnmatchedStatusText = "未マッチ理由の読み込みに失敗しました。";
            ManualCpeCandidatesStatusText = "未マッチ理由の読み込みに失敗しました。";
            LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] ソフトウェア/CPEのマッチングに失敗しました: {ex.Message}");
            _loggingService.LogException(ex);
        }
        finally
        {
            _isSoftwareMatchRunning = false;
            OnPropertyChanged(nameof(CanRefreshSoftwareCveMatches));
            _refreshSoftwareCveMatchesCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Clears every result grid and progress text. Selections are cleared through their backing
    /// fields, so the bound controls update but no CVE load, candidate search or command re-query
    /// starts.
    /// </summary>
    private void ResetSoftwareMatchState()
    {
        SoftwareCveMatchRows.Clear();
        SoftwareCpeUnmatchedRows.Clear();
        ManualCpeCandidateRows.Clear();
        // Cleared before the selection notifications so a bound list does not keep showing a
        // selected row that no longer exists.
        _selectedManualCpeCandidate = null;
        SelectedSoftwareCveRows.Clear();
        _selectedSoftwareCveMatch = null;
        _selectedSoftwareCpeUnmatched = null;
        OnPropertyChanged(nameof(SelectedSoftwareCveMatch));
        OnPropertyChanged(nameof(SelectedSoftwareCpeUnmatched));
        OnPropertyChanged(nameof(SelectedManualCpeCandidate));
        SoftwareMatchProgressPercent = 0;
        SoftwareMatchProgressText = "待機中";
        SelectedSoftwareCveStatusText = "マッチしたソフトウェアを選択するとCVEが表示されます。";
        SoftwareCpeUnmatchedStatusText = "未マッチ理由リストは空です。";
        ManualCpeCandidatesStatusText = "未マッチ行を選択してCPE候補を検索してください。";
    }

    /// <summary>
    /// Shows the matches and unmatched reasons already stored for the selected device without
    /// re-running matching. Pending matches are then reloaded.
    /// </summary>
    private void LoadStoredSoftwareCveMatchesForSelectedDevice()
    {
        ResetSoftwareMatchState();

        if (SelectedDevice is null)
        {
            SoftwareCveMatchStatusText = "デバイスを選択してCPEマッチングを評価してください。";
            SoftwareCpeUnmatchedStatusText = "デバイスを選択して未マッチ理由を確認してください。";
            ManualCpeCandidatesStatusText = "先にデバイスを選択してください。";
            return;
        }

        var rows = _softwareCveMatchRepository.GetLatestMatchesForDevice(SelectedDevice.DeviceId);
        foreach (var row in rows)
        {
            SoftwareCveMatchRows.Add(row);
        }

        var unmatched = _softwareCveMatchRepository.GetLatestUnmatchedForDevice(SelectedDevice.DeviceId, 500);
        foreach (var row in unmatched)
        {
            SoftwareCpeUnmatchedRows.Add(row);
        }

        if (SoftwareCpeUnmatchedRows.Count > 0)
        {
            SelectedSoftwareCpeUnmatched = SoftwareCpeUnmatchedRows[0];
        }
        else
        {
            ManualCpeCandidateRows.Clear();
            ManualCpeCandidatesStatusText = "保存済みの未マッチ行がありません。";
        }

        SoftwareCveMatchStatusText = rows.Count == 0
            ? "保存済みのソフトウェア/CPEマッチング結果がありません。「マッチング更新」を実行してください。"
            : $"保存済みのソフトウェア/CPEマッチング結果を {rows.Count} 件読み込みました。";
        SoftwareCpeUnmatchedStatusText = unmatched.Count == 0
            ? "保存済みの未マッチ理由がありません。"
            : $"保存済みの未マッチ理由を {unmatched.Count} 件読み込みました。";
        RefreshPendingMatches();
    }

    /// <summary>
    /// Takes no device argument, so the pending list is the same whichever device is selected.
    /// </summary>
    private void RefreshPendingMatches()
    {
        PendingMatchRows.Clear();
        foreach (var row in _publisherMappingRepository.GetPendingMatches())
        {
            PendingMatchRows.Add(row);
        }
        PendingMatchStatusText = PendingMatchRows.Count == 0
            ? "確認待ちのマッチ候補はありません。"
            : $"確認待ち: {PendingMatchRows.Count} 件。承認すると次回マッチング時に自動マッチされます。";
    }

    /// <summary>
    /// After approval, both the pending list and the publisher status list are reloaded.
    /// </summary>
    private void ApprovePendingMatch()
    {
        var row = SelectedPendingMatch;
        if (row is null)
        {
            return;
        }

        _publisherMappingRepository.ApproveMatch(row.Publisher, row.SuggestedCpe23Uri);
        RefreshPendingMatches();
        RefreshPublisherStatus();
    }

    private void DenyPendingMatch()
    {
        var row = SelectedPendingMatch;
        if (row is null)
        {
            return;
        }

        // A denial reloads only the pending list; publisher status is not refreshed.
        _publisherMappingRepository.DenyMatch(row.Publisher, row.SuggestedCpe23Uri);
        RefreshPendingMatches();
    }

    /// <summary>
    /// Removes the stored match and its grid row. Clearing the selection then empties the CVE
    /// detail list and disables this command.
    /// </summary>
    private void RemoveConfirmedMatch()
    {
        var row = SelectedSoftwareCveMatch;
        if (row is null)
        {
            return;
        }

        _publisherMappingRepository.RemoveConfirmedMatch(row.Publisher, row.Cpe23Uri, row.SoftwareName);
        SoftwareCveMatchRows.Remove(row);
        SelectedSoftwareCveMatch = null;
        SoftwareCveMatchStatusText = "マッチを削除しました。次回マッチング実行時に再評価されます。";
        RefreshPendingMatches();
    }

    /// <summary>
    /// The view is refreshed before the status update so the visible count includes the new filter
    /// result.
    /// </summary>
    private void LoadPublisherSoftware(PublisherStatusRow? publisher)
    {
        PublisherSoftwareRows.Clear();
        if (publisher is null)
        {
            UpdatePublisherSoftwareStatus();
            return;
        }

        foreach (var row in _publisherMappingRepository.GetSoftwareForPublisher(publisher.Publisher))
        {
            PublisherSoftwareRows.Add(row);
        }

        PublisherSoftwareRowsView.Refresh();
        UpdatePublisherSoftwareStatus();
    }

    /// <summary>
    /// Remembers the selected publisher by name, rebuilds the list, and then restores the selection
    /// to the row with the same name, ignoring case.
    /// </summary>
    private void RefreshPublisherStatus()
    {
        var selectedPublisher = _selectedPublisherStatus?.Publisher;

        PublisherStatusRows.Clear();
        foreach (var row in _publisherMappingRepository.GetPublishersWithStatus())
        {
            PublisherStatusRows.Add(row);
        }

        var assigned = PublisherStatusRows.Count(r => r.IsAssigned);
        PublisherMappingStatusText = $"Publisher: {PublisherStatusRows.Count} 件（割り当て済み {assigned} 件）";

        if (selectedPublisher is null)
        {
            UpdatePublisherSoftwareStatus();
            return;
        }

        // A restored selection goes through the setter, which resets the vendor search and reloads
        // that publisher's software.
        var matched = PublisherStatusRows.FirstOrDefault(r =>
            r.Publisher.Equals(selectedPublisher, StringComparison.OrdinalIgnoreCase));
        if (matched is not null)
        {
            SelectedPublisherStatus = matched;
        }
        else
        {
            // When the publisher is gone, the field is cleared directly and notified, and its
            // software list is emptied.
            _selectedPublisherStatus = null;
            OnPropertyChanged(nameof(SelectedPublisherStatus));
            _addPublisherMappingCommand.RaiseCanExecuteChanged();
            _deletePublisherMappingCommand.RaiseCanExecuteChanged();
            LoadPublisherSoftware(null);
        }
    }

    /// <summary>
    /// Saves the mapping, then rebuilds the status list. That rebuild reselects the publisher by
    /// name, so IsAssigned on the new row reflects the save.
    /// </summary>
    private void AssignVendor()
    {
        var publisher = _selectedPublisherStatus;
        var vendor = _selectedVendor;
        if (publisher is null || string.IsNullOrWhiteSpace(vendor))
        {
            return;
        }

        _publisherMappingRepository.SaveMapping(publisher.Publisher, vendor);
        PublisherMappingStatusText = $"「{publisher.Publisher}」→「{vendor}」を割り当てました。";
        RefreshPublisherStatus();
    }

    private void RemoveMapping()
    {
        var publisher = _selectedPublisherStatus;
        if (publisher is null || !publisher.IsAssigned)
        {
            return;
        }

        _publisherMappingRepository.DeleteMapping(publisher.Publisher);
        PublisherMappingStatusText = $"「{publisher.Publisher}」のマッピングを解除しました。";
        RefreshPublisherStatus();
    }

    /// <summary>
    /// Queries on the thread pool and replaces the candidates after the await. The vendor, product
    /// and version searches below follow the same pattern.
    /// </summary>
    private async Task SearchVendorsAsync(string searchText)
    {
        var results = await Task.Run(() => _publisherMappingRepository.SearchVendors(searchText));
        VendorCandidates.Clear();
        foreach (var v in results)
        {
            VendorCandidates.Add(v);
        }
    }

    private async Task SearchProductsAsync(string vendor, string searchText)
    {
        var results = await Task.Run(() => _publisherMappingRepository.SearchProducts(vendor, searchText));
        ProductCandidates.Clear();
        foreach (var p in results)
        {
            ProductCandidates.Add(p);
        }
    }

    private async Task SearchVersionsAsync(string vendor, string product)
    {
        var results = await Task.Run(() => _publisherMappingRepository.SearchVersions(vendor, product));
        VersionCandidates.Clear();
        foreach (var v in results)
        {
            VersionCandidates.Add(v);
        }
    }

    /// <summary>
    /// Filter values are copied to locals before Task.Run, so the worker searches with the values
    /// present when it started.
    /// </summary>
    private async Task RefreshManualCpeCandidatesAsync()
    {
        ManualCpeCandidateRows.Clear();
        // Clearing the selection first disables both assign commands until new candidates arrive.
        SelectedManualCpeCandidate = null;

        if (!CanRefreshManualCpeCandidates)
        {
            ManualCpeCandidatesStatusText = "ベンダー/製品/バージョンのいずれかを入力してください。";
            return;
        }

        // Example: search 5 is still running when a filter change starts search 6. When search 5
        // finishes, its sequence no longer matches, so its rows are discarded.
        var sequence = Interlocked.Increment(ref _manualSearchSequence);
        var vendor = ManualVendorFilter;
        var product = ManualProductFilter;
        var version = ManualVersionFilter;

        ManualCpeCandidatesStatusText = "CPE候補を検索中...";
        IReadOnlyList<CpeDictionaryCandidateRow> rows;
        try
        {
            rows = await Task.Run(() => _softwareCveMatchRepository.SearchCpeDictionaryCandidates(
                vendor,
                product,
                version,
                300));
        }
        catch (Exception ex)
        {
            // A failed search ends here with its error in the status text, so no caller, the
            // async void debounce included, receives the exception.
            ManualCpeCandidatesStatusText = $"CPE候補の検索に失敗しました: {ex.Message}";
            return;
        }

        // A search superseded by a newer one leaves the list and status to the newer search.
        if (sequence != _manualSearchSequence)
        {
            return;
        }

        foreach (var row in rows)
        {
            ManualCpeCandidateRows.Add(row);
        }

        if (ManualCpeCandidateRows.Count > 0)
        {
            SelectedManualCpeCandidate = ManualCpeCandidateRows[0];
        }

        ManualCpeCandidatesStatusText = rows.Count == 0
            ? "現在のフィルタでCPE候補が見つかりませんでした。"
            : $"CPE候補を {rows.Count} 件読み込みました。";
    }

    /// <summary>
    /// Waits 250 ms after the last filter change. A newer call cancels the pending delay, which
    /// surfaces here as OperationCanceledException and is ignored.
    /// </summary>
    private async void ScheduleManualCpeSearch()
    {
        // The cancelled source is disposed at once. Its delay ends in the catch block of the call
        // that created it.
        _manualSearchDelayCts?.Cancel();
        _manualSearchDelayCts?.Dispose();
        var cts = new CancellationTokenSource();
        _manualSearchDelayCts = cts;
        try
        {
            await Task.Delay(250, cts.Token);
            await RefreshManualCpeCandidatesAsync();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Copies a candidate's fields into the manual filters, and each one schedules a debounced
    /// search with those values. A null candidate is ignored.
    /// </summary>
    public void ApplyManualCpeCandidate(CpeDictionaryCandidateRow? candidate)
    {
        if (candidate is null)
        {
            return;
        }

        ManualVendorFilter = candidate.Vendor;
        ManualProductFilter = candidate.Product;
        ManualVersionFilter = candidate.Version;
        ManualCpeCandidatesStatusText = $"候補を確定: {candidate.Cpe23Uri}";
    }

    /// <summary>
    /// Saves a mapping from the unmatched software to the selected candidate. It takes effect only
    /// after the next matching run, as the status text says.
    /// </summary>
    private void AssignManualMapping(bool includeVersion)
    {
        var unmatched = SelectedSoftwareCpeUnmatched;
        var candidate = SelectedManualCpeCandidate;
        if (unmatched is null || candidate is null)
        {
            return;
        }

        // Without the version, an empty version is saved and the last flag is true. For example,
        // candidate acme/tool/1.0 is stored as acme/tool only.
        _softwareCveMatchRepository.SaveManualSoftwareMapping(
            unmatched.SoftwareName,
            unmatched.SoftwareVersion,
            unmatched.Publisher,
            candidate.Vendor,
            candidate.Product,
            includeVersion ? candidate.Version : string.Empty,
            !includeVersion);
        var targetText = includeVersion
            ? $"{candidate.Vendor}/{candidate.Product}/{candidate.Version}"
            : $"{candidate.Vendor}/{candidate.Product}";
        ManualCpeCandidatesStatusText = $"手動割り当てを保存しました: {unmatched.SoftwareName} -> {targetText}。マッチング更新を実行してください。";
    }

    /// <summary>
    /// Builds the detail view model on the thread pool, combining a diagnosis of the software with
    /// the CVEs of its CPE. A null row returns null without starting work.
    /// </summary>
    public async Task<SoftwareMatchDetailViewModel?> BuildSoftwareMatchDetailAsync(SoftwareCveMatchRow? selectedRow)
    {
        if (selectedRow is null)
        {
            return null;
        }

        return await Task.Run(() =>
        {
            var diagnosis = _softwareCveMatchRepository.DiagnoseSoftware(
                selectedRow.SoftwareName,
                selectedRow.SoftwareVersion,
                selectedRow.Publisher,
                30);
            // A blank CPE skips the CVE lookup, so only the diagnosis is shown.
            var cves = string.IsNullOrWhiteSpace(selectedRow.Cpe23Uri)
                ? Array.Empty<CveMatchDetailRow>()
                : _softwareCveMatchRepository.GetCvesForCpe(
                    selectedRow.Cpe23Uri,
                    selectedRow.SoftwareVersion,
                    200,
                    selectedRow.SoftwareName);

            return new SoftwareMatchDetailViewModel(selectedRow, diagnosis, cves);
        });
    }

    /// <summary>
    /// Runs synchronously on the UI thread. The grid is cleared first, so a null selection leaves
    /// it empty.
    /// </summary>
    private void RefreshSelectedSoftwareCves()
    {
        SelectedSoftwareCveRows.Clear();
        if (SelectedSoftwareCveMatch is null)
        {
            SelectedSoftwareCveStatusText = "マッチしたソフトウェアを選択するとCVEが表示されます。";
            return;
        }

        var rows = _softwareCveMatchRepository.GetCvesForCpe(SelectedSoftwareCveMatch.Cpe23Uri, SelectedSoftwareCveMatch.SoftwareVersion, maxRows: 0, softwareName: SelectedSoftwareCveMatch.SoftwareName);
        foreach (var row in rows)
        {
            SelectedSoftwareCveRows.Add(row);
        }

        SelectedSoftwareCveStatusText = rows.Count == 0
            ? "選択されたCPEにリンクするCVEがありません。"
            : $"選択したソフトウェアのCVEを {rows.Count} 件読み込みました。";
    }

    /// <summary>
    /// Collects the selected device's rows from the master list by device key, keeping newest-first
    /// order.
    /// </summary>
    private void RefreshSelectedDeviceHistory()
    {
        SelectedDeviceHistoryRows.Clear();
        if (SelectedDevice is null)
        {
            SelectedCollectionHistory = null;
            return;
        }

        var key = BuildDeviceKey(
            SelectedDevice.Hostname,
            SelectedDevice.SerialNumber,
            SelectedDevice.MachineGuid);

        foreach (var row in _allHistoryRows)
        {
            if (GetDeviceKey(row).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                SelectedDeviceHistoryRows.Add(row);
            }
        }

        // Only the first, newest row is marked latest; each other row has the flag cleared.
        for (var i = 0; i < SelectedDeviceHistoryRows.Count; i++)
        {
            SelectedDeviceHistoryRows[i].IsLatest = i == 0;
        }

        // Setting the collection reloads its assets through the setter. With no history, null
        // clears the asset grid and shows the prompt text.
        SelectedCollectionHistory = SelectedDeviceHistoryRows.Count > 0
            ? SelectedDeviceHistoryRows[0]
            : null;
    }

    private static string BuildDeviceKey(string hostname, string serialNumber, string machineGuid) =>
        DeviceKeyHelper.Build(hostname, serialNumber, machineGuid);

    private void LoadDeviceMetadataEditor()
    {
        EditDisplayName = SelectedDevice?.DisplayName ?? string.Empty;
        EditLocation = SelectedDevice?.Location ?? string.Empty;
    }

    /// <summary>
    /// Both filters must pass. For example, category "ソフトウェア" with text "acme" keeps software rows
    /// whose name, version, publisher or a CPE field contains "acme", ignoring case.
    /// </summary>
    private bool MatchesAssetFilter(AssetRecord r)
    {
        var cat = _assetCategoryFilter;
        if (!string.IsNullOrWhiteSpace(cat)
            && cat != "(すべて)"
            && !r.Category.Equals(cat, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(_assetTextFilter))
        {
            var f = _assetTextFilter.Trim();
            return r.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
                   || r.Version.Contains(f, StringComparison.OrdinalIgnoreCase)
                   || r.Publisher.Contains(f, StringComparison.OrdinalIgnoreCase)
                   || r.CpeVendor.Contains(f, StringComparison.OrdinalIgnoreCase)
                   || r.CpeProduct.Contains(f, StringComparison.OrdinalIgnoreCase)
                   || r.Cpe23Uri.Contains(f, StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    private bool MatchesPublisherSoftwareFilter(SoftwareDetailRow row)
    {
        if (string.IsNullOrWhiteSpace(_publisherSoftwareFilterText))
        {
            return true;
        }

        var f = _publisherSoftwareFilterText.Trim();
        return row.SoftwareName.Contains(f, StringComparison.OrdinalIgnoreCase)
               || row.Version.Contains(f, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Without a filter it shows the total. With one it shows visible and total, for example
    /// "ソフトウェア 3/10 件".
    /// </summary>
    private void UpdatePublisherSoftwareStatus()
    {
        if (_selectedPublisherStatus is null)
        {
            PublisherSoftwareStatusText = "Publisherを選択するとソフトウェア一覧を表示します。";
            return;
        }

        // Counts by enumerating the filtered view, which yields only rows that pass
        // MatchesPublisherSoftwareFilter.
        var visible = PublisherSoftwareRowsView.Cast<object>().Count();
        var total = PublisherSoftwareRows.Count;
        if (string.IsNullOrWhiteSpace(_publisherSoftwareFilterText))
        {
            PublisherSoftwareStatusText = $"ソフトウェア {total} 件";
        }
        else
        {
            PublisherSoftwareStatusText = $"ソフトウェア {visible}/{total} 件（フィルタ適用）";
        }
    }

    /// <summary>
    /// A blank filter keeps every device. Otherwise the trimmed text is matched against eight text
    /// fields, ignoring case.
    /// </summary>
    private bool MatchesDeviceFilter(DeviceEntry d)
    {
        if (string.IsNullOrWhiteSpace(_deviceFilterText))
        {
            return true;
        }

        var f = _deviceFilterText.Trim();
        return d.DisplayLabel.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.DeviceType.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.Manufacturer.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.ModelName.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.ModelNumber.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.Hostname.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.Location.Contains(f, StringComparison.OrdinalIgnoreCase)
               || d.SerialNumber.Contains(f, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Phases containing "ダウンロード" show byte sizes, with "?" when the total is 0 or less. Other
    /// phases show plain counts; for example, Phase "P", Processed 120, Total 500 and blank Extra
    /// give "P: 120/500".
    /// </summary>
    private static string FormatProgressText(NvdSyncProgress progress)
    {
        var extra = string.IsNullOrWhiteSpace(progress.Extra) ? string.Empty : $" ({progress.Extra})";

        if (progress.Phase.Contains("ダウンロード", StringComparison.OrdinalIgnoreCase))
        {
            var currentBytes = ByteSizeFormatter.Format(progress.Processed);
            var totalBytes = progress.Total > 0 ? ByteSizeFormatter.Format(progress.Total) : "?";
            return $"{progress.Phase}: {currentBytes}/{totalBytes}{extra}";
        }

        return $"{progress.Phase}: {progress.Processed}/{progress.Total}{extra}";
    }

    /// <summary>
    /// The dialog runs on the UI thread. Cancelling it returns before any status change, and export
    /// errors end up in the status text.
    /// </summary>
    private async Task ExportToExcelAsync()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Excelファイルとして保存",
            Filter = "Excelファイル (*.xlsx)|*.xlsx",
            FileName = $"IT資産管理ツール_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            DefaultExt = ".xlsx"
        };

        if (dlg.ShowDialog() != true)
        {
            return;
        }

        StatusText = "Excelへエクスポート中...";
        // Copies the device list before Task.Run, so the worker does not enumerate Devices while
        // the UI thread may change it.
        var devices = Devices.ToList();

        try
        {
            await Task.Run(() => _excelExportService.Export(dlg.FileName, devices));
            StatusText = $"エクスポート完了: {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText = $"エクスポート失敗: {ex.Message}";
        }
    }

    /// <summary>
    /// Called after a manual mapping is saved. It reloads the current collection's assets so the
    /// mapped vendor and product appear.
    /// </summary>
    public void NotifyManualMappingSaved()
    {
        StatusText = "手動割り当てを保存しました。セキュリティタブで「マッチング更新」を実行してください。";
        LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] 手動割り当てを保存しました。次回マッチング更新で反映されます。");
        RefreshAssetsForSelectedCollection();
        AssetRowsView.Refresh();
    }

    /// <summary>
    /// Deletes every confirmed match in the repository and returns the count it reported.
    /// Selections are cleared through their setters here, so dependent commands are re-queried,
    /// unlike in ResetSoftwareMatchState.
    /// </summary>
    public int ClearAllConfirmedSoftwareMatchingData()
    {
        var cleared = _softwareCveMatchRepository.ClearAllConfirmedSoftwareMatchingData();

        SoftwareCveMatchRows.Clear();
        SoftwareCpeUnmatchedRows.Clear();
        ManualCpeCandidateRows.Clear();
        SelectedSoftwareCveRows.Clear();
        // Clearing this selection also empties the CVE detail list and disables the remove
        // command.
        SelectedSoftwareCveMatch = null;
        SelectedSoftwareCpeUnmatched = null;
        SelectedManualCpeCandidate = null;
        SoftwareCveMatchStatusText = "確定済みマッチングデータを全削除しました。";
        SoftwareCpeUnmatchedStatusText = "保存済みの未マッチ理由がありません。";
        ManualCpeCandidatesStatusText = "未マッチ行を選択してCPE候補を検索してください。";

        RefreshPublisherStatus();
        RefreshPendingMatches();
        RefreshAssetsAfterSecurityUpdate();
        AssetRowsView.Refresh();
        StatusText = $"確定済みマッチングデータを削除しました（{cleared}件）。";
        LogLines.Insert(0, $"[{DateTime.Now:HH:mm:ss}] 確定済みマッチングデータを全削除しました（{cleared}件）。");
        return cleared;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Uses object.Equals, so an equal value, including null replaced by null, changes nothing and
    /// raises no event.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        if (propertyName is not null)
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// Runs the handler on the reporting thread. The per-device reporters use it inside the
    /// worker, so each report reads the processed count of its own moment and is posted to the
    /// window before the run completes.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;

        public InlineProgress(Action<T> handler) => _handler = handler;

        public void Report(T value) => _handler(value);
    }
}
