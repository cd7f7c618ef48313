using Microsoft.Extensions.Logging;
using Bravitra.Logging.Shared;

namespace Bravitra.Console.WinUI;

/// <summary>
/// A console line of the console's own (prompt echo, find output) that find skips. The empty
/// category makes it print as a raw line.
/// </summary>
public class SearchExcludedEntry : LogEntry
{
    public SearchExcludedEntry(string message) : base(DateTimeOffset.Now, LogLevel.Information, string.Empty, message) { }

    public SearchExcludedEntry(string message, ConsoleColor color) : base(DateTimeOffset.Now, LogLevel.Information, string.Empty, message, color: color) { }
}
