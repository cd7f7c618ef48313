/*
 * Wraps a console and forwards each call to it under one lock, except that entries in the log
 * probe category are dropped, so the marker written while locating the active log never appears on
 * screen. After Detach or Dispose it unhooks from the inner console's events and clears its own
 * subscribers. Every later call then does nothing, and GetAllEntries returns an empty list.
 */
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Shared;

namespace Bravitra.ApplicationLauncher;

internal sealed class DiagnosticConsoleFilter : IStarConsole, IDisposable
{
  private IStarConsole? _inner;
  private readonly object _gate = new();

  public DiagnosticConsoleFilter(IStarConsole inner)
  {
    _inner = inner;
    inner.ConsoleClosed += OnConsoleClosed;
    inner.InputReceived += OnInputReceived;
  }

  public void WriteLine(LogEntry entry)
  {
    lock (_gate)
      if (entry.Category != DiagnosticFileChecks.LogProbeCategory) _inner?.WriteLine(entry);
  }

  public void AppendToLastLine(LogEntry entry)
  {
    lock (_gate)
      if (entry.Category != DiagnosticFileChecks.LogProbeCategory) _inner?.AppendToLastLine(entry);
  }

  public void WriteLine(LogLevel level, string message, ConsoleColor? color = null)
  {
    lock (_gate) _inner?.WriteLine(level, message, color);
  }

  public void Clear()
  {
    lock (_gate) _inner?.Clear();
  }

  public void SetFilterLevel(LogLevel level)
  {
    lock (_gate) _inner?.SetFilterLevel(level);
  }

  public IReadOnlyList<LogEntry> GetAllEntries()
  {
    lock (_gate) return _inner?.GetAllEntries() ?? Array.Empty<LogEntry>();
  }

  public void Detach()
  {
    lock (_gate)
    {
      if (_inner == null) return;
      _inner.ConsoleClosed -= OnConsoleClosed;
      _inner.InputReceived -= OnInputReceived;
      _inner = null;
      ConsoleClosed = null;
      InputReceived = null;
    }
  }

  public void Dispose() => Detach();

  public event EventHandler? ConsoleClosed;
  public event EventHandler<string>? InputReceived;

  /// <summary>
  /// Events are forwarded only while attached, so an event arriving after Detach reaches no one.
  /// </summary>
  private void OnConsoleClosed(object? sender, EventArgs e)
  {
    lock (_gate) if (_inner != null) ConsoleClosed?.Invoke(sender, e);
  }

  private void OnInputReceived(object? sender, string input)
  {
    lock (_gate) if (_inner != null) InputReceived?.Invoke(sender, input);
  }
}
