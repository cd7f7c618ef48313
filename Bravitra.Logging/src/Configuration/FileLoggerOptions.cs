using System.IO;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Shared;

namespace Bravitra.Logging.Configuration;

/// <summary>
/// Configuration options for file logging.
/// </summary>
public class FileLoggerOptions
{
    /// <summary>
    /// Gets or sets whether file logging is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the directory where log files will be stored.
    /// </summary>
    public string LogDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Logs");

    /// <summary>
    /// Gets or sets the file name prefix (without extension).
    /// </summary>
    public string FileNamePrefix { get; set; } = "App";

    /// <summary>
    /// Gets or sets the separator between file name prefix and rolling timestamp.
    /// </summary>
    public string FileNameSeparator { get; set; } = "_";

    /// <summary>
    /// Gets or sets the log file extension (without the dot).
    /// </summary>
    public string FileExtension { get; set; } = "log";

    /// <summary>
    /// Gets or sets the file name suffix (same as FileExtension, for compatibility).
    /// </summary>
    public string FileNameSuffix 
    { 
        // This is an alias with no storage of its own. Setting either property changes the other.
        get => FileExtension; 
        set => FileExtension = value; 
    }

    /// <summary>
    /// Gets or sets whether to create a new log file on application start.
    /// </summary>
    public bool NewFileOnStartup { get; set; } = true;

    /// <summary>
    /// Gets or sets the maximum file size in megabytes before rolling over to a new file.
    /// </summary>
    public double MaxFileSizeMB { get; set; } = 10;

    /// <summary>
    /// Gets or sets the maximum number of log files to retain.
    /// </summary>
    public int MaxRetainedFiles { get; set; } = 10;

    /// <summary>
    /// Gets or sets the minimum log level for file logging.
    /// </summary>
    public LogLevel MinimumLevel { get; set; } = LogLevel.Debug;

    /// <summary>
    /// Gets or sets the rolling interval for log files.
    /// </summary>
    public RollingInterval RollingInterval { get; set; } = RollingInterval.Session;

    /// <summary>
    /// Gets or sets whether to buffer log writes for performance.
    /// </summary>
    public bool Buffered { get; set; } = false;
}

/// <summary>
/// Specifies the rolling interval for log files.
/// </summary>
public enum RollingInterval
{
    /// <summary>
    /// No rolling — single file forever.
    /// </summary>
    Infinite,

    /// <summary>
    /// New file every year.
    /// </summary>
    Year,

    /// <summary>
    /// New file every month.
    /// </summary>
    Month,

    /// <summary>
    /// New file every day.
    /// </summary>
    Day,

    /// <summary>
    /// New file every hour.
    /// </summary>
    Hour,

    /// <summary>
    /// New file every minute.
    /// </summary>
    Minute,

    /// <summary>
    /// New file on every application start (startup only, no other rolling).
    /// </summary>
    Session
}
