using System;
using System.IO;

namespace AssetCollector.Services;

internal sealed class Paths
{
    private Paths(string storageRoot, string dataDir, string databasePath, string logsDir)
    {
        StorageRoot = storageRoot;
        DataDir = dataDir;
        DatabasePath = databasePath;
        LogsDir = logsDir;
    }

    public static Paths FromBaseDirectory()
    {
        string storageRoot = ResolveStorageRoot(AppContext.BaseDirectory);
        string dataDir = Path.Combine(storageRoot, "data");
        string databasePath = Path.Combine(dataDir, "assets.db");
        string logsDir = Path.Combine(storageRoot, "logs");
        return new Paths(storageRoot, dataDir, databasePath, logsDir);
    }

    public string StorageRoot { get; }

    public string DataDir { get; }

    public string DatabasePath { get; }

    public string LogsDir { get; }

    // Log file name: YYYYMMDDhhmmss.log (UTC), e.g. 20260707123012.log
    public string GetLogFilePathUtc(DateTime utcTimestamp)
    {
        // HH is the 24-hour field, so names sort chronologically as plain strings. The caller must
        // pass a UTC value; the kind is not checked or converted here.
        string filename = $"{utcTimestamp:yyyyMMddHHmmss}.log";
        return Path.Combine(LogsDir, filename);
    }

    private static string ResolveStorageRoot(string baseDir)
    {
        DirectoryInfo? dirInfo = new DirectoryInfo(baseDir);
        const int maxIterations = 8;

        // Checks the base directory and at most seven parents, stopping early at the filesystem
        // root where Parent becomes null. The first folder holding the project or solution file
        // becomes the storage root, so data and logs sit beside the sources rather than under the
        // build output.
        for (int index = 0; index < maxIterations && dirInfo is not null; index++, dirInfo = dirInfo.Parent)
        {
            bool hasCsproj = File.Exists(Path.Combine(dirInfo.FullName, "AssetCollector.csproj"));
            bool hasSln = File.Exists(Path.Combine(dirInfo.FullName, "AssetCollector.sln"));
            if (hasCsproj || hasSln)
            {
                return dirInfo.FullName;
            }
        }

        // When neither file is found in those eight folders, storage falls back to the executable's
        // own directory.
        return baseDir;
    }
}
