/*
 * Stores one collection run (its software list, one hardware row and its installed updates) under
 * a new collection id, and reads back the history of all runs joined to their devices.
 * SaveSnapshot opens its own connection, makes the id and a UTC timestamp, then calls
 * InsertCollection, InsertSoftware, InsertHardware and InsertWindowsUpdates in that order inside
 * one transaction. Every insert helper writes through the caller's connection and transaction, and
 * NullIfEmpty turns blank text into SQL NULL. After the commit, a WAL checkpoint folds the log
 * back into the database file.
 */
using AssetCollector.Models;
using Microsoft.Data.Sqlite;

namespace AssetCollector.Services;

internal sealed class CollectionRepository
{
    /// <summary>
    /// Built once from Paths.FromBaseDirectory; each public method opens and disposes its own
    /// connection with it.
    /// </summary>
    private readonly string _connectionString;

    public CollectionRepository()
    {
        var paths = Paths.FromBaseDirectory();
        _connectionString = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath }.ToString();
    }

    /// <summary>
    /// Returns the new collection id as 32 lowercase hex digits with no dashes (Guid "N" format),
    /// which is the key every child row in Software, Hardware and WindowsUpdates carries.
    /// </summary>
    public string SaveSnapshot(string deviceId, string toolVersion, CollectedSnapshot snapshot)
    {
        var collectionId = Guid.NewGuid().ToString("N");
        // The "O" round-trip format of a UTC time has a fixed width and ends in Z, so sorting
        // these strings, as GetHistoryEntries does, matches sorting by time.
        var collectedAtUtc = DateTime.UtcNow.ToString("O");

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // If any insert below throws, Commit is never reached and disposing the uncommitted
        // transaction rolls it back, so no collection row is left without its children.
        using var transaction = connection.BeginTransaction();

        // The stored item count is the number of software entries only; Windows updates are not
        // counted.
        InsertCollection(connection, transaction, collectionId, deviceId, collectedAtUtc, toolVersion, snapshot.Software.Count);
        InsertSoftware(connection, transaction, collectionId, snapshot);
        InsertHardware(connection, transaction, collectionId, snapshot);
        InsertWindowsUpdates(connection, transaction, collectionId, snapshot);

        transaction.Commit();

        // Runs after the commit and outside the transaction; TRUNCATE copies the write-ahead log
        // into the main file and resets the log to zero length.
        using var checkpointCommand = connection.CreateCommand();
        checkpointCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        checkpointCommand.ExecuteNonQuery();

        return collectionId;
    }

    public IReadOnlyList<CollectionHistoryEntry> GetHistoryEntries()
    {
        var results = new List<CollectionHistoryEntry>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // IFNULL on every column keeps GetString and GetInt32 from meeting NULL; the INNER JOIN
        // leaves out any collection whose DeviceId has no Devices row, and the newest runs come
        // first.
        command.CommandText = """
SELECT
  IFNULL(c.CollectedAtUtc, ''),
  IFNULL(d.Hostname, ''),
  IFNULL(d.SerialNumber, ''),
  IFNULL(d.MachineGuid, ''),
  IFNULL(c.ToolVersion, ''),
  IFNULL(c.CollectedItemCount, 0),
  IFNULL(c.CollectionId, '')
FROM Collections c
INNER JOIN Devices d ON d.DeviceId = c.DeviceId
ORDER BY c.CollectedAtUtc DESC;
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Columns are read by position, so the SELECT order must match these constructor
            // arguments.
            results.Add(new CollectionHistoryEntry(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetInt32(5),
                reader.GetString(6)));
        }

        return results;
    }

    private static void InsertCollection(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string collectionId,
        string deviceId,
        string collectedAtUtc,
        string toolVersion,
        int collectedItemCount)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO Collections (CollectionId, DeviceId, CollectedAtUtc, ToolVersion, CollectedItemCount)
VALUES (@collectionId, @deviceId, @collectedAtUtc, @toolVersion, @collectedItemCount);
""";
        command.Parameters.AddWithValue("@collectionId", collectionId);
        command.Parameters.AddWithValue("@deviceId", deviceId);
        command.Parameters.AddWithValue("@collectedAtUtc", collectedAtUtc);
        command.Parameters.AddWithValue("@toolVersion", toolVersion);
        // Clamps a negative count to zero, for example -3 is stored as 0.
        command.Parameters.AddWithValue("@collectedItemCount", Math.Max(0, collectedItemCount));
        command.ExecuteNonQuery();
    }

    private static void InsertSoftware(SqliteConnection connection, SqliteTransaction transaction, string collectionId, CollectedSnapshot snapshot)
    {
        // One command per software entry, all in the shared transaction; an empty list inserts no
        // Software rows but the collection row still exists.
        foreach (var software in snapshot.Software)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Duplicate software rows are allowed.
            command.CommandText = """
INSERT INTO Software (CollectionId, Name, Version, Publisher)
VALUES (@collectionId, @name, @version, @publisher);
""";

            command.Parameters.AddWithValue("@collectionId", collectionId);
            // Name is not passed through NullIfEmpty, so an empty name is stored as empty text
            // rather than NULL.
            command.Parameters.AddWithValue("@name", software.Name);
            command.Parameters.AddWithValue("@version", NullIfEmpty(software.Version));
            command.Parameters.AddWithValue("@publisher", NullIfEmpty(software.Publisher));

            command.ExecuteNonQuery();
        }
    }

    private static void InsertHardware(SqliteConnection connection, SqliteTransaction transaction, string collectionId, CollectedSnapshot snapshot)
    {
        // Writes exactly one Hardware row per collection; each blank field becomes NULL.
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO Hardware (CollectionId, CPU, RAM, Disk, OSVersion, Manufacturer, ModelNumber, ModelName, DeviceType)
VALUES (@collectionId, @cpu, @ram, @disk, @osVersion, @manufacturer, @modelNumber, @modelName, @deviceType);
""";

        command.Parameters.AddWithValue("@collectionId", collectionId);
        command.Parameters.AddWithValue("@cpu", NullIfEmpty(snapshot.Hardware.Cpu));
        command.Parameters.AddWithValue("@ram", NullIfEmpty(snapshot.Hardware.Ram));
        command.Parameters.AddWithValue("@disk", NullIfEmpty(snapshot.Hardware.Disk));
        command.Parameters.AddWithValue("@osVersion", NullIfEmpty(snapshot.Hardware.OsVersion));
        command.Parameters.AddWithValue("@manufacturer", NullIfEmpty(snapshot.Hardware.Manufacturer));
        command.Parameters.AddWithValue("@modelNumber", NullIfEmpty(snapshot.Hardware.ModelNumber));
        command.Parameters.AddWithValue("@modelName", NullIfEmpty(snapshot.Hardware.ModelName));
        command.Parameters.AddWithValue("@deviceType", NullIfEmpty(snapshot.Hardware.DeviceType));

        command.ExecuteNonQuery();
    }

    private static void InsertWindowsUpdates(SqliteConnection connection, SqliteTransaction transaction, string collectionId, CollectedSnapshot snapshot)
    {
        // One row per update entry; an entry with both fields blank still gets a row holding two
        // NULLs.
        foreach (var item in snapshot.WindowsUpdates)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO WindowsUpdates (CollectionId, HotFixId, InstalledOn)
VALUES (@collectionId, @hotFixId, @installedOn);
""";

            command.Parameters.AddWithValue("@collectionId", collectionId);
            command.Parameters.AddWithValue("@hotFixId", NullIfEmpty(item.HotFixId));
            command.Parameters.AddWithValue("@installedOn", NullIfEmpty(item.InstalledOn));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns object so it can yield either DBNull or the string; whitespace-only text such as "
    /// " also counts as blank.
    /// </summary>
    private static object NullIfEmpty(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
    }
}
