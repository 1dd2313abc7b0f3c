/*
 * Manages a directory of daily text log files. The constructor creates the directory if needed,
 * and GetTodayLogFile names the file for the current local date. The listing, tail-reading and
 * cleanup methods all work on files matching Log_*.txt in that directory, and filesystem errors
 * are logged and turned into an empty list or zero instead of being thrown.
 */
using Microsoft.Extensions.Logging;

namespace DalraVio.Services;

/// <summary>
/// Service for managing log files
/// </summary>
public class LoggingService
{
    private readonly string _logsDirectory;
    private readonly ILogger<LoggingService> _logger;

    public LoggingService(ILogger<LoggingService> logger, string logsDirectory)
    {
        _logger = logger;
        _logsDirectory = logsDirectory;
        // Runs during construction so later calls find the directory; if creation fails, the
        // object is still built and the error is only logged.
        EnsureLogsDirectoryExists();
    }

    /// <summary>
    /// Ensures the logs directory exists
    /// </summary>
    public void EnsureLogsDirectoryExists()
    {
        try
        {
            if (!Directory.Exists(_logsDirectory))
            {
                Directory.CreateDirectory(_logsDirectory);
                _logger.LogInformation("Logs directory created: {Path}", _logsDirectory);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create logs directory: {Path}", _logsDirectory);
        }
    }

    /// <summary>
    /// Gets the path to today's log file
    /// </summary>
    public string GetTodayLogFile()
    {
        var today = DateTime.Now;
        // Uses local time, not UTC, so the name changes at local midnight and, being yyyy-MM-dd,
        // sorts in date order as plain text.
        var logFileName = $"Log_{today:yyyy-MM-dd}.txt";
        return Path.Combine(_logsDirectory, logFileName);
    }

    /// <summary>
    /// Gets a list of all log files
    /// </summary>
    public List<string> GetAllLogFiles()
    {
        try
        {
            if (!Directory.Exists(_logsDirectory))
                return new List<string>();

            // Sorting full paths in descending order gives newest first, because every match
            // shares the directory and the Log_ prefix, so the date text decides the order.
            return Directory.GetFiles(_logsDirectory, "Log_*.txt")
                .OrderByDescending(f => f)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get log files");
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets the latest log entries from today's log file
    /// </summary>
    public List<string> GetRecentLogEntries(int count = 50)
    {
        try
        {
            var todayLogFile = GetTodayLogFile();
            if (!File.Exists(todayLogFile))
                return new List<string>();

            var lines = File.ReadAllLines(todayLogFile);
            // Keeps the last count lines. With 120 lines and count 50, it skips 70. With 30 lines,
            // Math.Max clamps the skip to 0 and all 30 come back.
            return lines.Skip(Math.Max(0, lines.Length - count)).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read recent log entries");
            return new List<string>();
        }
    }

    /// <summary>
    /// Clears old log files (older than specified days)
    /// </summary>
    public int ClearOldLogs(int daysToKeep = 30)
    {
        try
        {
            var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
            var logFiles = GetAllLogFiles();
            var deletedCount = 0;

            foreach (var logFile in logFiles)
            {
                var fileInfo = new FileInfo(logFile);
                // Age comes from the file's last write time, not the date in its name. With
                // daysToKeep 30, only files last written more than 30 days before now are deleted.
                if (fileInfo.LastWriteTime < cutoffDate)
                {
                    File.Delete(logFile);
                    deletedCount++;
                    _logger.LogDebug("Deleted old log file: {File}", logFile);
                }
            }

            if (deletedCount > 0)
                _logger.LogInformation("Cleared {Count} old log file(s)", deletedCount);

            return deletedCount;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear old logs");
            // If a delete throws partway through, files already removed stay removed, but 0 is
            // returned.
            return 0;
        }
    }
}
