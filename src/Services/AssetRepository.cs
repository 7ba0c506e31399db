/*
 * Reads stored asset inventory from a SQLite database and flattens it into AssetRecord rows or a
 * HardwareSummary. Each public method opens its own connection and picks a collection, either the
 * one given or the device's newest by CollectedAtUtc. It then passes the open connection to
 * private helpers, each of which runs one parameterized query and appends to a shared list. A
 * missing collection yields an empty list or HardwareSummary.Empty rather than an exception.
 */
using Microsoft.Data.Sqlite;
using AssetCollector.Models;

namespace AssetCollector.Services;

internal sealed class AssetRepository
{
    /// <summary>
    /// Built once from the database path under the base directory; every query method opens a fresh
    /// connection with it and disposes it on return.
    /// </summary>
    private readonly string _connectionString;

    public AssetRepository()
    {
        Paths paths = Paths.FromBaseDirectory();
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = paths.DatabasePath
        };

        _connectionString = builder.ToString();
    }

    /// <summary>
    /// Only the newest collection's assets are returned; older collections for the device are
    /// ignored, and a device with none gives an empty list.
    /// </summary>
    public IReadOnlyList<AssetRecord> GetAssetsForDevice(string deviceId)
    {
        List<AssetRecord> rows = [];

        using SqliteConnection connection = new(_connectionString);
        connection.Open();

        string? collectionId = GetLatestCollectionId(connection, deviceId);

        if (string.IsNullOrWhiteSpace(collectionId))
        {
            return rows;
        }

        // These calls set the order of the result (software, then hardware, then updates), since
        // each helper only appends to the list.
        AddSoftwareRowsByCollection(connection, collectionId, rows);
        AddHardwareRowsByCollection(connection, collectionId, rows);
        AddWindowsUpdateRowsByCollection(connection, collectionId, rows);

        return rows;
    }

    /// <summary>
    /// IFNULL in the query turns NULL columns into empty strings, so the GetString calls below
    /// never meet DBNull.
    /// </summary>
    public HardwareSummary GetLatestHardwareSummaryForDevice(string deviceId)
    {
        using SqliteConnection connection = new(_connectionString);
        connection.Open();
        string? collectionId = GetLatestCollectionId(connection, deviceId);

        if (string.IsNullOrWhiteSpace(collectionId))
        {
            return HardwareSummary.Empty;
        }

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT IFNULL(Manufacturer,''), IFNULL(ModelNumber,''), IFNULL(ModelName,''), IFNULL(DeviceType,'')
            FROM Hardware
            WHERE CollectionId = @collectionId
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@collectionId", collectionId);

        using SqliteDataReader reader = command.ExecuteReader();
        // A collection without a Hardware row gives the same Empty result as a device without any
        // collection.
        if (!reader.Read())
        {
            return HardwareSummary.Empty;
        }

        return new HardwareSummary(
            reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3));
    }

    public IReadOnlyList<AssetRecord> GetAssetsForCollection(string collectionId)
    {
        List<AssetRecord> rows = [];
        if (string.IsNullOrWhiteSpace(collectionId))
        {
            return rows;
        }

        using SqliteConnection connection = new(_connectionString);
        connection.Open();

        AddSoftwareRowsByCollection(connection, collectionId, rows);
        AddHardwareRowsByCollection(connection, collectionId, rows);
        AddWindowsUpdateRowsByCollection(connection, collectionId, rows);

        return rows;
    }

    /// <summary>
    /// Orders by CollectedAtUtc descending and takes one row. ExecuteScalar gives null when nothing
    /// matches, and the as cast also maps a non-string value such as DBNull to null. Callers treat
    /// both cases as no collection.
    /// </summary>
    private static string? GetLatestCollectionId(SqliteConnection connection, string deviceId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
            SELECT CollectionId
            FROM Collections
            WHERE DeviceId = @deviceId
            ORDER BY CollectedAtUtc DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@deviceId", deviceId);

        return command.ExecuteScalar() as string;
    }

    private static void AddSoftwareRowsByCollection(
        SqliteConnection connection,
        string collectionId,
        IList<AssetRecord> rows)
    {
        using SqliteCommand command = connection.CreateCommand();
        // DISTINCT drops only exact repeats of name, version and publisher, so two versions of one
        // product still yield two records.
        command.CommandText = """
            SELECT DISTINCT s.Name, s.Version, s.Publisher
            FROM Software s
            WHERE s.CollectionId = @collectionId
            ORDER BY s.Name;
            """;
        command.Parameters.AddWithValue("@collectionId", collectionId);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL name becomes a fixed placeholder label, while NULL version and publisher
            // become empty strings.
            string name = reader.IsDBNull(0) ? "(名称不明)" : reader.GetString(0);
            string version = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            string publisher = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);

            rows.Add(new AssetRecord("ソフトウェア", name, string.Empty)
            {
                Version = version,
                Publisher = publisher
            });
        }
    }

    private static void AddHardwareRowsByCollection(
        SqliteConnection connection,
        string collectionId,
        IList<AssetRecord> rows)
    {
        using SqliteCommand command = connection.CreateCommand();
        // There is no ORDER BY, so a collection with several Hardware rows contributes whichever
        // row SQLite returns first.
        command.CommandText = """
            SELECT h.CPU, h.RAM, h.Disk, h.OSVersion
            FROM Hardware h
            WHERE h.CollectionId = @collectionId
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("@collectionId", collectionId);

        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return;
        }

        // Each column becomes its own record, and AddHardwareValue drops blank values, so a row
        // with only CPU set adds exactly one record.
        AddHardwareValue(rows, "CPU", reader.IsDBNull(0) ? string.Empty : reader.GetString(0));
        AddHardwareValue(rows, "RAM", reader.IsDBNull(1) ? string.Empty : reader.GetString(1));
        AddHardwareValue(rows, "Disk", reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
        AddHardwareValue(rows, "OS Version", reader.IsDBNull(3) ? string.Empty : reader.GetString(3));
    }

    private static void AddWindowsUpdateRowsByCollection(
        SqliteConnection connection,
        string collectionId,
        IList<AssetRecord> rows)
    {
        using SqliteCommand command = connection.CreateCommand();
        // The IFNULL filter excludes NULL and empty HotFixId values, which is why GetString(0)
        // below needs no DBNull check.
        command.CommandText = """
            SELECT DISTINCT w.HotFixId, w.InstalledOn
            FROM WindowsUpdates w
            WHERE w.CollectionId = @collectionId
              AND IFNULL(w.HotFixId, '') <> ''
            ORDER BY w.HotFixId;
            """;
        command.Parameters.AddWithValue("@collectionId", collectionId);

        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            string hotFixId = reader.GetString(0);
            string installedOn = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            // The install date fills the third AssetRecord argument, which software rows leave
            // empty.
            rows.Add(new AssetRecord("Windows Update", hotFixId, installedOn));
        }
    }

    private static void AddHardwareValue(IList<AssetRecord> rows, string name, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            rows.Add(new AssetRecord("ハードウェア", name, value));
        }
    }
}
