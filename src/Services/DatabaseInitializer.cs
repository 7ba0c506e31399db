using System.IO;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace AssetCollector.Services;

internal sealed class DatabaseInitializer
{
    /// <summary>
    /// Must equal the manifest name of the embedded schema file, or ReadSchemaSql throws and
    /// initialization stops.
    /// </summary>
    private const string SchemaResourceName = "AssetCollector.Services.Database.Schema.sql";

    public void EnsureInitialized()
    {
        var paths = Paths.FromBaseDirectory();
        // Does nothing if the folder exists; it must run before Open because SQLite creates the
        // database file but not missing folders.
        Directory.CreateDirectory(paths.DataDir);

        var connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = paths.DatabasePath };
        using var connection = new SqliteConnection(connectionStringBuilder.ToString());
        connection.Open();

        using (var pragmaCommand = connection.CreateCommand())
        {
            // journal_mode = WAL is stored in the database file and persists; foreign_keys,
            // synchronous and busy_timeout hold only for this connection, with busy_timeout
            // waiting up to 5000 ms on a lock before failing.
            pragmaCommand.CommandText = """
PRAGMA foreign_keys = ON;
PRAGMA journal_mode = WAL;
PRAGMA synchronous = FULL;
PRAGMA busy_timeout = 5000;
""";
            pragmaCommand.ExecuteNonQuery();
        }

        // The whole schema script runs as one transaction, so a failing statement leaves none of
        // its changes behind.
        using var transaction = connection.BeginTransaction();
        using (var schemaCommand = connection.CreateCommand())
        {
            schemaCommand.Transaction = transaction;
            schemaCommand.CommandText = ReadSchemaSql();
            schemaCommand.ExecuteNonQuery();
        }

        transaction.Commit();
        // These run after the commit, each ALTER or seed batch committing on its own; they need
        // the tables the schema just created.
        EnsureCollectionCountColumn(connection);
        EnsureSoftwareInstallColumns(connection);
        EnsureCpeDictionaryTitleJaColumn(connection);
        EnsureHardwareDeviceInfoColumns(connection);
        SeedBuiltinPublisherVendorMappings(connection);

        // Folds the log written by the schema, ALTER and seed steps into the main file and
        // truncates the log.
        using var checkpointCommand = connection.CreateCommand();
        checkpointCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
        checkpointCommand.ExecuteNonQuery();
    }

    private static void EnsureCollectionCountColumn(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(Collections);";
        using var reader = command.ExecuteReader();
        var columnExists = false;
        while (reader.Read())
        {
            if (reader.GetString(1).Equals("CollectedItemCount", StringComparison.OrdinalIgnoreCase))
            {
                columnExists = true;
                break;
            }
        }

        if (columnExists)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        // Adding a NOT NULL column to a table that may already hold rows needs a default; existing
        // collections get a count of 0.
        alterCommand.CommandText = "ALTER TABLE Collections ADD COLUMN CollectedItemCount INTEGER NOT NULL DEFAULT 0;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks both columns in one pass and adds each missing one separately, so a table with only
    /// InstallLocation gets just InstallVerified added.
    /// </summary>
    private static void EnsureSoftwareInstallColumns(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(Software);";
        using var reader = command.ExecuteReader();

        var hasInstallLocation = false;
        var hasInstallVerified = false;
        while (reader.Read())
        {
            var columnName = reader.GetString(1);
            if (columnName.Equals("InstallLocation", StringComparison.OrdinalIgnoreCase))
            {
                hasInstallLocation = true;
            }

            if (columnName.Equals("InstallVerified", StringComparison.OrdinalIgnoreCase))
            {
                hasInstallVerified = true;
            }
        }

        if (!hasInstallLocation)
        {
            using var alterLocation = connection.CreateCommand();
            alterLocation.CommandText = "ALTER TABLE Software ADD COLUMN InstallLocation TEXT;";
            alterLocation.ExecuteNonQuery();
        }

        if (!hasInstallVerified)
        {
            using var alterVerified = connection.CreateCommand();
            // No default is given, so rows that existed before the column was added read
            // InstallVerified as NULL.
            alterVerified.CommandText = "ALTER TABLE Software ADD COLUMN InstallVerified INTEGER;";
            alterVerified.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Same check-then-add pattern for a nullable TitleJa column on CpeDictionary.
    /// </summary>
    private static void EnsureCpeDictionaryTitleJaColumn(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(CpeDictionary);";
        using var reader = command.ExecuteReader();
        var columnExists = false;
        while (reader.Read())
        {
            if (reader.GetString(1).Equals("TitleJa", StringComparison.OrdinalIgnoreCase))
            {
                columnExists = true;
                break;
            }
        }

        if (columnExists)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE CpeDictionary ADD COLUMN TitleJa TEXT;";
        alterCommand.ExecuteNonQuery();
    }


    /// <summary>
    /// Four independent flags, so any subset of the four columns can be missing and only that
    /// subset is added, each as nullable TEXT.
    /// </summary>
    private static void EnsureHardwareDeviceInfoColumns(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(Hardware);";
        using var reader = command.ExecuteReader();
        var hasManufacturer = false;
        var hasModelNumber  = false;
        var hasModelName    = false;
        var hasDeviceType   = false;

        while (reader.Read())
        {
            var col = reader.GetString(1);
            if (col.Equals("Manufacturer", StringComparison.OrdinalIgnoreCase)) hasManufacturer = true;
            if (col.Equals("ModelNumber",  StringComparison.OrdinalIgnoreCase)) hasModelNumber  = true;
            if (col.Equals("ModelName",    StringComparison.OrdinalIgnoreCase)) hasModelName    = true;
            if (col.Equals("DeviceType",   StringComparison.OrdinalIgnoreCase)) hasDeviceType   = true;
        }

        if (!hasManufacturer)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "ALTER TABLE Hardware ADD COLUMN Manufacturer TEXT;";
            cmd.ExecuteNonQuery();
        }

        if (!hasModelNumber)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "ALTER TABLE Hardware ADD COLUMN ModelNumber TEXT;";
            cmd.ExecuteNonQuery();
        }

        if (!hasModelName)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "ALTER TABLE Hardware ADD COLUMN ModelName TEXT;";
            cmd.ExecuteNonQuery();
        }

        if (!hasDeviceType)
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "ALTER TABLE Hardware ADD COLUMN DeviceType TEXT;";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Several publisher spellings point to the same vendor, so differently labeled installs
    /// resolve to one vendor.
    /// </summary>
    private static void SeedBuiltinPublisherVendorMappings(SqliteConnection connection)
    {
        // Well-known publisher strings mapped to CPE vendor names,
        // tagged source = 'builtin'.
        var seeds = new (string Publisher, string CpeVendor)[]
        {
            ("Microsoft Corporation",          "microsoft"),
            ("Google LLC",                     "google"),
            ("Google Inc.",                    "google"),
            ("Adobe Inc.",                     "adobe"),
            ("Adobe Systems Incorporated",     "adobe"),
            ("Mozilla Corporation",            "mozilla"),
            ("Mozilla",                        "mozilla"),
            ("Oracle Corporation",             "oracle"),
            ("Zoom Video Communications, Inc.","zoom"),
            ("Foxit Software Inc.",            "foxitsoftware"),
            ("Foxit Corporation",              "foxitsoftware"),
            ("Python Software Foundation",     "python"),
            ("7-Zip",                          "7-zip"),
            ("Jane Example",                   "7-zip"),
            ("Apple Inc.",                     "apple"),
            ("Cisco Systems, Inc.",            "cisco"),
            ("VMware, Inc.",                   "vmware"),
            ("SAP SE",                         "sap"),
            ("Fortinet Technologies (Canada) ULC", "fortinet"),
            ("Fortinet, Inc.",                 "fortinet"),
            ("Trend Micro Inc.",               "trendmicro"),
            ("ESET, spol. s r.o.",             "eset"),
            ("Wireshark Foundation",           "wireshark"),
            ("The Document Foundation",        "libreoffice"),
            ("Node.js Foundation",             "nodejs"),
            ("OpenJS Foundation",              "nodejs"),
            ("Git",                            "git-scm"),
            ("The Git Development Community",  "git-scm"),
            ("Notepad++ Team",                 "notepad-plus-plus"),
            ("John Sample john.sample@mail.example", "notepad-plus-plus"),
            ("WinSCP",                         "winscp"),
            ("Alex Placeholder",               "winscp"),
            ("PuTTY",                          "putty"),
            ("Sam Placeholder",                "putty"),
            ("VideoLAN",                       "videolan"),
            ("Slack Technologies Inc.",        "slack"),
            ("Slack Technologies, LLC",        "slack"),
            ("GIMP",                           "gimp"),
            ("Inkscape",                       "inkscape"),
            ("KeePass",                        "keepass"),
            ("Chris Example",                  "keepass"),
        };

        // All seed rows share one transaction and one command, with the parameters rebound for
        // each row.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // INSERT OR IGNORE skips a row that would break a constraint on the table instead of
        // raising, and it never overwrites an existing mapping.
        command.CommandText =
            "INSERT OR IGNORE INTO PublisherVendorMappings (Publisher, CpeVendor, Source) " +
            "VALUES (@publisher, @cpeVendor, 'builtin');";
        // Parameters are added once with a TEXT type, and only their values change inside the
        // loop.
        var pubParam = command.Parameters.Add("@publisher", SqliteType.Text);
        var venParam = command.Parameters.Add("@cpeVendor", SqliteType.Text);

        foreach (var (publisher, cpeVendor) in seeds)
        {
            pubParam.Value = publisher;
            venParam.Value = cpeVendor;
            // A failing row raises SqliteException, which is caught; the loop goes on and the
            // commit below still runs for the rows that succeeded.
            try { command.ExecuteNonQuery(); }
            catch (SqliteException) { /* non-fatal: proceed to next row */ }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Reads the whole embedded script as one string; a missing resource throws
    /// InvalidOperationException naming the resource.
    /// </summary>
    private static string ReadSchemaSql()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName)
                           ?? throw new InvalidOperationException("Schema resource not found: " + SchemaResourceName);
        using var sr = new StreamReader(stream);
        return sr.ReadToEnd();
    }
}
