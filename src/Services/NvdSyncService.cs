/*
 * Downloads the NVD CPE dictionary and CVE feeds and upserts them into a local SQLite database,
 * reporting progress through an IProgress callback. UpdateAsync opens one connection, syncs the
 * CPE tarball first and then the CVE year or modified feeds, checkpoints the WAL and saves the
 * feed cache. Before each download a small .meta file is fetched and compared with a JSON cache of
 * earlier sha256 and lastModifiedDate values, so unchanged feeds are skipped when their table
 * already has rows. Each feed is streamed to a temp file with retries and backoff, parsed with
 * JsonDocument, and written inside one transaction per tar entry or CVE file.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using AssetCollector.Models;
using Microsoft.Data.Sqlite;

namespace AssetCollector.Services;

internal sealed class NvdSyncService
{
    // ASSETCOLLECTOR_NVD_BASE_URL (e.g. http://127.0.0.1:8089) points the feeds at another server.
    private static string FeedBaseUrl => Environment.GetEnvironmentVariable("ASSETCOLLECTOR_NVD_BASE_URL") ?? "https://nvd.nist.gov";
    /// <summary>
    /// Rebuilt on every access, so a change to the base URL variable takes effect on the next use
    /// without restarting.
    /// </summary>
    private static Uri CpeFeed => new(FeedBaseUrl + "/feeds/json/cpe/2.0/nvdcpe-2.0.tar.gz");
    /// <summary>
    /// Composite format string whose {0} is filled with a feed name, either a four-digit year or
    /// "modified", by SyncCvesFromFeedsAsync.
    /// </summary>
    private static string CveFeedFormat => FeedBaseUrl + "/feeds/json/cve/2.0/nvdcve-2.0-{0}.json.gz";
    /// <summary>
    /// Base of the exponential backoff in GetRetryDelay, doubled per attempt.
    /// </summary>
    private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound for any retry wait, whether it comes from backoff or a server Retry-After
    /// header.
    /// </summary>
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Number of retries after the first attempt, so a request is tried at most six times.
    /// </summary>
    private const int MaxRetryCount = 5;
    private readonly string _connectionString;
    private readonly string _tempDir;
    private readonly string _feedCachePath;
    /// <summary>
    /// In-memory copy of feed-cache.json keyed by absolute feed URI, case-insensitive; read by
    /// TryGetSkipReason, changed by UpdateFeedCache, and written to disk only at the end of
    /// UpdateAsync.
    /// </summary>
    private readonly Dictionary<string, FeedCacheEntry> _feedCache;

    public NvdSyncService()
    {
        // Creates the tmp and cache folders up front so later temp-file creation and the cache
        // save don't fail on a missing directory.
        var paths = Paths.FromBaseDirectory();
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath,
        }.ToString();
        _tempDir = Path.Combine(paths.DataDir, "tmp");
        var cacheDir = Path.Combine(paths.DataDir, "cache");
        Directory.CreateDirectory(_tempDir);
        Directory.CreateDirectory(cacheDir);
        _feedCachePath = Path.Combine(cacheDir, "feed-cache.json");
        // A missing or unreadable cache file yields an empty map, which means no feed can be
        // skipped on this run.
        _feedCache = LoadFeedCache(_feedCachePath);
    }

    /// <summary>
    /// Runs the whole sync. The CPE phase reports 0–50 percent, the CVE phase 50–99, and the final
    /// report is 100. Cancellation and HTTP failures propagate as exceptions, in which case the
    /// cache file is not saved.
    /// </summary>
    public async Task<NvdSyncResult> UpdateAsync(IProgress<NvdSyncProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(20),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AssetCollector/1.0");

        // One round-trip ("O") UTC timestamp is shared by every row written in this run, so rows
        // from the same sync can be grouped by ImportedAtUtc.
        var importedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // Emptiness is checked before any writes. An empty table forces a download even if the
        // cache says the feed is unchanged, which covers a database that was reset while the cache
        // file survived.
        var hasExistingCpeData = !IsCpeDictionaryEmpty(connection);
        var hasExistingCveData = !IsCveRecordsEmpty(connection);
        // With no CVE rows at all, every yearly feed plus "modified" is imported; otherwise only
        // the "modified" feed is fetched.
        var fullCveImport = !hasExistingCveData;
        var cveFeedNames = BuildCveFeedNames(fullCveImport);
        // Counts the CPE tarball as file 1. For example, a full import with 24 year feeds plus
        // "modified" gives 1 + 25 = 26 files in the "(n/total)" labels.
        var totalFeedFiles = 1 + cveFeedNames.Count;
        progress?.Report(new NvdSyncProgress("CPEダウンロード (1/" + totalFeedFiles + ")", 0, 0, 0, ""));
        // CPE and CVE phases run one after the other on the same connection; CVE file numbering
        // starts at 2 because the CPE tarball is file 1.
        var cpeCount = await SyncCpesFromFeedAsync(client, connection, importedAtUtc, progress, cancellationToken, 1, totalFeedFiles, hasExistingCpeData);
        var cveResult = await SyncCvesFromFeedsAsync(client, connection, importedAtUtc, cveFeedNames, progress, cancellationToken, 2, totalFeedFiles, hasExistingCveData);
        var cveCount = cveResult.CveCount;
        var matchCount = cveResult.MatchCount;

        using (var checkpointCommand = connection.CreateCommand())
        {
            // TRUNCATE copies the write-ahead log into the main database file and empties the log,
            // so a large import does not leave a big -wal file behind.
            checkpointCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            checkpointCommand.ExecuteNonQuery();
        }

        // The cache is persisted only after both phases finish; entries added in memory during a
        // run that throws are lost, and those feeds are downloaded again next time.
        SaveFeedCache(_feedCachePath, _feedCache);
        progress?.Report(new NvdSyncProgress("完了", cveCount, cveCount, 100, ""));
        return new NvdSyncResult(cpeCount, cveCount, matchCount);
    }

    /// <summary>
    /// Returns the number of CPE rows upserted, or 0 when the tarball is skipped as unchanged.
    /// Download progress covers 0–20 percent and parsing 20–50.
    /// </summary>
    private async Task<int> SyncCpesFromFeedAsync(
        HttpClient client,
        SqliteConnection connection,
        string importedAtUtc,
        IProgress<NvdSyncProgress>? progress,
        CancellationToken cancellationToken,
        int fileIndex,
        int totalFeedFiles,
        bool hasExistingData)
    {
        // A null result (no .meta found or parsable) makes TryGetSkipReason return false, so the
        // feed is always downloaded in that case.
        var remoteMeta = await TryGetRemoteFeedMetaAsync(client, CpeFeed, cancellationToken);
        if (TryGetSkipReason(CpeFeed, remoteMeta, hasExistingData, out var skipReason))
        {
            progress?.Report(new NvdSyncProgress($"CPEスキップ ({fileIndex}/{totalFeedFiles})", 1, 1, 50, skipReason));
            return 0;
        }

        var downloadPhase = $"CPEダウンロード ({fileIndex}/{totalFeedFiles})";
        // basePercent 0 and span 20 map the download onto 0–20 percent; the temp file is owned
        // here and removed in the finally block below.
        var downloadedFile = await DownloadToTempFileAsync(client, CpeFeed, downloadPhase, 0, 20, progress, cancellationToken);
        var count = 0;
        var totalHint = 0;

        try
        {
            // The tarball is streamed through gzip and tar readers, so only one entry's JSON
            // document is held in memory at a time.
            await using var downloadedStream = File.OpenRead(downloadedFile);
            await using var gzipStream = new GZipStream(downloadedStream, CompressionMode.Decompress);
            using var tarReader = new TarReader(gzipStream);

            TarEntry? entry;
            while ((entry = tarReader.GetNextEntry()) is not null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Skips directories, links and non-JSON entries; only regular .json files are
                // parsed as CPE chunks.
                if (!IsRegularFile(entry) || entry.DataStream is null || !entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var doc = await JsonDocument.ParseAsync(entry.DataStream, cancellationToken: cancellationToken);
                var root = doc.RootElement;
                // totalResults appears in each chunk; the largest value seen is kept as the
                // denominator for progress. Until a chunk supplies it, the running count serves as
                // the total.
                if (root.TryGetProperty("totalResults", out var totalNode) && totalNode.TryGetInt32(out var totalInEntry))
                {
                    totalHint = Math.Max(totalHint, totalInEntry);
                }

                if (!root.TryGetProperty("products", out var productsNode))
                {
                    continue;
                }

                // One transaction per tar entry, so a failure rolls back only the current chunk;
                // chunks already committed stay in the table.
                using var transaction = connection.BeginTransaction();
                foreach (var item in productsNode.EnumerateArray())
                {
                    if (!item.TryGetProperty("cpe", out var cpeNode))
                    {
                        continue;
                    }

                    var cpeNameId = GetString(cpeNode, "cpeNameId");
                    var cpeName = GetString(cpeNode, "cpeName");
                    // Rows need both the ID and the URI, since CpeNameId is the conflict key and
                    // Cpe23Uri is stored as given.
                    if (string.IsNullOrWhiteSpace(cpeNameId) || string.IsNullOrWhiteSpace(cpeName))
                    {
                        continue;
                    }

                    // Vendor, product and version come from splitting the CPE 2.3 URI, not from
                    // separate JSON fields.
                    ParseCpeUri(cpeName, out var vendor, out var product, out var version);
                    var titleEn = TryGetTitle(cpeNode, "en");
                    var titleJa = TryGetTitle(cpeNode, "ja");
                    var lastModified = GetString(cpeNode, "lastModified");

                    using var command = connection.CreateCommand();
                    command.Transaction = transaction;
                    // Upsert keyed on CpeNameId: a product seen in an earlier run has every column
                    // overwritten, including ImportedAtUtc, so re-running the import never
                    // duplicates rows.
                    command.CommandText = @"INSERT INTO CpeDictionary (
  CpeNameId, Cpe23Uri, Vendor, Product, Version, Title, TitleJa, LastModifiedUtc, ImportedAtUtc
)
VALUES (
  @cpeNameId, @cpe23Uri, @vendor, @product, @version, @title, @titleJa, @lastModifiedUtc, @importedAtUtc
)
ON CONFLICT(CpeNameId) DO UPDATE SET
  Cpe23Uri = excluded.Cpe23Uri,
  Vendor = excluded.Vendor,
  Product = excluded.Product,
  Version = excluded.Version,
  Title = excluded.Title,
  TitleJa = excluded.TitleJa,
  LastModifiedUtc = excluded.LastModifiedUtc,
  ImportedAtUtc = excluded.ImportedAtUtc;";
                    command.Parameters.AddWithValue("@cpeNameId", cpeNameId);
                    command.Parameters.AddWithValue("@cpe23Uri", cpeName);
                    command.Parameters.AddWithValue("@vendor", NullIfEmpty(vendor));
                    command.Parameters.AddWithValue("@product", NullIfEmpty(product));
                    command.Parameters.AddWithValue("@version", NullIfEmpty(version));
                    command.Parameters.AddWithValue("@title", NullIfEmpty(titleEn));
                    command.Parameters.AddWithValue("@titleJa", NullIfEmpty(titleJa));
                    command.Parameters.AddWithValue("@lastModifiedUtc", NullIfEmpty(lastModified));
                    command.Parameters.AddWithValue("@importedAtUtc", importedAtUtc);
                    command.ExecuteNonQuery();
                    count++;
                }

                transaction.Commit();
                // Maps processing onto 20–50 percent. For example, 50,000 rows done with a hint of
                // 200,000 gives 20 + 7 = 27; with no total at all, 35 is reported.
                var total = totalHint <= 0 ? count : totalHint;
                var percent = total <= 0
                    ? 35
                    : 20 + (int)Math.Clamp((count * 30.0) / total, 0, 30);
                progress?.Report(new NvdSyncProgress("CPE処理中", count, total, percent, ""));
            }
        }
        finally
        {
            TryDelete(downloadedFile);
        }

        // The cache entry is recorded only after every entry was committed and the temp file
        // handled, so an exception above leaves the old entry in place.
        UpdateFeedCache(CpeFeed, remoteMeta);
        progress?.Report(new NvdSyncProgress("CPE処理中", count, totalHint <= 0 ? count : totalHint, 50, ""));
        return count;
    }

    /// <summary>
    /// Processes each named CVE feed in order, returning how many CVE rows were upserted and how
    /// many CPE match rows were inserted. Each file owns a share of the 50–99 percent range.
    /// </summary>
    private async Task<(int CveCount, int MatchCount)> SyncCvesFromFeedsAsync(
        HttpClient client,
        SqliteConnection connection,
        string importedAtUtc,
        IReadOnlyList<string> feedNames,
        IProgress<NvdSyncProgress>? progress,
        CancellationToken cancellationToken,
        int startFileIndex,
        int totalFeedFiles,
        bool hasExistingData)
    {
        var cveCount = 0;
        var matchCount = 0;
        // Guards the percent divisions against a zero count; with an empty list the loop body
        // never runs anyway.
        var feedCount = Math.Max(feedNames.Count, 1);

        for (var feedIndex = 0; feedIndex < feedNames.Count; feedIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var feedName = feedNames[feedIndex];
            var feedUri = new Uri(string.Format(CultureInfo.InvariantCulture, CveFeedFormat, feedName));
            var fileIndex = startFileIndex + feedIndex;

            var remoteMeta = await TryGetRemoteFeedMetaAsync(client, feedUri, cancellationToken);
            if (TryGetSkipReason(feedUri, remoteMeta, hasExistingData, out var skipReason))
            {
                // A skipped feed reports one point past its base percent. For example, with 25
                // feeds, index 10 has base 50 + floor(500 / 25) = 70, so the report shows 71,
                // capped at 99.
                var skipPercent = Math.Min(99, GetCveFeedBasePercent(feedIndex, feedCount) + 1);
                progress?.Report(new NvdSyncProgress($"CVE-{feedName} スキップ ({fileIndex}/{totalFeedFiles})", 1, 1, skipPercent, skipReason));
                continue;
            }

            // A span of 1 means the download moves the bar by at most one point; most of the
            // file's share is left for parsing.
            var downloadedFile = await DownloadToTempFileAsync(
                client,
                feedUri,
                $"CVE-{feedName} ダウンロード ({fileIndex}/{totalFeedFiles})",
                GetCveFeedBasePercent(feedIndex, feedCount),
                1,
                progress,
                cancellationToken);

            try
            {
                await using var downloadedStream = File.OpenRead(downloadedFile);
                await using var gzipStream = new GZipStream(downloadedStream, CompressionMode.Decompress);
                // Unlike the CPE tarball, each CVE file is a single JSON document parsed whole
                // into memory.
                using var doc = await JsonDocument.ParseAsync(gzipStream, cancellationToken: cancellationToken);
                var root = doc.RootElement;
                var totalResults = root.TryGetProperty("totalResults", out var totalNode) && totalNode.TryGetInt32(out var total)
                    ? total
                    : 0;

                if (!root.TryGetProperty("vulnerabilities", out var vulnsNode))
                {
                    // Jumps to the next feed; the finally block still deletes the temp file, but
                    // UpdateFeedCache is not reached for this feed.
                    continue;
                }

                // One transaction per CVE file covers the record upserts, the match deletes and
                // the match inserts together.
                using var transaction = connection.BeginTransaction();
                var processedInFile = 0;
                foreach (var item in vulnsNode.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!item.TryGetProperty("cve", out var cve))
                    {
                        continue;
                    }

                    var cveId = GetString(cve, "id");
                    if (string.IsNullOrWhiteSpace(cveId))
                    {
                        continue;
                    }

                    var sourceIdentifier = GetString(cve, "sourceIdentifier");
                    var published = GetString(cve, "published");
                    var lastModified = GetString(cve, "lastModified");
                    var vulnStatus = GetString(cve, "vulnStatus");
                    var description = TryGetEnglishDescription(cve);
                    // Scores stay null and severities empty when a CVSS version is absent;
                    // NullIfNull and NullIfEmpty turn both into database NULLs.
                    var (v31Score, v31Severity, v30Score, v30Severity, v2Score, v2Severity) = ParseCvss(cve);

                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // Upsert keyed on CveId, so the "modified" feed can overwrite CVEs first
                        // loaded from a year feed.
                        command.CommandText = @"INSERT INTO CveRecords (
  CveId, SourceIdentifier, PublishedUtc, LastModifiedUtc, VulnerabilityStatus, Description,
  CvssV31BaseScore, CvssV31BaseSeverity, CvssV30BaseScore, CvssV30BaseSeverity, CvssV2BaseScore, CvssV2Severity, ImportedAtUtc
)
VALUES (
  @cveId, @sourceIdentifier, @publishedUtc, @lastModifiedUtc, @vulnerabilityStatus, @description,
  @v31Score, @v31Severity, @v30Score, @v30Severity, @v2Score, @v2Severity, @importedAtUtc
)
ON CONFLICT(CveId) DO UPDATE SET
  SourceIdentifier = excluded.SourceIdentifier,
  PublishedUtc = excluded.PublishedUtc,
  LastModifiedUtc = excluded.LastModifiedUtc,
  VulnerabilityStatus = excluded.VulnerabilityStatus,
  Description = excluded.Description,
  CvssV31BaseScore = excluded.CvssV31BaseScore,
  CvssV31BaseSeverity = excluded.CvssV31BaseSeverity,
  CvssV30BaseScore = excluded.CvssV30BaseScore,
  CvssV30BaseSeverity = excluded.CvssV30BaseSeverity,
  CvssV2BaseScore = excluded.CvssV2BaseScore,
  CvssV2Severity = excluded.CvssV2Severity,
  ImportedAtUtc = excluded.ImportedAtUtc;";
                        command.Parameters.AddWithValue("@cveId", cveId);
                        command.Parameters.AddWithValue("@sourceIdentifier", NullIfEmpty(sourceIdentifier));
                        command.Parameters.AddWithValue("@publishedUtc", NullIfEmpty(published));
                        command.Parameters.AddWithValue("@lastModifiedUtc", NullIfEmpty(lastModified));
                        command.Parameters.AddWithValue("@vulnerabilityStatus", NullIfEmpty(vulnStatus));
                        command.Parameters.AddWithValue("@description", NullIfEmpty(description));
                        command.Parameters.AddWithValue("@v31Score", NullIfNull(v31Score));
                        command.Parameters.AddWithValue("@v31Severity", NullIfEmpty(v31Severity));
                        command.Parameters.AddWithValue("@v30Score", NullIfNull(v30Score));
                        command.Parameters.AddWithValue("@v30Severity", NullIfEmpty(v30Severity));
                        command.Parameters.AddWithValue("@v2Score", NullIfNull(v2Score));
                        command.Parameters.AddWithValue("@v2Severity", NullIfEmpty(v2Severity));
                        command.Parameters.AddWithValue("@importedAtUtc", importedAtUtc);
                        command.ExecuteNonQuery();
                        cveCount++;
                        processedInFile++;

                        // CveCpeMatches inserts have no conflict clause, so the old matches for
                        // this CVE are deleted first and then reinserted; without the delete,
                        // every re-import would duplicate them.
                        using var deleteMatches = connection.CreateCommand();
                        deleteMatches.Transaction = transaction;
                        deleteMatches.CommandText = "DELETE FROM CveCpeMatches WHERE CveId = @cveId;";
                        deleteMatches.Parameters.AddWithValue("@cveId", cveId);
                        deleteMatches.ExecuteNonQuery();
                        matchCount += InsertCveCpeMatches(connection, transaction, cveId, cve, importedAtUtc);
                        // Reports every 200 records and on the record whose count equals
                        // totalResults, which keeps progress callbacks rare on files with tens of
                        // thousands of entries.
                        if (processedInFile % 200 == 0 || processedInFile == totalResults)
                        {
                            progress?.Report(BuildCveProgress(feedName, feedIndex, feedCount, processedInFile, totalResults));
                        }
                    }
                }

                transaction.Commit();
                // Sends a final report for this file even when its record count never hit a
                // multiple of 200 or totalResults.
                progress?.Report(BuildCveProgress(feedName, feedIndex, feedCount, processedInFile, totalResults));
            }
            finally
            {
                TryDelete(downloadedFile);
            }

            UpdateFeedCache(feedUri, remoteMeta);
        }

        // Reports 100 percent for the phase and uses the CVE count as both done and total.
        progress?.Report(new NvdSyncProgress("CVE処理中", cveCount, cveCount, 100, ""));
        return (cveCount, matchCount);
    }

    /// <summary>
    /// Places a file's parse progress inside its share of the 50–99 range. For example, with 3
    /// feeds, index 1 has base 50 + floor(50/3) = 66 and span ceil(50/3) = 17; 100 of 200 processed
    /// adds 8, giving 74. The result is clamped to 50–99.
    /// </summary>
    private static NvdSyncProgress BuildCveProgress(string feedName, int feedIndex, int feedCount, int processed, int total)
    {
        var baseProgress = 50 + (int)Math.Floor((feedIndex * 50.0) / feedCount);
        // The span is rounded up and at least 1, so shares may overlap slightly; the clamp on the
        // total keeps the result below 100.
        var spanForThisFile = Math.Max(1, (int)Math.Ceiling(50.0 / feedCount));
        var localProgress = total <= 0
            ? 0
            : (int)Math.Clamp((processed * spanForThisFile) / (double)total, 0, spanForThisFile);
        var totalPercent = Math.Clamp(baseProgress + localProgress, 50, 99);
        return new NvdSyncProgress(
            $"CVE-{feedName} 処理中",
            processed,
            total <= 0 ? processed : total,
            totalPercent,
            "");
    }

    /// <summary>
    /// Uses the same formula as the base in BuildCveProgress, so skip and download reports line up
    /// with that file's parse reports.
    /// </summary>
    private static int GetCveFeedBasePercent(int feedIndex, int feedCount)
    {
        return 50 + (int)Math.Floor((feedIndex * 50.0) / feedCount);
    }

    /// <summary>
    /// For a full import, lists every year from 2002 through the current UTC year, followed by
    /// "modified" so the latest changes are applied last and win over the year data.
    /// </summary>
    private static IReadOnlyList<string> BuildCveFeedNames(bool fullImport)
    {
        if (!fullImport)
        {
            return ["modified"];
        }

        var years = new List<string>();
        for (var year = 2002; year <= DateTime.UtcNow.Year; year++)
        {
            years.Add(year.ToString(CultureInfo.InvariantCulture));
        }

        years.Add("modified");
        return years;
    }

    private static bool IsCpeDictionaryEmpty(SqliteConnection connection)
    {
        return IsTableRowAbsent(connection, "SELECT 1 FROM CpeDictionary LIMIT 1;");
    }

    private static bool IsCveRecordsEmpty(SqliteConnection connection)
    {
        return IsTableRowAbsent(connection, "SELECT 1 FROM CveRecords LIMIT 1;");
    }

    /// <summary>
    /// ExecuteScalar returns null when the query yields no row, so a table with any row reports
    /// false.
    /// </summary>
    private static bool IsTableRowAbsent(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar() is null;
    }

    /// <summary>
    /// Walks configurations[].nodes[] and returns the number of match rows inserted for one CVE; a
    /// CVE with no configurations gets none.
    /// </summary>
    private static int InsertCveCpeMatches(SqliteConnection connection, SqliteTransaction transaction, string cveId, JsonElement cve, string importedAtUtc)
    {
        if (!cve.TryGetProperty("configurations", out var configurationsNode))
        {
            return 0;
        }

        var insertedCount = 0;
        foreach (var configuration in configurationsNode.EnumerateArray())
        {
            if (!configuration.TryGetProperty("nodes", out var nodesNode))
            {
                continue;
            }

            foreach (var node in nodesNode.EnumerateArray())
            {
                insertedCount += InsertMatchesFromNode(connection, transaction, cveId, node, importedAtUtc);
            }
        }

        return insertedCount;
    }

    /// <summary>
    /// Inserts every usable cpeMatch entry of a node, then recurses into its children, so nested
    /// node trees of any depth are flattened into rows for the same CVE.
    /// </summary>
    private static int InsertMatchesFromNode(SqliteConnection connection, SqliteTransaction transaction, string cveId, JsonElement node, string importedAtUtc)
    {
        var insertedCount = 0;

        if (node.TryGetProperty("cpeMatch", out var matchesNode))
        {
            foreach (var match in matchesNode.EnumerateArray())
            {
                var cpe23Uri = GetString(match, "criteria");
                if (string.IsNullOrWhiteSpace(cpe23Uri))
                {
                    continue;
                }

                // Only a JSON true counts as vulnerable; a missing field, false or a string value
                // is stored as 0.
                var vulnerable = match.TryGetProperty("vulnerable", out var vulnerableNode) && vulnerableNode.ValueKind == JsonValueKind.True;
                var versionStartIncluding = GetString(match, "versionStartIncluding");
                var versionStartExcluding = GetString(match, "versionStartExcluding");
                var versionEndIncluding = GetString(match, "versionEndIncluding");
                var versionEndExcluding = GetString(match, "versionEndExcluding");

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = @"INSERT INTO CveCpeMatches (
  CveId, Cpe23Uri, Vulnerable, VersionStartIncluding, VersionStartExcluding, VersionEndIncluding, VersionEndExcluding, ImportedAtUtc
)
VALUES (
  @cveId, @cpe23Uri, @vulnerable, @versionStartIncluding, @versionStartExcluding, @versionEndIncluding, @versionEndExcluding, @importedAtUtc
);";
                command.Parameters.AddWithValue("@cveId", cveId);
                command.Parameters.AddWithValue("@cpe23Uri", cpe23Uri);
                command.Parameters.AddWithValue("@vulnerable", vulnerable ? 1 : 0);
                command.Parameters.AddWithValue("@versionStartIncluding", NullIfEmpty(versionStartIncluding));
                command.Parameters.AddWithValue("@versionStartExcluding", NullIfEmpty(versionStartExcluding));
                command.Parameters.AddWithValue("@versionEndIncluding", NullIfEmpty(versionEndIncluding));
                command.Parameters.AddWithValue("@versionEndExcluding", NullIfEmpty(versionEndExcluding));
                command.Parameters.AddWithValue("@importedAtUtc", importedAtUtc);
                command.ExecuteNonQuery();
                insertedCount++;
            }
        }

        if (node.TryGetProperty("children", out var childrenNode))
        {
            foreach (var childNode in childrenNode.EnumerateArray())
            {
                insertedCount += InsertMatchesFromNode(connection, transaction, cveId, childNode, importedAtUtc);
            }
        }

        return insertedCount;
    }

    /// <summary>
    /// Returns base score and severity for CVSS 3.1, 3.0 and 2 independently; any version may be
    /// missing while the others are present.
    /// </summary>
    private static (double? V31Score, string V31Severity, double? V30Score, string V30Severity, double? V2Score, string V2Severity) ParseCvss(JsonElement cve)
    {
        if (!cve.TryGetProperty("metrics", out var metricsNode))
        {
            return (null, string.Empty, null, string.Empty, null, string.Empty);
        }

        var (v31Score, v31Severity) = ParseCvssMetric(metricsNode, "cvssMetricV31");
        var (v30Score, v30Severity) = ParseCvssMetric(metricsNode, "cvssMetricV30");
        var (v2Score, v2Severity) = ParseCvssMetric(metricsNode, "cvssMetricV2");
        return (v31Score, v31Severity, v30Score, v30Severity, v2Score, v2Severity);
    }

    /// <summary>
    /// Takes only the first metric in the array that has cvssData; later entries are ignored.
    /// </summary>
    private static (double? Score, string Severity) ParseCvssMetric(JsonElement metricsNode, string metricName)
    {
        if (!metricsNode.TryGetProperty(metricName, out var metrics) || metrics.ValueKind != JsonValueKind.Array)
        {
            return (null, string.Empty);
        }

        foreach (var metric in metrics.EnumerateArray())
        {
            if (!metric.TryGetProperty("cvssData", out var cvssData))
            {
                continue;
            }

            double? score = null;
            if (cvssData.TryGetProperty("baseScore", out var scoreNode) && scoreNode.TryGetDouble(out var parsedScore))
            {
                score = parsedScore;
            }

            // Falls back to baseSeverity on the metric object itself when cvssData has none.
            var severity = GetString(cvssData, "baseSeverity");
            if (string.IsNullOrWhiteSpace(severity))
            {
                severity = GetString(metric, "baseSeverity");
            }

            return (score, severity);
        }

        return (null, string.Empty);
    }

    /// <summary>
    /// Returns the value of the first description whose lang is "en", compared without case, or
    /// empty when there is none.
    /// </summary>
    private static string TryGetEnglishDescription(JsonElement cve)
    {
        if (!cve.TryGetProperty("descriptions", out var descriptions))
        {
            return string.Empty;
        }

        foreach (var description in descriptions.EnumerateArray())
        {
            if (GetString(description, "lang").Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                return GetString(description, "value");
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Same lookup as the description, but over titles and for any requested language; returns the
    /// first match.
    /// </summary>
    private static string TryGetTitle(JsonElement cpe, string lang)
    {
        if (!cpe.TryGetProperty("titles", out var titles))
        {
            return string.Empty;
        }

        foreach (var title in titles.EnumerateArray())
        {
            if (GetString(title, "lang").Equals(lang, StringComparison.OrdinalIgnoreCase))
            {
                return GetString(title, "title");
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Never returns null. A missing property gives empty, and a non-string value such as a number
    /// is returned as its JsonElement text, so callers can test with IsNullOrWhiteSpace alone.
    /// </summary>
    private static string GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.ToString();
    }

    /// <summary>
    /// Splits on every colon and reads fields 3, 4 and 5. For example,
    /// "cpe:2.3:a:vendor:product:1.0:*:…" gives vendor "vendor", product "product" and version
    /// "1.0". URIs with fewer than six fields leave all three empty.
    /// </summary>
    private static void ParseCpeUri(string cpe23Uri, out string vendor, out string product, out string version)
    {
        vendor = string.Empty;
        product = string.Empty;
        version = string.Empty;

        var parts = cpe23Uri.Split(':');
        if (parts.Length >= 6)
        {
            vendor = parts[3];
            product = parts[4];
            version = parts[5];
        }
    }

    private static object NullIfEmpty(string value)
    {
        // Whitespace-only strings become NULL too, not just empty ones.
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }

    private static object NullIfNull(double? value)
    {
        return value is null ? DBNull.Value : value.Value;
    }

    private static bool IsRegularFile(TarEntry entry)
    {
        // Both the POSIX and the old V7 regular-file entry types are accepted, since tar archives
        // may use either.
        return entry.EntryType == TarEntryType.RegularFile || entry.EntryType == TarEntryType.V7RegularFile;
    }

    /// <summary>
    /// Streams the response body to a uniquely named temp file and returns its path; the caller
    /// must delete it. Progress is mapped onto basePercent through basePercent + percentSpan.
    /// </summary>
    private async Task<string> DownloadToTempFileAsync(
        HttpClient client,
        Uri uri,
        string phase,
        int basePercent,
        int percentSpan,
        IProgress<NvdSyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Removes leftover *.download files from earlier runs that ended before their finally
        // blocks ran.
        TryCleanupTempFiles();
        var tempPath = Path.Combine(_tempDir, $"{Guid.NewGuid():N}.download");
        // Headers-only completion lets the body be streamed instead of buffered; retries apply
        // only to getting the response, not to a failure mid-body.
        using var response = await SendWithRetryAsync(client, uri, cancellationToken);

        // A missing Content-Length gives 0, which pins the computed percent at basePercent for the
        // whole download.
        var totalBytes = response.Content.Headers.ContentLength ?? 0L;
        await using var networkStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 128, true);

        var buffer = new byte[1024 * 128];
        long downloadedBytes = 0;
        // Starting at -2 makes the first computed percent count as a change.
        var lastReportedPercent = -2;
        var speedWindow = Stopwatch.StartNew();
        long speedWindowBytes = 0;
        var estimatedBytesPerSec = 0.0;
        var speedReportTimer = Stopwatch.StartNew();

        while (true)
        {
            var read = await networkStream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            downloadedBytes += read;
            speedWindowBytes += read;

            // Example: basePercent 0, span 20, 50 MB of 100 MB downloaded gives 0 + 10 = 10
            // percent.
            var percent = totalBytes <= 0
                ? basePercent
                : basePercent + (int)Math.Clamp((downloadedBytes * percentSpan) / (double)totalBytes, 0, percentSpan);
            // Only considers reporting when the percent moved; the speed sample below is taken
            // only inside this branch.
            if (percent != lastReportedPercent && (percent == basePercent + percentSpan || percent - lastReportedPercent >= 1))
            {
                if (speedWindow.Elapsed >= TimeSpan.FromSeconds(1))
                {
                    var sampleBytesPerSec = speedWindowBytes / Math.Max(speedWindow.Elapsed.TotalSeconds, 0.001);
                    // Smooths the speed with weights 0.7 old and 0.3 new. For example, an estimate
                    // of 1000 B/s and a sample of 2000 B/s give 1300 B/s. The first sample is
                    // taken as is.
                    estimatedBytesPerSec = estimatedBytesPerSec <= 0
                        ? sampleBytesPerSec
                        : (estimatedBytesPerSec * 0.7) + (sampleBytesPerSec * 0.3);
                    speedWindow.Restart();
                    speedWindowBytes = 0;
                }

                // Throttles reports to one per 300 ms, except that reaching the end of the span is
                // always reported. lastReportedPercent moves only when a report is actually sent.
                if (speedReportTimer.Elapsed >= TimeSpan.FromMilliseconds(300) || percent == basePercent + percentSpan)
                {
                    progress?.Report(CreateDownloadProgress(phase, downloadedBytes, totalBytes, basePercent, percentSpan, estimatedBytesPerSec));
                    lastReportedPercent = percent;
                    speedReportTimer.Restart();
                }
            }
        }

        return tempPath;
    }

    /// <summary>
    /// Byte counts are passed as the processed and total values, clipped to int by ToSafeInt. The
    /// percent is capped at 99 so only the final report of UpdateAsync shows 100.
    /// </summary>
    private static NvdSyncProgress CreateDownloadProgress(string phase, long downloadedBytes, long totalBytes, int basePercent, int percentSpan, double speedBytesPerSec)
    {
        var processed = ToSafeInt(downloadedBytes);
        var total = totalBytes > 0 ? ToSafeInt(totalBytes) : 0;
        var percent = basePercent;
        if (totalBytes > 0 && percentSpan > 0)
        {
            percent += (int)Math.Clamp((downloadedBytes * percentSpan) / (double)totalBytes, 0, percentSpan);
        }

        var speedText = ByteSizeFormatter.Format(speedBytesPerSec) + "/s";
        return new NvdSyncProgress(
            phase,
            processed,
            total,
            Math.Clamp(percent, 0, 99),
            speedText);
    }

    /// <summary>
    /// Negative values become 0 and values at or above int.MaxValue become int.MaxValue, so
    /// multi-gigabyte counts don't wrap.
    /// </summary>
    private static int ToSafeInt(long value)
    {
        if (value <= 0)
        {
            return 0;
        }

        return value >= int.MaxValue ? int.MaxValue : (int)value;
    }

    /// <summary>
    /// Errors are swallowed so cleanup in finally blocks can't replace the exception that is
    /// already propagating.
    /// </summary>
    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
        }
    }

    private void TryCleanupTempFiles()
    {
        try
        {
            foreach (var filePath in Directory.EnumerateFiles(_tempDir, "*.download"))
            {
                TryDelete(filePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when the table already has data, remote metadata exists, and a cached
    /// entry for the same URI matches. When both sides have a sha256, the hash decides alone;
    /// lastModifiedDate is compared only if a hash is missing on either side.
    /// </summary>
    private bool TryGetSkipReason(Uri feedUri, FeedMeta? remoteMeta, bool hasExistingData, out string reason)
    {
        reason = string.Empty;
        if (!hasExistingData || remoteMeta is null)
        {
            return false;
        }

        if (!_feedCache.TryGetValue(feedUri.AbsoluteUri, out var cached))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(remoteMeta.Sha256) && !string.IsNullOrWhiteSpace(cached.Sha256))
        {
            if (string.Equals(cached.Sha256, remoteMeta.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"unchanged (sha256={ShortHash(remoteMeta.Sha256)}, lastModified={NormalizeMetaValue(remoteMeta.LastModified)})";
                return true;
            }

            // Differing hashes force a download even if lastModifiedDate is equal.
            return false;
        }

        if (!string.IsNullOrWhiteSpace(remoteMeta.LastModified) && !string.IsNullOrWhiteSpace(cached.LastModified))
        {
            if (string.Equals(cached.LastModified, remoteMeta.LastModified, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"unchanged (lastModified={NormalizeMetaValue(remoteMeta.LastModified)})";
                return true;
            }
        }

        return false;
    }

    private static string NormalizeMetaValue(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    private static string ShortHash(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        var trimmed = value.Trim();
        // Shortens the hash to its first 12 characters so the skip message stays readable.
        return trimmed.Length <= 12 ? trimmed : trimmed[..12];
    }

    /// <summary>
    /// No metadata means nothing is recorded, so that feed can never be skipped on the next run.
    /// </summary>
    private void UpdateFeedCache(Uri feedUri, FeedMeta? remoteMeta)
    {
        if (remoteMeta is null)
        {
            return;
        }

        _feedCache[feedUri.AbsoluteUri] = new FeedCacheEntry
        {
            Sha256 = remoteMeta.Sha256,
            LastModified = remoteMeta.LastModified,
            Size = remoteMeta.Size,
        };
    }

    /// <summary>
    /// Tries each candidate metadata URI in order and returns the first one that parses; null when
    /// none does.
    /// </summary>
    private async Task<FeedMeta?> TryGetRemoteFeedMetaAsync(HttpClient client, Uri feedUri, CancellationToken cancellationToken)
    {
        var candidates = BuildMetaCandidateUris(feedUri);
        foreach (var candidate in candidates)
        {
            var raw = await TryDownloadOptionalTextAsync(client, candidate, cancellationToken);
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var meta = ParseFeedMeta(raw);
            if (meta is not null)
            {
                return meta;
            }
        }

        return null;
    }

    /// <summary>
    /// Yields "&lt;feed&gt;.meta" first, then the feed path with its .json.gz, .tar.gz or .gz
    /// suffix replaced by .meta. For example, ".../nvdcpe-2.0.tar.gz" yields
    /// ".../nvdcpe-2.0.tar.gz.meta", then ".../nvdcpe-2.0.meta". The set drops a second URI equal
    /// to the first.
    /// </summary>
    private static IEnumerable<Uri> BuildMetaCandidateUris(Uri feedUri)
    {
        var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var appendedMetaUri = new Uri(feedUri.AbsoluteUri + ".meta");
        if (yielded.Add(appendedMetaUri.AbsoluteUri))
        {
            yield return appendedMetaUri;
        }

        var path = feedUri.AbsolutePath;
        string? replacedPath = null;
        // Longer suffixes are tested first so ".json.gz" is not cut to ".json" by the plain ".gz"
        // case.
        if (path.EndsWith(".json.gz", StringComparison.OrdinalIgnoreCase))
        {
            replacedPath = path[..^8] + ".meta";
        }
        else if (path.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            replacedPath = path[..^7] + ".meta";
        }
        else if (path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            replacedPath = path[..^3] + ".meta";
        }

        if (!string.IsNullOrWhiteSpace(replacedPath))
        {
            // UriBuilder keeps scheme, host, port and query, so only the path changes.
            var ub = new UriBuilder(feedUri)
            {
                Path = replacedPath,
            };
            var replacedUri = ub.Uri;
            if (yielded.Add(replacedUri.AbsoluteUri))
            {
                yield return replacedUri;
            }
        }
    }

    /// <summary>
    /// Metadata is optional: a 404, a non-retryable status, exhausted retries, or any other
    /// exception, including cancellation raised during the request, yields null rather than failing
    /// the sync.
    /// </summary>
    private static async Task<string?> TryDownloadOptionalTextAsync(HttpClient client, Uri uri, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    if (!ShouldRetry(response.StatusCode) || attempt >= MaxRetryCount)
                    {
                        return null;
                    }

                    await Task.Delay(GetRetryDelay(response.Headers.RetryAfter, attempt), cancellationToken);
                    attempt++;
                    continue;
                }

                // Reads the body only on success; the using disposes the response on every path.
                return await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (HttpRequestException) when (attempt < MaxRetryCount)
            {
                await Task.Delay(GetRetryDelay(null, attempt), cancellationToken);
                attempt++;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < MaxRetryCount)
            {
                await Task.Delay(GetRetryDelay(null, attempt), cancellationToken);
                attempt++;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Parses "key: value" lines, splitting on the first colon, so values such as timestamps keep
    /// their own colons. Keys are matched without case, and a later duplicate key overwrites an
    /// earlier one.
    /// </summary>
    private static FeedMeta? ParseFeedMeta(string content)
    {
        string? sha256 = null;
        string? lastModified = null;
        string? size = null;

        using var reader = new StringReader(content);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var separator = line.IndexOf(':');
            // Lines with no colon, or a colon in the first position, have no key and are skipped.
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            var value = line[(separator + 1)..].Trim();
            if (key.Equals("sha256", StringComparison.OrdinalIgnoreCase))
            {
                sha256 = value;
            }
            else if (key.Equals("lastModifiedDate", StringComparison.OrdinalIgnoreCase))
            {
                lastModified = value;
            }
            else if (key.Equals("size", StringComparison.OrdinalIgnoreCase))
            {
                size = value;
            }
        }

        // Metadata with neither a hash nor a modification date can't be compared, so it counts as
        // absent; size alone is not enough.
        if (string.IsNullOrWhiteSpace(sha256) && string.IsNullOrWhiteSpace(lastModified))
        {
            return null;
        }

        return new FeedMeta
        {
            Sha256 = sha256 ?? string.Empty,
            LastModified = lastModified ?? string.Empty,
            Size = size ?? string.Empty,
        };
    }

    private static Dictionary<string, FeedCacheEntry> LoadFeedCache(string cachePath)
    {
        try
        {
            if (!File.Exists(cachePath))
            {
                return new Dictionary<string, FeedCacheEntry>(StringComparer.OrdinalIgnoreCase);
            }

            var raw = File.ReadAllText(cachePath);
            var map = JsonSerializer.Deserialize<Dictionary<string, FeedCacheEntry>>(raw);
            // The deserializer produces a case-sensitive map, so it is copied into an
            // OrdinalIgnoreCase map to match the lookups by absolute URI.
            return map is null
                ? new Dictionary<string, FeedCacheEntry>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, FeedCacheEntry>(map, StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, FeedCacheEntry>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Write failures are ignored; the only effect is that the next run may download feeds it could
    /// have skipped.
    /// </summary>
    private static void SaveFeedCache(string cachePath, Dictionary<string, FeedCacheEntry> cache)
    {
        try
        {
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions
            {
                WriteIndented = true,
            });
            File.WriteAllText(cachePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns a successful response that the caller must dispose. Retryable statuses, network
    /// errors and timeouts are retried with delays from GetRetryDelay; the last failure is thrown.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithRetryAsync(HttpClient client, Uri uri, CancellationToken cancellationToken)
    {
        var attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            HttpResponseMessage? response = null;
            try
            {
                response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                // Non-retryable statuses, or retryable ones once the retries run out, are turned
                // into an HttpRequestException after the response is disposed.
                if (!ShouldRetry(response.StatusCode) || attempt >= MaxRetryCount)
                {
                    var statusCode = response.StatusCode;
                    var reason = response.ReasonPhrase;
                    response.Dispose();
                    throw new HttpRequestException(
                        $"Request failed with status code {(int)statusCode} ({reason ?? statusCode.ToString()}).");
                }

                // The delay is read from the Retry-After header before the response is disposed.
                var retryDelay = GetRetryDelay(response.Headers.RetryAfter, attempt);
                response.Dispose();
                await Task.Delay(retryDelay, cancellationToken);
                attempt++;
                continue;
            }
            catch (HttpRequestException) when (attempt < MaxRetryCount && response is null)
            {
                response?.Dispose();
                await Task.Delay(GetRetryDelay(null, attempt), cancellationToken);
                attempt++;
                continue;
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < MaxRetryCount)
            {
                response?.Dispose();
                await Task.Delay(GetRetryDelay(null, attempt), cancellationToken);
                attempt++;
                continue;
            }
            catch
            {
                response?.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// 429, 408 and every 5xx status are retried; the named 5xx codes are already covered by the
    /// range check at the end.
    /// </summary>
    private static bool ShouldRetry(HttpStatusCode statusCode)
    {
        return statusCode == HttpStatusCode.TooManyRequests ||
               statusCode == HttpStatusCode.RequestTimeout ||
               statusCode == HttpStatusCode.BadGateway ||
               statusCode == HttpStatusCode.ServiceUnavailable ||
               statusCode == HttpStatusCode.GatewayTimeout ||
               (int)statusCode >= 500;
    }

    /// <summary>
    /// A positive Retry-After delta or a future Retry-After date wins, capped at two minutes.
    /// Otherwise the backoff is 5 × 2^attempt seconds, for example 5, 10, 20, 40, 80, then 160
    /// capped to 120.
    /// </summary>
    private static TimeSpan GetRetryDelay(RetryConditionHeaderValue? retryAfter, int attempt)
    {
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta <= MaxRetryDelay ? delta : MaxRetryDelay;
        }

        if (retryAfter?.Date is { } date)
        {
            var delayFromDate = date - DateTimeOffset.UtcNow;
            if (delayFromDate > TimeSpan.Zero)
            {
                return delayFromDate <= MaxRetryDelay ? delayFromDate : MaxRetryDelay;
            }
        }

        var exponent = Math.Min(attempt, 6);
        return TimeSpan.FromSeconds(Math.Min(DefaultRetryDelay.TotalSeconds * Math.Pow(2, exponent), MaxRetryDelay.TotalSeconds));
    }

    /// <summary>
    /// Values parsed from a remote .meta file; Size is stored but plays no part in the skip
    /// decision.
    /// </summary>
    private sealed class FeedMeta
    {
        public string Sha256 { get; set; } = string.Empty;
        public string LastModified { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serialized form of a feed's last applied metadata in feed-cache.json, with the same fields
    /// as FeedMeta.
    /// </summary>
    private sealed class FeedCacheEntry
    {
        public string Sha256 { get; set; } = string.Empty;
        public string LastModified { get; set; } = string.Empty;
        public string Size { get; set; } = string.Empty;
    }
}
