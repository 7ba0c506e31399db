/*
 * Checks that DatabaseInitializer.EnsureInitialized can run on a database that already exists. One
 * test runs it a second time and compares the whole schema text, the mapping row count and a
 * user-edited publisher mapping before and after. The other test rebuilds five tables in an older,
 * narrower shape and fills them with rows. It then checks that the rerun adds the newer columns,
 * leaves them NULL or 0 on the old rows, and keeps those rows readable through AssetRepository.
 */
using AssetCollector.Services;

namespace AssetCollector.Tests;

public sealed class DatabaseInitializerTests
{
    /// <summary>
    /// Joins every schema object's CREATE statement, ordered by name, so any added table, index or
    /// column changes the string.
    /// </summary>
    private const string SchemaQuery = "SELECT group_concat(sql, ';') FROM (SELECT sql FROM sqlite_master ORDER BY name);";

    [Fact]
    public void ASecondRunChangesNothing()
    {
        TestDatabase.Reset();
        // Changes the Mozilla mapping and marks it as the user's, so the rerun must keep this
        // value and add no rows.
        TestDatabase.Execute("UPDATE PublisherVendorMappings SET CpeVendor = 'mozilla_org', Source = 'user' WHERE Publisher = 'Mozilla';");
        var schema = Scalar(SchemaQuery);
        var mappings = TestDatabase.Count("SELECT COUNT(*) FROM PublisherVendorMappings;");

        new DatabaseInitializer().EnsureInitialized();

        Assert.Equal(schema, Scalar(SchemaQuery));
        Assert.Equal(mappings, TestDatabase.Count("SELECT COUNT(*) FROM PublisherVendorMappings;"));
        Assert.Equal("mozilla_org", Scalar("SELECT CpeVendor FROM PublisherVendorMappings WHERE Publisher = 'Mozilla';"));
    }

    [Fact]
    public void AnOldDatabaseGetsTheNewColumnsAndKeepsItsRows()
    {
        TestDatabase.Reset();
        // Devices is not dropped, so the old Collections row can refer to an existing device.
        foreach (var table in new[] { "Software", "Hardware", "WindowsUpdates", "Collections", "CpeDictionary" })
        {
            TestDatabase.Execute($"DROP TABLE {table};");
        }

        TestDatabase.Execute("""
            CREATE TABLE Collections (CollectionId TEXT PRIMARY KEY, DeviceId TEXT NOT NULL, CollectedAtUtc TEXT NOT NULL, ToolVersion TEXT);
            CREATE TABLE Software (CollectionId TEXT NOT NULL, Name TEXT NOT NULL, Version TEXT, Publisher TEXT);
            CREATE TABLE Hardware (CollectionId TEXT NOT NULL, CPU TEXT, RAM TEXT, Disk TEXT, OSVersion TEXT);
            CREATE TABLE CpeDictionary (CpeNameId TEXT PRIMARY KEY, Cpe23Uri TEXT NOT NULL, Vendor TEXT, Product TEXT, Version TEXT, Title TEXT, LastModifiedUtc TEXT, ImportedAtUtc TEXT NOT NULL);
            INSERT INTO Devices (DeviceId, Hostname, FirstSeenUtc) VALUES ('d1', 'OLD-PC', '2025-01-01');
            INSERT INTO Collections VALUES ('c1', 'd1', '2025-01-01', '0.9');
            INSERT INTO Software VALUES ('c1', 'Old App', '1.0', 'Old Co');
            INSERT INTO Hardware VALUES ('c1', 'CPU', '8 GB', '256 GB', 'Windows 10');
            INSERT INTO CpeDictionary VALUES ('n1', 'cpe:2.3:a:old:app:1.0:*:*:*:*:*:*:*', 'old', 'app', '1.0', 'Old App', '', '2025-01-01');
            """);

        new DatabaseInitializer().EnsureInitialized();

        // CollectedItemCount reads back as 0 for the old collection, while the newly added columns
        // asserted below are NULL.
        Assert.Equal(0, TestDatabase.Count("SELECT CollectedItemCount FROM Collections WHERE CollectionId = 'c1';"));
        Assert.Equal(1, TestDatabase.Count("SELECT COUNT(*) FROM Software WHERE Name = 'Old App' AND InstallLocation IS NULL AND InstallVerified IS NULL;"));
        Assert.Equal(1, TestDatabase.Count("SELECT COUNT(*) FROM Hardware WHERE CPU = 'CPU' AND Manufacturer IS NULL AND ModelNumber IS NULL AND ModelName IS NULL AND DeviceType IS NULL;"));
        Assert.Equal(1, TestDatabase.Count("SELECT COUNT(*) FROM CpeDictionary WHERE Product = 'app' AND TitleJa IS NULL;"));
        // The repository query must still return the old software row under its software category
        // label.
        Assert.Equal("Old App", Assert.Single(new AssetRepository().GetAssetsForCollection("c1"), a => a.Category == "ソフトウェア").Name);
    }

    /// <summary>
    /// Null becomes an empty string, so comparisons of scalar results never see null.
    /// </summary>
    private static string Scalar(string sql) => Convert.ToString(TestDatabase.Scalar(sql)) ?? string.Empty;
}
