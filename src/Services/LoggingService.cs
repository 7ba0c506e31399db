/*
 * Appends UTC-timestamped lines to a log file. The file path is fixed when the service is
 * constructed, and the file is opened on the first write. The writer is kept and reused for later
 * writes, and every write runs under one lock.
 */
namespace AssetCollector.Services;

internal sealed class LoggingService
{
    private readonly string _logFilePath;
    private readonly object _sync = new();
    /// <summary>
    /// Null until the first write; GetWriter then creates it with AutoFlush, so each line reaches
    /// the file immediately.
    /// </summary>
    private StreamWriter? _writer;

    public string LogFilePath => _logFilePath;

    public LoggingService()
    {
        _logFilePath = ResolveLogFilePath();
    }

    public void Log(string message)
    {
        WriteLine(message);
    }

    public void LogException(Exception exception)
    {
        WriteLine($"Exception: {exception}");
    }

    private void WriteLine(string message)
    {
        // The lock covers both lazy opening and writing, so concurrent first calls open the file
        // only once and lines never interleave.
        lock (_sync)
        {
            string line = $"[{DateTime.UtcNow:O}] {message}";
            StreamWriter writer = GetWriter();
            writer.WriteLine(line);
        }
    }

    private StreamWriter GetWriter()
    {
        if (_writer is not null)
        {
            return _writer;
        }

        // FileMode.Append creates the file or appends to it; FileShare.Read lets other processes
        // read the log while it is held open.
        FileStream stream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(stream)
        {
            AutoFlush = true
        };

        return _writer;
    }

    private static string ResolveLogFilePath()
    {
        // If resolving or creating the configured logs directory throws, the catch falls back to a
        // logs folder under the current directory, with a file named by UTC time to the second.
        try
        {
            Paths paths = Paths.FromBaseDirectory();
            Directory.CreateDirectory(paths.LogsDir);
            return paths.GetLogFilePathUtc(DateTime.UtcNow);
        }
        catch
        {
            String localLogsDir = Path.Combine(Environment.CurrentDirectory, "logs");
            Directory.CreateDirectory(localLogsDir);
            String fileName = $"{DateTime.UtcNow:yyyyMMddHHmmss}.log";
            return Path.Combine(localLogsDir, fileName);
        }
    }
}
