/*
 * Drives the window's jobs through the repository and service calls in the order the view model
 * uses them, each test starting from a fresh database. Snapshots are added through AddDevice or
 * the live collector, then mappings and dictionary rows are set up. A match refresh runs before
 * the asset CPE columns, the Excel export or the clearing of match data can be checked. Shared
 * fixtures build one device with a matched and an unmatched program, and a program whose product
 * is in the dictionary only at other versions.
 */
using AssetCollector.Services;
using AssetCollector.Services.Collectors;
using ClosedXML.Excel;

namespace AssetCollector.Tests;

/// <summary>
/// The window's jobs, each through the calls MainViewModel makes for it.
/// </summary>
public sealed class WindowJobsTests
{
    /// <summary>
    /// The exact CPE that AddMatchedDevice puts in the dictionary; it is both the expected match
    /// and the target of the denial in the clearing test.
    /// </summary>
    private const string SevenZipCpe = "cpe:2.3:a:7-zip:7-zip:23.01:*:*:*:*:*:*:*";
    /// <summary>
    /// These are the tables the clearing test expects to be emptied; the test first requires each
    /// one to hold rows, so the summed count it compares covers all of them.
    /// </summary>
    private static readonly string[] MatchTables =
    {
        "SoftwareManualCpeMappings", "SoftwareAutoVendorProductMappings", "PublisherVendorMappings", "SoftwareCpeMatchDenials",
        "SoftwareCpeMatches", "SoftwareCpeUnmatchedReasons", "SoftwareCpeMatchRuns"
    };

    /// <summary>
    /// The dictionary knows northwind:notes, but not in this version: the refresh ends in
    /// SIMPLE_MATCH_NOT_FOUND and saves the vendor and product as an automatic mapping.
    /// </summary>
    private static readonly (string Name, string Version, string Publisher) NorthwindNotes = ("Northwind Notes", "9.9", "Northwind Traders");

    /// <summary>
    /// Field initializers run before the constructor body, so these are created before Reset; the
    /// tests use them only afterwards.
    /// </summary>
    private readonly DeviceRepository _devices = new();
    private readonly SoftwareCveMatchRepository _matches = new();

    /// <summary>
    /// A new instance is built for each test, so every test begins with an empty, initialized
    /// database.
    /// </summary>
    public WindowJobsTests() => TestDatabase.Reset();

    /// <summary>
    /// Each call passes the current time as last-seen, so calls differ only in their identity
    /// arguments.
    /// </summary>
    private string Upsert(string hostname, string serial, string machineGuid) =>
        _devices.UpsertDevice(hostname, serial, machineGuid, DateTime.UtcNow.ToString("O"));

    /// <summary>
    /// 7-Zip 23.01 matches its CPE, through the publisher's mapped vendor, and one CVE; Notepad
    /// stays unmatched.
    /// </summary>
    private string AddMatchedDevice()
    {
        // The second program gets no mapping or dictionary entry, so it stays unmatched.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("7-Zip", "23.01", "Igor Pavlov"), ("Notepad", "1.0", "Contoso"));
        // Maps the first program's publisher name to the vendor spelling used in the dictionary,
        // which the refresh needs to find the CPE.
        new PublisherMappingRepository().SaveMapping("Igor Pavlov", "7-zip");
        TestDatabase.AddCpe("7-zip", "7-zip", "23.01");
        // Ending at 24.00 exclusive puts the installed 23.01 in range, which gives the one CVE.
        TestDatabase.AddCve("CVE-2024-0001", "cpe:2.3:a:7-zip:7-zip:*:*:*:*:*:*:*:*", "HIGH", 7.8, endExcluding: "24.00");
        // The refresh runs last, once the mapping, CPE and CVE rows are all in place.
        _matches.RefreshMatchesForDevice(deviceId);
        return deviceId;
    }

    private static void AddNorthwindCpes()
    {
        // Neither entry is version 9.9, so the notes product finds its vendor and product but no
        // matching version.
        TestDatabase.AddCpe("northwind", "notes", "7.0.1");
        TestDatabase.AddCpe("northwind", "notes", "7.2.0");
    }

    [Fact]
    public async Task CollectThisPcStoresTheSnapshotUnderOneDevice()
    {
        var collector = new AssetSnapshotCollector();
        var identity = collector.CollectDeviceIdentity();
        // Collects from the machine running the tests, so the expected values are read from the
        // returned snapshot rather than fixed.
        var snapshot = await collector.CollectAsync();

        var collections = new CollectionRepository();
        var deviceIds = new List<string>();
        // Two runs with the same identity must produce one device and two history entries.
        for (var run = 0; run < 2; run++)
        {
            deviceIds.Add(Upsert(identity.Hostname, identity.SerialNumber, identity.MachineGuid));
            collections.SaveSnapshot(deviceIds[run], "1.2.3", snapshot);
        }

        // What is stored is what the collector returned, on Windows and elsewhere alike; a blank
        // serial or MachineGuid reads back as N/A.
        static string Stored(string value) => string.IsNullOrWhiteSpace(value) ? "N/A" : value;
        Assert.Equal(deviceIds[0], deviceIds[1]);
        var device = Assert.Single(_devices.GetDevices());
        Assert.Equal(
            (identity.Hostname, Stored(identity.SerialNumber), Stored(identity.MachineGuid), snapshot.Hardware.DeviceType),
            (device.Hostname, device.SerialNumber, device.MachineGuid, device.DeviceType));
        var history = collections.GetHistoryEntries();
        Assert.Equal(2, history.Count);
        // CollectedItemCount equals the number of software rows in the snapshot.
        Assert.All(history, entry => Assert.Equal((identity.Hostname, "1.2.3", snapshot.Software.Count), (entry.Hostname, entry.ToolVersion, entry.CollectedItemCount)));
        var hardware = snapshot.Hardware;
        var assets = new AssetRepository().GetAssetsForCollection(history[0].CollectionId);
        // Blank hardware values are not stored as assets, so the expected list drops them before
        // comparing in CPU, RAM, Disk, OS Version order.
        Assert.Equal(
            new[] { ("CPU", hardware.Cpu), ("RAM", hardware.Ram), ("Disk", hardware.Disk), ("OS Version", hardware.OsVersion) }
                .Where(row => !string.IsNullOrWhiteSpace(row.Item2)),
            assets.Where(a => a.Category == "ハードウェア").Select(a => (a.Name, a.Value)));
    }

    [Fact]
    public void UpsertDeviceFindsTheDeviceByMachineGuidThenByHostnameAndSerial()
    {
        var byGuid = Upsert("PC-01", "SN-01", "GUID-01");
        // A renamed PC with a new serial is still found by its MachineGuid and takes the new names.
        Assert.Equal(byGuid, Upsert("PC-01-NEW", "SN-99", "GUID-01"));

        // Without a known MachineGuid, hostname and serial together find the device, also when a
        // MachineGuid appears later; the same hostname with another serial is another device.
        var byName = Upsert("PC-02", "SN-02", "N/A");
        Assert.Equal(byName, Upsert("PC-02", "SN-02", "GUID-02"));
        // Same hostname and a different serial with no MachineGuid gives a third device.
        Assert.NotEqual(byName, Upsert("PC-02", "SN-03", "N/A"));

        // The list is sorted before comparing, so the assertion does not depend on the order
        // GetDevices returns.
        Assert.Equal(
            new[] { "PC-01-NEW|SN-99|GUID-01", "PC-02|SN-02|GUID-02", "PC-02|SN-03|N/A" },
            _devices.GetDevices().Select(d => $"{d.Hostname}|{d.SerialNumber}|{d.MachineGuid}").Order());
    }

    [Fact]
    public void AssetsOfACollectionListSoftwareHardwareAndUpdatesWithTheirCpeColumns()
    {
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01",
            ("Zeta Viewer", "2.0", "Zeta Soft"), ("Acme Widget", "1.0", "Acme Corp"), ("Beta Tool", "3.0", "Beta Inc"), NorthwindNotes);
        TestDatabase.AddCpe("acme", "widget", "1.0");
        AddNorthwindCpes();
        // Given with a version, this mapping yields a full CPE; the next one has a blank version
        // and yields only vendor and product, as the checks below show.
        _matches.SaveManualSoftwareMapping("Acme Widget", "1.0", "Acme Corp", "acme", "widget", "1.0", false);
        _matches.SaveManualSoftwareMapping("Beta Tool", "3.0", "Beta Inc", "beta", "tool", "", true);
        new PublisherMappingRepository().SaveMapping("Zeta Soft", "zeta");
        // This single refresh is what stores the automatic vendor and product mapping for the
        // notes program.
        _matches.RefreshMatchesForDevice(deviceId);

        var collection = Assert.Single(new CollectionRepository().GetHistoryEntries());
        // Only the four software rows are counted, not hardware or updates.
        Assert.Equal(4, collection.CollectedItemCount);
        var assets = new AssetRepository().GetAssetsForCollection(collection.CollectionId);
        // Assets come grouped as software by name, then hardware in fixed order, then updates;
        // Version and Value are joined because software uses Version and hardware uses Value.
        Assert.Equal(
            new[]
            {
                "ソフトウェア|Acme Widget|1.0|Acme Corp", "ソフトウェア|Beta Tool|3.0|Beta Inc", "ソフトウェア|Northwind Notes|9.9|Northwind Traders",
                "ソフトウェア|Zeta Viewer|2.0|Zeta Soft", "ハードウェア|CPU|Test CPU|", "ハードウェア|RAM|16 GB|", "ハードウェア|Disk|512 GB|",
                "ハードウェア|OS Version|Windows 11|", "Windows Update|KB5000001|2026-01-01|"
            },
            assets.Select(a => $"{a.Category}|{a.Name}|{a.Version}{a.Value}|{a.Publisher}"));

        // Each software row gets its CPE columns from the source RefreshAssetsForSelectedCollection
        // asks in turn: a manual CPE, a manual vendor/product, an automatic one, the publisher.
        var (acme, beta, northwind, zeta) = (assets[0], assets[1], assets[2], assets[3]);
        // Only the mapping saved with a version resolves to a full CPE; the blank-version one
        // returns an empty string and is found by TryGetManualVendorProduct instead.
        Assert.Equal("cpe:2.3:a:acme:widget:1.0:*:*:*:*:*:*:*", _matches.ResolveManualMappedCpe(acme.Name, acme.Version, acme.Publisher));
        Assert.Equal("", _matches.ResolveManualMappedCpe(beta.Name, beta.Version, beta.Publisher));
        Assert.True(_matches.TryGetManualVendorProduct(beta.Name, beta.Version, beta.Publisher, out var vendor, out var product, out _));
        Assert.Equal(("beta", "tool"), (vendor, product));
        // The notes program has no manual mapping, but the refresh stored an automatic one.
        Assert.False(_matches.TryGetManualVendorProduct(northwind.Name, northwind.Version, northwind.Publisher, out _, out _, out _));
        Assert.True(_matches.TryGetAutoVendorProduct(northwind.Name, northwind.Version, northwind.Publisher, out vendor, out product));
        Assert.Equal(("northwind", "notes"), (vendor, product));
        // The last program falls through every mapping source down to its publisher's vendor.
        Assert.False(_matches.TryGetAutoVendorProduct(zeta.Name, zeta.Version, zeta.Publisher, out _, out _));
        Assert.Equal("zeta", new PublisherMappingRepository().GetMappedVendorForPublisher(zeta.Publisher));
    }

    [Fact]
    public void DeviceMetadataShowsInTheDeviceListAndBlankTextClearsIt()
    {
        // No software is passed, so the device has only the fixed hardware and update rows.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01");

        _devices.SaveDeviceMetadata(deviceId, "Reception", "Floor 2");
        var device = Assert.Single(_devices.GetDevices());
        // With a display name set, DisplayLabel shows that name.
        Assert.Equal(("Reception", "Floor 2", "Reception"), (device.DisplayName, device.Location, device.DisplayLabel));
        Assert.Equal(("Laptop", "Contoso", "M-1", "Model One"), (device.DeviceType, device.Manufacturer, device.ModelNumber, device.ModelName));

        // Blank strings clear both fields, and DisplayLabel falls back to the hostname.
        _devices.SaveDeviceMetadata(deviceId, "", "");
        device = Assert.Single(_devices.GetDevices());
        Assert.Equal(("", "", "PC-01"), (device.DisplayName, device.Location, device.DisplayLabel));
    }

    [Fact]
    public void ExportWritesTheSummaryThePcListAndOneSheetPerDevice()
    {
        var deviceId = AddMatchedDevice();
        _devices.SaveDeviceMetadata(deviceId, "Reception", "Floor 2");
        // The workbook is written beside the test database, in the output folder the tests already
        // use.
        var path = Path.Combine(Path.GetDirectoryName(TestDatabase.Path)!, "export.xlsx");

        var devices = _devices.GetDevices();

        new ExcelExportService(new AssetRepository(), _matches).Export(path, devices);

        using var workbook = new XLWorkbook(path);
        string Row(string sheet, int row, params int[] columns) =>
            string.Join("|", columns.Select(column => workbook.Worksheet(sheet).Cell(row, column).GetFormattedString()));
        // The sheets are the summary, the PC list, then one sheet per device named by its display
        // label.
        Assert.Equal(new[] { "全体サマリ", "保有PC一覧", "Reception" }, workbook.Worksheets.Select(w => w.Name));
        Assert.Equal("デバイス総数: 1 台", Row("全体サマリ", 3, 1));
        // Two programs, four hardware values and one update; one CVE, also on the total row.
        Assert.Equal($"PC-01|Reception|Floor 2|SN-01|GUID-01|{devices[0].LastSeenUtc}|7|1", Row("全体サマリ", 6, 1, 2, 3, 4, 5, 6, 7, 8));
        // The total row repeats the CVE count in column 8.
        Assert.Equal("合計|1", Row("全体サマリ", 7, 1, 8));
        // The stored device id is a 32-digit GUID without separators, which ParseExact with "N"
        // requires; the PC list shows it upper-case and hyphenated.
        Assert.Equal(
            $"{Guid.ParseExact(deviceId, "N").ToString("D").ToUpperInvariant()}|Laptop|Contoso|M-1|Model One|SN-01|Reception|Floor 2",
            Row("保有PC一覧", 2, 1, 2, 3, 4, 5, 6, 7, 8));

        // Basic info (rows 1-8) and the seven assets (10-18) come before the matches and CVEs.
        Assert.Equal("ソフトウェア / CVE マッチ (1 件)", Row("Reception", 20, 1));
        // The columns are name, version, publisher, matched CPE and CVE count.
        Assert.Equal($"7-Zip|23.01|Igor Pavlov|{SevenZipCpe}|1", Row("Reception", 22, 1, 2, 3, 4, 5));
        Assert.Equal("CVE 詳細 (1 件)", Row("Reception", 24, 1));
        // Column 5 is skipped; the last column is the description text that AddCve stores.
        Assert.Equal(
            "7-Zip|CVE-2024-0001|HIGH|7.8|https://nvd.nist.gov/vuln/detail/CVE-2024-0001|Test vulnerability CVE-2024-0001",
            Row("Reception", 26, 1, 2, 3, 4, 6, 7));
    }

    [Fact]
    public void ClearAllConfirmedMatchingDataEmptiesTheMatchTablesAndCountsTheRows()
    {
        var deviceId = AddMatchedDevice();
        // Adds a row to the manual mapping table.
        _matches.SaveManualSoftwareMapping("Notepad", "1.0", "Contoso", "contoso", "notepad", "", true);
        AddNorthwindCpes();
        // A second device whose refresh adds run and unmatched rows and an automatic mapping for
        // the notes program.
        _matches.RefreshMatchesForDevice(TestDatabase.AddDevice("PC-02", "SN-02", "GUID-02", NorthwindNotes));
        // Fills the denial table, so every listed table holds rows before the clear.
        new PublisherMappingRepository().DenyMatch("Igor Pavlov", SevenZipCpe);
        long CountRows(string table) => TestDatabase.Count($"SELECT COUNT(*) FROM {table};");
        // Requiring rows in each table means the sum below can only match if every table was
        // actually emptied.
        Assert.All(MatchTables, table => Assert.NotEqual(0, CountRows(table)));
        var rows = MatchTables.Sum(CountRows);

        // The method returns the total number of rows deleted across the listed tables.
        Assert.Equal(rows, _matches.ClearAllConfirmedSoftwareMatchingData());

        Assert.All(MatchTables, table => Assert.Equal(0, CountRows(table)));
        // Once the tables are cleared, the first device reports no latest matches.
        Assert.Empty(_matches.GetLatestMatchesForDevice(deviceId));
        // The inventory and the NVD data stay.
        Assert.Equal((3, 3, 1), (CountRows("Software"), CountRows("CpeDictionary"), CountRows("CveRecords")));
    }
}
