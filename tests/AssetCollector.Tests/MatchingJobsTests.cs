/*
 * Exercises the matching repositories and the mapping-dialog view model in the order the window
 * uses them. A test refreshes matches for a device, reads its latest matched and unmatched rows,
 * then changes manual or publisher mappings and refreshes again. The data comes from TestDatabase
 * helpers that add CPEs, CVEs with version ranges and devices with installed software. Suggest
 * writes a candidate straight onto an unmatched row to set up near misses. Several tests assert
 * that a mapping change shows up only on the next RefreshMatchesForDevice call.
 */
using AssetCollector.Services;
using AssetCollector.ViewModels;

namespace AssetCollector.Tests;

/// <summary>
/// The window's matching jobs, through the calls MainViewModel and the mapping dialog make.
/// </summary>
public sealed class MatchingJobsTests
{
    private readonly SoftwareCveMatchRepository _matches = new();
    private readonly PublisherMappingRepository _publishers = new();

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts on a freshly
    /// reset database.
    /// </summary>
    public MatchingJobsTests() => TestDatabase.Reset();

    /// <summary>
    /// Builds a CPE 2.3 application URI with every field after the version set to *. Passing * as
    /// the version gives the wildcard form used by the range-based CVE entries.
    /// </summary>
    private static string Cpe(string vendor, string product, string version) => $"cpe:2.3:a:{vendor}:{product}:{version}:*:*:*:*:*:*:*";

    /// <summary>
    /// Puts a suggested candidate on a software's unmatched row of the latest run.
    /// </summary>
    private static void Suggest(string softwareName, string cpe, int score) => TestDatabase.Execute(
        "UPDATE SoftwareCpeUnmatchedReasons SET TopCandidateCpe23Uri = @cpe, TopCandidateScore = @score WHERE SoftwareName = @name AND RunId = (SELECT RunId FROM SoftwareCpeMatchRuns ORDER BY MatchedAtUtc DESC LIMIT 1);",
        ("@cpe", cpe), ("@score", score), ("@name", softwareName));

    /// <summary>
    /// Five dictionary entries. A zeta / widget_pro / 2.0 search hits four of them: the exact
    /// entry, a longer version, a longer product and a longer vendor. It misses other/thing.
    /// </summary>
    private static void AddZetaCpes()
    {
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0");
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0.1");
        TestDatabase.AddCpe("zeta", "widget_pro_plus", "2.0");
        TestDatabase.AddCpe("zetasoft", "widget_pro", "2.0");
        TestDatabase.AddCpe("other", "thing", "2.0");
    }

    [Fact]
    public void MatchDetailListsTheCvesOfTheInstalledVersion()
    {
        TestDatabase.AddCpe("7-zip", "7-zip", "23.01");
        // The installed version is 23.01. CVE-0001 is in range [20.0, 24.0) and also listed by
        // exact CPE, yet it counts once. 0002 (below 22.0), 0004 (only 22.00) and 0005 (above
        // 23.01) do not apply. 0003 (exact) and 0006 (up to and including 23.01) do apply, for
        // three in all.
        TestDatabase.AddCve("CVE-2026-0001", Cpe("7-zip", "7-zip", "*"), "HIGH", 7.8, startIncluding: "20.0", endExcluding: "24.0");
        TestDatabase.AddCve("CVE-2026-0001", Cpe("7-zip", "7-zip", "23.01"), "HIGH", 7.8);
        TestDatabase.AddCve("CVE-2026-0002", Cpe("7-zip", "7-zip", "*"), "MEDIUM", 5.5, endExcluding: "22.0");
        TestDatabase.AddCve("CVE-2026-0003", Cpe("7-zip", "7-zip", "23.01"), "CRITICAL", 9.8);
        TestDatabase.AddCve("CVE-2026-0004", Cpe("7-zip", "7-zip", "22.00"), "HIGH", 8.1);
        TestDatabase.AddCve("CVE-2026-0005", Cpe("7-zip", "7-zip", "*"), "HIGH", 7.0, startExcluding: "23.01");
        TestDatabase.AddCve("CVE-2026-0006", Cpe("7-zip", "7-zip", "*"), "MEDIUM", 6.1, endIncluding: "23.01");
        // The name carries extra version and architecture text, but the Version field holds 23.01,
        // so the match is Exact.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("7-Zip 23.01 (x64)", "23.01", "7-Zip"));
        _matches.RefreshMatchesForDevice(deviceId);
        var row = Assert.Single(_matches.GetLatestMatchesForDevice(deviceId));

        // The detail combines the matched row, a diagnosis of the same software and the CVE list
        // for its CPE checked against the installed version.
        var detail = new SoftwareMatchDetailViewModel(
            row,
            _matches.DiagnoseSoftware(row.SoftwareName, row.SoftwareVersion, row.Publisher, 30),
            _matches.GetCvesForCpe(row.Cpe23Uri, row.SoftwareVersion, 200, row.SoftwareName));

        Assert.Equal("MATCHED", detail.MatchSummary);
        Assert.Equal(Cpe("7-zip", "7-zip", "23.01"), detail.MatchedCpe23Uri);
        Assert.Equal(("CPE_MATCHED_WITH_CVE", "Exact", 3), (detail.MatchStatus, detail.VersionMatch, detail.CveCount));
        // The CVEs are ordered by score, highest first: 9.8, 7.8, 6.1.
        Assert.Equal(new[] { "CVE-2026-0003", "CVE-2026-0001", "CVE-2026-0006" }, detail.CveRows.Select(c => c.CveId));
        Assert.Equal(("CRITICAL", 9.8), (detail.CveRows[0].Severity, detail.CveRows[0].Score));
    }

    [Fact]
    public void SoftwareWithItsVersionOnlyInTheNameCountsAndListsTheCvesOfThatVersion()
    {
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0");
        TestDatabase.AddCve("CVE-2026-0011", Cpe("zeta", "widget_pro", "*"), "HIGH", 7.5, startIncluding: "1.0", endExcluding: "3.0");
        TestDatabase.AddCve("CVE-2026-0012", Cpe("zeta", "widget_pro", "*"), "HIGH", 7.5, startIncluding: "3.0");
        // The Version field is empty, so 2.0 can only come from the name. The matched CPE and the
        // range check both use it, which puts 2.0 inside [1.0, 3.0) and outside the range starting
        // at 3.0.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Widget Pro 2.0", "", "Zeta"));

        var row = Assert.Single(_matches.RefreshMatchesForDevice(deviceId));

        Assert.Equal((Cpe("zeta", "widget_pro", "2.0"), 1), (row.Cpe23Uri, row.CveCount));
        Assert.Equal("CVE-2026-0011", Assert.Single(_matches.GetCvesForCpe(row.Cpe23Uri, row.SoftwareVersion, 200, row.SoftwareName)).CveId);
    }

    [Fact]
    public void ManualCandidateWithVersionMatchesTheSoftwareOnTheNextRun()
    {
        AddZetaCpes();
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Gizmo Suite", "5.1", "Omega Tools"));
        // No dictionary entry resembles Gizmo Suite, so the first run matches nothing.
        Assert.Empty(_matches.RefreshMatchesForDevice(deviceId));

        // The asserted order puts the exact entry first, then the longer version, then the longer
        // product name, then the longer vendor.
        var candidates = _matches.SearchCpeDictionaryCandidates("zeta", "widget_pro", "2.0", 300);
        Assert.Equal(
            new[] { Cpe("zeta", "widget_pro", "2.0"), Cpe("zeta", "widget_pro", "2.0.1"), Cpe("zeta", "widget_pro_plus", "2.0"), Cpe("zetasoft", "widget_pro", "2.0") },
            candidates.Select(c => c.Cpe23Uri));
        var candidate = candidates[0];
        // The last argument is false here. With true, as in the next test, the stored software
        // version comes out empty.
        _matches.SaveManualSoftwareMapping("Gizmo Suite", "5.1", "Omega Tools", candidate.Vendor, candidate.Product, candidate.Version, false);

        // The manual mapping takes effect on the next refresh and leaves no unmatched row for the
        // device.
        var row = Assert.Single(_matches.RefreshMatchesForDevice(deviceId));
        Assert.Equal(("Gizmo Suite", Cpe("zeta", "widget_pro", "2.0")), (row.SoftwareName, row.Cpe23Uri));
        Assert.Empty(_matches.GetLatestUnmatchedForDevice(deviceId));
    }

    [Fact]
    public void ManualMappingForAllVersionsMatchesAnotherInstalledVersion()
    {
        AddZetaCpes();
        // Both stored version columns are empty, so the mapping covers any installed version. The
        // match then picks the dictionary entry for the installed 2.0.1.
        _matches.SaveManualSoftwareMapping("Widget Pro", "2.0", "Omega Tools", "zeta", "widget_pro", "", true);
        Assert.Equal(1, TestDatabase.Count("SELECT COUNT(*) FROM SoftwareManualCpeMappings WHERE SoftwareVersion = '' AND CpeVersion = '';"));

        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Widget Pro", "2.0.1", "Omega Tools"));

        var row = Assert.Single(_matches.RefreshMatchesForDevice(deviceId));
        Assert.Equal(Cpe("zeta", "widget_pro", "2.0.1"), row.Cpe23Uri);
    }

    [Fact]
    public async Task MappingDialogSearchesAssignsAndDeletes()
    {
        AddZetaCpes();
        // The last three arguments prefill the vendor, product and version filters, as MainWindow
        // does with its manual filter values.
        var dialog = new ManualSoftwareMappingDialogViewModel("Widget Pro", "2.0", "Omega Tools", "zeta", "widget_pro", "2.0");
        Assert.False(dialog.HasManualMapping);

        // The search finds the same four candidates as above, and the first is selected
        // automatically, so Assign can run without a pick.
        await dialog.SearchAsync();
        Assert.Equal(4, dialog.Candidates.Count);
        Assert.Same(dialog.Candidates[0], dialog.SelectedCandidate);
        Assert.Equal("候補 4 件。候補を選択して割り当てを確定してください。", dialog.StatusText);

        const string stored = "SELECT COUNT(*) FROM SoftwareManualCpeMappings WHERE SoftwareName = 'Widget Pro' AND CpeVendor = 'zeta' AND CpeProduct = 'widget_pro' AND ";
        // The three assign calls store different version columns. Assign(false) stores software
        // 2.0 with an empty CPE version. AssignVersionAndCpe stores 2.0 in both. AssignProductOnly
        // stores both empty, which covers all versions.
        Assert.True(dialog.Assign(includeVersion: false));
        Assert.True(dialog.MappingSaved && dialog.HasManualMapping);
        Assert.Equal(1, TestDatabase.Count(stored + "SoftwareVersion = '2.0' AND CpeVersion = '';"));
        Assert.True(dialog.AssignVersionAndCpe());
        Assert.Equal(1, TestDatabase.Count(stored + "SoftwareVersion = '2.0' AND CpeVersion = '2.0';"));
        Assert.True(dialog.AssignProductOnly());
        Assert.Equal(1, TestDatabase.Count(stored + "SoftwareVersion = '' AND CpeVersion = '';"));

        // The all-versions mapping covers another version; deleting from there removes it too.
        var other = new ManualSoftwareMappingDialogViewModel("Widget Pro", "3.0", "Omega Tools");
        // Version 3.0 has no row of its own, yet the all-versions mapping counts as its mapping.
        Assert.True(other.HasManualMapping);
        Assert.True(other.DeleteMapping());
        Assert.True(other.MappingDeleted);
        Assert.False(other.HasManualMapping);
        // Deleting from the 3.0 dialog removes only the all-versions row. One row for this
        // software remains for the first dialog to delete.
        Assert.Equal(1, TestDatabase.Count("SELECT COUNT(*) FROM SoftwareManualCpeMappings;"));

        Assert.True(dialog.DeleteMapping());
        // With nothing left, a second delete returns false and sets the status text.
        Assert.False(dialog.DeleteMapping());
        Assert.Equal("削除対象の手動割り当てが見つかりませんでした。", dialog.StatusText);
        Assert.Equal(0, TestDatabase.Count("SELECT COUNT(*) FROM SoftwareManualCpeMappings;"));
    }

    [Fact]
    public async Task MappingDialogAssignsThePublisherVendorOnly()
    {
        AddZetaCpes();
        // zetasoft is the vendor filter. Assigning the publisher vendor only writes a publisher
        // mapping and no software mapping.
        var dialog = new ManualSoftwareMappingDialogViewModel("Widget Pro", "2.0", "Omega Tools", "zetasoft");
        await dialog.SearchAsync();

        Assert.True(dialog.AssignPublisherVendorOnly());
        Assert.True(dialog.PublisherMappingSaved);
        Assert.False(dialog.HasManualMapping);
        Assert.Equal("zetasoft", _publishers.GetMappedVendorForPublisher("Omega Tools"));
        Assert.Equal(0, TestDatabase.Count("SELECT COUNT(*) FROM SoftwareManualCpeMappings;"));

        // A publisher that is only whitespace cannot be mapped, so the call fails, no flag is set
        // and the status text says why.
        var blank = new ManualSoftwareMappingDialogViewModel("Widget Pro", "2.0", " ", "zeta");
        await blank.SearchAsync();
        Assert.False(blank.AssignPublisherVendorOnly());
        Assert.False(blank.PublisherMappingSaved);
        Assert.Equal("Publisherが空のため、Publisher割り当てはできません。", blank.StatusText);
    }

    [Fact]
    public void PublisherMappingsListSearchAssignAndRemove()
    {
        AddZetaCpes();
        // This wildcard entry must not appear in the version search results below.
        TestDatabase.AddCpe("zeta", "widget_pro", "*");
        TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01",
            ("Widget Pro", "2.0", "Omega Tools"), ("Widget Pro", "10.1", "Omega Tools"), ("Gadget", "1.0", "Omega Tools"),
            ("Firefox", "120.0", "Mozilla"));

        // Omega Tools is listed first with a count of 2 and samples naming each installed name and
        // version. Mozilla already maps to mozilla under a different status text.
        var rows = _publishers.GetPublishersWithStatus();
        Assert.Equal(
            new[] { ("Omega Tools", "未割り当て", 2, "Widget Pro 10.1, Widget Pro 2.0, Gadget 1.0"), ("Mozilla", "組み込み", 1, "Firefox 120.0") },
            rows.Select(r => (r.Publisher, r.StatusText, r.SoftwareCount, r.SampleSoftwareNames)));
        Assert.Equal("mozilla", rows[1].MappedVendor);

        // The search with zet finds both zeta vendors. The search with pro matches inside the
        // widget_pro names, and the version search returns only concrete versions.
        Assert.Equal(new[] { "zeta", "zetasoft" }, _publishers.SearchVendors("zet"));
        Assert.Equal(new[] { "widget_pro", "widget_pro_plus" }, _publishers.SearchProducts("zeta", "pro"));
        Assert.Equal(new[] { "2.0", "2.0.1" }, _publishers.SearchVersions("zeta", "widget_pro"));

        // Saving a user mapping sets the vendor and the user-assignment status, and deleting it
        // leaves the publisher unassigned again.
        _publishers.SaveMapping("Omega Tools", "zeta");
        var omega = _publishers.GetPublishersWithStatus().Single(r => r.Publisher == "Omega Tools");
        Assert.Equal(("zeta", "ユーザー割り当て"), (omega.MappedVendor, omega.StatusText));

        _publishers.DeleteMapping("Omega Tools");
        Assert.False(_publishers.GetPublishersWithStatus().Single(r => r.Publisher == "Omega Tools").IsAssigned);

        // Every installed name and version for the publisher is listed, including both Widget Pro
        // versions.
        Assert.Equal(
            new[] { ("Widget Pro", "10.1"), ("Widget Pro", "2.0"), ("Gadget", "1.0") },
            _publishers.GetSoftwareForPublisher("Omega Tools").Select(r => (r.SoftwareName, r.Version)));
    }

    [Fact]
    public void ApprovingASuggestionMapsThePublisherForTheNextRun()
    {
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0");
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Widget Pro", "2.0", "Omega Tools"));
        // Publisher Omega Tools does not lead to zeta, so nothing matches until the publisher is
        // mapped.
        Assert.Empty(_matches.RefreshMatchesForDevice(deviceId));
        // A candidate with score 55 on the latest run shows up as a pending suggestion.
        Suggest("Widget Pro", Cpe("zeta", "widget_pro", "2.0"), 55);

        var pending = Assert.Single(_publishers.GetPendingMatches());
        Assert.Equal(("Omega Tools", "zeta", "widget_pro", 55), (pending.Publisher, pending.SuggestedVendor, pending.SuggestedProduct, pending.Score));
        // Approval stores a user mapping from Omega Tools to the suggested vendor, so the
        // suggestion leaves the pending list and the next run matches.
        _publishers.ApproveMatch(pending.Publisher, pending.SuggestedCpe23Uri);

        Assert.Empty(_publishers.GetPendingMatches());
        Assert.Equal("ユーザー割り当て", _publishers.GetPublishersWithStatus().Single().StatusText);
        Assert.Equal(Cpe("zeta", "widget_pro", "2.0"), Assert.Single(_matches.RefreshMatchesForDevice(deviceId)).Cpe23Uri);
    }

    [Fact]
    public void DenyingASuggestionRejectsThatVendorForThePublisherOnTheNextRun()
    {
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0");
        // With publisher Zeta, Widget Pro matches zeta on the first run while Gadget stays
        // unmatched.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Widget Pro", "2.0", "Zeta"), ("Gadget", "1.0", "Zeta"));
        Assert.Equal("Widget Pro", Assert.Single(_matches.RefreshMatchesForDevice(deviceId)).SoftwareName);
        Suggest("Gadget", Cpe("zeta", "gadget", "1.0"), 45);

        var pending = Assert.Single(_publishers.GetPendingMatches());
        // Denying the Gadget suggestion rejects vendor zeta for publisher Zeta as a whole. On the
        // next run Widget Pro stops matching too and falls back to NO_CANDIDATE.
        _publishers.DenyMatch(pending.Publisher, pending.SuggestedCpe23Uri);

        Assert.Empty(_publishers.GetPendingMatches());
        Assert.Empty(_matches.RefreshMatchesForDevice(deviceId));
        Assert.Equal("NO_CANDIDATE", _matches.GetLatestUnmatchedForDevice(deviceId).Single(r => r.SoftwareName == "Widget Pro").ReasonCode);
    }

    [Fact]
    public void PendingMatchesAreNearMissesOfEachDevicesLatestRun()
    {
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Alpha", "1.0", "Pub A"), ("Beta", "1.0", "Pub B"), ("Gamma", "1.0", "Pub C"));
        _matches.RefreshMatchesForDevice(deviceId);
        Suggest("Alpha", Cpe("alpha", "alpha", "1.0"), 50);
        // The second refresh makes a new latest run, so Alpha's suggestion, written on the first
        // run, no longer counts.
        _matches.RefreshMatchesForDevice(deviceId);
        Suggest("Beta", Cpe("beta", "beta", "1.0"), 40);
        // Beta at 40 is pending and Gamma at 65 is not, so only Beta is returned.
        Suggest("Gamma", Cpe("gamma", "gamma", "1.0"), 65);

        Assert.Equal("Beta", Assert.Single(_publishers.GetPendingMatches()).SoftwareName);
    }

    [Fact]
    public void RemovingAConfirmedMatchTakesItOffTheListAndOutOfTheNextRun()
    {
        TestDatabase.AddCpe("zeta", "widget_pro", "2.0");
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Widget Pro", "2.0", "Zeta"));
        _matches.RefreshMatchesForDevice(deviceId);
        var row = Assert.Single(_matches.GetLatestMatchesForDevice(deviceId));

        // Removal is keyed by publisher, CPE and software name. It removes the match from the
        // latest list and keeps the next refresh from producing it again.
        _publishers.RemoveConfirmedMatch(row.Publisher, row.Cpe23Uri, row.SoftwareName);

        Assert.Empty(_matches.GetLatestMatchesForDevice(deviceId));
        Assert.Empty(_matches.RefreshMatchesForDevice(deviceId));
    }
}
