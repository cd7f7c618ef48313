using Microsoft.Extensions.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Sinks;
using Bravitra.Logging.Shared;

namespace Bravitra.Logging;

/// <summary>
/// Implements an ILogger interface for logging messages.
/// </summary>
internal class StarLogger : ILogger
{
    private readonly string _categoryName;
    private readonly StarLoggerOptions _options;
    private readonly FileSink? _fileSink;
    private readonly Action<LogEntry>? _recordHistory;

    public StarLogger(string categoryName, StarLoggerOptions options, FileSink? fileSink, Action<LogEntry>? recordHistory = null)
    {
        _categoryName = categoryName;
        _options = options;
        _fileSink = fileSink;
        _recordHistory = recordHistory;
    }

    // Scopes are not supported, so no scope object is returned.
    public IDisposable? BeginScope<TState>(TState state) => null;

    // Determines if logging is enabled at the specified log level.
    public bool IsEnabled(LogLevel logLevel) => logLevel >= _options.MinimumLevel;

    // Logs a message with the specified log level, event ID, state, exception, and formatter.
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // This is filtered again here because ILogger callers may invoke Log without checking
        // IsEnabled first.
        if (!IsEnabled(logLevel))
            return; // Do not log if the log level is not enabled

        string logMessage = formatter(state, exception); // Format the log message
        DateTimeOffset time = DateTimeOffset.Now; // Get the current time

        // Check if the state contains a "Caller" value
        string? caller = null;
        // Only structured states that are key/value lists can carry a "Caller" value. Any other
        // state leaves caller as null.
        if (state is IReadOnlyList<KeyValuePair<string, object?>> stateList)
        {
            // Find the "Caller" value in the state
            caller = stateList.FirstOrDefault(kvp => kvp.Key == "Caller").Value?.ToString();
        }

        // One entry is built and handed to every sink, so the console, the file and the history
        // all get the same timestamp and text.
        var entry = new LogEntry(time, logLevel, _categoryName, logMessage, caller, exception, eventId);

        // Write to console if not null
        _options.Console?.WriteLine(entry);

        // Write to file if file logging is enabled
        _fileSink?.Write(entry);

        // Record in in-memory history
        _recordHistory?.Invoke(entry);

        // Write to debug if enabled
        if (_options.WriteToDebug)
        {
            string message = logMessage;
            // The caller prefix is applied only to debug output. Other sinks receive caller as a
            // separate field on the entry.
            if (!string.IsNullOrEmpty(caller))
            {
                message = $"[{caller}] {logMessage}";
            }

            // Write to debug output
            System.Diagnostics.Debug.WriteLine(
                $"[{time:HH:mm:ss}] [{logLevel}] {_categoryName}: {message}");
            // The exception is written on its own line after the summary, so its full ToString
            // output appears in the debug window.
            if (exception is not null)
            {
                System.Diagnostics.Debug.WriteLine(exception);
            }
        }
    }
}
