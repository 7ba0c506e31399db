/*
 * Backs a dialog that ties one software entry (name, version and publisher, fixed at construction)
 * to a CPE vendor, product and version chosen from dictionary search results. SearchAsync fills
 * Candidates from the three filter properties and preselects the first result. The assign methods
 * then save the selected candidate as a manual mapping, DeleteMapping removes that mapping, and
 * AssignPublisherVendorOnly stores a publisher-to-vendor mapping instead. Each outcome is written
 * to StatusText, and the MappingSaved, MappingDeleted and PublisherMappingSaved flags record what
 * was persisted.
 */
using AssetCollector.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace AssetCollector.ViewModels;

internal sealed class ManualSoftwareMappingDialogViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Each dialog instance creates its own repositories; both are used directly on the calling
    /// thread except during SearchAsync.
    /// </summary>
    private readonly SoftwareCveMatchRepository _softwareCveMatchRepository = new();
    private readonly PublisherMappingRepository _publisherMappingRepository = new();
    private readonly RelayCommand _searchCommand;
    private string _vendorFilter;
    private string _productFilter;
    private string _versionFilter;
    private CpeDictionaryCandidateRow? _selectedCandidate;
    /// <summary>
    /// Initial prompt asking the user to search for candidates; every later action overwrites it.
    /// </summary>
    private string _statusText = "候補を検索してください。";

    public ManualSoftwareMappingDialogViewModel(
        string softwareName,
        string softwareVersion,
        string publisher,
        string initialVendor = "",
        string initialProduct = "",
        string initialVersion = "")
    {
        SoftwareName = softwareName ?? string.Empty;
        SoftwareVersion = softwareVersion ?? string.Empty;
        Publisher = publisher ?? string.Empty;

        // Filters start from caller-supplied values so a dialog can open prefilled; null becomes
        // empty, as in the setters.
        _vendorFilter = initialVendor ?? string.Empty;
        _productFilter = initialProduct ?? string.Empty;
        _versionFilter = initialVersion ?? string.Empty;

        // The search runs fire-and-forget; SearchAsync reports a failed search in StatusText.
        _searchCommand = new RelayCommand(() => _ = SearchAsync());

        // Read once here; after that only Assign, AssignProductOnly and DeleteMapping change it,
        // and they raise PropertyChanged themselves because this is a plain auto-property.
        HasManualMapping = _softwareCveMatchRepository.HasManualSoftwareMapping(
            SoftwareName,
            SoftwareVersion,
            Publisher);
    }

    public ObservableCollection<CpeDictionaryCandidateRow> Candidates { get; } = new();

    public string SoftwareName { get; }

    public string SoftwareVersion { get; }

    public string Publisher { get; }

    /// <summary>
    /// These flags are set but never raise PropertyChanged; they only go from false to true within
    /// an instance.
    /// </summary>
    public bool MappingSaved { get; private set; }

    public bool MappingDeleted { get; private set; }

    public bool PublisherMappingSaved { get; private set; }

    public bool HasManualMapping { get; private set; }

    /// <summary>
    /// Publisher never changes after construction, so this needs no change notification.
    /// </summary>
    public bool CanAssignPublisherVendorOnly => !string.IsNullOrWhiteSpace(Publisher);

    public ICommand SearchCommand => _searchCommand;

    public string VendorFilter
    {
        get => _vendorFilter;
        // Null becomes empty so the repository search always receives non-null filter strings;
        // SetField skips the notification when the value is unchanged.
        set => SetField(ref _vendorFilter, value ?? string.Empty);
    }

    public string ProductFilter
    {
        get => _productFilter;
        set => SetField(ref _productFilter, value ?? string.Empty);
    }

    public string VersionFilter
    {
        get => _versionFilter;
        set => SetField(ref _versionFilter, value ?? string.Empty);
    }

    public CpeDictionaryCandidateRow? SelectedCandidate
    {
        get => _selectedCandidate;
        set => SetField(ref _selectedCandidate, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetField(ref _statusText, value);
    }

    /// <summary>
    /// The repository query runs on the thread pool. After the await, results replace Candidates
    /// and the first one is selected. On an exception only StatusText changes, so earlier
    /// candidates and the selection stay in place.
    /// </summary>
    public async Task SearchAsync()
    {
        StatusText = "CPE候補を検索中...";

        IReadOnlyList<CpeDictionaryCandidateRow> rows;
        try
        {
            rows = await Task.Run(() => _softwareCveMatchRepository.SearchCpeDictionaryCandidates(
                VendorFilter,
                ProductFilter,
                VersionFilter,
                300));
        }
        catch (Exception ex)
        {
            StatusText = $"候補の検索に失敗しました: {ex.Message}";
            return;
        }

        // There is no ConfigureAwait(false), so when the search starts on the UI thread, this code
        // resumes there and updates the bound collection on that thread.
        Candidates.Clear();
        foreach (var row in rows)
        {
            Candidates.Add(row);
        }

        // Preselecting the first row lets an assign follow the search directly; setting null after
        // an empty result clears a selection left from an earlier search.
        SelectedCandidate = Candidates.Count > 0 ? Candidates[0] : null;
        // For example, 12 rows give "候補 12 件。…", and 0 rows ask the user to adjust the filters.
        StatusText = rows.Count == 0
            ? "候補が見つかりませんでした。フィルタを調整してください。"
            : $"候補 {rows.Count} 件。候補を選択して割り当てを確定してください。";
    }

    /// <summary>
    /// With includeVersion true the candidate's version is stored and the status says the CPE is
    /// fixed; with false an empty version is stored and the status says only the product is fixed.
    /// Both save with applyToAllVersions false. Returns false without saving when nothing is
    /// selected.
    /// </summary>
    public bool Assign(bool includeVersion)
    {
        var selected = SelectedCandidate;
        if (selected == null)
        {
            StatusText = "候補を選択してください。";
            return false;
        }

        _softwareCveMatchRepository.SaveManualSoftwareMapping(
            SoftwareName,
            SoftwareVersion,
            Publisher,
            selected.Vendor,
            selected.Product,
            includeVersion ? selected.Version : string.Empty,
            applyToAllVersions: false);

        MappingSaved = true;
        HasManualMapping = true;
        StatusText = includeVersion
            ? "Versionまで確定しました（CPE確定）。"
            : "Productを確定しました（CPEは未確定）。";

        // MappingSaved is set without notification; only HasManualMapping is announced.
        OnPropertyChanged(nameof(HasManualMapping));
        return true;
    }

    /// <summary>
    /// Saves like Assign(false), but with applyToAllVersions true; the status says the version is
    /// decided automatically for every version.
    /// </summary>
    public bool AssignProductOnly()
    {
        var selected = SelectedCandidate;
        if (selected == null)
        {
            StatusText = "候補を選択してください。";
            return false;
        }

        _softwareCveMatchRepository.SaveManualSoftwareMapping(
            SoftwareName,
            SoftwareVersion,
            Publisher,
            selected.Vendor,
            selected.Product,
            cpeVersion: string.Empty,
            applyToAllVersions: true);

        MappingSaved = true;
        HasManualMapping = true;
        StatusText = "Productを確定しました（全バージョンでVersion自動判定）。";
        OnPropertyChanged(nameof(HasManualMapping));
        return true;
    }

    /// <summary>
    /// Same as Assign with includeVersion true, named for direct binding from the view.
    /// </summary>
    public bool AssignVersionAndCpe()
        => Assign(includeVersion: true);

    /// <summary>
    /// Needs no selected candidate, because the mapping is identified by the software's own name,
    /// version and publisher. When the repository reports nothing removed, the flags and
    /// HasManualMapping stay as they were.
    /// </summary>
    public bool DeleteMapping()
    {
        var removed = _softwareCveMatchRepository.DeleteManualSoftwareMapping(
            SoftwareName,
            SoftwareVersion,
            Publisher);

        if (!removed)
        {
            StatusText = "削除対象の手動割り当てが見つかりませんでした。";
            return false;
        }

        MappingDeleted = true;
        HasManualMapping = false;
        StatusText = "手動割り当てを削除しました。";
        OnPropertyChanged(nameof(HasManualMapping));
        return true;
    }

    /// <summary>
    /// Uses only the vendor of the selected candidate and saves it against Publisher.
    /// HasManualMapping and MappingSaved are left unchanged. The Publisher check runs first, so a
    /// blank publisher fails even when a candidate is selected.
    /// </summary>
    public bool AssignPublisherVendorOnly()
    {
        if (string.IsNullOrWhiteSpace(Publisher))
        {
            StatusText = "Publisherが空のため、Publisher割り当てはできません。";
            return false;
        }

        var selected = SelectedCandidate;
        // A candidate with a blank vendor is rejected with the same message as having no
        // selection.
        if (selected == null || string.IsNullOrWhiteSpace(selected.Vendor))
        {
            StatusText = "候補を選択してください。";
            return false;
        }

        _publisherMappingRepository.SaveMapping(Publisher, selected.Vendor);

        PublisherMappingSaved = true;
        StatusText = "Publisher割り当てを保存しました: " + Publisher + " -> " + selected.Vendor;
        return true;
    }

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Equals(object, object) compares strings by value and candidate rows by their own Equals.
    /// CallerMemberName supplies the name of the calling property, so setters pass only the field
    /// and the value.
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (Equals(field, value))
        {
            return;
        }

        field = value;
        if (propertyName != null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
