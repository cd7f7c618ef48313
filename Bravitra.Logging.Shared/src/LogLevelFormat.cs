using Microsoft.Extensions.Logging;

namespace Bravitra.Logging.Shared;

/// <summary>
/// Configuration for how log levels are displayed
/// </summary>
public class LogLevelFormat
{
    /// <summary>
    /// The log level this configuration applies to
    /// </summary>
    public LogLevel Level { get; set; }

    /// <summary>
    /// Short name for the log level (e.g., "TRC", "DBG", "INF")
    /// </summary>
    public string ShortName { get; set; } = string.Empty;

    /// <summary>
    /// Long name for the log level (e.g., "TRACE", "DEBUG", "INFO")
    /// </summary>
    public string LongName { get; set; } = string.Empty;

    /// <summary>
    /// Console color for this level
    /// </summary>
    public ConsoleColor ConsoleColor { get; set; }

    /// <summary>
    /// Hex color for GUI displays
    /// </summary>
    public string HexColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// Weight/priority for this level (higher = more important)
    /// </summary>
    public int Severity { get; set; }

    /// <summary>
    /// The parameterless form leaves ShortName and LongName empty, Level at Trace and Severity at
    /// 0, matching Trace's severity.
    /// </summary>
    public LogLevelFormat()
    {
    }

    public LogLevelFormat(LogLevel level, string shortName, string longName,
        ConsoleColor consoleColor, string hexColor, int severity)
    {
        Level = level;
        ShortName = shortName;
        LongName = longName;
        ConsoleColor = consoleColor;
        HexColor = hexColor;
        Severity = severity;
    }

    /// <summary>
    /// Default level formats
    /// </summary>
    public static Dictionary<LogLevel, LogLevelFormat> Default => new()
    {
        [LogLevel.Trace] = new LogLevelFormat(LogLevel.Trace, "TRC", "TRACE", ConsoleColor.Gray, "#808080", 0),
        [LogLevel.Debug] = new LogLevelFormat(LogLevel.Debug, "DBG", "DEBUG", ConsoleColor.Cyan, "#00FFFF", 1),
        [LogLevel.Information] = new LogLevelFormat(LogLevel.Information, "INF", "INFO", ConsoleColor.White, "#FFFFFF", 2),
        [LogLevel.Warning] = new LogLevelFormat(LogLevel.Warning, "WRN", "WARNING", ConsoleColor.Yellow, "#FFFF00", 3),
        [LogLevel.Error] = new LogLevelFormat(LogLevel.Error, "ERR", "ERROR", ConsoleColor.Red, "#FF0000", 4),
        [LogLevel.Critical] = new LogLevelFormat(LogLevel.Critical, "CRT", "CRITICAL", ConsoleColor.DarkRed, "#8B0000", 5)
    };

    /// <summary>
    /// Verbose level formats for detailed display
    /// </summary>
    public static Dictionary<LogLevel, LogLevelFormat> Verbose => new()
    {
        [LogLevel.Trace] = new LogLevelFormat(LogLevel.Trace, "TRACE", "TRACE", ConsoleColor.Gray, "#808080", 0),
        [LogLevel.Debug] = new LogLevelFormat(LogLevel.Debug, "DEBUG", "DEBUG", ConsoleColor.Cyan, "#00FFFF", 1),
        [LogLevel.Information] = new LogLevelFormat(LogLevel.Information, "INFO", "INFORMATION", ConsoleColor.White, "#FFFFFF", 2),
        [LogLevel.Warning] = new LogLevelFormat(LogLevel.Warning, "WARNING", "WARNING", ConsoleColor.Yellow, "#FFFF00", 3),
        [LogLevel.Error] = new LogLevelFormat(LogLevel.Error, "ERROR", "ERROR", ConsoleColor.Red, "#FF0000", 4),
        [LogLevel.Critical] = new LogLevelFormat(LogLevel.Critical, "CRITICAL", "CRITICAL", ConsoleColor.DarkRed, "#8B0000", 5)
    };

    /// <summary>
    /// Compact level formats for minimal display
    /// </summary>
    public static Dictionary<LogLevel, LogLevelFormat> Compact => new()
    {
        [LogLevel.Trace] = new LogLevelFormat(LogLevel.Trace, "T", "TRACE", ConsoleColor.Gray, "#808080", 0),
        [LogLevel.Debug] = new LogLevelFormat(LogLevel.Debug, "D", "DEBUG", ConsoleColor.Cyan, "#00FFFF", 1),
        [LogLevel.Information] = new LogLevelFormat(LogLevel.Information, "I", "INFO", ConsoleColor.White, "#FFFFFF", 2),
        [LogLevel.Warning] = new LogLevelFormat(LogLevel.Warning, "W", "WARNING", ConsoleColor.Yellow, "#FFFF00", 3),
        [LogLevel.Error] = new LogLevelFormat(LogLevel.Error, "E", "ERROR", ConsoleColor.Red, "#FF0000", 4),
        [LogLevel.Critical] = new LogLevelFormat(LogLevel.Critical, "C", "CRITICAL", ConsoleColor.DarkRed, "#8B0000", 5)
    };

    /// <summary>
    /// Emoji-based level formats
    /// </summary>
    public static Dictionary<LogLevel, LogLevelFormat> Emoji => new()
    {
        [LogLevel.Trace] = new LogLevelFormat(LogLevel.Trace, "🔍", "TRACE", ConsoleColor.Gray, "#808080", 0),
        [LogLevel.Debug] = new LogLevelFormat(LogLevel.Debug, "🐛", "DEBUG", ConsoleColor.Cyan, "#00FFFF", 1),
        [LogLevel.Information] = new LogLevelFormat(LogLevel.Information, "ℹ\uFE0F", "INFO", ConsoleColor.White, "#FFFFFF", 2),
        [LogLevel.Warning] = new LogLevelFormat(LogLevel.Warning, "⚠\uFE0F", "WARNING", ConsoleColor.Yellow, "#FFFF00", 3),
        [LogLevel.Error] = new LogLevelFormat(LogLevel.Error, "❌", "ERROR", ConsoleColor.Red, "#FF0000", 4),
        [LogLevel.Critical] = new LogLevelFormat(LogLevel.Critical, "💥", "CRITICAL", ConsoleColor.DarkRed, "#8B0000", 5)
    };
}
