using Microsoft.Extensions.Logging;

namespace Bravitra.Logging.Shared;

/// <summary>
/// Console interface for writing log entries and console operations
/// </summary>
public interface IStarConsole : IDisposable
{
    /// <summary>
    /// Writes a log entry to the console
    /// </summary>
    /// <param name="entry">The log entry to write</param>
    void WriteLine(LogEntry entry);

    /// <summary>
    /// Writes a message to the console at the specified log level
    /// </summary>
    /// <param name="level">The log level</param>
    /// <param name="message">The message to write</param>
    /// <param name="color">Optional color override</param>
    void WriteLine(LogLevel level, string message, ConsoleColor? color = null);

    /// <summary>
    /// Appends to the last line entry (for streaming scenarios)
    /// </summary>
    /// <param name="entry">The log entry to append</param>
    void AppendToLastLine(LogEntry entry);

    /// <summary>
    /// Clears the console log
    /// </summary>
    void Clear();

    /// <summary>
    /// Sets the minimum log level to display
    /// </summary>
    /// <param name="minimumLevel">The minimum log level</param>
    void SetFilterLevel(LogLevel minimumLevel);

    /// <summary>
    /// Gets all log entries from the console
    /// </summary>
    IReadOnlyList<LogEntry> GetAllEntries();

    /// <summary>
    /// Event raised when the console window is closed
    /// </summary>
    event EventHandler? ConsoleClosed;

    /// <summary>
    /// Event raised when input is received from the console
    /// </summary>
    event EventHandler<string>? InputReceived;
}
