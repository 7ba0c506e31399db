/*
 * Each test starts from a freshly initialized database and its own FeedServer, whose BaseUrl goes
 * into the environment before any NvdSyncService is created; Dispose undoes both. The import test
 * reads the CpeDictionary, CveRecords and CveCpeMatches tables back as pipe-joined strings through
 * Rows. It then adds a device and checks that SoftwareCveMatchRepository finds exactly one CPE and
 * one CVE for the installed version. The cancel test stops the update from its progress callback
 * and checks that no CVE row was kept.
 */
using System.Globalization;
using AssetCollector.Models;
using AssetCollector.Services;
using Microsoft.Data.Sqlite;
using NvdFeedServer;

namespace AssetCollector.Tests;

/// <summary>
/// Runs the database update against the NVD stand-in in stubs/NvdFeedServer, reached through
/// ASSETCOLLECTOR_NVD_BASE_URL.
/// </summary>
public sealed class NvdSyncServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own server
    /// and BaseUrl.
    /// </summary>
    private readonly FeedServer _server = new();

    public NvdSyncServiceTests()
    {
        // Reset runs first so the update writes into empty tables; the exact row counts asserted
        // below depend on it.
        TestDatabase.Reset();
        // The variable is process-wide, so this relies on test parallelization being disabled for
        // the assembly in TestDatabase.
        Environment.SetEnvironmentVariable("ASSETCOLLECTOR_NVD_BASE_URL", _server.BaseUrl);
    }

    public void Dispose()
    {
        // The variable is cleared before the server is disposed, so no later test picks up an
        // address that is gone.
        Environment.SetEnvironmentVariable("ASSETCOLLECTOR_NVD_BASE_URL", null);
        _server.Dispose();
    }

    [Fact]
    public async Task UpdateImportsTheFeedsAndTheInstalledVersionGetsItsCves()
    {
        var result = await new NvdSyncService().UpdateAsync();

        // The tuple is (CPEs, CVEs, match rows), and each count agrees with the length of the
        // matching row list checked below.
        Assert.Equal((4, 3, 4), (result.CpeCount, result.CveCount, result.CveMatchCount));
        // An empty last field means the entry has no TitleJa; only the 4.2.0 entry carries a
        // Japanese title.
        Assert.Equal(
            new[]
            {
                "contoso|widget_studio|4.1.0|Contoso Widget Studio 4.1.0|",
                "contoso|widget_studio|4.2.0|Contoso Widget Studio 4.2.0|Contoso ウィジェット スタジオ 4.2.0",
                "contoso|widget_studio|4.3.0|Contoso Widget Studio 4.3.0|",
                "fabrikam|photo_viewer|2.0.3|Fabrikam Photo Viewer 2.0.3|",
            },
            Rows("SELECT Vendor, Product, Version, Title, TitleJa FROM CpeDictionary ORDER BY Cpe23Uri;"));
        Assert.Equal(
            new[] { "CVE-2024-31001|HIGH|8.8", "CVE-2024-31002|MEDIUM|5.5", "CVE-2025-20417|CRITICAL|9.8" },
            Rows("SELECT CveId, CvssV31BaseSeverity, CvssV31BaseScore FROM CveRecords ORDER BY CveId;"));
        // The fields are CveId, criteria, Vulnerable, start-including, end-including and
        // end-excluding, with an empty field for a missing bound; the Windows criterion is stored
        // with Vulnerable 0.
        Assert.Equal(
            new[]
            {
                "CVE-2024-31001|cpe:2.3:a:contoso:widget_studio:*:*:*:*:*:*:*:*|1|4.0.0||4.3.0",
                "CVE-2024-31002|cpe:2.3:a:contoso:widget_studio:*:*:*:*:*:*:*:*|1|||4.1.5",
                "CVE-2025-20417|cpe:2.3:a:fabrikam:photo_viewer:*:*:*:*:*:*:*:*|1||2.0.3|",
                "CVE-2025-20417|cpe:2.3:o:microsoft:windows:-:*:*:*:*:*:*:*|0|||",
            },
            Rows("SELECT CveId, Cpe23Uri, Vulnerable, VersionStartIncluding, VersionEndIncluding, VersionEndExcluding FROM CveCpeMatches ORDER BY CveId, Cpe23Uri;"));

        // Installs version 4.2.0 of the widget_studio product, which has its own exact dictionary
        // entry.
        var deviceId = TestDatabase.AddDevice("PC-01", "SN-01", "GUID-01", ("Contoso Widget Studio", "4.2.0", "Contoso Ltd."));
        var repository = new SoftwareCveMatchRepository();
        var match = Assert.Single(repository.RefreshMatchesForDevice(deviceId));
        // A CveCount of 1 rather than 2 shows that the count applies the version ranges, not just
        // the product criteria.
        Assert.Equal(("cpe:2.3:a:contoso:widget_studio:4.2.0:*:*:*:*:*:*:*", 1), (match.Cpe23Uri, match.CveCount));
        // 4.2.0 lies in [4.0.0, 4.3.0) of CVE-2024-31001 and past the 4.1.5 end of CVE-2024-31002.
        var cve = Assert.Single(repository.GetCvesForCpe(match.Cpe23Uri, "4.2.0"));
        // Severity and score come from the CvssV31 columns imported above.
        Assert.Equal(("CVE-2024-31001", "HIGH", 8.8), (cve.CveId, cve.Severity, cve.Score));
    }

    [Fact]
    public async Task CancelDuringTheCveFeedsEndsTheUpdate()
    {
        using var cancel = new CancellationTokenSource();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException, since the
        // exception type depends on where the token is observed.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new NvdSyncService().UpdateAsync(new CancelOnCvePhase(cancel), cancel.Token));

        // Only CveRecords is checked: cancelling at the first CVE phase must leave it empty.
        Assert.Equal(0, TestDatabase.Count("SELECT COUNT(*) FROM CveRecords;"));
    }

    /// <summary>
    /// Cancels, as the window's cancel button does, once the update reports its first CVE phase.
    /// </summary>
    private sealed class CancelOnCvePhase(CancellationTokenSource cancel) : IProgress<NvdSyncProgress>
    {
        public void Report(NvdSyncProgress value)
        {
            // The check is an ordinal prefix match, so every phase name starting with CVE cancels;
            // repeated reports just call Cancel again, which has no further effect.
            if (value.Phase.StartsWith("CVE", StringComparison.Ordinal))
            {
                cancel.Cancel();
            }
        }
    }

    /// <summary>
    /// Returns each row as its columns joined by '|', with NULL read as an empty string and numbers
    /// formatted in the invariant culture, so 8.8 never reads as 8,8.
    /// </summary>
    private static List<string> Rows(string sql)
    {
        // Each call opens and disposes its own connection on the shared test file.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = TestDatabase.Path }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount)
                .Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
        }

        return rows;
    }
}
