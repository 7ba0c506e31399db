/*
 * Manages the single database file of the test run. Reset clears pooled connections, deletes the
 * file and its -wal and -shm companions, and recreates the schema. AddDevice fills rows through
 * the program's own repositories, while AddCpe and AddCve insert NVD rows directly with SQL.
 * Execute and Scalar each open and dispose their own connection on Path, so they can be called in
 * any order after Reset.
 */
using AssetCollector.Models;
using AssetCollector.Services;
using Microsoft.Data.Sqlite;

// Every test shares the one database file that Paths puts under the test's bin folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssetCollector.Tests;

/// <summary>
/// Gives each test a fresh database through the program's own initializer, and fills it the way
/// the program does.
/// </summary>
internal static class TestDatabase
{
    /// <summary>
    /// The path is computed from the base directory on each access, so every helper and test names
    /// the same file.
    /// </summary>
    public static string Path => Paths.FromBaseDirectory().DatabasePath;

    public static void Reset()
    {
        // Pooled connections can keep the file open; clearing the pools first keeps the deletes
        // below from being blocked by such a handle.
        SqliteConnection.ClearAllPools();
        // The empty suffix is the database file itself; the -wal and -shm files are removed too,
        // so no old journal stays beside the new file.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            if (File.Exists(Path + suffix))
            {
                File.Delete(Path + suffix);
            }
        }

        // The program's own initializer recreates the schema, so tests run against the same tables
        // the application uses.
        new DatabaseInitializer().EnsureInitialized();
    }

    /// <summary>
    /// Upserts the device and saves one snapshot of the given (name, version, publisher) rows.
    /// Returns the device id.
    /// </summary>
    public static string AddDevice(string hostname, string serial, string machineGuid, params (string Name, string Version, string Publisher)[] software)
    {
        // The last-seen value is the current UTC time in round-trip format.
        var deviceId = new DeviceRepository().UpsertDevice(hostname, serial, machineGuid, DateTime.UtcNow.ToString("O"));
        // The hardware row and the single update are fixed, so every device made here has four
        // hardware assets and one update, whatever software is passed.
        var snapshot = new CollectedSnapshot(
            software.Select(s => new CollectedSoftware(s.Name, s.Version, s.Publisher)).ToList(),
            new CollectedHardware("Test CPU", "16 GB", "512 GB", "Windows 11", "Contoso", "M-1", "Model One", "Laptop"),
            new[] { new CollectedWindowsUpdate("KB5000001", "2026-01-01") });
        // The tool version is recorded as 1.0.0, and each call adds one more collection to the
        // device's history.
        new CollectionRepository().SaveSnapshot(deviceId, "1.0.0", snapshot);
        return deviceId;
    }

    /// <summary>
    /// Runs one parameterised statement on the test database.
    /// </summary>
    public static void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null is mapped to DBNull.Value, so an omitted bound is stored as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the first column of the first row; SQLite returns COUNT as a 64-bit integer, and
    /// Convert.ToInt64 accepts it as it is.
    /// </summary>
    public static long Count(string sql) => Convert.ToInt64(Scalar(sql));

    public static object? Scalar(string sql)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    public static void AddCpe(string vendor, string product, string version)
    {
        // Builds a CPE 2.3 name of part "a" for the given vendor, product and version, with every
        // remaining field set to a wildcard.
        var cpe = $"cpe:2.3:a:{vendor}:{product}:{version}:*:*:*:*:*:*:*";
        // A fresh GUID fills CpeNameId, so repeated calls never collide on it; Title is simply
        // vendor, product and version joined by spaces.
        Execute(
            "INSERT INTO CpeDictionary (CpeNameId, Cpe23Uri, Vendor, Product, Version, Title, LastModifiedUtc, ImportedAtUtc) VALUES (@id, @cpe, @vendor, @product, @version, @title, @now, @now);",
            ("@id", Guid.NewGuid().ToString()), ("@cpe", cpe), ("@vendor", vendor), ("@product", product), ("@version", version),
            ("@title", $"{vendor} {product} {version}"), ("@now", DateTime.UtcNow.ToString("O")));
    }

    /// <summary>
    /// Adds a CVE with one vulnerable cpeMatch criterion and its optional version range.
    /// </summary>
    public static void AddCve(string cveId, string criteria, string severity, double score,
        string? startIncluding = null, string? startExcluding = null, string? endIncluding = null, string? endExcluding = null)
    {
        var now = DateTime.UtcNow.ToString("O");
        // INSERT OR IGNORE lets one CVE be given several criteria: a second call keeps the first
        // record and only adds another match row.
        Execute(
            "INSERT OR IGNORE INTO CveRecords (CveId, PublishedUtc, LastModifiedUtc, Description, CvssV31BaseScore, CvssV31BaseSeverity, ImportedAtUtc) VALUES (@id, @now, @now, @description, @score, @severity, @now);",
            ("@id", cveId), ("@now", now), ("@description", "Test vulnerability " + cveId), ("@score", score), ("@severity", severity));
        // Vulnerable is always 1 here, and each omitted bound is stored as NULL; unlike the CVE
        // record, this row is inserted on every call.
        Execute(
            "INSERT INTO CveCpeMatches (CveId, Cpe23Uri, Vulnerable, VersionStartIncluding, VersionStartExcluding, VersionEndIncluding, VersionEndExcluding, ImportedAtUtc) VALUES (@id, @cpe, 1, @si, @se, @ei, @ee, @now);",
            ("@id", cveId), ("@cpe", criteria), ("@si", startIncluding), ("@se", startExcluding), ("@ei", endIncluding), ("@ee", endExcluding), ("@now", now));
    }
}
