using Microsoft.Extensions.Logging;

namespace Bravitra.Logging.Shared;

/// <summary>
/// Represents a single log entry with all relevant information
/// </summary>
public class LogEntry
{
    /// <summary>
    /// Timestamp when the log entry was created
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// Log level
    /// </summary>
    public LogLevel Level { get; set; }

    /// <summary>
    /// Category/source of the log entry
    /// </summary>
    public string? Category { get; set; }

    /// <summary>
    /// The log message
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Exception associated with this log entry, if any
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// Event ID associated with this log entry
    /// </summary>
    public EventId EventId { get; set; }

    /// <summary>
    /// Color for highlighting this entry (if supported)
    /// </summary>
    public ConsoleColor? Color { get; set; }

    /// <summary>
    /// Whether this entry should be highlighted
    /// </summary>
    public bool Highlighted
    {
        // With no explicit value, Error and Critical entries are highlighted and all lower levels
        // are not; assigning any value, even false, overrides this for good.
        get => _highlighted ?? Level is LogLevel.Error or LogLevel.Critical;
        set => _highlighted = value;
    }
    /// <summary>
    /// Null means "not set", so the level-based default applies until Highlighted is assigned.
    /// </summary>
    private bool? _highlighted;

    public LogLevel? HighlightLevel { get; set; }

    /// <summary>
    /// Caller member name, if any
    /// </summary>
    public string? CallerMemberName { get; set; }

    public LogEntry()
    {
    }

    public LogEntry(DateTimeOffset timestamp, LogLevel level, string? category, string message,
        string? caller = null, Exception? exception = null,
        EventId eventId = default, ConsoleColor? color = null, bool? isHighlighted = null)
    {
        Timestamp = timestamp;
        Level = level;
        Category = category;
        Message = message;
        CallerMemberName = caller;
        Exception = exception;
        EventId = eventId;
        Color = color;
        // Writes the backing field so a null argument keeps the level-based highlight default
        // instead of forcing false.
        _highlighted = isHighlighted;
    }

    /// <summary>
    /// Formats the log entry as a string with specified formatting options
    /// </summary>
    public string Format(LogOutputFormat format, Func<LogLevel, string>? levelFormatter = null,
        string timestampFormat = "yyyy-MM-dd HH:mm:ss.fff", bool includeException = true)
    {
        var sb = new System.Text.StringBuilder();
        // A custom formatter replaces the default three-letter names for every level; it must
        // accept any LogLevel value, including None.
        var levelString = levelFormatter ?? GetDefaultLevelString;

        // An empty Category (not null) marks a raw line: only the message is written, whatever the
        // format, and the exception is never added. A null Category still gets the full layout.
        if (Category is not null && Category.Length == 0)
        {
            sb.Append(Message);
            return sb.ToString();
        }
        
        // A format value outside the enum matches no case; only an exception, if present, is
        // written, on a new line after an empty first line.
        switch (format)
        {
            case LogOutputFormat.Full:
                // The timestamp keeps its own offset; the default pattern gives e.g. "2024-01-05
                // 14:03:07.250" with no zone, and uses the current culture.
                sb.Append(Timestamp.ToString(timestampFormat));
                sb.Append(" [");
                sb.Append(levelString(Level));
                sb.Append("] ");
                if (!string.IsNullOrEmpty(Category))
                {
                    sb.Append(Category);
                    sb.Append(": ");
                }
                if (!string.IsNullOrEmpty(CallerMemberName))
                {
                    sb.Append("[");
                    sb.Append(CallerMemberName);
                    sb.Append("] ");
                }
                sb.Append(Message);
                break;

            case LogOutputFormat.NoTimestamp:
                sb.Append("[");
                sb.Append(levelString(Level));
                sb.Append("] ");
                if (!string.IsNullOrEmpty(Category))
                {
                    sb.Append(Category);
                    sb.Append(": ");
                }
                if (!string.IsNullOrEmpty(CallerMemberName))
                {
                    sb.Append("[");
                    sb.Append(CallerMemberName);
                    sb.Append("] ");
                }
                sb.Append(Message);
                break;

            case LogOutputFormat.NoCaller:
                sb.Append(Timestamp.ToString(timestampFormat));
                sb.Append(" [");
                sb.Append(levelString(Level));
                sb.Append("] ");
                if (!string.IsNullOrEmpty(Category))
                {
                    sb.Append(Category);
                    sb.Append(": ");
                }
                sb.Append(Message);
                break;

            case LogOutputFormat.Minimal:
            case LogOutputFormat.Prefix:
                sb.Append(Timestamp.ToString(timestampFormat));
                sb.Append(" [");
                sb.Append(levelString(Level));
                sb.Append("] ");
                sb.Append(Message);
                break;

            case LogOutputFormat.MessageOnly:
            case LogOutputFormat.AsParagraph:
                sb.Append(Message);
                break;

            case LogOutputFormat.NoCategory:
                sb.Append(Timestamp.ToString(timestampFormat));
                sb.Append(" [");
                sb.Append(levelString(Level));
                sb.Append("] ");
                if (!string.IsNullOrEmpty(CallerMemberName))
                {
                    sb.Append("[");
                    sb.Append(CallerMemberName);
                    sb.Append("] ");
                }
                sb.Append(Message);
                break;
        }

        // Add exception details if present and requested
        if (Exception != null && includeException && format != LogOutputFormat.MessageOnly && Category != string.Empty)
        {
            // The exception goes on its own line after the message and is written with its
            // ToString, which includes the stack trace, so the result can span several lines.
            sb.AppendLine();
            sb.Append(Exception);
        }

        return sb.ToString();
    }

    /// <summary>
    /// LogLevel.None and undefined values fall to "???".
    /// </summary>
    private static string GetDefaultLevelString(LogLevel level)
        => level switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???"
        };

    /// <summary>
    /// Returns only the message, so string interpolation of an entry drops level, time and
    /// exception; use Format for a full line.
    /// </summary>
    public override string ToString()
    {
        return Message;
    }
}

/// <summary>
/// Extension methods for LogEntry
/// </summary>
public static class LogEntryExtensions
{
    /// <summary>
    /// Sets the specified category on the LogEntry
    /// </summary>
    public static LogEntry WithCategory(this LogEntry entry, string category)
    {
        // Each With method changes the given entry in place and returns that same instance so
        // calls can be chained; nothing is copied.
        entry.Category = category;
        return entry;
    }

    /// <summary>
    /// Sets the specified exception on the LogEntry
    /// </summary>
    public static LogEntry WithException(this LogEntry entry, Exception exception)
    {
        entry.Exception = exception;
        return entry;
    }

    /// <summary>
    /// Sets the specified event ID on the LogEntry
    /// </summary>
    public static LogEntry WithEventId(this LogEntry entry, EventId eventId)
    {
        entry.EventId = eventId;
        return entry;
    }

    /// <summary>
    /// Sets the specified caller member name on the LogEntry
    /// </summary>
    public static LogEntry WithCaller(this LogEntry entry, string caller)
    {
        entry.CallerMemberName = caller;
        return entry;
    }

    /// <summary>
    /// Sets the specified color for highlighting on the LogEntry
    /// </summary>
    public static LogEntry WithColor(this LogEntry entry, ConsoleColor color)
    {
        entry.Color = color;
        return entry;
    }

    /// <summary>
    /// Creates a trace log entry
    /// </summary>
    public static LogEntry Trace(string message)
        => new(DateTimeOffset.Now, LogLevel.Trace, null, message);

    /// <summary>
    /// Creates a debug log entry
    /// </summary>
    public static LogEntry Debug(string message)
        => new(DateTimeOffset.Now, LogLevel.Debug, null, message);

    /// <summary>
    /// Creates an information log entry
    /// </summary>
    public static LogEntry Info(string message)
        => new(DateTimeOffset.Now, LogLevel.Information, null, message);

    /// <summary>
    /// Creates a warning log entry
    /// </summary>
    public static LogEntry Warning(string message)
        => new(DateTimeOffset.Now, LogLevel.Warning, null, message);

    /// <summary>
    /// Creates an error log entry
    /// </summary>
    public static LogEntry Error(string message, Exception? exception = null)
        => new(DateTimeOffset.Now, LogLevel.Error, null, message, null, exception);

    /// <summary>
    /// Creates a critical log entry
    /// </summary>
    public static LogEntry Critical(string message, Exception? exception = null)
        => new(DateTimeOffset.Now, LogLevel.Critical, null, message, null, exception);
}
