/*
 * Reads and edits how software publisher names map to CPE vendor names in a SQLite database whose
 * file location comes from Paths. Every public method opens its own short-lived connection from
 * the stored connection string, so calls share no state and can run in any order. The status list
 * joins distinct inventory rows from Software with PublisherVendorMappings, and the CpeDictionary
 * searches narrow from vendor to product to version. A review queue lists mid-score candidates
 * from each device's latest match run, leaving out mapped publishers and denied publisher–vendor
 * pairs; approving one writes a mapping, denying one records a denial. Most reads return whatever
 * rows were read before a SqliteException, while writes let errors propagate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AssetCollector.ViewModels;
using Microsoft.Data.Sqlite;

namespace AssetCollector.Services;

internal sealed class PublisherMappingRepository
{
    /// <summary>
    /// Holds only the connection string, never an open connection, so each method owns and disposes
    /// the connection it opens.
    /// </summary>
    private readonly string _connectionString;

    public PublisherMappingRepository()
    {
        Paths paths = Paths.FromBaseDirectory();
        // The builder handles quoting of the file path. Nothing here creates the data directory or
        // the database file; opening a connection later is what touches the file.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath }.ToString();
    }

    public IReadOnlyList<PublisherStatusRow> GetPublishersWithStatus()
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();

        using SqliteCommand command = connection.CreateCommand();
        // DISTINCT applies to the trimmed publisher together with name and version, so the same
        // app and version listed twice under one publisher is read once. Null names and versions
        // become empty strings so GetString never sees DBNull.
        command.CommandText = """
            SELECT DISTINCT TRIM(Publisher), IFNULL(Name, ''), IFNULL(Version, '')
            FROM Software
            WHERE Publisher IS NOT NULL AND TRIM(Publisher) != ''
            ORDER BY TRIM(Publisher);
            """;

        // Publisher keys ignore case, so "Acme" and "ACME" fall into one group whose key keeps the
        // spelling read first.
        var publisherSoftware = new Dictionary<string, List<(string Name, string Version)>>(StringComparer.OrdinalIgnoreCase);
        // If the query throws a SqliteException, the groups built so far are kept and the method
        // still produces rows for them.
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                string publisher = reader.GetString(0);
                if (!publisherSoftware.TryGetValue(publisher, out List<(string Name, string Version)>? entries))
                {
                    entries = new List<(string Name, string Version)>();
                    publisherSoftware[publisher] = entries;
                }
                entries.Add((reader.GetString(1), reader.GetString(2)));
            }
        }
        catch (SqliteException)
        {
        }

        // Reuses the open connection. Mappings are looked up case-insensitively by the same
        // trimmed publisher key.
        Dictionary<string, (string CpeVendor, string Source)> mappingDict = LoadMappingDict(connection);

        var result = new List<PublisherStatusRow>();
        foreach (var (publisher, swEntries) in publisherSoftware.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Newest versions come first: "2.10" parses above "2.9". Strings Version.TryParse
            // rejects, such as "10" or "", become null, which sorts below every real version and
            // so lands last in this descending order; ties fall back to the name ignoring case.
            List<(string Name, string Version)> top3 = swEntries
                .OrderByDescending(s => ParseVersionSafe(s.Version))
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToList();

            string topSw = string.Join(", ", top3.Select(s => string.IsNullOrEmpty(s.Version) ? s.Name : s.Name + " " + s.Version));
            // The joined summary is cut to its first 120 characters with an ellipsis added, so
            // only overlong summaries grow by one character.
            if (topSw.Length > 120) topSw = topSw[..120] + "…";

            // Counts distinct names ignoring case, so three versions of one app count as one.
            int appCount = swEntries.Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // When no mapping exists, mapping stays the default tuple and both CpeVendor and
            // Source reach the row as null.
            mappingDict.TryGetValue(publisher, out var mapping);

            result.Add(new PublisherStatusRow(publisher, mapping.CpeVendor, mapping.Source, topSw, appCount));
        }

        // Groups rows by IsAssigned first and only then sorts by publisher name within each group.
        return result
            .OrderBy(r => r.IsAssigned)
            .ThenBy(r => r.Publisher, StringComparer.OrdinalIgnoreCase)
            .ToList();

        static Version? ParseVersionSafe(string v) => Version.TryParse(v, out Version? parsed) ? parsed : null;
    }

    public IReadOnlyList<string> SearchVendors(string searchText)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // A blank search lists the first 100 vendors alphabetically instead of matching everything
        // with LIKE.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            command.CommandText = """
                SELECT DISTINCT Vendor FROM CpeDictionary
                WHERE Vendor IS NOT NULL AND Vendor != ''
                ORDER BY Vendor
                LIMIT 100;
                """;
        }
        else
        {
            command.CommandText = """
                SELECT DISTINCT Vendor FROM CpeDictionary
                WHERE Vendor LIKE @search
                ORDER BY Vendor
                LIMIT 100;
                """;
            // The text is wrapped in % so it matches anywhere in the vendor name; SQLite LIKE
            // ignores case for ASCII letters.
            command.Parameters.AddWithValue("@search", $"%{searchText}%");
        }
        var results = new List<string>();
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                results.Add(reader.GetString(0));
        }
        catch (SqliteException) { }
        return results;
    }

    public IReadOnlyList<string> SearchProducts(string vendor, string searchText)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(searchText))
        {
            command.CommandText = """
                SELECT DISTINCT Product FROM CpeDictionary
                WHERE Vendor = @vendor AND Product IS NOT NULL AND Product != ''
                ORDER BY Product
                LIMIT 200;
                """;
        }
        else
        {
            command.CommandText = """
                SELECT DISTINCT Product FROM CpeDictionary
                WHERE Vendor = @vendor AND Product LIKE @search
                ORDER BY Product
                LIMIT 200;
                """;
            command.Parameters.AddWithValue("@search", $"%{searchText}%");
        }
        // The vendor parameter is added after the branch because both query texts use it; the
        // vendor must match exactly.
        command.Parameters.AddWithValue("@vendor", vendor);
        var results = new List<string>();
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                results.Add(reader.GetString(0));
        }
        catch (SqliteException) { }
        return results;
    }

    public IReadOnlyList<string> SearchVersions(string vendor, string product)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // '*' and '-' are the CPE 2.3 ANY and NA values, not real versions, so they are filtered
        // out. Ordering is textual, so "10.0" sorts before "9.0".
        command.CommandText = """
            SELECT DISTINCT Version FROM CpeDictionary
            WHERE Vendor = @vendor AND Product = @product
              AND Version IS NOT NULL AND Version != '' AND Version != '*' AND Version != '-'
            ORDER BY Version
            LIMIT 100;
            """;
        command.Parameters.AddWithValue("@vendor", vendor);
        command.Parameters.AddWithValue("@product", product);
        var results = new List<string>();
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                results.Add(reader.GetString(0));
        }
        catch (SqliteException) { }
        return results;
    }

    public IReadOnlyList<PublisherMappingRow> GetAllMappings()
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Source sorts descending as text, grouping rows by source before publisher name.
        command.CommandText = """
            SELECT Publisher, CpeVendor, Source
            FROM PublisherVendorMappings
            ORDER BY Source DESC, Publisher;
            """;
        var results = new List<PublisherMappingRow>();
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                results.Add(new PublisherMappingRow(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        }
        catch (SqliteException) { }
        return results;
    }

    public void SaveMapping(string publisher, string cpeVendor)
    {
        // Blank input is ignored silently rather than stored. Values are saved as given, without
        // trimming.
        if (string.IsNullOrWhiteSpace(publisher) || string.IsNullOrWhiteSpace(cpeVendor)) return;
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // ON CONFLICT(Publisher) relies on Publisher being unique in the table; an existing row is
        // overwritten and relabelled as a user mapping whatever its previous source.
        command.CommandText = """
            INSERT INTO PublisherVendorMappings (Publisher, CpeVendor, Source)
            VALUES (@publisher, @vendor, 'user')
            ON CONFLICT(Publisher) DO UPDATE SET CpeVendor = excluded.CpeVendor, Source = 'user';
            """;
        command.Parameters.AddWithValue("@publisher", publisher);
        command.Parameters.AddWithValue("@vendor", cpeVendor);
        command.ExecuteNonQuery();
    }

    public void DeleteMapping(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return;
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "DELETE FROM PublisherVendorMappings WHERE Publisher = @publisher;";
        command.Parameters.AddWithValue("@publisher", publisher);
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<PendingMatchRow> GetPendingMatches()
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Both lookups load before the main query on the same connection and are applied in memory
        // case-insensitively.
        var mappedPublishers = LoadMappedPublishers(connection);
        var deniedPairs = LoadDeniedPairs(connection);

        using SqliteCommand command = connection.CreateCommand();
        // Keeps candidates scoring 40 through 64 with a non-empty CPE URI, taken only from the
        // latest run of each device; runs sharing that device's maximum MatchedAtUtc are all
        // included. This query has no try/catch, so a SqliteException reaches the caller.
        command.CommandText = """
            SELECT s.SoftwareName,
                   IFNULL(s.SoftwareVersion, ''),
                   IFNULL(s.Publisher, ''),
                   s.TopCandidateCpe23Uri,
                   s.TopCandidateScore
            FROM SoftwareCpeUnmatchedReasons s
            INNER JOIN SoftwareCpeMatchRuns r ON s.RunId = r.RunId
            WHERE s.TopCandidateScore >= 40
              AND s.TopCandidateScore < 65
              AND s.TopCandidateCpe23Uri IS NOT NULL
              AND s.TopCandidateCpe23Uri <> ''
              AND r.MatchedAtUtc = (
                SELECT MAX(r2.MatchedAtUtc)
                FROM SoftwareCpeMatchRuns r2
                WHERE r2.DeviceId = r.DeviceId
              )
            ORDER BY s.TopCandidateScore DESC, s.SoftwareName;
            """;

        var results = new List<PendingMatchRow>();
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string name = reader.GetString(0);
            string version = reader.GetString(1);
            string publisher = reader.GetString(2);
            string cpeUri = reader.GetString(3);
            int score = reader.GetInt32(4);
            string vendor = ExtractVendor(cpeUri);

            // A publisher with any mapping drops out entirely. Example: a row scoring 52 for "Acme
            // Corp" whose URI yields vendor "acme" is skipped if "Acme Corp" is mapped to
            // anything, or if the pair ("Acme Corp", "acme") was denied.
            if (mappedPublishers.Contains(publisher)) continue;
            if (deniedPairs.TryGetValue(publisher, out HashSet<string>? denied) && denied.Contains(vendor)) continue;

            results.Add(new PendingMatchRow(name, version, publisher, cpeUri, score));
        }
        return results;
    }

    public void ApproveMatch(string publisher, string cpe23Uri)
    {
        // Only the vendor part of the URI is stored; a URI with fewer than four colon-separated
        // parts yields an empty vendor and the call does nothing.
        string vendor = ExtractVendor(cpe23Uri);
        if (string.IsNullOrWhiteSpace(publisher) || string.IsNullOrWhiteSpace(vendor)) return;

        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO PublisherVendorMappings (Publisher, CpeVendor, Source)
            VALUES (@publisher, @vendor, 'user')
            ON CONFLICT(Publisher) DO UPDATE SET CpeVendor = excluded.CpeVendor, Source = 'user';
            """;
        command.Parameters.AddWithValue("@publisher", publisher);
        command.Parameters.AddWithValue("@vendor", vendor);
        command.ExecuteNonQuery();
    }

    public void DenyMatch(string publisher, string cpe23Uri)
    {
        string vendor = ExtractVendor(cpe23Uri);
        if (string.IsNullOrWhiteSpace(publisher) || string.IsNullOrWhiteSpace(vendor)) return;

        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // INSERT OR IGNORE keeps an existing denial, with its original DeniedAtUtc, when a
        // uniqueness constraint rejects the new row.
        command.CommandText = """
            INSERT OR IGNORE INTO SoftwareCpeMatchDenials (Publisher, CpeVendor, DeniedAtUtc)
            VALUES (@publisher, @vendor, @now);
            """;
        command.Parameters.AddWithValue("@publisher", publisher);
        command.Parameters.AddWithValue("@vendor", vendor);
        // The "O" format writes a round-trip ISO 8601 timestamp that does not depend on the
        // current culture.
        command.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    public void RemoveConfirmedMatch(string publisher, string cpe23Uri, string softwareName)
    {
        string vendor = ExtractVendor(cpe23Uri);
        if (string.IsNullOrWhiteSpace(publisher) || string.IsNullOrWhiteSpace(vendor)) return;

        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteTransaction tx = connection.BeginTransaction();

        using SqliteCommand addDenial = connection.CreateCommand();
        addDenial.Transaction = tx;
        addDenial.CommandText = """
            INSERT OR IGNORE INTO SoftwareCpeMatchDenials (Publisher, CpeVendor, DeniedAtUtc)
            VALUES (@publisher, @vendor, @now);
            """;
        addDenial.Parameters.AddWithValue("@publisher", publisher);
        addDenial.Parameters.AddWithValue("@vendor", vendor);
        addDenial.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        addDenial.ExecuteNonQuery();

        using SqliteCommand deleteMatch = connection.CreateCommand();
        deleteMatch.Transaction = tx;
        // IFNULL lets a stored NULL publisher compare equal to an empty parameter.
        deleteMatch.CommandText = """
            DELETE FROM SoftwareCpeMatches
            WHERE SoftwareName = @name
              AND IFNULL(Publisher, '') = @publisher
              AND Cpe23Uri = @cpe;
            """;
        deleteMatch.Parameters.AddWithValue("@name", softwareName);
        deleteMatch.Parameters.AddWithValue("@publisher", publisher);
        deleteMatch.Parameters.AddWithValue("@cpe", cpe23Uri);
        deleteMatch.ExecuteNonQuery();

        tx.Commit();
    }

    private static string ExtractVendor(string cpe23Uri)
    {
        if (string.IsNullOrWhiteSpace(cpe23Uri)) return string.Empty;
        // cpe:2.3:a:vendor:product:version:...
        string[] parts = cpe23Uri.Split(':');
        // Example: "cpe:2.3:a:acme:widget:1.0" splits so that index 3 is "acme"; any URI with
        // fewer than four parts gives an empty string.
        return parts.Length >= 4 ? parts[3] : string.Empty;
    }

    public IReadOnlyList<SoftwareDetailRow> GetSoftwareForPublisher(string publisher)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        // Matches on the trimmed column ignoring ASCII case, so the trimmed publisher keys from
        // GetPublishersWithStatus find their rows; the parameter itself is not trimmed.
        command.CommandText = """
            SELECT DISTINCT IFNULL(Name, ''), IFNULL(Version, '')
            FROM Software
            WHERE TRIM(Publisher) = @publisher COLLATE NOCASE;
            """;
        command.Parameters.AddWithValue("@publisher", publisher);
        var entries = new List<(string Name, string Version)>();
        try
        {
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
                entries.Add((reader.GetString(0), reader.GetString(1)));
        }
        catch (SqliteException) { }

        // Uses the same newest-version-first ordering as the three-app summary in
        // GetPublishersWithStatus, so that summary agrees with the top of this list.
        return entries
            .OrderByDescending(r => ParseVersionSafe(r.Version))
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .Select(r => new SoftwareDetailRow(r.Name, r.Version))
            .ToList();

        static Version? ParseVersionSafe(string v) => Version.TryParse(v, out Version? parsed) ? parsed : null;
    }

    public string? GetMappedVendorForPublisher(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return null;
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT CpeVendor
            FROM PublisherVendorMappings
            WHERE Publisher = @publisher
            LIMIT 1;
            """;
        // Only the parameter is trimmed; the stored Publisher is compared as it is, using the
        // column's collation.
        command.Parameters.AddWithValue("@publisher", publisher.Trim());
        // The as cast turns both "no row" (null) and a DBNull value into null.
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Takes the caller's open connection and does not dispose it. Rows differing only in publisher
    /// case collapse, with the last one read winning.
    /// </summary>
    private static Dictionary<string, (string CpeVendor, string Source)> LoadMappingDict(SqliteConnection connection)
    {
        var dict = new Dictionary<string, (string CpeVendor, string Source)>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Publisher, CpeVendor, Source FROM PublisherVendorMappings;";
        try
        {
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
                dict[r.GetString(0)] = (r.GetString(1), r.GetString(2));
        }
        catch (SqliteException) { }
        return dict;
    }

    /// <summary>
    /// Presence in this set is all GetPendingMatches checks; the mapped vendor itself is not
    /// needed.
    /// </summary>
    private static HashSet<string> LoadMappedPublishers(SqliteConnection connection)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Publisher FROM PublisherVendorMappings;";
        try
        {
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read()) set.Add(r.GetString(0));
        }
        catch (SqliteException) { }
        return set;
    }

    /// <summary>
    /// Builds publisher to set of denied vendors, both ignoring case, so a lookup needs only one
    /// dictionary probe and one set probe.
    /// </summary>
    private static Dictionary<string, HashSet<string>> LoadDeniedPairs(SqliteConnection connection)
    {
        var dict = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        using SqliteCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Publisher, CpeVendor FROM SoftwareCpeMatchDenials;";
        try
        {
            using SqliteDataReader r = cmd.ExecuteReader();
            while (r.Read())
            {
                string publisher = r.GetString(0);
                string vendor = r.GetString(1);
                if (!dict.TryGetValue(publisher, out HashSet<string>? set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    dict[publisher] = set;
                }
                set.Add(vendor);
            }
        }
        catch (SqliteException) { }
        return dict;
    }
}
