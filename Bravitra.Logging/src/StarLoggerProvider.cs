using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Sinks;
using Bravitra.Logging.Shared;

namespace Bravitra.Logging;

// Configures the built-in logging source 'StarLogger' to use StarLogger as the logger provider.
[ProviderAlias("StarLogger")]
public class StarLoggerProvider : ILoggerProvider
{
    private readonly ConcurrentDictionary<string, StarLogger> _loggers = new();
    private readonly StarLoggerOptions _options;
    private readonly FileSink? _fileSink;
	
	private readonly List<LogEntry> _history = new();
	/// <summary>
	/// Every read and write of _history takes this lock, because loggers for many categories record
	/// into the same list from any thread.
	/// </summary>
	private readonly object _historyLock = new();

    private bool _disposed;

    public StarLoggerProvider(StarLoggerOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // The file sink exists only when FileLogging is set. Every later use of it is
        // null-conditional.
        if (options.FileLogging is not null) 
        {
            _fileSink = new FileSink(
                options.FileLogging, 
                options.LogLevelFormats, 
                options.UseShortLevelNames, 
                options.TimestampFormat, 
                options.FileOutputFormat);    
        }
        
    }

    // This method is called when a new logger is created.
    public ILogger CreateLogger(string categoryName) =>
        _loggers.GetOrAdd(categoryName, name => new StarLogger(name, _options, _fileSink, RecordHistory));
	
    /// <summary>
    /// Manually writes a log entry to all configured sinks (File).
    /// Used for startup logs captured before the logger was initialized.
    /// </summary>
    public void WriteLogEntry(LogEntry entry)
    {
	    // Entries written here never pass through StarLogger, so they are recorded explicitly.
	    // Without this they would be missing from GetHistory.
	    RecordHistory(entry);
        _fileSink?.Write(entry);
    }

    internal void RecordHistory(LogEntry entry) 
    {
        if (entry == null) return;
        lock (_historyLock) 
        {
            _history.Add(entry);
            // A MaxHistoryEntries of zero or less means no limit. Since each add pushes at most
            // one entry past the limit, dropping only the oldest one keeps the count at the limit.
            // For example, with a limit of 3, adding a fourth entry removes the first.
            if (_options.MaxHistoryEntries > 0 && _history.Count > _options.MaxHistoryEntries) 
            {
                _history.RemoveAt(0);
            }
        }
    }
    
    public IReadOnlyList<LogEntry> GetHistory() 
    {
        lock (_historyLock) 
        {
            // Returns a copy made under the lock, so callers can enumerate it while other threads
            // keep logging.
            return _history.ToList();
        }
    }

    public void Dispose()
    {
        // Repeated calls return early, so the file sink is disposed only once.
        if (_disposed) return;
        _disposed = true;
	    
        _loggers.Clear();
	    lock (_historyLock) 
	    {
		    _history.Clear();
	    }
        _fileSink?.Dispose();
    }
}
