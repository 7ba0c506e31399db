/*
 * Matches a device's latest software inventory against a local CPE dictionary in SQLite and counts
 * the CVEs whose version ranges cover each installed version. RefreshMatchesForDevice drives a
 * run: BuildMatches builds one MatchingCache, reads the inventory, calls EvaluateBestCpeWithCache
 * for each item and counts CVEs through GetCveCount, then PersistRun stores the matched and
 * unmatched rows under a new run id. Evaluation tries a manual mapping first. Otherwise it narrows
 * candidates by a publisher-to-vendor link or by vendor and product substring ranking, removes
 * denied vendors, and accepts only a text match whose version also fits. The Get methods read back
 * the newest stored run, while the manual-mapping methods write the user tables that later runs
 * consult. Every public method that touches the database opens its own connection, so the cache
 * lives for one run only.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using AssetCollector.Models;
using AssetCollector.ViewModels;

namespace AssetCollector.Services;

/// <summary>
/// Holds only the connection string; the nested types below are either row types handed to callers
/// or working data for a single matching run.
/// </summary>
internal sealed class SoftwareCveMatchRepository
{
    /// <summary>
    /// Result of RankProductsForKnownVendor for one dictionary product. Score is the normalized
    /// product length for a direct containment hit, or half of it for a title hit, while
    /// MatchedChars is always the full normalized product length and serves as the first
    /// tie-breaker.
    /// </summary>
    private readonly struct ProductRanking
    {
        public string Product { get; }
        public int Score { get; }
        public int MatchedChars { get; }

        public ProductRanking(string product, int score, int matchedChars)
        {
            Product = product;
            Score = score;
            MatchedChars = matchedChars;
        }
    }

    /// <summary>
    /// Built once from the database path; each method opens and disposes a fresh connection with
    /// it, so no connection is held between calls.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Takes the DatabasePath from Paths.FromBaseDirectory and keeps only the connection string; no
    /// connection is opened here.
    /// </summary>
    public SoftwareCveMatchRepository()
    {
        var paths = Paths.FromBaseDirectory();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = paths.DatabasePath
        };
        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Runs a full matching pass over the device's newest inventory, stores it as a new run and
    /// returns the kept matches. Automatic vendor/product suggestions are written during
    /// BuildMatches, before PersistRun opens its transaction, so they stay in the database even if
    /// persisting the run fails.
    /// </summary>
    public IReadOnlyList<SoftwareCveMatchRow> RefreshMatchesForDevice(
        string deviceId,
        int maxRows = 200,
        IProgress<SoftwareMatchProgress>? progress = null)
    {
        // One connection serves the whole run, so the cache's lazy loads and the suggestion writes
        // inside BuildMatches go through it as well.
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var buildResult = BuildMatches(connection, deviceId, progress);
        var matches = buildResult.Matches;
        // Most CVEs first; equal counts fall back to a case-insensitive name order, so rows with
        // zero CVEs end up in alphabetical order at the bottom.
        matches.Sort((left, right) =>
        {
            var cveCmp = right.CveCount.CompareTo(left.CveCount);
            if (cveCmp != 0)
            {
                return cveCmp;
            }

            return string.Compare(left.SoftwareName, right.SoftwareName, StringComparison.OrdinalIgnoreCase);
        });

        // Only the matched list is trimmed, and every unmatched item still goes to PersistRun. A
        // maxRows of 0 clears the whole list, and a negative maxRows reaches RemoveRange with a
        // negative index, which throws ArgumentOutOfRangeException.
        if (matches.Count > maxRows)
        {
            matches.RemoveRange(maxRows, matches.Count - maxRows);
        }

        // PersistRun stores only the trimmed matches, so GetLatestMatchesForDevice later returns
        // at most maxRows rows for this run.
        PersistRun(connection, deviceId, matches, buildResult.Unmatched);
        return ToViewRows(matches);
    }

    /// <summary>
    /// Combines the exact CPE with every version of the same vendor/product, then keeps rows whose
    /// version range or CPE version includes the software version. A CVE is listed only once. A
    /// maxRows of 0 or less removes the SQL limit; the limit is applied before the version filter,
    /// so fewer rows than maxRows may come back. An empty software version is taken from
    /// softwareName, as the matching run does.
    /// </summary>
    public IReadOnlyList<CveMatchDetailRow> GetCvesForCpe(string cpe23Uri, string softwareVersion, int maxRows = 300, string softwareName = "")
    {
        // Only the version part of the signature is kept: for name "Example Editor 2.1" and an
        // empty version this yields "2.1", the same version BuildMatches used when it counted
        // CVEs.
        softwareVersion = ExtractSoftwareSignature(new SoftwareEntry(softwareName, softwareVersion, string.Empty)).Version;
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // For "cpe:2.3:a:example:editor:2.1:*:*:*:*:*:*:*" the family pattern is
        // "cpe:2.3:a:example:editor:%", so CVE rows recorded against any version of that product
        // are read and then filtered by version below.
        var familyPattern = BuildCpeFamilyPattern(cpe23Uri);
        var rows = new List<CveMatchDetailRow>();

        using var command = connection.CreateCommand();
        // The two SQL texts differ only in the LIMIT clause. Severity and score fall back from
        // CVSS v3.1 to v3.0 to v2 and end at 'UNKNOWN' and 0; rows sort by that score, with the
        // later PublishedUtc first on ties.
        command.CommandText = maxRows > 0
            ? """
            SELECT
              c.CveId,
              IFNULL(c.CvssV31BaseSeverity, IFNULL(c.CvssV30BaseSeverity, IFNULL(c.CvssV2Severity, 'UNKNOWN'))) AS Severity,
              IFNULL(c.CvssV31BaseScore, IFNULL(c.CvssV30BaseScore, IFNULL(c.CvssV2BaseScore, 0))) AS Score,
              IFNULL(c.PublishedUtc, ''),
              IFNULL(c.Description, ''),
              IFNULL(m.VersionStartIncluding, ''),
              IFNULL(m.VersionStartExcluding, ''),
              IFNULL(m.VersionEndIncluding, ''),
              IFNULL(m.VersionEndExcluding, ''),
              IFNULL(m.Cpe23Uri, '')
            FROM CveCpeMatches m
            INNER JOIN CveRecords c ON c.CveId = m.CveId
            WHERE (m.Cpe23Uri = @exactPattern OR (@familyPattern <> '' AND m.Cpe23Uri LIKE @familyPattern))
              AND m.Vulnerable = 1
            ORDER BY Score DESC, c.PublishedUtc DESC
            LIMIT @maxRows;
            """
            : """
            SELECT
              c.CveId,
              IFNULL(c.CvssV31BaseSeverity, IFNULL(c.CvssV30BaseSeverity, IFNULL(c.CvssV2Severity, 'UNKNOWN'))) AS Severity,
              IFNULL(c.CvssV31BaseScore, IFNULL(c.CvssV30BaseScore, IFNULL(c.CvssV2BaseScore, 0))) AS Score,
              IFNULL(c.PublishedUtc, ''),
              IFNULL(c.Description, ''),
              IFNULL(m.VersionStartIncluding, ''),
              IFNULL(m.VersionStartExcluding, ''),
              IFNULL(m.VersionEndIncluding, ''),
              IFNULL(m.VersionEndExcluding, ''),
              IFNULL(m.Cpe23Uri, '')
            FROM CveCpeMatches m
            INNER JOIN CveRecords c ON c.CveId = m.CveId
            WHERE (m.Cpe23Uri = @exactPattern OR (@familyPattern <> '' AND m.Cpe23Uri LIKE @familyPattern))
              AND m.Vulnerable = 1
            ORDER BY Score DESC, c.PublishedUtc DESC;
            """;
        // SQLite's LIKE compares ASCII letters without regard to case and treats an underscore in
        // the vendor or product as a one-character wildcard, so the family branch can reach more
        // rows than the exact branch.
        command.Parameters.AddWithValue("@exactPattern", cpe23Uri);
        command.Parameters.AddWithValue("@familyPattern", familyPattern);
        // The @maxRows parameter is bound only when the chosen SQL text contains it.
        if (maxRows > 0)
        {
            command.Parameters.AddWithValue("@maxRows", maxRows);
        }

        using var reader = command.ExecuteReader();
        // One CVE can be linked through several CPE rows of the family; the set keeps the first
        // in-range one and compares ids ignoring case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var cveId = reader.GetString(0);
            // The version slot of the row's own CPE is passed alongside the four range bounds; how
            // they combine is decided by VersionRangeMatcher.
            var matched = VersionRangeMatcher.IsSoftwareVersionInRange(
                softwareVersion,
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                ExtractVersionFromCpe23Uri(reader.GetString(9)));
            // The range test runs before deduplication, so a CVE whose first row is out of range
            // can still be listed through a later row that covers the version.
            if (!matched)
            {
                continue;
            }

            if (!seen.Add(cveId))
            {
                continue;
            }

            // Columns 1 to 4 hold the fallback severity, the fallback score, the publication date
            // and the description, each '' or 0 when missing in the record.
            rows.Add(new CveMatchDetailRow(
                cveId,
                reader.GetString(1),
                reader.GetDouble(2),
                reader.GetString(3),
                reader.GetString(4)));
        }

        return rows;
    }

    private static string BuildCpeFamilyPattern(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return string.Empty;
        }

        var parts = cpe23Uri.Split(':');
        if (parts.Length < 5)
        {
            return string.Empty;
        }

        // Keep vendor/product fixed, allow any version/update.
        return $"cpe:2.3:{parts[2]}:{parts[3]}:{parts[4]}:%";
    }

    /// <summary>
    /// Returns the sixth colon-separated field, the version slot of a CPE 2.3 string, e.g. "2.1"
    /// from "cpe:2.3:a:example:editor:2.1:*:*:*:*:*:*:*", or empty when the string has fewer than
    /// six fields.
    /// </summary>
    private static string ExtractVersionFromCpe23Uri(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return string.Empty;
        }

        var parts = cpe23Uri.Split(':');
        if (parts.Length < 6)
        {
            return string.Empty;
        }

        return parts[5];
    }

    /// <summary>
    /// Reads back the newest stored run for the device instead of recomputing it, and returns an
    /// empty list when the device has never been matched. The rows were already trimmed to maxRows
    /// when the run was stored.
    /// </summary>
    public IReadOnlyList<SoftwareCveMatchRow> GetLatestMatchesForDevice(string deviceId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var runId = GetLatestRunId(connection, deviceId);
        if (string.IsNullOrWhiteSpace(runId))
        {
            return Array.Empty<SoftwareCveMatchRow>();
        }

        var rows = new List<SoftwareCveMatchRow>();

        using var command = connection.CreateCommand();
        // Uses the same ordering keys as RefreshMatchesForDevice: CVE count descending, then
        // software name.
        command.CommandText =
            """
            SELECT SoftwareName, IFNULL(SoftwareVersion, ''), IFNULL(Publisher, ''), Cpe23Uri, CveCount
            FROM SoftwareCpeMatches
            WHERE RunId = @runId
            ORDER BY CveCount DESC, SoftwareName;
            """;
        command.Parameters.AddWithValue("@runId", runId);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new SoftwareCveMatchRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetInt32(4)));
        }

        return rows;
    }

    /// <summary>
    /// Counts the same distinct name, version and publisher triples that GetSoftware returns for
    /// the newest collection, so the figure equals the number of items a matching run would
    /// process. A device without collections yields 0, because the subquery gives NULL and no
    /// CollectionId equals NULL.
    /// </summary>
    public int CountLatestSoftwareForDevice(string deviceId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            WITH latest_collection AS (
              SELECT CollectionId
              FROM Collections
              WHERE DeviceId = @deviceId
              ORDER BY CollectedAtUtc DESC
              LIMIT 1
            )
            SELECT COUNT(*)
            FROM (
              SELECT DISTINCT s.Name, IFNULL(s.Version, ''), IFNULL(s.Publisher, '')
              FROM Software s
              WHERE s.CollectionId = (SELECT CollectionId FROM latest_collection)
                AND IFNULL(s.Name, '') <> ''
            );
            """;
        command.Parameters.AddWithValue("@deviceId", deviceId);

        // COUNT(*) comes back from SQLite as a 64-bit integer, which is why the pattern targets
        // long before narrowing to int.
        return command.ExecuteScalar() is long count ? (int)count : 0;
    }

    /// <summary>
    /// Exposes the deduplicated inventory a matching run would use, in name order, without
    /// evaluating any CPEs.
    /// </summary>
    public IReadOnlyList<SoftwareInventoryRow> GetLatestSoftwareInventoryForDevice(string deviceId)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        return GetSoftware(connection, deviceId)
            .Select(s => new SoftwareInventoryRow(s.Name, s.Version, s.Publisher))
            .ToList();
    }

    /// <summary>
    /// Returns the stored miss reasons of the newest run in name order. A maxRows of 0 or less
    /// drops the limit, and a device without any run gives an empty list.
    /// </summary>
    public IReadOnlyList<SoftwareCpeUnmatchedRow> GetLatestUnmatchedForDevice(string deviceId, int maxRows = 500)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var runId = GetLatestRunId(connection, deviceId);
        if (string.IsNullOrWhiteSpace(runId))
        {
            return Array.Empty<SoftwareCpeUnmatchedRow>();
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            maxRows > 0
                ? """
                  SELECT
                    SoftwareName,
                    IFNULL(SoftwareVersion, ''),
                    IFNULL(Publisher, ''),
                    ReasonCode,
                    IFNULL(ReasonDetail, ''),
                    CandidateCount,
                    CoreTokenCandidateCount,
                    VersionMismatchCandidateCount,
                    WildcardVersionCandidateCount,
                    IFNULL(TopCandidateCpe23Uri, ''),
                    IFNULL(TopCandidateVersion, ''),
                    TopCandidateScore
                  FROM SoftwareCpeUnmatchedReasons
                  WHERE RunId = @runId
                  ORDER BY SoftwareName
                  LIMIT @maxRows;
                  """
                : """
                  SELECT
                    SoftwareName,
                    IFNULL(SoftwareVersion, ''),
                    IFNULL(Publisher, ''),
                    ReasonCode,
                    IFNULL(ReasonDetail, ''),
                    CandidateCount,
                    CoreTokenCandidateCount,
                    VersionMismatchCandidateCount,
                    WildcardVersionCandidateCount,
                    IFNULL(TopCandidateCpe23Uri, ''),
                    IFNULL(TopCandidateVersion, ''),
                    TopCandidateScore
                  FROM SoftwareCpeUnmatchedReasons
                  WHERE RunId = @runId
                  ORDER BY SoftwareName;
                  """;
        command.Parameters.AddWithValue("@runId", runId);
        if (maxRows > 0)
        {
            command.Parameters.AddWithValue("@maxRows", maxRows);
        }

        var rows = new List<SoftwareCpeUnmatchedRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new SoftwareCpeUnmatchedRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt32(5),
                reader.GetInt32(6),
                reader.GetInt32(7),
                reader.GetInt32(8),
                reader.GetString(9),
                reader.GetString(10),
                reader.GetInt32(11)));
        }

        return rows;
    }

    /// <summary>
    /// Report returned by DiagnoseSoftware: the raw entry, the vendor, product and version derived
    /// from it, the evaluation's chosen CPE or its reason, and the candidate list that was
    /// examined.
    /// </summary>
    internal sealed class SoftwareCpeDiagnosis
    {
        public string SoftwareName { get; }
        public string SoftwareVersion { get; }
        public string Publisher { get; }
        public string DetectedVendor { get; }
        public string DetectedProduct { get; }
        public string DetectedVersion { get; }
        public string MatchedCpe23Uri { get; }
        public int MatchedScore { get; }
        public string ReasonCode { get; }
        public string ReasonDetail { get; }
        public int CandidateCount { get; }
        public int CoreTokenCandidateCount { get; }
        public int VersionMismatchCandidateCount { get; }
        public int WildcardVersionCandidateCount { get; }
        public string TopCandidateCpe23Uri { get; }
        public string TopCandidateVersion { get; }
        public int TopCandidateScore { get; }
        public IReadOnlyList<SoftwareCpeDiagnosisCandidate> Candidates { get; }

        public SoftwareCpeDiagnosis(
            string softwareName,
            string softwareVersion,
            string publisher,
            string detectedVendor,
            string detectedProduct,
            string detectedVersion,
            string matchedCpe23Uri,
            int matchedScore,
            string reasonCode,
            string reasonDetail,
            int candidateCount,
            int coreTokenCandidateCount,
            int versionMismatchCandidateCount,
            int wildcardVersionCandidateCount,
            string topCandidateCpe23Uri,
            string topCandidateVersion,
            int topCandidateScore,
            IReadOnlyList<SoftwareCpeDiagnosisCandidate> candidates)
        {
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            Publisher = publisher;
            DetectedVendor = detectedVendor;
            DetectedProduct = detectedProduct;
            DetectedVersion = detectedVersion;
            MatchedCpe23Uri = matchedCpe23Uri;
            MatchedScore = matchedScore;
            ReasonCode = reasonCode;
            ReasonDetail = reasonDetail;
            CandidateCount = candidateCount;
            CoreTokenCandidateCount = coreTokenCandidateCount;
            VersionMismatchCandidateCount = versionMismatchCandidateCount;
            WildcardVersionCandidateCount = wildcardVersionCandidateCount;
            TopCandidateCpe23Uri = topCandidateCpe23Uri;
            TopCandidateVersion = topCandidateVersion;
            TopCandidateScore = topCandidateScore;
            Candidates = candidates;
        }
    }

    /// <summary>
    /// One row of the diagnostic candidate list; VersionRelation holds a GetVersionRelation label
    /// such as "exact", "prefix" or "mismatch".
    /// </summary>
    internal sealed class SoftwareCpeDiagnosisCandidate
    {
        public string Cpe23Uri { get; }
        public string Vendor { get; }
        public string Product { get; }
        public string Version { get; }
        public int NameVendorScore { get; }
        public int TotalScore { get; }
        public bool HasCoreToken { get; }
        public string VersionRelation { get; }

        public SoftwareCpeDiagnosisCandidate(
            string cpe23Uri,
            string vendor,
            string product,
            string version,
            int nameVendorScore,
            int totalScore,
            bool hasCoreToken,
            string versionRelation)
        {
            Cpe23Uri = cpe23Uri;
            Vendor = vendor;
            Product = product;
            Version = version;
            NameVendorScore = nameVendorScore;
            TotalScore = totalScore;
            HasCoreToken = hasCoreToken;
            VersionRelation = versionRelation;
        }
    }

    /// <summary>
    /// Product ranking handed to callers by GetProductCandidatesForVendor, copying ProductRanking's
    /// product, matched length and score.
    /// </summary>
    internal sealed class ProductCandidateDiagnostic
    {
        public string Product { get; }
        public int MatchedChars { get; }
        public int Score { get; }

        public ProductCandidateDiagnostic(string product, int matchedChars, int score)
        {
            Product = product;
            MatchedChars = matchedChars;
            Score = score;
        }
    }

    /// <summary>
    /// Explains how one software entry would be matched without storing anything. It lists the
    /// candidate rows and, separately, runs EvaluateBestCpe, which reloads mappings and denials
    /// without a cache.
    /// </summary>
    public SoftwareCpeDiagnosis DiagnoseSoftware(
        string softwareName,
        string softwareVersion,
        string publisher,
        int maxCandidates = 20)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Null arguments become empty strings, so the entry looks like one read from the
        // inventory, where the query's IFNULL already turned NULL version and publisher into ''.
        var software = new SoftwareEntry(
            softwareName ?? string.Empty,
            softwareVersion ?? string.Empty,
            publisher ?? string.Empty);
        // The candidates come from the same source the evaluation below uses: a range-only manual
        // mapping, then a known publisher vendor, then the generic query.
        var signature = ExtractSoftwareSignature(software);
        // The publisher-to-vendor lookup here only chooses which candidate source to list;
        // EvaluateBestCpe repeats the same lookup with its own reads.
        var publisherVendorMappings = LoadPublisherVendorMappings(connection);
        var knownCpeVendor = TryGetKnownCpeVendor(software.Publisher, publisherVendorMappings);
        var manualMapping = FindEffectiveManualMapping(LoadManualSoftwareMappings(connection), software);

        // Mirrors the branch in EvaluateBestCpeWithCache, except that the listed candidates are
        // not filtered by publisher denials.
        var candidates = manualMapping is not null && string.IsNullOrWhiteSpace(manualMapping.CpeVersion)
            ? QueryCandidatesForFixedVendorProduct(connection, manualMapping, null)
            : knownCpeVendor is not null
                ? QueryCandidatesForKnownVendor(connection, knownCpeVendor, signature, software.Name, null)
                : QueryCandidates(connection, signature, software.Name, software.Publisher);
        // Evaluation runs on the same connection but loads its own copies of the mapping and
        // denial tables.
        var evaluation = EvaluateBestCpe(connection, software);
        var diagnostics = new List<SoftwareCpeDiagnosisCandidate>();
        foreach (var candidate in candidates)
        {
            // A maxCandidates of 0 or less lists every candidate; otherwise listing stops once
            // that many entries were added.
            if (maxCandidates > 0 && diagnostics.Count >= maxCandidates)
            {
                break;
            }

            // Only the version relation is computed per candidate; the name/vendor score, the
            // total score and the core-token flag are passed as 0, 0 and false.
            var versionRelation = GetVersionRelation(signature.Version, candidate.Version);
            diagnostics.Add(new SoftwareCpeDiagnosisCandidate(
                candidate.Cpe23Uri,
                candidate.Vendor,
                candidate.Product,
                candidate.Version,
                0,
                0,
                false,
                versionRelation));
        }

        // DetectedVendor, DetectedProduct and DetectedVersion are the signature parts, so a
        // version read from the name shows here even when SoftwareVersion is blank.
        return new SoftwareCpeDiagnosis(
            software.Name,
            software.Version,
            software.Publisher,
            signature.Vendor,
            signature.Product,
            signature.Version,
            evaluation.Match?.Cpe23Uri ?? string.Empty,
            evaluation.Match?.Score ?? 0,
            evaluation.ReasonCode,
            evaluation.ReasonDetail,
            evaluation.CandidateCount,
            evaluation.CoreTokenCandidateCount,
            evaluation.VersionMismatchCandidateCount,
            evaluation.WildcardVersionCandidateCount,
            evaluation.TopCandidateCpe23Uri,
            evaluation.TopCandidateVersion,
            evaluation.TopCandidateScore,
            diagnostics);
    }

    /// <summary>
    /// Plain name, version and publisher triple for inventory listings.
    /// </summary>
    internal sealed class SoftwareInventoryRow
    {
        public string SoftwareName { get; }
        public string SoftwareVersion { get; }
        public string Publisher { get; }

        public SoftwareInventoryRow(string softwareName, string softwareVersion, string publisher)
        {
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            Publisher = publisher;
        }
    }

    /// <summary>
    /// Free-text search over the CPE dictionary for manual mapping. Each non-empty filter must
    /// occur as a case-insensitive substring of its column, while an empty filter adds no
    /// condition. Rows with an exact field equality sort first, vendor before product before
    /// version, then shorter product and version names.
    /// </summary>
    public IReadOnlyList<CpeDictionaryCandidateRow> SearchCpeDictionaryCandidates(
        string vendorFilter,
        string productFilter,
        string versionFilter,
        int maxRows = 300)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Filters are trimmed, so surrounding spaces neither block the substring test nor spoil
        // the exact-equality ordering.
        var vendor = (vendorFilter ?? string.Empty).Trim();
        var product = (productFilter ?? string.Empty).Trim();
        var version = (versionFilter ?? string.Empty).Trim();

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT
              IFNULL(Vendor, ''),
              IFNULL(Product, ''),
              IFNULL(Version, ''),
              Cpe23Uri
            FROM CpeDictionary
            WHERE (@vendor = '' OR lower(IFNULL(Vendor, '')) LIKE lower(@vendorLike))
              AND (@product = '' OR lower(IFNULL(Product, '')) LIKE lower(@productLike))
              AND (@version = '' OR lower(IFNULL(Version, '')) LIKE lower(@versionLike))
            ORDER BY
              CASE WHEN @vendor <> '' AND lower(IFNULL(Vendor, '')) = lower(@vendor) THEN 0 ELSE 1 END,
              CASE WHEN @product <> '' AND lower(IFNULL(Product, '')) = lower(@product) THEN 0 ELSE 1 END,
              CASE WHEN @version <> '' AND lower(IFNULL(Version, '')) = lower(@version) THEN 0 ELSE 1 END,
              length(IFNULL(Product, '')),
              length(IFNULL(Version, ''))
            LIMIT @maxRows;
            """;
        // Each filter is bound twice: plain for the emptiness and equality tests, and wrapped in %
        // for the substring test.
        command.Parameters.AddWithValue("@vendor", vendor);
        command.Parameters.AddWithValue("@product", product);
        command.Parameters.AddWithValue("@version", version);
        command.Parameters.AddWithValue("@vendorLike", "%" + vendor + "%");
        command.Parameters.AddWithValue("@productLike", "%" + product + "%");
        command.Parameters.AddWithValue("@versionLike", "%" + version + "%");
        // A non-positive maxRows falls back to 300 instead of removing the limit, unlike the run
        // and CVE list methods.
        command.Parameters.AddWithValue("@maxRows", maxRows <= 0 ? 300 : maxRows);

        var results = new List<CpeDictionaryCandidateRow>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new CpeDictionaryCandidateRow(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }

        return results;
    }

    /// <summary>
    /// Lists how RankProductsForKnownVendor scores each product of a vendor against a software
    /// name, so a caller can show why a product was or was not picked. A blank vendor or name
    /// returns an empty list before any connection is opened.
    /// </summary>
    public IReadOnlyList<ProductCandidateDiagnostic> GetProductCandidatesForVendor(
        string cpeVendor,
        string softwareName,
        int maxRows = 20)
    {
        var vendor = (cpeVendor ?? string.Empty).Trim();
        var software = (softwareName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(software))
        {
            return Array.Empty<ProductCandidateDiagnostic>();
        }

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // No cache is passed, so the vendor's products and their titles are read from the
        // dictionary for this one call.
        return RankProductsForKnownVendor(connection, vendor, software, null, maxRows)
            .Select(result => new ProductCandidateDiagnostic(
                result.Product,
                result.MatchedChars,
                result.Score))
            .ToList();
    }

    /// <summary>
    /// Upserts a user mapping from an inventory entry to a CPE vendor, product and optional
    /// version, keyed by the trimmed name, version and publisher. A blank name, vendor or product
    /// turns the call into a silent no-op.
    /// </summary>
    public void SaveManualSoftwareMapping(
        string softwareName,
        string softwareVersion,
        string publisher,
        string cpeVendor,
        string cpeProduct,
        string cpeVersion,
        bool applyToAllVersions)
    {
        // Trimming before validation and storage keeps the stored key in the same form
        // FindEffectiveManualMapping builds when it looks mappings up.
        var name = (softwareName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        var vendor = (cpeVendor ?? string.Empty).Trim();
        var product = (cpeProduct ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(vendor) || string.IsNullOrWhiteSpace(product))
        {
            return;
        }

        // With applyToAllVersions both versions become empty. The row is then found through the
        // any-version key (second, or fourth when the publisher is blank), and the empty CPE
        // version makes it a range-only mapping that fixes vendor and product but leaves the
        // version choice to the matcher.
        var normalizedVersion = applyToAllVersions ? string.Empty : (softwareVersion ?? string.Empty).Trim();
        var normalizedPublisher = (publisher ?? string.Empty).Trim();
        var normalizedCpeVersion = applyToAllVersions ? string.Empty : (cpeVersion ?? string.Empty).Trim();
        // Round-trip ISO 8601 UTC text; the same value fills CreatedAtUtc for new rows and
        // UpdatedAtUtc, and a conflict keeps the old CreatedAtUtc because the update clause leaves
        // it alone.
        var now = DateTime.UtcNow.ToString("O");

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // Both writes share one transaction, so a mapping and the publisher-to-vendor link it
        // implies are stored together or not at all.
        using var tx = connection.BeginTransaction();

        using (var command = connection.CreateCommand())
        {
            command.Transaction = tx;
            command.CommandText =
                """
                INSERT INTO SoftwareManualCpeMappings (
                  SoftwareName, SoftwareVersion, Publisher, CpeVendor, CpeProduct, CpeVersion, CreatedAtUtc, UpdatedAtUtc
                )
                VALUES (
                  @softwareName, @softwareVersion, @publisher, @cpeVendor, @cpeProduct, @cpeVersion, @now, @now
                )
                ON CONFLICT(SoftwareName, SoftwareVersion, Publisher) DO UPDATE SET
                  CpeVendor = excluded.CpeVendor,
                  CpeProduct = excluded.CpeProduct,
                  CpeVersion = excluded.CpeVersion,
                  UpdatedAtUtc = excluded.UpdatedAtUtc;
                """;
            command.Parameters.AddWithValue("@softwareName", name);
            command.Parameters.AddWithValue("@softwareVersion", normalizedVersion);
            command.Parameters.AddWithValue("@publisher", normalizedPublisher);
            command.Parameters.AddWithValue("@cpeVendor", vendor);
            command.Parameters.AddWithValue("@cpeProduct", product);
            command.Parameters.AddWithValue("@cpeVersion", normalizedCpeVersion);
            command.Parameters.AddWithValue("@now", now);
            command.ExecuteNonQuery();
        }

        // A non-blank publisher is also pinned to the chosen vendor with Source 'user', replacing
        // any earlier vendor for it; later evaluations of software from this publisher then take
        // the known-vendor candidate path unless a manual mapping decides first.
        if (!string.IsNullOrWhiteSpace(normalizedPublisher))
        {
            using var mapCommand = connection.CreateCommand();
            mapCommand.Transaction = tx;
            mapCommand.CommandText =
                """
                INSERT INTO PublisherVendorMappings (Publisher, CpeVendor, Source)
                VALUES (@publisher, @vendor, 'user')
                ON CONFLICT(Publisher) DO UPDATE SET CpeVendor = excluded.CpeVendor, Source = 'user';
                """;
            mapCommand.Parameters.AddWithValue("@publisher", normalizedPublisher);
            mapCommand.Parameters.AddWithValue("@vendor", vendor);
            mapCommand.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>
    /// Returns the dictionary CPE for a manual mapping that names a specific CPE version, or empty
    /// when no mapping applies, the mapping is range-only, or no dictionary row has that exact
    /// vendor, product and version.
    /// </summary>
    public string ResolveManualMappedCpe(string softwareName, string softwareVersion, string publisher)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var software = new SoftwareEntry(
            softwareName ?? string.Empty,
            softwareVersion ?? string.Empty,
            publisher ?? string.Empty);

        // No cache is passed, so every manual mapping is read for this single lookup.
        var mapped = TryResolveManualMapping(connection, software, null);
        return mapped?.Cpe23Uri ?? string.Empty;
    }

    /// <summary>
    /// Looks up the mapping FindEffectiveManualMapping would apply, including the any-version and
    /// publisher-less fallbacks, so the values may come from a broader row than the exact triple.
    /// The version is empty for range-only mappings, and all out values stay empty when false is
    /// returned.
    /// </summary>
    public bool TryGetManualVendorProduct(
        string softwareName,
        string softwareVersion,
        string publisher,
        out string vendor,
        out string product,
        out string version)
    {
        vendor = string.Empty;
        product = string.Empty;
        version = string.Empty;

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var manualMappings = LoadManualSoftwareMappings(connection);
        var software = new SoftwareEntry(
            softwareName ?? string.Empty,
            softwareVersion ?? string.Empty,
            publisher ?? string.Empty);
        var manualMapping = FindEffectiveManualMapping(manualMappings, software);
        if (manualMapping is null)
        {
            return false;
        }

        vendor = manualMapping.CpeVendor;
        product = manualMapping.CpeProduct;
        version = manualMapping.CpeVersion;
        return true;
    }

    /// <summary>
    /// Reads the vendor and product suggested by an earlier run for this exact triple. Unlike the
    /// manual lookups there is no trimming and no fallback to broader keys, so the arguments must
    /// match the inventory strings as SaveAutoVendorProductMapping stored them.
    /// </summary>
    public bool TryGetAutoVendorProduct(
        string softwareName,
        string softwareVersion,
        string publisher,
        out string vendor,
        out string product)
    {
        vendor = string.Empty;
        product = string.Empty;

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT CpeVendor, CpeProduct
            FROM SoftwareAutoVendorProductMappings
            WHERE SoftwareName = @name
              AND IFNULL(SoftwareVersion, '') = @version
              AND IFNULL(Publisher, '') = @publisher;
            """;
        // Nulls become empty strings to match how blank fields were stored, and the IFNULL calls
        // cover rows that hold NULL.
        command.Parameters.AddWithValue("@name", softwareName ?? string.Empty);
        command.Parameters.AddWithValue("@version", softwareVersion ?? string.Empty);
        command.Parameters.AddWithValue("@publisher", publisher ?? string.Empty);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        vendor = reader.GetString(0);
        product = reader.GetString(1);
        return true;
    }

    /// <summary>
    /// True when any of the four manual-mapping keys applies to the entry, so an all-versions
    /// mapping counts for every version.
    /// </summary>
    public bool HasManualSoftwareMapping(string softwareName, string softwareVersion, string publisher)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        var manualMappings = LoadManualSoftwareMappings(connection);
        var software = new SoftwareEntry(
            softwareName ?? string.Empty,
            softwareVersion ?? string.Empty,
            publisher ?? string.Empty);
        return FindEffectiveManualMapping(manualMappings, software) is not null;
    }

    /// <summary>
    /// Removes every manual mapping that could apply to the entry, not just the exact one: for name
    /// "Tool", version "1.0" and publisher "P" it deletes the rows keyed (Tool, 1.0, P), (Tool, '',
    /// P), (Tool, 1.0, '') and (Tool, '', ''). Returns true when at least one row was deleted.
    /// </summary>
    public bool DeleteManualSoftwareMapping(string softwareName, string softwareVersion, string publisher)
    {
        var name = (softwareName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        var normalizedVersion = (softwareVersion ?? string.Empty).Trim();
        var normalizedPublisher = (publisher ?? string.Empty).Trim();
        var keys = new[]
        {
            BuildManualMappingKey(name, normalizedVersion, normalizedPublisher),
            BuildManualMappingKey(name, string.Empty, normalizedPublisher),
            BuildManualMappingKey(name, normalizedVersion, string.Empty),
            BuildManualMappingKey(name, string.Empty, string.Empty)
        };

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var tx = connection.BeginTransaction();

        var affectedRows = 0;
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
            DELETE FROM SoftwareManualCpeMappings
            WHERE SoftwareName = @name
              AND SoftwareVersion = @version
              AND Publisher = @publisher;
            """;
        // Parameters are created once and only their values change per key, so one command serves
        // all four deletes inside the transaction.
        var nameParameter = command.Parameters.Add("@name", SqliteType.Text);
        var versionParameter = command.Parameters.Add("@version", SqliteType.Text);
        var publisherParameter = command.Parameters.Add("@publisher", SqliteType.Text);

        foreach (var key in keys)
        {
            // Keys are split back on the unit-separator character; a name, version or publisher
            // that itself contains that character yields more than three parts, and that key is
            // skipped.
            var parts = key.Split('\u001F');
            if (parts.Length != 3)
            {
                continue;
            }

            nameParameter.Value = parts[0];
            versionParameter.Value = parts[1];
            publisherParameter.Value = parts[2];
            affectedRows += command.ExecuteNonQuery();
        }

        tx.Commit();
        return affectedRows > 0;
    }

    /// <summary>
    /// Empties manual and automatic mappings, publisher links, denials and all stored runs in one
    /// transaction and returns the total number of rows deleted. The CPE dictionary, the CVE tables
    /// and the inventory are left untouched, and matched and unmatched rows are deleted before the
    /// run headers.
    /// </summary>
    public int ClearAllConfirmedSoftwareMatchingData()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var tx = connection.BeginTransaction();

        var totalRows = 0;
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareManualCpeMappings;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareAutoVendorProductMappings;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM PublisherVendorMappings;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareCpeMatchDenials;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareCpeMatches;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareCpeUnmatchedReasons;");
        totalRows += ExecuteDeleteIfTableExists(connection, tx, "DELETE FROM SoftwareCpeMatchRuns;");
        tx.Commit();

        return totalRows;
    }

    /// <summary>
    /// Runs one DELETE inside the given transaction and treats a missing table as zero rows. SQLite
    /// error code 1 is the generic SQLITE_ERROR, so the message text is checked as well and any
    /// other error still propagates.
    /// </summary>
    private static int ExecuteDeleteIfTableExists(SqliteConnection connection, SqliteTransaction tx, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        try
        {
            return command.ExecuteNonQuery();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 1 && ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
    }

    /// <summary>
    /// One inventory triple as read from the Software table, with NULL version and publisher
    /// already turned into empty strings by the query.
    /// </summary>
    private sealed class SoftwareEntry
    {
        public string Name { get; }
        public string Version { get; }
        public string Publisher { get; }

        public SoftwareEntry(string name, string version, string publisher)
        {
            Name = name;
            Version = version;
            Publisher = publisher;
        }
    }

    /// <summary>
    /// Derived view of an entry built by ExtractSoftwareSignature: Vendor is the publisher without
    /// company words, Product is the name up to the first word containing a digit, and Version is
    /// the version field or, when that is blank, the tail of the name from that word on.
    /// </summary>
    private sealed class SoftwareSignature
    {
        public string Vendor { get; }
        public string Product { get; }
        public string Version { get; }

        public SoftwareSignature(string vendor, string product, string version)
        {
            Vendor = vendor;
            Product = product;
            Version = version;
        }
    }

    /// <summary>
    /// One SoftwareManualCpeMappings row with every field trimmed; an empty CpeVersion marks a
    /// range-only mapping that fixes vendor and product only.
    /// </summary>
    private sealed class ManualSoftwareMapping
    {
        public string SoftwareName { get; }
        public string SoftwareVersion { get; }
        public string Publisher { get; }
        public string CpeVendor { get; }
        public string CpeProduct { get; }
        public string CpeVersion { get; }

        public ManualSoftwareMapping(
            string softwareName,
            string softwareVersion,
            string publisher,
            string cpeVendor,
            string cpeProduct,
            string cpeVersion)
        {
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            Publisher = publisher;
            CpeVendor = cpeVendor;
            CpeProduct = cpeProduct;
            CpeVersion = cpeVersion;
        }
    }

    /// <summary>
    /// One CpeDictionary row as read by ReadCandidates; the NormalizeToken forms are computed once
    /// in the constructor so the matching loops can compare them repeatedly.
    /// </summary>
    private sealed class CpeCandidate
    {
        public string Cpe23Uri { get; }
        public string Vendor { get; }
        public string Product { get; }
        public string Version { get; }
        public string NormalizedVendor { get; }
        public string NormalizedProduct { get; }
        public string NormalizedTitle { get; }
        public string NormalizedTitleJa { get; }

        public CpeCandidate(string cpe23Uri, string vendor, string product, string version, string title, string titleJa)
        {
            Cpe23Uri = cpe23Uri;
            Vendor = vendor;
            Product = product;
            Version = version;
            NormalizedVendor = NormalizeToken(vendor);
            NormalizedProduct = NormalizeToken(product);
            NormalizedTitle = NormalizeToken(title);
            NormalizedTitleJa = NormalizeToken(titleJa);
        }
    }

    /// <summary>
    /// Per-run lookup data built by CreateMatchingCache and passed to every evaluation of one
    /// BuildMatches call: the vendor list, products per vendor, the mapping and denial tables, an
    /// exact vendor/product/version index and lazily filled CVE data. It uses plain dictionaries
    /// without locking and grows as the run proceeds.
    /// </summary>
    private sealed class MatchingCache
    {
        public IReadOnlyList<CachedVendor> AllVendors { get; }
        public Dictionary<string, List<CachedProduct>> ProductsByVendor { get; } =
            new(StringComparer.OrdinalIgnoreCase);
        public IReadOnlyDictionary<string, string> PublisherVendorMappings { get; }
        public IReadOnlyDictionary<string, HashSet<string>> Denials { get; }
        public IReadOnlyDictionary<string, ManualSoftwareMapping> ManualSoftwareMappings { get; }
        public IReadOnlyDictionary<string, string> ExactCpeByVendorProductVersion { get; }
        /// <summary>
        /// Keyed by CPE URI and software version joined with the unit separator and holding the
        /// count of distinct in-range CVEs, so repeated software at the same version costs no
        /// further work.
        /// </summary>
        public Dictionary<string, int> CveCountCache { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds every vulnerable CVE row of a CPE's vendor/product family before version
        /// filtering, so different versions matched to the same CPE reuse one query.
        /// </summary>
        public Dictionary<string, List<CveMatchRange>> CveMatchesByCpe { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public MatchingCache(
            IReadOnlyList<CachedVendor> allVendors,
            Dictionary<string, List<CachedProduct>> productsByVendor,
            IReadOnlyDictionary<string, string> publisherVendorMappings,
            IReadOnlyDictionary<string, HashSet<string>> denials,
            IReadOnlyDictionary<string, ManualSoftwareMapping> manualSoftwareMappings,
            IReadOnlyDictionary<string, string> exactCpeByVendorProductVersion)
        {
            AllVendors = allVendors;
            ProductsByVendor = productsByVendor;
            PublisherVendorMappings = publisherVendorMappings;
            Denials = denials;
            ManualSoftwareMappings = manualSoftwareMappings;
            ExactCpeByVendorProductVersion = exactCpeByVendorProductVersion;
        }

        /// <summary>
        /// Returns a vendor's product list, querying the dictionary on a miss and caching the
        /// result, an empty list included, for the rest of the run. Products loaded here carry no
        /// title, unlike those filled by CreateMatchingCache.
        /// </summary>
        public IReadOnlyList<CachedProduct> GetOrLoadProductsForVendor(SqliteConnection connection, string vendor)
        {
            if (ProductsByVendor.TryGetValue(vendor, out var cached))
            {
                return cached;
            }

            var loaded = new List<CachedProduct>();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT DISTINCT IFNULL(Product, '')
                FROM CpeDictionary
                WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
                  AND IFNULL(Product, '') <> '';
                """;
            command.Parameters.AddWithValue("@vendor", vendor);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var product = reader.GetString(0);
                loaded.Add(new CachedProduct(
                    product,
                    NormalizeToken(product),
                    NormalizeForLongestSubstringMatch(product, stripCompanySuffix: false)));
            }

            ProductsByVendor[vendor] = loaded;
            return loaded;
        }

        /// <summary>
        /// Loads the family rows for a CPE once per run, keeping the raw range bounds and the
        /// version slot of each row's CPE; version filtering happens in GetCveCount, so one list
        /// serves every software version.
        /// </summary>
        public IReadOnlyList<CveMatchRange> GetOrLoadCveMatchesForCpe(SqliteConnection connection, string cpe23Uri)
        {
            if (CveMatchesByCpe.TryGetValue(cpe23Uri, out var cached))
            {
                return cached;
            }

            var familyPattern = BuildCpeFamilyPattern(cpe23Uri);
            var loaded = new List<CveMatchRange>();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT
                  m.CveId,
                  IFNULL(m.VersionStartIncluding, ''),
                  IFNULL(m.VersionStartExcluding, ''),
                  IFNULL(m.VersionEndIncluding, ''),
                  IFNULL(m.VersionEndExcluding, ''),
                  IFNULL(m.Cpe23Uri, '')
                FROM CveCpeMatches m
                WHERE (m.Cpe23Uri = @exactPattern OR (@familyPattern <> '' AND m.Cpe23Uri LIKE @familyPattern))
                  AND m.Vulnerable = 1;
                """;
            command.Parameters.AddWithValue("@exactPattern", cpe23Uri);
            command.Parameters.AddWithValue("@familyPattern", familyPattern);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                loaded.Add(new CveMatchRange(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    ExtractVersionFromCpe23Uri(reader.GetString(5))));
            }

            // Empty lists are cached too, so a CPE without CVE rows is queried only once per run.
            CveMatchesByCpe[cpe23Uri] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// A dictionary vendor with two normal forms: the NormalizeToken form keeps company words,
    /// while the longest-match form drops trailing company suffixes and is the one
    /// SelectTopVendorCandidates tests against the publisher.
    /// </summary>
    private sealed class CachedVendor
    {
        public string Vendor { get; }
        public string NormalizedVendor { get; }
        public string LongestMatchNormalizedVendor { get; }

        public CachedVendor(string vendor, string normalizedVendor, string longestMatchNormalizedVendor)
        {
            Vendor = vendor;
            NormalizedVendor = normalizedVendor;
            LongestMatchNormalizedVendor = longestMatchNormalizedVendor;
        }
    }

    /// <summary>
    /// A dictionary product with its normal forms; NormalizedTitle is the longest-match form of the
    /// first title seen for that vendor and product, or empty.
    /// </summary>
    private sealed class CachedProduct
    {
        public string Product { get; }
        public string NormalizedProduct { get; }
        public string LongestMatchNormalizedProduct { get; }
        public string NormalizedTitle { get; }

        public CachedProduct(
            string product,
            string normalizedProduct,
            string longestMatchNormalizedProduct,
            string normalizedTitle = "")
        {
            Product = product;
            NormalizedProduct = normalizedProduct;
            LongestMatchNormalizedProduct = longestMatchNormalizedProduct;
            NormalizedTitle = normalizedTitle;
        }
    }

    /// <summary>
    /// One vulnerable CVE-to-CPE row reduced to the CVE id, its four version bounds (empty when
    /// NULL) and the version slot of the row's CPE.
    /// </summary>
    private sealed class CveMatchRange
    {
        public string CveId { get; }
        public string VersionStartIncluding { get; }
        public string VersionStartExcluding { get; }
        public string VersionEndIncluding { get; }
        public string VersionEndExcluding { get; }
        public string CpeVersion { get; }

        public CveMatchRange(
            string cveId,
            string versionStartIncluding,
            string versionStartExcluding,
            string versionEndIncluding,
            string versionEndExcluding,
            string cpeVersion)
        {
            CveId = cveId;
            VersionStartIncluding = versionStartIncluding;
            VersionStartExcluding = versionStartExcluding;
            VersionEndIncluding = versionEndIncluding;
            VersionEndExcluding = versionEndExcluding;
            CpeVersion = cpeVersion;
        }
    }

    /// <summary>
    /// A chosen CPE and its score: 100 for a manual mapping with a fixed CPE version or a
    /// version-checked text match, 90 for a text match made without any software version.
    /// </summary>
    private sealed class ScoredCpeMatch
    {
        public string Cpe23Uri { get; }
        public int Score { get; }

        public ScoredCpeMatch(string cpe23Uri, int score)
        {
            Cpe23Uri = cpe23Uri;
            Score = score;
        }
    }

    /// <summary>
    /// A matched inventory entry as stored in SoftwareCpeMatches; SoftwareVersion is the raw
    /// inventory value even when the CVE count used a version taken from the name.
    /// </summary>
    private sealed class SoftwareMatchResult
    {
        public string SoftwareName { get; }
        public string SoftwareVersion { get; }
        public string Publisher { get; }
        public string Cpe23Uri { get; }
        public int CveCount { get; }
        public int MatchScore { get; }

        public SoftwareMatchResult(string softwareName, string softwareVersion, string publisher, string cpe23Uri, int cveCount, int matchScore)
        {
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            Publisher = publisher;
            Cpe23Uri = cpe23Uri;
            CveCount = cveCount;
            MatchScore = matchScore;
        }
    }

    /// <summary>
    /// Pairs the matched and unmatched lists of one BuildMatches pass, so RefreshMatchesForDevice
    /// can sort and trim the first and persist both.
    /// </summary>
    private sealed class MatchBuildResult
    {
        public List<SoftwareMatchResult> Matches { get; }
        public List<UnmatchedSoftwareResult> Unmatched { get; }

        public MatchBuildResult(List<SoftwareMatchResult> matches, List<UnmatchedSoftwareResult> unmatched)
        {
            Matches = matches;
            Unmatched = unmatched;
        }
    }

    /// <summary>
    /// Outcome of evaluating one entry. FromMatch always leaves ReasonCode empty and NoMatch always
    /// leaves Match null; the private constructor keeps creation to these two factories.
    /// </summary>
    private sealed class MatchEvaluationResult
    {
        public ScoredCpeMatch? Match { get; }
        public string ReasonCode { get; }
        public string ReasonDetail { get; }
        public int CandidateCount { get; }
        public string AutoVendor { get; }
        public string AutoProduct { get; }
        public int CoreTokenCandidateCount { get; }
        public int VersionMismatchCandidateCount { get; }
        public int WildcardVersionCandidateCount { get; }
        public string TopCandidateCpe23Uri { get; }
        public string TopCandidateVersion { get; }
        public int TopCandidateScore { get; }

        private MatchEvaluationResult(
            ScoredCpeMatch? match,
            string reasonCode,
            string reasonDetail,
            int candidateCount,
            string autoVendor,
            string autoProduct,
            int coreTokenCandidateCount,
            int versionMismatchCandidateCount,
            int wildcardVersionCandidateCount,
            string topCandidateCpe23Uri,
            string topCandidateVersion,
            int topCandidateScore)
        {
            Match = match;
            ReasonCode = reasonCode;
            ReasonDetail = reasonDetail;
            CandidateCount = candidateCount;
            AutoVendor = autoVendor;
            AutoProduct = autoProduct;
            CoreTokenCandidateCount = coreTokenCandidateCount;
            VersionMismatchCandidateCount = versionMismatchCandidateCount;
            WildcardVersionCandidateCount = wildcardVersionCandidateCount;
            TopCandidateCpe23Uri = topCandidateCpe23Uri;
            TopCandidateVersion = topCandidateVersion;
            TopCandidateScore = topCandidateScore;
        }

        public static MatchEvaluationResult FromMatch(ScoredCpeMatch match)
        {
            return new MatchEvaluationResult(
                match: match,
                reasonCode: string.Empty,
                reasonDetail: string.Empty,
                candidateCount: 0,
                autoVendor: string.Empty,
                autoProduct: string.Empty,
                coreTokenCandidateCount: 0,
                versionMismatchCandidateCount: 0,
                wildcardVersionCandidateCount: 0,
                topCandidateCpe23Uri: string.Empty,
                topCandidateVersion: string.Empty,
                topCandidateScore: 0);
        }

        public static MatchEvaluationResult NoMatch(
            string reasonCode,
            string reasonDetail,
            int candidateCount = 0,
            string autoVendor = "",
            string autoProduct = "",
            int coreTokenCandidateCount = 0,
            int versionMismatchCandidateCount = 0,
            int wildcardVersionCandidateCount = 0,
            string topCandidateCpe23Uri = "",
            string topCandidateVersion = "",
            int topCandidateScore = 0)
        {
            return new MatchEvaluationResult(
                match: null,
                reasonCode: reasonCode,
                reasonDetail: reasonDetail,
                candidateCount: candidateCount,
                autoVendor: autoVendor,
                autoProduct: autoProduct,
                coreTokenCandidateCount: coreTokenCandidateCount,
                versionMismatchCandidateCount: versionMismatchCandidateCount,
                wildcardVersionCandidateCount: wildcardVersionCandidateCount,
                topCandidateCpe23Uri: topCandidateCpe23Uri,
                topCandidateVersion: topCandidateVersion,
                topCandidateScore: topCandidateScore);
        }
    }

    /// <summary>
    /// One unmatched inventory entry with the evaluation's diagnostics, as written to
    /// SoftwareCpeUnmatchedReasons.
    /// </summary>
    private sealed class UnmatchedSoftwareResult
    {
        public string SoftwareName { get; }
        public string SoftwareVersion { get; }
        public string Publisher { get; }
        public string ReasonCode { get; }
        public string ReasonDetail { get; }
        public int CandidateCount { get; }
        public int CoreTokenCandidateCount { get; }
        public int VersionMismatchCandidateCount { get; }
        public int WildcardVersionCandidateCount { get; }
        public string TopCandidateCpe23Uri { get; }
        public string TopCandidateVersion { get; }
        public int TopCandidateScore { get; }

        public UnmatchedSoftwareResult(
            string softwareName,
            string softwareVersion,
            string publisher,
            string reasonCode,
            string reasonDetail,
            int candidateCount,
            int coreTokenCandidateCount,
            int versionMismatchCandidateCount,
            int wildcardVersionCandidateCount,
            string topCandidateCpe23Uri,
            string topCandidateVersion,
            int topCandidateScore)
        {
            SoftwareName = softwareName;
            SoftwareVersion = softwareVersion;
            Publisher = publisher;
            ReasonCode = reasonCode;
            ReasonDetail = reasonDetail;
            CandidateCount = candidateCount;
            CoreTokenCandidateCount = coreTokenCandidateCount;
            VersionMismatchCandidateCount = versionMismatchCandidateCount;
            WildcardVersionCandidateCount = wildcardVersionCandidateCount;
            TopCandidateCpe23Uri = topCandidateCpe23Uri;
            TopCandidateVersion = topCandidateVersion;
            TopCandidateScore = topCandidateScore;
        }
    }

    /// <summary>
    /// Evaluates every item of the device's newest collection against one shared MatchingCache,
    /// counting CVEs for each match and recording a reason for each miss, and reports progress
    /// after each item.
    /// </summary>
    private static MatchBuildResult BuildMatches(
        SqliteConnection connection,
        string deviceId,
        IProgress<SoftwareMatchProgress>? progress)
    {
        var matches = new List<SoftwareMatchResult>();
        var unmatched = new List<UnmatchedSoftwareResult>();
        // The cache is built before the inventory is read and holds the dictionary's vendor and
        // product lists in memory, so its cost is paid once however many items follow.
        var cache = CreateMatchingCache(connection);
        var software = GetSoftware(connection, deviceId);
        var total = software.Count;
        var processed = 0;

        foreach (var item in software)
        {
            // processed is raised before the item is evaluated, so each progress report counts the
            // item just finished.
            processed++;
            var evaluation = EvaluateBestCpeWithCache(connection, item, cache);
            if (evaluation.Match is not null)
            {
                // Counted against the version that picked the CPE, which comes from the name when
                // the version field is empty.
                var cveCount = GetCveCount(connection, evaluation.Match.Cpe23Uri, ExtractSoftwareSignature(item).Version, cache);
                matches.Add(new SoftwareMatchResult(
                    item.Name,
                    item.Version,
                    item.Publisher,
                    evaluation.Match.Cpe23Uri,
                    cveCount,
                    evaluation.Match.Score));
            }
            else
            {
                // A miss that still produced a likely vendor and product is written to
                // SoftwareAutoVendorProductMappings at once, on the shared connection outside any
                // transaction, so TryGetAutoVendorProduct can offer it later.
                if (!string.IsNullOrWhiteSpace(evaluation.AutoVendor)
                    && !string.IsNullOrWhiteSpace(evaluation.AutoProduct))
                {
                    SaveAutoVendorProductMapping(connection, item, evaluation.AutoVendor, evaluation.AutoProduct);
                }

                unmatched.Add(new UnmatchedSoftwareResult(
                    item.Name,
                    item.Version,
                    item.Publisher,
                    evaluation.ReasonCode,
                    evaluation.ReasonDetail,
                    evaluation.CandidateCount,
                    evaluation.CoreTokenCandidateCount,
                    evaluation.VersionMismatchCandidateCount,
                    evaluation.WildcardVersionCandidateCount,
                    evaluation.TopCandidateCpe23Uri,
                    evaluation.TopCandidateVersion,
                    evaluation.TopCandidateScore));
            }

            // Whole-number percentage truncated toward zero: item 3 of 8 gives 300 / 8 = 37.5,
            // reported as 37.
            var percent = total == 0 ? 100 : (int)Math.Clamp((processed * 100d) / total, 0, 100);
            progress?.Report(new SoftwareMatchProgress(processed, total, percent, $"Matching {processed}/{total}"));
        }

        return new MatchBuildResult(matches, unmatched);
    }

    /// <summary>
    /// Reads the distinct name, version and publisher triples of the device's newest collection by
    /// CollectedAtUtc, skipping blank names and ordering by name; a device without collections
    /// gives an empty list.
    /// </summary>
    private static IReadOnlyList<SoftwareEntry> GetSoftware(SqliteConnection connection, string deviceId)
    {
        var list = new List<SoftwareEntry>();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            WITH latest_collection AS (
              SELECT CollectionId
              FROM Collections
              WHERE DeviceId = @deviceId
              ORDER BY CollectedAtUtc DESC
              LIMIT 1
            )
            SELECT DISTINCT s.Name, IFNULL(s.Version, ''), IFNULL(s.Publisher, '')
            FROM Software s
            WHERE s.CollectionId = (SELECT CollectionId FROM latest_collection)
              AND IFNULL(s.Name, '') <> ''
            ORDER BY s.Name;
            """;
        command.Parameters.AddWithValue("@deviceId", deviceId);

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SoftwareEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }

        return list;
    }

    /// <summary>
    /// Cacheless shortcut that returns only the chosen CPE; each call reloads mappings and denials
    /// from the database.
    /// </summary>
    private static ScoredCpeMatch? FindBestCpe(SqliteConnection connection, SoftwareEntry software)
    {
        return EvaluateBestCpe(connection, software).Match;
    }

    /// <summary>
    /// Cacheless evaluation used by DiagnoseSoftware; mappings, denials and vendor/product lists
    /// are queried fresh on every call.
    /// </summary>
    private static MatchEvaluationResult EvaluateBestCpe(SqliteConnection connection, SoftwareEntry software)
    {
        return EvaluateBestCpeWithCache(connection, software, null);
    }

    /// <summary>
    /// Decides the CPE for one entry in a fixed order: reject an entry whose product part
    /// normalizes to nothing, accept a manual mapping that names an exact CPE, gather candidates
    /// from the most specific source available, drop denied vendors, then require a text match. A
    /// null cache makes every step query the database itself.
    /// </summary>
    private static MatchEvaluationResult EvaluateBestCpeWithCache(
        SqliteConnection connection,
        SoftwareEntry software,
        MatchingCache? cache)
    {
        var signature = ExtractSoftwareSignature(software);
        var normalizedName = NormalizeToken(signature.Product);
        // A name made only of symbols, such as "+++", normalizes to an empty string and stops here
        // with EMPTY_SOFTWARE_NAME.
        if (normalizedName.Length == 0)
        {
            return MatchEvaluationResult.NoMatch(
                "EMPTY_SOFTWARE_NAME",
                "Software name was empty after normalization.");
        }

        // A manual mapping whose CPE version exists in the dictionary wins outright with score
        // 100; one without such a dictionary row falls through to the candidate search below.
        var manualMatch = TryResolveManualMapping(connection, software, cache);
        if (manualMatch is not null)
        {
            return MatchEvaluationResult.FromMatch(manualMatch);
        }

        // With a cache the mapping tables come from the run's snapshot, so mapping changes made
        // after the cache was built are not seen until the next run.
        var manualMappings = cache?.ManualSoftwareMappings ?? LoadManualSoftwareMappings(connection);
        var manualMapping = FindEffectiveManualMapping(manualMappings, software);
        // Only a range-only mapping, one with an empty CPE version, pins the candidate set to its
        // vendor and product; a versioned mapping that resolved nothing does not.
        var hasFixedManualMapping = manualMapping is not null
            && string.IsNullOrWhiteSpace(manualMapping.CpeVersion);
        var normalizedVendor = NormalizeToken(signature.Vendor);
        var publisherVendorMappings = cache?.PublisherVendorMappings ?? LoadPublisherVendorMappings(connection);
        var knownCpeVendor = TryGetKnownCpeVendor(software.Publisher, publisherVendorMappings);
        var denials = cache?.Denials ?? LoadDenials(connection);

        // Candidate source precedence: the range-only manual mapping, then a vendor known for the
        // publisher, then vendor and product substring ranking over the whole dictionary.
        var candidates = hasFixedManualMapping
            ? QueryCandidatesForFixedVendorProduct(connection, manualMapping!, cache)
            : knownCpeVendor is not null
                ? QueryCandidatesForKnownVendor(connection, knownCpeVendor, signature, software.Name, cache)
                : QueryCandidatesWithCache(connection, signature, software.Name, software.Publisher, cache);

        // Filter out denied vendors before string matching.
        if (candidates.Count > 0
            && !string.IsNullOrWhiteSpace(software.Publisher)
            && denials.TryGetValue(software.Publisher.Trim(), out var deniedVendors))
        {
            // Denials are keyed by the trimmed publisher, ignoring case, and vendors are compared
            // ignoring case; a denied vendor's candidate is removed even when it came from a
            // manual or known-vendor source.
            candidates = candidates.Where(c => !deniedVendors.Contains(c.Vendor)).ToList();
        }

        // An empty list here, whether straight from the lookup or after denials, ends as
        // NO_CANDIDATE with no suggestion.
        if (candidates.Count == 0)
        {
            return MatchEvaluationResult.NoMatch(
                "NO_CANDIDATE",
                "No CPE candidates were returned by the lookup query.");
        }

        // Simple text matching on vendor/product/version.
        var simpleCpeMatch = TrySimpleStringMatch(
            signature,
            normalizedVendor,
            knownCpeVendor,
            candidates);
        // A hit returns at once; TrySimpleStringMatch has already scored it 100 or 90.
        if (simpleCpeMatch is not null)
        {
            return MatchEvaluationResult.FromMatch(simpleCpeMatch);
        }

        // On a miss, a looser search without title, coverage or version checks proposes the most
        // specific vendor and product, which BuildMatches saves as an automatic suggestion.
        var vendorProductMatch = TryFindVendorProductCandidate(
            signature,
            normalizedVendor,
            knownCpeVendor,
            candidates);
        return MatchEvaluationResult.NoMatch(
            "SIMPLE_MATCH_NOT_FOUND",
            "Simple vendor/product/version matching did not find a deterministic match.",
            candidateCount: candidates.Count,
            autoVendor: vendorProductMatch?.Vendor ?? string.Empty,
            autoProduct: vendorProductMatch?.Product ?? string.Empty);
    }

    /// <summary>
    /// Filters candidates by vendor and product text, then chooses by version. With a software
    /// version, only a candidate with a specific, acceptable CPE version can match, scoring 100;
    /// without one, the shortest matching product wins with 90. The parameter named
    /// normalizedPublisher receives the NormalizeToken form of the publisher-derived vendor.
    /// </summary>
    private static ScoredCpeMatch? TrySimpleStringMatch(
        SoftwareSignature signature,
        string normalizedPublisher,
        string? knownCpeVendor,
        IReadOnlyList<CpeCandidate> candidates)
    {
        // The name is normalized with every non-alphanumeric character as a space, while candidate
        // products use NormalizeToken, which drops characters such as '+' or '(' instead;
        // ContainsWithCompactFallback narrows that gap by also comparing space-free forms.
        var normalizedName = NormalizeForLongestSubstringMatch(signature.Product, stripCompanySuffix: false);
        if (normalizedName.Length == 0)
        {
            return null;
        }

        // With no known vendor and no publisher-derived vendor there is nothing to constrain the
        // vendor, so no match is attempted, even when a range-only manual mapping supplied the
        // candidates.
        if (knownCpeVendor is null && string.IsNullOrWhiteSpace(normalizedPublisher))
        {
            return null;
        }

        var filtered = new List<CpeCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (candidate.NormalizedProduct.Length == 0)
            {
                continue;
            }

            // A known vendor must equal the candidate vendor ignoring case; the publisher text is
            // not consulted in that case.
            if (knownCpeVendor is not null
                && !candidate.Vendor.Equals(knownCpeVendor, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (knownCpeVendor is null)
            {
                // Without a known vendor, the candidate vendor with company suffixes stripped must
                // contain, or be contained in, the publisher-derived vendor: "example soft"
                // accepts the candidate vendor "example_soft" but not "other". An empty candidate
                // form skips the test.
                var candidateVendorForContains = NormalizeForLongestSubstringMatch(candidate.Vendor, stripCompanySuffix: true);
                if (normalizedPublisher.Length > 0
                    && candidateVendorForContains.Length > 0
                    && !ContainsWithCompactFallback(normalizedPublisher, candidateVendorForContains)
                    && !ContainsWithCompactFallback(candidateVendorForContains, normalizedPublisher))
                {
                    continue;
                }
            }

            // The product matches when equal or when either side contains the other, with spaces
            // ignored as a fallback; for name "example editor pro" a candidate product "editor"
            // passes here.
            var productMatch = candidate.NormalizedProduct.Equals(normalizedName, StringComparison.Ordinal)
                || ContainsWithCompactFallback(normalizedName, candidate.NormalizedProduct)
                || ContainsWithCompactFallback(candidate.NormalizedProduct, normalizedName);
            var tokenMatchedTitle = false;
            // Only when the product text fails is the candidate's normalized title tried, with the
            // same two-way containment.
            if (!productMatch && !string.IsNullOrWhiteSpace(candidate.NormalizedTitle))
            {
                var titleProductMatch = ContainsWithCompactFallback(normalizedName, candidate.NormalizedTitle)
                    || ContainsWithCompactFallback(candidate.NormalizedTitle, normalizedName);
                if (titleProductMatch)
                {
                    productMatch = true;
                    tokenMatchedTitle = true;
                }
            }

            if (productMatch)
            {
                var matchedProductToken = tokenMatchedTitle
                    ? candidate.NormalizedTitle
                    : candidate.NormalizedProduct;
                // A contained product must cover at least a quarter of the name's words: "editor"
                // against "example editor pro" covers 1 of 3, 0.33, and stays, while against a
                // five-word name it covers 1 of 5, 0.2, and is dropped.
                if (!HasSufficientTokenCoverage(normalizedName, matchedProductToken))
                {
                    continue;
                }

                filtered.Add(candidate);
            }
        }

        if (filtered.Count == 0)
        {
            return null;
        }

        // signature.Version may have been read from the name when the version field was blank.
        var softwareVersion = signature.Version;
        if (!string.IsNullOrWhiteSpace(softwareVersion))
        {
            CpeCandidate? matchedByVersion = null;
            var closestDistance = int.MaxValue;
            foreach (var candidate in filtered)
            {
                // Empty, "*" and "-" CPE versions are never chosen while the software has a
                // version.
                if (string.IsNullOrWhiteSpace(candidate.Version) || candidate.Version is "*" or "-")
                {
                    continue;
                }
                if (!IsAcceptableSpecificVersionMatch(softwareVersion, candidate.Version))
                {
                    continue;
                }
                // Only candidates that passed IsAcceptableSpecificVersionMatch reach this line,
                // and ComputeVersionDistance returns 0 for them through the same check, so with
                // the strict less-than the first such candidate in query order is kept.
                var distance = ComputeVersionDistance(softwareVersion, candidate.Version);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    matchedByVersion = candidate;
                }
            }
            if (matchedByVersion is not null)
            {
                return new ScoredCpeMatch(matchedByVersion.Cpe23Uri, 100);
            }
            // A software version with no acceptable specific CPE version gives no match, even when
            // wildcard-version candidates passed the text filters.
            return null;
        }

        // Without any version, the shortest normalized product is taken as the closest name, ties
        // going to the shorter CPE URI, and the score of 90 marks the weaker evidence.
        var bestCandidate = filtered
            .OrderBy(c => c.NormalizedProduct.Length)
            .ThenBy(c => c.Cpe23Uri.Length)
            .First();

        return new ScoredCpeMatch(bestCandidate.Cpe23Uri, 90);
    }

    /// <summary>
    /// Proposes a vendor and product for an unmatched entry using NormalizeToken forms on both
    /// sides, the same vendor constraint and two-way product containment, but no title, coverage or
    /// version test. It prefers the longest normalized product, ties to the shorter URI, which is
    /// the most specific name that still matched.
    /// </summary>
    private static (string Vendor, string Product)? TryFindVendorProductCandidate(
        SoftwareSignature signature,
        string normalizedPublisher,
        string? knownCpeVendor,
        IReadOnlyList<CpeCandidate> candidates)
    {
        var normalizedName = NormalizeToken(signature.Product);
        if (normalizedName.Length == 0)
        {
            return null;
        }

        if (knownCpeVendor is null && string.IsNullOrWhiteSpace(normalizedPublisher))
        {
            return null;
        }

        var filtered = new List<CpeCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (candidate.NormalizedProduct.Length == 0)
            {
                continue;
            }

            if (knownCpeVendor is not null
                && !candidate.Vendor.Equals(knownCpeVendor, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Unlike TrySimpleStringMatch, the candidate vendor is compared in its NormalizeToken
            // form, with company words kept.
            if (knownCpeVendor is null
                && normalizedPublisher.Length > 0
                && candidate.NormalizedVendor.Length > 0
                && !ContainsWithCompactFallback(normalizedPublisher, candidate.NormalizedVendor)
                && !ContainsWithCompactFallback(candidate.NormalizedVendor, normalizedPublisher))
            {
                continue;
            }

            var productMatch = candidate.NormalizedProduct.Equals(normalizedName, StringComparison.Ordinal)
                || ContainsWithCompactFallback(normalizedName, candidate.NormalizedProduct)
                || ContainsWithCompactFallback(candidate.NormalizedProduct, normalizedName);
            if (productMatch)
            {
                filtered.Add(candidate);
            }
        }

        if (filtered.Count == 0)
        {
            return null;
        }

        var best = filtered
            .OrderByDescending(c => c.NormalizedProduct.Length)
            .ThenBy(c => c.Cpe23Uri.Length)
            .First();
        return (best.Vendor, best.Product);
    }

    /// <summary>
    /// Upserts the suggestion for the raw, untrimmed triple; the WHERE on the update skips rows
    /// whose vendor and product already agree, so UpdatedAtUtc only changes when the suggestion
    /// does.
    /// </summary>
    private static void SaveAutoVendorProductMapping(
        SqliteConnection connection,
        SoftwareEntry software,
        string vendor,
        string product)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO SoftwareAutoVendorProductMappings (
              SoftwareName, SoftwareVersion, Publisher, CpeVendor, CpeProduct, UpdatedAtUtc
            )
            VALUES (
              @softwareName, @softwareVersion, @publisher, @cpeVendor, @cpeProduct, @now
            )
            ON CONFLICT(SoftwareName, SoftwareVersion, Publisher) DO UPDATE SET
              CpeVendor = excluded.CpeVendor,
              CpeProduct = excluded.CpeProduct,
              UpdatedAtUtc = excluded.UpdatedAtUtc
            WHERE CpeVendor <> excluded.CpeVendor
               OR CpeProduct <> excluded.CpeProduct;
            """;
        command.Parameters.AddWithValue("@softwareName", software.Name ?? string.Empty);
        command.Parameters.AddWithValue("@softwareVersion", software.Version ?? string.Empty);
        command.Parameters.AddWithValue("@publisher", software.Publisher ?? string.Empty);
        command.Parameters.AddWithValue("@cpeVendor", vendor);
        command.Parameters.AddWithValue("@cpeProduct", product);
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every dictionary row of the mapping's vendor and product, compared ignoring case,
    /// shortest version text first, so empty and one-character versions such as "*" or "-" come
    /// before longer ones.
    /// </summary>
    private static IReadOnlyList<CpeCandidate> QueryCandidatesForFixedVendorProduct(
        SqliteConnection connection,
        ManualSoftwareMapping mapping,
        MatchingCache? cache)
    {
        var candidates = new List<CpeCandidate>();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Cpe23Uri, IFNULL(Vendor, ''), IFNULL(Product, ''), IFNULL(Version, ''), IFNULL(Title, ''), IFNULL(TitleJa, '')
            FROM CpeDictionary
            WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
              AND lower(IFNULL(Product, '')) = lower(@product)
            ORDER BY length(IFNULL(Version, ''));
            """;
        command.Parameters.AddWithValue("@vendor", mapping.CpeVendor);
        command.Parameters.AddWithValue("@product", mapping.CpeProduct);
        ReadCandidates(command, candidates);
        return candidates;
    }

    /// <summary>
    /// Cacheless form of QueryCandidatesWithCache.
    /// </summary>
    private static IReadOnlyList<CpeCandidate> QueryCandidates(
        SqliteConnection connection,
        SoftwareSignature signature,
        string softwareName,
        string publisher)
    {
        return QueryCandidatesWithCache(connection, signature, softwareName, publisher, null);
    }

    /// <summary>
    /// Narrows a known vendor to the single best-ranked product for the name, then returns all
    /// dictionary rows of that vendor and product, shortest version first; when no product ranks at
    /// all, the list is empty.
    /// </summary>
    private static IReadOnlyList<CpeCandidate> QueryCandidatesForKnownVendor(
        SqliteConnection connection,
        string knownCpeVendor,
        SoftwareSignature signature,
        string softwareName,
        MatchingCache? cache)
    {
        // The product part is blank only when the name itself is blank, and the raw name is used
        // then.
        var productSource = string.IsNullOrWhiteSpace(signature.Product) ? softwareName : signature.Product;
        var bestProduct = SelectBestProductForKnownVendor(connection, knownCpeVendor, productSource, cache);
        if (string.IsNullOrWhiteSpace(bestProduct))
        {
            return Array.Empty<CpeCandidate>();
        }

        var candidates = new List<CpeCandidate>();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Cpe23Uri, IFNULL(Vendor, ''), IFNULL(Product, ''), IFNULL(Version, ''), IFNULL(Title, ''), IFNULL(TitleJa, '')
            FROM CpeDictionary
            WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
              AND lower(IFNULL(Product, '')) = lower(@product)
            ORDER BY length(IFNULL(Version, ''));
            """;
        command.Parameters.AddWithValue("@vendor", knownCpeVendor);
        command.Parameters.AddWithValue("@product", bestProduct);
        ReadCandidates(command, candidates);
        return candidates;
    }

    /// <summary>
    /// Takes the top entry of a one-row ranking, or empty when no product matched.
    /// </summary>
    private static string SelectBestProductForKnownVendor(
        SqliteConnection connection,
        string knownCpeVendor,
        string softwareProductBase,
        MatchingCache? cache)
    {
        var rankings = RankProductsForKnownVendor(connection, knownCpeVendor, softwareProductBase, cache, 1);
        return rankings.Count > 0 ? rankings[0].Product : string.Empty;
    }

    /// <summary>
    /// Scores each distinct product of a vendor against the software name in the longest-match
    /// normal form. A product contained in the name scores its own length, so for "example editor
    /// pro" the product "example editor" scores 14 and "editor" 6; failing that, a title that
    /// contains or is contained in the name scores half the product length, rounded down, and a
    /// result of 0 is dropped. Ties go to the larger matched length, then the shorter raw product.
    /// </summary>
    private static List<ProductRanking> RankProductsForKnownVendor(
        SqliteConnection connection,
        string knownCpeVendor,
        string softwareProductBase,
        MatchingCache? cache,
        int maxRows)
    {
        var normalizedSoftware = NormalizeForLongestSubstringMatch(softwareProductBase, stripCompanySuffix: false);
        if (string.IsNullOrWhiteSpace(normalizedSoftware))
        {
            return new List<ProductRanking>();
        }

        // Products are keyed ignoring case, so spellings that differ only in case are ranked once,
        // under the first spelling seen.
        var productNorms = new Dictionary<string, (string longestMatch, string normalizedTitle)>(StringComparer.OrdinalIgnoreCase);
        if (cache is not null)
        {
            // The cached list holds one entry per CPE row, so products with many versions repeat
            // and the repeats are skipped here.
            foreach (var cached in cache.GetOrLoadProductsForVendor(connection, knownCpeVendor))
            {
                if (!productNorms.ContainsKey(cached.Product))
                {
                    productNorms[cached.Product] = (cached.LongestMatchNormalizedProduct, cached.NormalizedTitle);
                }
            }
        }
        else
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT DISTINCT IFNULL(Product, ''), IFNULL(Title, '')
                FROM CpeDictionary
                WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
                  AND IFNULL(Product, '') <> '';
                """;
            command.Parameters.AddWithValue("@vendor", knownCpeVendor);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var product = reader.GetString(0);
                var titleStr = reader.GetString(1);
                // A product seen again keeps its first normal form but picks up a title if none
                // was stored yet, because DISTINCT over product and title returns one row per
                // distinct title.
                if (productNorms.ContainsKey(product))
                {
                    if (!string.IsNullOrWhiteSpace(titleStr) && string.IsNullOrWhiteSpace(productNorms[product].normalizedTitle))
                    {
                        var normalizedTitle = NormalizeForLongestSubstringMatch(titleStr, stripCompanySuffix: false);
                        productNorms[product] = (productNorms[product].longestMatch, normalizedTitle);
                    }
                    continue;
                }
                var normalizedProduct = NormalizeForLongestSubstringMatch(product, stripCompanySuffix: false);
                var normTitle = string.IsNullOrWhiteSpace(titleStr)
                    ? string.Empty
                    : NormalizeForLongestSubstringMatch(titleStr, stripCompanySuffix: false);
                productNorms[product] = (normalizedProduct, normTitle);
            }
        }

        var rankings = new List<ProductRanking>(productNorms.Count);
        foreach (var (product, matchData) in productNorms)
        {
            var normProduct = matchData.longestMatch;
            var normTitle = matchData.normalizedTitle;
            if (string.IsNullOrWhiteSpace(normProduct))
            {
                continue;
            }

            // The direct test is one-way: the product must occur inside the name, spaces optional,
            // so a product longer than the name never scores here.
            if (ContainsWithCompactFallback(normalizedSoftware, normProduct))
            {
                var score = normProduct.Length;
                rankings.Add(new ProductRanking(product, score, normProduct.Length));
                continue;
            }

            // The title test is two-way but exact on spaces, with no compact fallback.
            if (!string.IsNullOrWhiteSpace(normTitle)
                && (normalizedSoftware.Contains(normTitle, StringComparison.Ordinal)
                    || normTitle.Contains(normalizedSoftware, StringComparison.Ordinal)))
            {
                var score = normProduct.Length / 2;
                if (score > 0)
                {
                    rankings.Add(new ProductRanking(product, score, normProduct.Length));
                }
            }
        }

        rankings.Sort((a, b) =>
        {
            var scoreCmp = b.Score.CompareTo(a.Score);
            if (scoreCmp != 0) return scoreCmp;
            var matchedCharsCmp = b.MatchedChars.CompareTo(a.MatchedChars);
            if (matchedCharsCmp != 0) return matchedCharsCmp;
            return a.Product.Length.CompareTo(b.Product.Length);
        });

        // A maxRows of 0 or less keeps the full ranking; SelectBestProductForKnownVendor passes 1.
        if (maxRows > 0 && rankings.Count > maxRows)
        {
            rankings.RemoveRange(maxRows, rankings.Count - maxRows);
        }

        return rankings;
    }

    /// <summary>
    /// Generic candidate search: up to six vendors whose names occur in the publisher, up to ten of
    /// their products that occur in the name, then dictionary rows for those vendor and product
    /// sets, capped at 400. Either list being empty yields no candidates.
    /// </summary>
    private static IReadOnlyList<CpeCandidate> QueryCandidatesWithCache(
        SqliteConnection connection,
        SoftwareSignature signature,
        string softwareName,
        string publisher,
        MatchingCache? cache)
    {
        var candidates = new List<CpeCandidate>();
        var productSource = string.IsNullOrWhiteSpace(signature.Product) ? softwareName : signature.Product;

        // Phase 1: select top vendor candidates (up to 6).
        var vendors = SelectTopVendorCandidates(connection, signature, publisher, maxCount: 6, cache);

        // Phase 2: select top product candidates (up to 10) for those vendors.
        var products = SelectTopProductCandidates(connection, vendors, productSource, maxCount: 10, cache);

        // Phase 3: exact vendor+product lookup for candidates.
        if (vendors.Count > 0 && products.Count > 0)
        {
            // The IN lists combine every chosen vendor with every chosen product, so a row pairing
            // one chosen vendor with a product chosen for another vendor is also returned when the
            // dictionary holds it.
            LoadCandidatesByVendorProduct(connection, vendors, products, candidates, limit: 400);
            return candidates;
        }
        else
        {
            return candidates;
        }
    }

    /// <summary>
    /// Expects the column order Cpe23Uri, vendor, product, version, title, TitleJa, as each
    /// candidate query selects them with the last five wrapped in IFNULL.
    /// </summary>
    private static void ReadCandidates(SqliteCommand command, List<CpeCandidate> list)
    {
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new CpeCandidate(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5)));
        }
    }

    /// <summary>
    /// Finds dictionary vendors whose suffix-stripped form occurs inside the publisher's: publisher
    /// "Example Soft GmbH" becomes "example soft", where vendor "example_soft" matches with 12
    /// characters and "soft" with 4. Longer matches rank first, ties to the shorter raw vendor, and
    /// at most maxCount are kept.
    /// </summary>
    private static List<string> SelectTopVendorCandidates(
        SqliteConnection connection,
        SoftwareSignature signature,
        string publisher,
        int maxCount,
        MatchingCache? cache)
    {
        var normalizedPublisher = NormalizeForLongestSubstringMatch(publisher, stripCompanySuffix: true);
        if (string.IsNullOrWhiteSpace(normalizedPublisher))
        {
            // If the publisher normalizes to nothing, the vendor derived from it is tried; both
            // being empty ends the search with no vendors.
            normalizedPublisher = NormalizeForLongestSubstringMatch(signature.Vendor, stripCompanySuffix: true);
        }

        if (string.IsNullOrWhiteSpace(normalizedPublisher))
        {
            return new List<string>();
        }

        var vendorScores = new List<(string Vendor, int MatchedChars)>();
        if (cache is not null)
        {
            foreach (var cached in cache.AllVendors)
            {
                var candidateVendor = cached.LongestMatchNormalizedVendor;
                if (string.IsNullOrWhiteSpace(candidateVendor))
                {
                    continue;
                }

                // One-way containment: the vendor must sit inside the publisher, so a vendor name
                // longer than the publisher is never selected.
                if (!ContainsWithCompactFallback(normalizedPublisher, candidateVendor))
                {
                    continue;
                }

                var matchedChars = candidateVendor.Length;
                if (matchedChars > 0)
                {
                    vendorScores.Add((cached.Vendor, matchedChars));
                }
            }
        }
        else
        {
            // Without a cache every distinct vendor in the dictionary is read and normalized on
            // each call.
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT DISTINCT IFNULL(Vendor, '')
                FROM CpeDictionary
                WHERE IFNULL(Vendor, '') <> '';
                """;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var vendorValue = reader.GetString(0);
                var normalizedVendor = NormalizeForLongestSubstringMatch(vendorValue, stripCompanySuffix: true);
                if (string.IsNullOrWhiteSpace(normalizedVendor))
                {
                    continue;
                }

                if (!ContainsWithCompactFallback(normalizedPublisher, normalizedVendor))
                {
                    continue;
                }

                var matchedChars = normalizedVendor.Length;
                if (matchedChars > 0)
                {
                    vendorScores.Add((vendorValue, matchedChars));
                }
            }
        }

        vendorScores.Sort((left, right) =>
        {
            var scoreCmp = right.MatchedChars.CompareTo(left.MatchedChars);
            if (scoreCmp != 0) return scoreCmp;
            return left.Vendor.Length.CompareTo(right.Vendor.Length);
        });

        var top = new List<string>();
        foreach (var item in vendorScores)
        {
            if (top.Count >= maxCount)
            {
                break;
            }

            top.Add(item.Vendor);
        }

        return top;
    }

    /// <summary>
    /// Pools the distinct products of all selected vendors and keeps those whose normal form occurs
    /// inside the name's product part, longest first, ties to the shorter raw name, up to maxCount;
    /// titles play no part here.
    /// </summary>
    private static List<string> SelectTopProductCandidates(
        SqliteConnection connection,
        IReadOnlyList<string> vendors,
        string productBase,
        int maxCount,
        MatchingCache? cache)
    {
        var normalizedTarget = NormalizeForLongestSubstringMatch(productBase, stripCompanySuffix: false);
        if (vendors.Count == 0 || string.IsNullOrWhiteSpace(normalizedTarget))
        {
            return new List<string>();
        }

        // Keyed ignoring case across all vendors, so a product name shared by two vendors is
        // scored once.
        var productNorms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var vendor in vendors)
        {
            if (cache is not null)
            {
                foreach (var cached in cache.GetOrLoadProductsForVendor(connection, vendor))
                {
                    if (!productNorms.ContainsKey(cached.Product))
                    {
                        productNorms[cached.Product] = cached.LongestMatchNormalizedProduct;
                    }
                }
            }
            else
            {
                using var command = connection.CreateCommand();
                command.CommandText =
                    """
                    SELECT DISTINCT IFNULL(Product, '')
                    FROM CpeDictionary
                    WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
                      AND IFNULL(Product, '') <> '';
                    """;
                command.Parameters.AddWithValue("@vendor", vendor);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var product = reader.GetString(0);
                    if (productNorms.ContainsKey(product)) continue;
                    var normalizedProduct = NormalizeForLongestSubstringMatch(product, stripCompanySuffix: false);
                    productNorms[product] = normalizedProduct;
                }
            }
        }

        var productScores = new List<(string Product, int MatchedChars)>();
        foreach (var (product, normalizedProduct) in productNorms)
        {
            if (string.IsNullOrWhiteSpace(normalizedProduct))
            {
                continue;
            }

            // One-way containment again: for target "example editor" the product "editor" is kept
            // but "example editor pro" is not.
            if (!ContainsWithCompactFallback(normalizedTarget, normalizedProduct))
            {
                continue;
            }

            var matchedChars = normalizedProduct.Length;
            if (matchedChars > 0)
            {
                productScores.Add((product, matchedChars));
            }
        }

        productScores.Sort((left, right) =>
        {
            var scoreCmp = right.MatchedChars.CompareTo(left.MatchedChars);
            if (scoreCmp == 0) return left.Product.Length.CompareTo(right.Product.Length);
            return scoreCmp;
        });

        var top = new List<string>();
        foreach (var item in productScores)
        {
            if (top.Count >= maxCount)
            {
                break;
            }

            top.Add(item.Product);
        }

        return top;
    }

    /// <summary>
    /// Builds numbered parameters for both IN lists and returns up to limit rows, shortest product
    /// then shortest vendor first; the vendors and products passed in are values taken from the
    /// dictionary's own columns.
    /// </summary>
    private static void LoadCandidatesByVendorProduct(
        SqliteConnection connection,
        IReadOnlyList<string> vendors,
        IReadOnlyList<string> products,
        List<CpeCandidate> list,
        int limit)
    {
        using var command = connection.CreateCommand();
        var vendorInClause = BuildInClause(command, "@vendor", vendors);
        var productInClause = BuildInClause(command, "@product", products);

        command.CommandText =
            $"""
            SELECT Cpe23Uri, IFNULL(Vendor, ''), IFNULL(Product, ''), IFNULL(Version, ''), IFNULL(Title, ''), IFNULL(TitleJa, '')
            FROM CpeDictionary
            WHERE Vendor IN ({vendorInClause})
              AND Product IN ({productInClause})
            ORDER BY length(Product), length(Vendor)
            LIMIT @limit;
            """;
        command.Parameters.AddWithValue("@limit", limit);

        ReadCandidates(command, list);
    }

    /// <summary>
    /// Looks up products through LIKE patterns built from the full name and from its prefix before
    /// the first word with a digit, each in a contiguous form and with % between words:
    /// softwareName and productBase both "Example Editor 2" give "%Example Editor 2%",
    /// "%Example%Editor%2%", "%Example Editor%" and "%Example%Editor%". Rows of exactVendor come
    /// first, then exact product names, then shorter products.
    /// </summary>
    private static void LoadCandidatesByProductLike(
        SqliteConnection connection,
        string softwareName,
        string productBase,
        string exactVendor,
        List<CpeCandidate> list,
        int limit)
    {
        using var command = connection.CreateCommand();
        var nameLike = "%" + softwareName + "%";
        var nameTokenLike = softwareName.Contains(' ')
            ? "%" + string.Join("%", softwareName.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + "%"
            : nameLike;
        var prefix = BuildNamePrefixWithoutVersion(productBase);
        var namePrefixLike = "%" + prefix + "%";
        var namePrefixTokenLike = prefix.Contains(' ')
            ? "%" + string.Join("%", prefix.Split(' ', StringSplitOptions.RemoveEmptyEntries)) + "%"
            : namePrefixLike;
        var exactProduct = productBase.Trim();

        command.CommandText =
            """
            SELECT Cpe23Uri, IFNULL(Vendor, ''), IFNULL(Product, ''), IFNULL(Version, ''), IFNULL(Title, ''), IFNULL(TitleJa, '')
            FROM CpeDictionary
            WHERE Product LIKE @nameLike
               OR Product LIKE @nameTokenLike
               OR Product LIKE @namePrefixLike
               OR Product LIKE @namePrefixTokenLike
            ORDER BY
              CASE WHEN @exactVendor <> '' AND lower(Vendor) = lower(@exactVendor) THEN 0 ELSE 1 END,
              CASE WHEN lower(Product) = lower(@exactProduct) THEN 0 ELSE 1 END,
              length(Product)
            LIMIT @limit;
            """;

        command.Parameters.AddWithValue("@nameLike", nameLike);
        command.Parameters.AddWithValue("@nameTokenLike", nameTokenLike);
        command.Parameters.AddWithValue("@namePrefixLike", namePrefixLike);
        command.Parameters.AddWithValue("@namePrefixTokenLike", namePrefixTokenLike);
        command.Parameters.AddWithValue("@exactProduct", exactProduct);
        command.Parameters.AddWithValue("@exactVendor", exactVendor ?? string.Empty);
        command.Parameters.AddWithValue("@limit", limit);

        ReadCandidates(command, list);
    }

    private static string BuildInClause(SqliteCommand command, string parameterPrefix, IReadOnlyList<string> values)
    {
        var keys = new List<string>(values.Count);
        for (var i = 0; i < values.Count; i++)
        {
            var key = $"{parameterPrefix}{i}";
            keys.Add(key);
            command.Parameters.AddWithValue(key, values[i]);
        }

        return string.Join(", ", keys);
    }

    /// <summary>
    /// Keeps the words before the first word containing a digit: "Example Editor 2.1 (x64)" gives
    /// "Example Editor". If the very first word has a digit, as in "2Go Tool 1.0", the whole
    /// trimmed name is returned instead of an empty prefix.
    /// </summary>
    private static string BuildNamePrefixWithoutVersion(string softwareName)
    {
        if (string.IsNullOrWhiteSpace(softwareName))
        {
            return string.Empty;
        }

        var tokens = softwareName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return softwareName.Trim();
        }

        var prefixTokens = new List<string>();
        foreach (var token in tokens)
        {
            if (ContainsDigit(token))
            {
                break;
            }

            prefixTokens.Add(token);
        }

        if (prefixTokens.Count == 0)
        {
            return softwareName.Trim();
        }

        return string.Join(' ', prefixTokens);
    }

    /// <summary>
    /// Splits an entry into the parts matching works with: name "Example Editor 2.1", a blank
    /// version and publisher "The Example Co." give vendor "example", product "Example Editor" and
    /// version "2.1". A non-blank version field is used as given, trimmed, even when the name
    /// carries another number.
    /// </summary>
    private static SoftwareSignature ExtractSoftwareSignature(SoftwareEntry software)
    {
        var productBase = BuildNamePrefixWithoutVersion(software.Name);
        if (string.IsNullOrWhiteSpace(productBase))
        {
            productBase = software.Name?.Trim() ?? string.Empty;
        }

        var productVendor = ExtractVendorFromPublisher(software.Publisher);
        var softwareVersion = software.Version?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            softwareVersion = ExtractVersionFromName(software.Name);
        }

        return new SoftwareSignature(productVendor, productBase, softwareVersion);
    }

    /// <summary>
    /// Maps a publisher to a CPE vendor stored in PublisherVendorMappings, first by the trimmed
    /// text through the dictionary's case-insensitive lookup, then by comparing company-word-free
    /// normal forms, so "Example Soft, Inc." finds a row stored as "Example Soft Inc". The first
    /// equal key in enumeration order wins.
    /// </summary>
    private static string? TryGetKnownCpeVendor(string publisher, IReadOnlyDictionary<string, string> mappings)
    {
        if (string.IsNullOrWhiteSpace(publisher))
        {
            return null;
        }

        if (mappings.TryGetValue(publisher.Trim(), out var exact))
        {
            return exact;
        }

        var normalized = NormalizePublisherKeyForMapping(publisher);
        if (normalized.Length == 0)
        {
            return null;
        }

        // The fallback normalizes every stored key on each call, so its cost grows with the number
        // of mappings.
        foreach (var (key, value) in mappings)
        {
            var normalizedKey = NormalizePublisherKeyForMapping(key);
            if (normalizedKey.Length == 0)
            {
                continue;
            }

            if (normalizedKey.Equals(normalized, StringComparison.Ordinal))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Normal form used on both sides of the fallback comparison; NormalizeToken applied to an
    /// already normalized vendor leaves it unchanged.
    /// </summary>
    private static string NormalizePublisherKeyForMapping(string publisher)
    {
        return NormalizeToken(ExtractVendorFromPublisher(publisher ?? string.Empty));
    }

    /// <summary>
    /// Reduces a publisher to lower-case words without company words such as "inc", "ltd" or "the",
    /// wherever they appear; if only such words remain the first one is kept, so "Inc." gives
    /// "inc". A publisher containing a backslash yields an empty vendor.
    /// </summary>
    private static string ExtractVendorFromPublisher(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
        {
            return string.Empty;
        }

        if (publisher.Contains('\\'))
        {
            return string.Empty;
        }

        var normalized = NormalizeToken(publisher);
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            return string.Empty;
        }

        var filtered = new List<string>(tokens.Length);
        foreach (var token in tokens)
        {
            var skip = token switch
            {
                "inc" => true,
                "llc" => true,
                "ltd" => true,
                "the" => true,
                "corp" => true,
                "corporation" => true,
                "co" => true,
                "company" => true,
                "limited" => true,
                _ => false
            };

            if (!skip)
            {
                filtered.Add(token);
            }
        }

        return filtered.Count == 0 ? tokens[0] : string.Join(' ', filtered);
    }

    /// <summary>
    /// Returns every word from the first one containing a digit to the end: "Example Editor 2.1
    /// (x64)" gives "2.1 (x64)", and a name without digits gives an empty version.
    /// </summary>
    private static string ExtractVersionFromName(string softwareName)
    {
        if (string.IsNullOrWhiteSpace(softwareName))
        {
            return string.Empty;
        }

        var tokens = softwareName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var versionTokens = new List<string>();
        var startedVersion = false;

        foreach (var token in tokens)
        {
            if (!startedVersion && ContainsDigit(token))
            {
                startedVersion = true;
            }

            if (!startedVersion)
            {
                continue;
            }

            versionTokens.Add(token);
        }

        if (versionTokens.Count > 0)
        {
            return string.Join(' ', versionTokens);
        }

        return string.Empty;
    }

    private static bool ContainsDigit(string token)
    {
        foreach (var ch in token)
        {
            if (char.IsDigit(ch))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Sentinels: a missing software version gives 500000, unparseable parts give 900000, and a
    /// wildcard CPE version gives 1000000. Higher parts weigh more. For 2.1 against 2.3, the
    /// weight is (2-1)*1000, so the distance is 2*1000 = 2000.
    /// </summary>
    private static int ComputeVersionDistance(string softwareVersion, string cpeVersion)
    {
        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            return 500000;
        }

        if (string.IsNullOrWhiteSpace(cpeVersion) || cpeVersion == "*" || cpeVersion == "-")
        {
            return 1000000;
        }

        // Potentially exact match -> distance 0
        if (IsAcceptableSpecificVersionMatch(softwareVersion, cpeVersion))
        {
            return 0;
        }

        // Otherwise calculate a weighted distance between the version parts.
        var softwareParts = ParseVersionParts(softwareVersion);
        var cpeParts = ParseVersionParts(cpeVersion);
        if (softwareParts.Count == 0 || cpeParts.Count == 0)
        {
            return 900000;
        }

        // Missing trailing parts count as 0: when the loop runs for 1.2 against 1.2.1, the deltas
        // 0, 0, 1 meet weights 3000, 2000, 1000, a distance of 1000.
        var maxLength = Math.Max(softwareParts.Count, cpeParts.Count);
        var distance = 0;
        for (var i = 0; i < maxLength; i++)
        {
            var left = i < softwareParts.Count ? softwareParts[i] : 0;
            var right = i < cpeParts.Count ? cpeParts[i] : 0;
            var delta = Math.Abs(left - right);
            
            // Earlier version parts get higher weights.
            var weight = (maxLength - i) * 1000;
            distance += delta * weight;
        }

        return distance;
    }

    /// <summary>
    /// Accepts a CPE version as the software's version only when
    /// VersionRangeMatcher.IsEquivalentVersion agrees and the part counts do not differ in a way
    /// that hides detail. A CPE version starting with a letter is never accepted, and when either
    /// side has no numeric parts the equivalence check alone decides.
    /// </summary>
    private static bool IsAcceptableSpecificVersionMatch(string softwareVersion, string cpeVersion)
    {
        if (cpeVersion.Length > 0 && char.IsLetter(cpeVersion[0]))
        {
            return false;
        }

        if (!VersionRangeMatcher.IsEquivalentVersion(softwareVersion, cpeVersion))
        {
            return false;
        }

        var softwareParts = ParseVersionParts(softwareVersion);
        var cpeParts = ParseVersionParts(cpeVersion);
        if (softwareParts.Count == 0 || cpeParts.Count == 0)
        {
            return true;
        }

        if (softwareParts.Count >= 4 && cpeParts.Count == 3)
        {
            return false;
        }

        // Example: software 12.1.4.1000181 vs cpe 12.1 => reject (insufficient detail).
        if (softwareParts.Count >= 4 && cpeParts.Count == 2 && cpeParts[1] != 0)
        {
            return false;
        }

        // Example: software 12.0 vs cpe 12.0.4.1000181 => reject
        if (cpeParts.Count >= 4 && softwareParts.Count <= 2)
        {
            return false;
        }

        // Every other equivalent pair passes, including four parts against a two-part CPE version
        // ending in 0, such as 12.0.
        return true;
    }

    /// <summary>
    /// Collects each run of digits as an integer and ignores every other character: "1.2b-10" gives
    /// [1, 2, 10], and "v" gives an empty list. A run too large for an int is dropped without a
    /// placeholder, so the parts after it move one place forward.
    /// </summary>
    private static List<int> ParseVersionParts(string version)
    {
        var parts = new List<int>();
        if (string.IsNullOrWhiteSpace(version))
        {
            return parts;
        }

        var current = new StringBuilder();
        foreach (var ch in version)
        {
            if (char.IsDigit(ch))
            {
                current.Append(ch);
                continue;
            }

            if (current.Length > 0)
            {
                if (int.TryParse(current.ToString(), out var n))
                {
                    parts.Add(n);
                }

                current.Clear();
            }
        }

        // The last digit run is added after the loop, since no trailing separator ends it.
        if (current.Length > 0 && int.TryParse(current.ToString(), out var last))
        {
            parts.Add(last);
        }

        return parts;
    }

    /// <summary>
    /// Labels how a candidate's CPE version relates to the software version for diagnostics,
    /// checked in order: empty CPE version, "*" or "-", blank software version, equality ignoring
    /// case, then "prefix" when VersionRangeMatcher.IsLikelySameVersion accepts the pair and
    /// "mismatch" otherwise.
    /// </summary>
    private static string GetVersionRelation(string softwareVersion, string cpeVersion)
    {
        if (string.IsNullOrWhiteSpace(cpeVersion))
        {
            return "empty";
        }

        if (cpeVersion is "*" or "-")
        {
            return "unspecified";
        }

        if (string.IsNullOrWhiteSpace(softwareVersion))
        {
            return "software-version-empty";
        }

        if (softwareVersion.Equals(cpeVersion, StringComparison.OrdinalIgnoreCase))
        {
            return "exact";
        }

        if (!VersionRangeMatcher.IsLikelySameVersion(softwareVersion, cpeVersion))
        {
            return "mismatch";
        }

        return "prefix";
    }

    /// <summary>
    /// Cacheless overload that queries the family rows on every call.
    /// </summary>
    private static int GetCveCount(SqliteConnection connection, string cpe23Uri, string softwareVersion)
    {
        return GetCveCount(connection, cpe23Uri, softwareVersion, null);
    }

    /// <summary>
    /// Counts distinct CVE ids, ignoring case, whose recorded ranges cover the software version,
    /// across the CPE and, when the URI has vendor and product fields, every other version of that
    /// product. With a cache the count is stored per CPE and version, so each pair is computed once
    /// per run.
    /// </summary>
    private static int GetCveCount(
        SqliteConnection connection,
        string cpe23Uri,
        string softwareVersion,
        MatchingCache? cache)
    {
        if (cache is not null)
        {
            // The key pairs the CPE with the exact version text, so "2.1" and "2.1.0" are cached
            // and counted separately.
            var cacheKey = cpe23Uri + "\u001F" + softwareVersion;
            if (cache.CveCountCache.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }
        }

        var matchedCveIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (cache is not null)
        {
            foreach (var match in cache.GetOrLoadCveMatchesForCpe(connection, cpe23Uri))
            {
                if (!VersionRangeMatcher.IsSoftwareVersionInRange(
                        softwareVersion,
                        match.VersionStartIncluding,
                        match.VersionStartExcluding,
                        match.VersionEndIncluding,
                        match.VersionEndExcluding,
                        match.CpeVersion))
                {
                    continue;
                }

                matchedCveIds.Add(match.CveId);
            }
        }
        else
        {
            // Without a cache the family rows are queried directly with the same SQL as
            // GetOrLoadCveMatchesForCpe.
            var familyPattern = BuildCpeFamilyPattern(cpe23Uri);
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT
                  m.CveId,
                  IFNULL(m.VersionStartIncluding, ''),
                  IFNULL(m.VersionStartExcluding, ''),
                  IFNULL(m.VersionEndIncluding, ''),
                  IFNULL(m.VersionEndExcluding, ''),
                  IFNULL(m.Cpe23Uri, '')
                FROM CveCpeMatches m
                WHERE (m.Cpe23Uri = @exactPattern OR (@familyPattern <> '' AND m.Cpe23Uri LIKE @familyPattern))
                  AND m.Vulnerable = 1;
                """;
            command.Parameters.AddWithValue("@exactPattern", cpe23Uri);
            command.Parameters.AddWithValue("@familyPattern", familyPattern);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var matched = VersionRangeMatcher.IsSoftwareVersionInRange(
                    softwareVersion,
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    ExtractVersionFromCpe23Uri(reader.GetString(5)));

                if (!matched)
                {
                    continue;
                }

                matchedCveIds.Add(reader.GetString(0));
            }
        }
        var result = matchedCveIds.Count;
        if (cache is not null)
        {
            var cacheKey = cpe23Uri + "\u001F" + softwareVersion;
            cache.CveCountCache[cacheKey] = result;
        }

        return result;
    }

    /// <summary>
    /// Writes one run: a header row under a fresh 32-hex-digit id (Guid format "N"), then one row
    /// per match and one per unmatched entry, all in a single transaction. Blank versions,
    /// publishers and top-candidate fields are stored as NULL, which the read methods turn back
    /// into empty strings with IFNULL.
    /// </summary>
    private static void PersistRun(
        SqliteConnection connection,
        string deviceId,
        IReadOnlyList<SoftwareMatchResult> rows,
        IReadOnlyList<UnmatchedSoftwareResult> unmatchedRows)
    {
        var runId = Guid.NewGuid().ToString("N");
        // Round-trip ISO 8601 UTC text has a fixed layout, so GetLatestRunId's text ordering on
        // MatchedAtUtc follows time.
        var matchedAt = DateTime.UtcNow.ToString("O");

        using var tx = connection.BeginTransaction();

        using (var header = connection.CreateCommand())
        {
            header.Transaction = tx;
            header.CommandText =
                """
                INSERT INTO SoftwareCpeMatchRuns (RunId, DeviceId, MatchedAtUtc)
                VALUES (@runId, @deviceId, @matchedAtUtc);
                """;
            header.Parameters.AddWithValue("@runId", runId);
            header.Parameters.AddWithValue("@deviceId", deviceId);
            header.Parameters.AddWithValue("@matchedAtUtc", matchedAt);
            header.ExecuteNonQuery();
        }

        using var matchCommand = connection.CreateCommand();
        matchCommand.Transaction = tx;
        matchCommand.CommandText =
            """
            INSERT INTO SoftwareCpeMatches (
              RunId, SoftwareName, SoftwareVersion, Publisher, Cpe23Uri, CveCount, MatchScore
            )
            VALUES (
              @runId, @softwareName, @softwareVersion, @publisher, @cpe23Uri, @cveCount, @matchScore
            );
            """;

        // Parameters are created once with explicit types and only their values change per row, so
        // one command is executed for every match.
        var pRunId = matchCommand.Parameters.Add("@runId", SqliteType.Text);
        var pName = matchCommand.Parameters.Add("@softwareName", SqliteType.Text);
        var pVersion = matchCommand.Parameters.Add("@softwareVersion", SqliteType.Text);
        var pPublisher = matchCommand.Parameters.Add("@publisher", SqliteType.Text);
        var pCpe = matchCommand.Parameters.Add("@cpe23Uri", SqliteType.Text);
        var pCount = matchCommand.Parameters.Add("@cveCount", SqliteType.Integer);
        var pMatchScore = matchCommand.Parameters.Add("@matchScore", SqliteType.Integer);

        foreach (var row in rows)
        {
            pRunId.Value = runId;
            pName.Value = row.SoftwareName;
            pVersion.Value = NullIfEmpty(row.SoftwareVersion);
            pPublisher.Value = NullIfEmpty(row.Publisher);
            pCpe.Value = row.Cpe23Uri;
            pCount.Value = row.CveCount;
            pMatchScore.Value = row.MatchScore;
            matchCommand.ExecuteNonQuery();
        }

        using var unmatchedCommand = connection.CreateCommand();
        unmatchedCommand.Transaction = tx;
        unmatchedCommand.CommandText =
            """
            INSERT INTO SoftwareCpeUnmatchedReasons (
              RunId, SoftwareName, SoftwareVersion, Publisher, ReasonCode, ReasonDetail,
              CandidateCount, CoreTokenCandidateCount, VersionMismatchCandidateCount, WildcardVersionCandidateCount,
              TopCandidateCpe23Uri, TopCandidateVersion, TopCandidateScore
            )
            VALUES (
              @runId, @softwareName, @softwareVersion, @publisher, @reasonCode, @reasonDetail,
              @candidateCount, @coreTokenCandidateCount, @versionMismatchCandidateCount, @wildcardVersionCandidateCount,
              @topCandidateCpe23Uri, @topCandidateVersion, @topCandidateScore
            );
            """;

        var pUnmatchedRunId = unmatchedCommand.Parameters.Add("@runId", SqliteType.Text);
        var pUnmatchedName = unmatchedCommand.Parameters.Add("@softwareName", SqliteType.Text);
        var pUnmatchedVersion = unmatchedCommand.Parameters.Add("@softwareVersion", SqliteType.Text);
        var pUnmatchedPublisher = unmatchedCommand.Parameters.Add("@publisher", SqliteType.Text);
        var pUnmatchedCode = unmatchedCommand.Parameters.Add("@reasonCode", SqliteType.Text);
        var pUnmatchedDetail = unmatchedCommand.Parameters.Add("@reasonDetail", SqliteType.Text);
        var pCandidateCount = unmatchedCommand.Parameters.Add("@candidateCount", SqliteType.Integer);
        var pCoreTokenCandidateCount = unmatchedCommand.Parameters.Add("@coreTokenCandidateCount", SqliteType.Integer);
        var pVersionMismatchCandidateCount = unmatchedCommand.Parameters.Add("@versionMismatchCandidateCount", SqliteType.Integer);
        var pWildcardVersionCandidateCount = unmatchedCommand.Parameters.Add("@wildcardVersionCandidateCount", SqliteType.Integer);
        var pTopCandidateCpe = unmatchedCommand.Parameters.Add("@topCandidateCpe23Uri", SqliteType.Text);
        var pTopCandidateVersion = unmatchedCommand.Parameters.Add("@topCandidateVersion", SqliteType.Text);
        var pTopCandidateScore = unmatchedCommand.Parameters.Add("@topCandidateScore", SqliteType.Integer);

        foreach (var row in unmatchedRows)
        {
            pUnmatchedRunId.Value = runId;
            pUnmatchedName.Value = row.SoftwareName;
            pUnmatchedVersion.Value = NullIfEmpty(row.SoftwareVersion);
            pUnmatchedPublisher.Value = NullIfEmpty(row.Publisher);
            pUnmatchedCode.Value = row.ReasonCode;
            pUnmatchedDetail.Value = row.ReasonDetail;
            pCandidateCount.Value = row.CandidateCount;
            pCoreTokenCandidateCount.Value = row.CoreTokenCandidateCount;
            pVersionMismatchCandidateCount.Value = row.VersionMismatchCandidateCount;
            pWildcardVersionCandidateCount.Value = row.WildcardVersionCandidateCount;
            pTopCandidateCpe.Value = NullIfEmpty(row.TopCandidateCpe23Uri);
            pTopCandidateVersion.Value = NullIfEmpty(row.TopCandidateVersion);
            pTopCandidateScore.Value = row.TopCandidateScore;
            unmatchedCommand.ExecuteNonQuery();
        }

        // Other connections only see the run after this commit, so they never read a header
        // without its rows.
        tx.Commit();
    }

    /// <summary>
    /// Copies matches into view rows; MatchScore is not carried over.
    /// </summary>
    private static IReadOnlyList<SoftwareCveMatchRow> ToViewRows(IReadOnlyList<SoftwareMatchResult> rows)
    {
        var list = new List<SoftwareCveMatchRow>(rows.Count);
        foreach (var row in rows)
        {
            list.Add(new SoftwareCveMatchRow(row.SoftwareName, row.SoftwareVersion, row.Publisher, row.Cpe23Uri, row.CveCount));
        }

        return list;
    }

    /// <summary>
    /// Returns the id of the device's most recent run, or null when none exists, since
    /// ExecuteScalar yields null for an empty result.
    /// </summary>
    private static string? GetLatestRunId(SqliteConnection connection, string deviceId)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT RunId
            FROM SoftwareCpeMatchRuns
            WHERE DeviceId = @deviceId
            ORDER BY MatchedAtUtc DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@deviceId", deviceId);

        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Whitespace-only text is stored as NULL too, so "  " and "" both read back as ''.
    /// </summary>
    private static object NullIfEmpty(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }

    /// <summary>
    /// Reads every CpeDictionary row with a vendor once and builds the run's in-memory indexes,
    /// then loads publisher links, denials and manual mappings. Vendors are listed once per
    /// case-insensitive spelling, keeping the first seen, while products are added once per row, so
    /// a product with many versions appears many times in its vendor's list.
    /// </summary>
    private static MatchingCache CreateMatchingCache(SqliteConnection connection)
    {
        var allVendors = new List<CachedVendor>();

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT IFNULL(Cpe23Uri, ''), IFNULL(Vendor, ''), IFNULL(Product, ''), IFNULL(Version, ''), IFNULL(Title, '')
            FROM CpeDictionary
            WHERE IFNULL(Vendor, '') <> '';
            """;
            
        var productsByVendor = new Dictionary<string, List<CachedProduct>>(StringComparer.OrdinalIgnoreCase);
        var exactCpeByVendorProductVersion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cachedTitleNorms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        var uniqueVendors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            var cpe23Uri = reader.GetString(0);
            var vendor = reader.GetString(1);
            var product = reader.GetString(2);
            var version = reader.GetString(3);
            var titleValue = reader.GetString(4);
            if (uniqueVendors.Add(vendor))
            {
                allVendors.Add(new CachedVendor(
                    vendor,
                    NormalizeToken(vendor),
                    NormalizeForLongestSubstringMatch(vendor, stripCompanySuffix: true)));
            }

            if (!string.IsNullOrWhiteSpace(product))
            {
                if (!productsByVendor.TryGetValue(vendor, out var productList))
                {
                    productList = new List<CachedProduct>();
                    productsByVendor[vendor] = productList;
                }

                var cacheKey = vendor + "\u001F" + product;
                // The title form is computed once per vendor and product, from the first row with
                // a non-blank title; later rows of that pair reuse it, and rows read before it get
                // an empty title.
                if (!string.IsNullOrWhiteSpace(titleValue) && !cachedTitleNorms.ContainsKey(cacheKey))
                {
                    cachedTitleNorms[cacheKey] = NormalizeForLongestSubstringMatch(titleValue, stripCompanySuffix: false);
                }

                cachedTitleNorms.TryGetValue(cacheKey, out var normalizedTitle);
                productList.Add(new CachedProduct(
                    product,
                    NormalizeToken(product),
                    NormalizeForLongestSubstringMatch(product, stripCompanySuffix: false),
                    normalizedTitle ?? ""));

                // Only specific versions are indexed, so "*" and "-" mappings fall through to the
                // SQL query in FindCpeForManualMapping; the first CPE seen for a vendor, product
                // and version key is kept.
                if (!string.IsNullOrWhiteSpace(cpe23Uri)
                    && !string.IsNullOrWhiteSpace(version)
                    && !version.Equals("*", StringComparison.Ordinal)
                    && !version.Equals("-", StringComparison.Ordinal))
                {
                    var exactKey = BuildCpeExactLookupKey(vendor, product, version);
                    if (!exactCpeByVendorProductVersion.ContainsKey(exactKey))
                    {
                        exactCpeByVendorProductVersion[exactKey] = cpe23Uri;
                    }
                }
            }
        }

        // These three loads each catch SqliteException and keep what they read, so a database
        // without the mapping tables still yields a cache.
        var publisherVendorMappings = LoadPublisherVendorMappings(connection);
        var denials = LoadDenials(connection);
        var manualSoftwareMappings = LoadManualSoftwareMappings(connection);

        return new MatchingCache(allVendors, productsByVendor, publisherVendorMappings, denials, manualSoftwareMappings, exactCpeByVendorProductVersion);
    }

    /// <summary>
    /// Builds publisher-to-denied-vendor sets keyed by the trimmed publisher, both compared
    /// ignoring case; a SqliteException keeps whatever rows were read before it.
    /// </summary>
    private static IReadOnlyDictionary<string, HashSet<string>> LoadDenials(SqliteConnection connection)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Publisher, CpeVendor FROM SoftwareCpeMatchDenials;";
        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var publisher = reader.GetString(0).Trim();
                var vendor = reader.GetString(1);
                if (!result.TryGetValue(publisher, out var deniedVendors))
                {
                    deniedVendors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    result[publisher] = deniedVendors;
                }
                deniedVendors.Add(vendor);
            }
        }
        catch (SqliteException)
        {
            // Table may not exist in older databases.
        }
        return result;
    }

    /// <summary>
    /// Loads publisher-to-CPE-vendor links; a later row whose publisher equals an earlier one
    /// ignoring case replaces it.
    /// </summary>
    private static IReadOnlyDictionary<string, string> LoadPublisherVendorMappings(SqliteConnection connection)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Publisher, CpeVendor FROM PublisherVendorMappings;";

        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var publisher = reader.GetString(0);
                var vendor = reader.GetString(1);
                result[publisher] = vendor;
            }
        }
        catch (SqliteException)
        {
            // Table may not exist in older databases.
        }

        return result;
    }

    /// <summary>
    /// Loads manual mappings keyed by trimmed name, version and publisher joined with the unit
    /// separator and compared ignoring case. Rows without a name, vendor or product are skipped,
    /// and of two rows whose keys differ only in case or surrounding spaces the later one wins.
    /// </summary>
    private static IReadOnlyDictionary<string, ManualSoftwareMapping> LoadManualSoftwareMappings(SqliteConnection connection)
    {
        var result = new Dictionary<string, ManualSoftwareMapping>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT
              IFNULL(SoftwareName, ''),
              IFNULL(SoftwareVersion, ''),
              IFNULL(Publisher, ''),
              IFNULL(CpeVendor, ''),
              IFNULL(CpeProduct, ''),
              IFNULL(CpeVersion, '')
            FROM SoftwareManualCpeMappings;
            """;

        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var softwareName = reader.GetString(0).Trim();
                var softwareVersion = reader.GetString(1).Trim();
                var publisher = reader.GetString(2).Trim();
                var vendor = reader.GetString(3).Trim();
                var product = reader.GetString(4).Trim();
                var cpeVersion = reader.GetString(5).Trim();
                if (string.IsNullOrWhiteSpace(softwareName)
                    || string.IsNullOrWhiteSpace(vendor)
                    || string.IsNullOrWhiteSpace(product))
                {
                    continue;
                }

                var mapKey = BuildManualMappingKey(softwareName, softwareVersion, publisher);
                result[mapKey] = new ManualSoftwareMapping(
                    softwareName,
                    softwareVersion,
                    publisher,
                    vendor,
                    product,
                    cpeVersion);
            }
        }
        catch (SqliteException)
        {
            // Table may not exist in older databases.
        }

        return result;
    }

    /// <summary>
    /// Produces a score-100 match only for a manual mapping that names a CPE version present in the
    /// dictionary; range-only mappings and unresolved versions return null, so the caller goes on
    /// to the candidate search.
    /// </summary>
    private static ScoredCpeMatch? TryResolveManualMapping(
        SqliteConnection connection,
        SoftwareEntry software,
        MatchingCache? cache)
    {
        var manualMappings = cache?.ManualSoftwareMappings ?? LoadManualSoftwareMappings(connection);
        var mapping = FindEffectiveManualMapping(manualMappings, software);
        if (mapping is null)
        {
            return null;
        }

        var softwareVersion = (software.Version ?? string.Empty).Trim();
        var cpe23Uri = FindCpeForManualMapping(connection, mapping, softwareVersion, cache);
        if (!string.IsNullOrWhiteSpace(cpe23Uri))
        {
            return new ScoredCpeMatch(cpe23Uri, 100);
        }

        return null;
    }

    /// <summary>
    /// Tries four keys from most to least specific: name, version and publisher; name and publisher
    /// for any version; name and version for any publisher; then name alone. For "Tool" 1.0 from
    /// "P", a row saved for all versions of "Tool" from "P" is used when no row exists for 1.0
    /// itself.
    /// </summary>
    private static ManualSoftwareMapping? FindEffectiveManualMapping(
        IReadOnlyDictionary<string, ManualSoftwareMapping> mappings,
        SoftwareEntry software)
    {
        // A blank name never matches, since every loaded mapping has a non-blank name.
        var name = (software.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var version = (software.Version ?? string.Empty).Trim();
        var publisher = (software.Publisher ?? string.Empty).Trim();
        var keys = new[]
        {
            BuildManualMappingKey(name, version, publisher),
            BuildManualMappingKey(name, string.Empty, publisher),
            BuildManualMappingKey(name, version, string.Empty),
            BuildManualMappingKey(name, string.Empty, string.Empty)
        };

        foreach (var key in keys)
        {
            if (mappings.TryGetValue(key, out var mapping))
            {
                return mapping;
            }
        }

        return null;
    }

    /// <summary>
    /// Turns a versioned mapping into a dictionary CPE, trying the cache's exact index first, then
    /// a case-insensitive query that prefers the shortest URI; returns empty when nothing matches.
    /// </summary>
    private static string FindCpeForManualMapping(
        SqliteConnection connection,
        ManualSoftwareMapping mapping,
        string softwareVersion,
        MatchingCache? cache)
    {
        if (string.IsNullOrWhiteSpace(mapping.CpeVersion))
        {
            // Range-only mappings are resolved by normal CPE candidate + range logic.
            return string.Empty;
        }

        // On a cache miss, including "*" and "-" versions that the index leaves out, the query
        // below runs even during a cached run.
        if (cache is not null)
        {
            var exactKey = BuildCpeExactLookupKey(mapping.CpeVendor, mapping.CpeProduct, mapping.CpeVersion);
            if (cache.ExactCpeByVendorProductVersion.TryGetValue(exactKey, out var cachedCpe))
            {
                return cachedCpe;
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT Cpe23Uri
            FROM CpeDictionary
            WHERE lower(IFNULL(Vendor, '')) = lower(@vendor)
              AND lower(IFNULL(Product, '')) = lower(@product)
              AND lower(IFNULL(Version, '')) = lower(@mappedVersion)
            ORDER BY length(Cpe23Uri)
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@vendor", mapping.CpeVendor);
        command.Parameters.AddWithValue("@product", mapping.CpeProduct);
        command.Parameters.AddWithValue("@mappedVersion", mapping.CpeVersion);

        return command.ExecuteScalar() as string ?? string.Empty;
    }

    /// <summary>
    /// Joins trimmed fields with the unit-separator control character, so different triples cannot
    /// produce the same key by moving text between fields, as ("a b", "c") and ("a", "b c") would
    /// with a plain space.
    /// </summary>
    private static string BuildManualMappingKey(string softwareName, string softwareVersion, string publisher)
    {
        return $"{(softwareName ?? string.Empty).Trim()}\u001F{(softwareVersion ?? string.Empty).Trim()}\u001F{(publisher ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// Same joining rule for the exact CPE index, keyed by vendor, product and version.
    /// </summary>
    private static string BuildCpeExactLookupKey(string vendor, string product, string version)
    {
        return $"{(vendor ?? string.Empty).Trim()}\u001F{(product ?? string.Empty).Trim()}\u001F{(version ?? string.Empty).Trim()}";
    }

    /// <summary>
    /// Lower-cases letters and digits, turns whitespace, '-', '_' and '.' into single spaces, and
    /// drops every other character without leaving a space: "Foo-Bar_2.0 (x64)" gives "foo bar 2 0
    /// x64".
    /// </summary>
    internal static string NormalizeToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
            else if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '.')
            {
                sb.Append(' ');
            }
        }

        // Splitting and rejoining collapses runs of separators into one space and trims both ends.
        return string.Join(' ', sb
            .ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string CompactSpaces(string normalized)
    {
        return normalized.Replace(" ", string.Empty);
    }

    /// <summary>
    /// Ordinal substring test that, on failure, retries with all spaces removed from both sides, so
    /// "example editor" and "exampleeditor" each contain the other. An empty needle always matches,
    /// and callers check for empty forms before calling.
    /// </summary>
    private static bool ContainsWithCompactFallback(string haystack, string needle)
    {
        if (haystack.Contains(needle, StringComparison.Ordinal))
        {
            return true;
        }

        var haystackCompact = CompactSpaces(haystack);
        var needleCompact = CompactSpaces(needle);
        return haystackCompact.Contains(needleCompact, StringComparison.Ordinal);
    }

    /// <summary>
    /// Counts the candidate's words that also occur among the software's words, repeats included,
    /// and requires that count to reach a quarter of the software word count: "editor" against
    /// "example editor pro suite" gives 1 / 4 = 0.25 and passes.
    /// </summary>
    private static bool HasSufficientTokenCoverage(string normalizedSoftwareProduct, string normalizedCandidateProduct)
    {
        if (string.IsNullOrWhiteSpace(normalizedSoftwareProduct) || string.IsNullOrWhiteSpace(normalizedCandidateProduct))
        {
            return false;
        }

        var softwareTokens = normalizedSoftwareProduct.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (softwareTokens.Length == 0)
        {
            return false;
        }

        var candidateTokens = normalizedCandidateProduct.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (candidateTokens.Length == 0)
        {
            return false;
        }

        var softwareSet = new HashSet<string>(softwareTokens, StringComparer.Ordinal);

        var matchedCount = candidateTokens.Count(softwareSet.Contains);
        var ratio = (double)matchedCount / softwareTokens.Length;
        return ratio >= 0.25;
    }

    /// <summary>
    /// Lower-cases letters and digits and turns every other character into a separator, unlike
    /// NormalizeToken, which drops most punctuation. With stripCompanySuffix, trailing company
    /// words are removed repeatedly: "Example Soft Co., Ltd." becomes "example soft co ltd", then
    /// loses "ltd" and "co" to leave "example soft".
    /// </summary>
    private static string NormalizeForLongestSubstringMatch(string value, bool stripCompanySuffix)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                continue;
            }

            sb.Append(' ');
        }

        var tokens = sb
            .ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        // Without stripping, the result is just the words joined by single spaces.
        if (!stripCompanySuffix || tokens.Count == 0)
        {
            return string.Join(' ', tokens);
        }

        var companySuffixTokens = new HashSet<string>(StringComparer.Ordinal)
        {
            "inc",
            "incorporated",
            "corp",
            "corporation",
            "limited",
            "ltd",
            "llc",
            "co",
            "company",
            "gmbh",
            "ag",
            "lp",
            "plc"
        };

        // Only trailing suffixes are removed; a company word in the middle, as in "Example Co
        // Tools", stays.
        while (tokens.Count > 0 && companySuffixTokens.Contains(tokens[^1]))
        {
            tokens.RemoveAt(tokens.Count - 1);
        }

        return string.Join(' ', tokens);
    }
}
