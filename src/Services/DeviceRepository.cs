/*
 * Reads, creates and updates rows in the Devices table, each public method over its own
 * short-lived connection to the file from Paths.FromBaseDirectory. GetDevices attaches hardware
 * from each device's most recent collection through a correlated subquery. UpsertDevice asks
 * FindExistingDeviceId for a match first, then either updates that row or inserts a new one.
 * Identifiers that are blank or "N/A" are written as NULL by NullIfNa and shown again as "N/A"
 * when read back.
 */
using AssetCollector.Models;
using Microsoft.Data.Sqlite;

namespace AssetCollector.Services;

/// <summary>
/// Data access layer for the <c>Devices</c> table.
/// Responsibilities: list devices, insert or update a device, and persist display metadata.
/// </summary>
internal sealed class DeviceRepository
{
    /// <summary>
    /// Built once in the constructor; it is never shared as an open connection between calls.
    /// </summary>
    private readonly string _connectionString;

    public DeviceRepository()
    {
        var paths = Paths.FromBaseDirectory();
        var builder = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath };
        _connectionString = builder.ToString();
    }

    // -------------------------------------------------------------------------
    // Read
    // -------------------------------------------------------------------------

    /// <summary>
    /// Returns all devices ordered by <c>FirstSeenUtc</c> descending (newest registered first),
    /// together with the hardware details of each device's latest collection.
    /// </summary>
    public IReadOnlyList<DeviceEntry> GetDevices()
    {
        // The subquery picks the collection with the greatest CollectedAtUtc string; the LEFT JOIN
        // plus IFNULL keeps a device with no collections or no hardware row in the list, with
        // empty device details.
        var results = new List<DeviceEntry>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT d.DeviceId, d.Hostname, d.SerialNumber, d.MachineGuid, d.FirstSeenUtc,\n" +
            "       d.DisplayName, d.Location,\n" +
            "       IFNULL(h.DeviceType,''), IFNULL(h.Manufacturer,''),\n" +
            "       IFNULL(h.ModelNumber,''), IFNULL(h.ModelName,'')\n" +
            "FROM Devices d\n" +
            "LEFT JOIN Hardware h ON h.CollectionId = (\n" +
            "    SELECT CollectionId FROM Collections\n" +
            "    WHERE DeviceId = d.DeviceId\n" +
            "    ORDER BY CollectedAtUtc DESC\n" +
            "    LIMIT 1\n" +
            ")\n" +
            "ORDER BY d.FirstSeenUtc DESC;";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // NULL serial and MachineGuid come back as "N/A", the reverse of NullIfNa on write;
            // NULL display name and location come back as empty strings.
            results.Add(new DeviceEntry(
                deviceId:     reader.GetString(0),
                hostname:     reader.GetString(1),
                serialNumber: reader.IsDBNull(2) ? "N/A" : reader.GetString(2),
                machineGuid:  reader.IsDBNull(3) ? "N/A" : reader.GetString(3),
                lastSeenUtc:  reader.GetString(4),
                displayName:  reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                location:     reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                deviceType:   reader.GetString(7),
                manufacturer: reader.GetString(8),
                modelNumber:  reader.GetString(9),
                modelName:    reader.GetString(10)));
        }

        return results;
    }

    // -------------------------------------------------------------------------
    // Write
    // -------------------------------------------------------------------------

    /// <summary>
    /// Inserts a new device row or updates the hostname/serial/MachineGuid of an existing one.
    /// Lookup priority: MachineGuid (strongest key), then Hostname + SerialNumber.
    /// Returns the DeviceId of the matched or newly created record.
    /// </summary>
    public string UpsertDevice(string hostname, string serialNumber, string machineGuid, string firstSeenUtc)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // The match uses the incoming identifiers as given; "N/A" values are normalized inside
        // FindExistingDeviceId.
        var existingId = FindExistingDeviceId(connection, hostname, serialNumber, machineGuid);

        if (existingId is not null)
        {
            using var updateCmd = connection.CreateCommand();
            // A matched row gets all three identifiers overwritten, while FirstSeenUtc is left
            // untouched, so firstSeenUtc matters only on insert.
            updateCmd.CommandText =
                "UPDATE Devices\n" +
                "SET Hostname = @hostname,\n" +
                "    SerialNumber = @serialNumber,\n" +
                "    MachineGuid = @machineGuid\n" +
                "WHERE DeviceId = @deviceId;";
            updateCmd.Parameters.AddWithValue("@hostname",     hostname);
            // A serial of "N/A" clears a stored serial to NULL even when the match was made by
            // MachineGuid.
            updateCmd.Parameters.AddWithValue("@serialNumber", NullIfNa(serialNumber));
            updateCmd.Parameters.AddWithValue("@machineGuid",  NullIfNa(machineGuid));
            updateCmd.Parameters.AddWithValue("@deviceId", existingId);
            updateCmd.ExecuteNonQuery();
            return existingId;
        }

        // New device: assign a fresh GUID as the primary key.
        var deviceId = Guid.NewGuid().ToString("N");
        // DisplayName and Location start as NULL and are set later by SaveDeviceMetadata.
        using var insertCmd = connection.CreateCommand();
        insertCmd.CommandText =
            "INSERT INTO Devices (DeviceId, Hostname, SerialNumber, MachineGuid, DisplayName, Location, FirstSeenUtc)\n" +
            "VALUES (@deviceId, @hostname, @serialNumber, @machineGuid, NULL, NULL, @firstSeenUtc);";
        insertCmd.Parameters.AddWithValue("@deviceId",     deviceId);
        insertCmd.Parameters.AddWithValue("@hostname",     hostname);
        insertCmd.Parameters.AddWithValue("@serialNumber", NullIfNa(serialNumber));
        insertCmd.Parameters.AddWithValue("@machineGuid",  NullIfNa(machineGuid));
        insertCmd.Parameters.AddWithValue("@firstSeenUtc", firstSeenUtc);
        insertCmd.ExecuteNonQuery();

        return deviceId;
    }

    /// <summary>Persists optional display-name and location metadata for a device.</summary>
    public void SaveDeviceMetadata(string deviceId, string displayName, string location)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // An unknown deviceId matches no row, so the UPDATE changes nothing and raises no error.
        command.CommandText =
            "UPDATE Devices\n" +
            "SET DisplayName = @displayName,\n" +
            "    Location = @location\n" +
            "WHERE DeviceId = @deviceId;";
        // Blank text is stored as NULL, which GetDevices turns back into an empty string.
        command.Parameters.AddWithValue("@displayName", NullIfEmpty(displayName));
        command.Parameters.AddWithValue("@location",    NullIfEmpty(location));
        command.Parameters.AddWithValue("@deviceId",    deviceId);
        command.ExecuteNonQuery();
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private static string? FindExistingDeviceId(
        SqliteConnection connection,
        string hostname,
        string serialNumber,
        string machineGuid)
    {
        // MachineGuid is the strongest key: it persists through hostname changes.
        if (!string.IsNullOrWhiteSpace(machineGuid) &&
            !machineGuid.Equals("N/A", StringComparison.OrdinalIgnoreCase))
        {
            // ExecuteScalar returns null when no row matches, so the pattern check fails and the
            // hostname-plus-serial lookup runs instead.
            using var guidCmd = connection.CreateCommand();
            guidCmd.CommandText = "SELECT DeviceId FROM Devices WHERE MachineGuid = @machineGuid LIMIT 1;";
            guidCmd.Parameters.AddWithValue("@machineGuid", machineGuid);
            if (guidCmd.ExecuteScalar() is string idByGuid)
                return idByGuid;
        }

        // Fallback: match on Hostname AND SerialNumber together, since a serial
        // number alone is not necessarily unique.
        using var nameCmd = connection.CreateCommand();
        // IFNULL on both sides is needed because NULL = NULL is never true in SQL; with it, a
        // serial of "N/A" (bound as NULL) matches a stored NULL serial as '' = ''.
        nameCmd.CommandText =
            "SELECT DeviceId\n" +
            "FROM Devices\n" +
            "WHERE Hostname = @hostname\n" +
            "  AND IFNULL(SerialNumber, '') = IFNULL(@serialNumber, '')\n" +
            "LIMIT 1;";
        nameCmd.Parameters.AddWithValue("@hostname",     hostname);
        nameCmd.Parameters.AddWithValue("@serialNumber", NullIfNa(serialNumber));
        // Null when nothing matches, which makes UpsertDevice take the insert path.
        return nameCmd.ExecuteScalar() as string;
    }

    /// <summary>Returns DBNull if <paramref name="value"/> is blank or "N/A"; otherwise returns the string.</summary>
    private static object NullIfNa(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Equals("N/A", StringComparison.OrdinalIgnoreCase)
            ? DBNull.Value
            : value;

    /// <summary>
    /// Unlike NullIfNa, this keeps "N/A" as literal text and maps only blank or whitespace input to
    /// NULL.
    /// </summary>
    private static object NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
}
