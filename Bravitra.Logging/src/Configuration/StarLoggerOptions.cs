using Bravitra.Logging.Shared;
using Microsoft.Extensions.Logging;

namespace Bravitra.Logging.Configuration;

/// <summary>
/// Configuration options for StarLogger.
/// </summary>
public class StarLoggerOptions
{
    /// <summary>
    /// Gets or sets the custom console implementation to use for writing logs.
    /// If null, entries go only to the file sink and the in-memory history.
    /// </summary>
    public IStarConsole? Console { get; set; }

    /// <summary>
    /// Gets or sets the configuration options for file logging.
    /// </summary>
    public FileLoggerOptions? FileLogging { get; set; }

    /// <summary>
    /// Gets or sets the minimum log level.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Information;

    /// <summary>
    /// Gets or sets whether to write to debug output (Debug.WriteLine).
    /// </summary>
    public bool WriteToDebug { get; set; } = false;

    /// <summary>
    /// Gets or sets whether to include scope information.
    /// </summary>
    public bool IncludeScopes { get; set; } = false;

    /// <summary>
    /// Gets or sets the timestamp format.
    /// </summary>
    public string TimestampFormat { get; set; } = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Gets or sets the log level formatting options.
    /// </summary>
    public Dictionary<LogLevel, LogLevelFormat> LogLevelFormats { get; set; } = LogLevelFormat.Default;

    /// <summary>
    /// Gets or sets whether to use short level names (INF, WRN) instead of full names (Information, Warning).
    /// </summary>
    public bool UseShortLevelNames { get; set; } = true;

    /// <summary>
    /// Gets or sets whether to include the caller's member name in log messages.
    /// </summary>
    public bool IncludeCallerMemberName { get; set; } = false;
    /// <summary>
    /// Gets or sets the output format for file logging.
    /// </summary>
    public LogOutputFormat FileOutputFormat { get; set; } = LogOutputFormat.Prefix;

    /// <summary>
    /// Gets or sets the output format for console logging.
    /// </summary>
    public LogOutputFormat ConsoleOutputFormat { get; set; } = LogOutputFormat.Prefix;

    /// <summary>
    /// Gets or sets the maximum number of log entries kept in memory for retrieval via GetHistory.
    /// 0 or less means no limit.
    /// </summary>
    public int MaxHistoryEntries { get; set; } = 0;
}
