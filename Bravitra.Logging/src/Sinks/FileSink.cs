using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Shared;

namespace Bravitra.Logging.Sinks;

/// <summary>
/// File sink for writing log entries to files.
/// Uses a background thread to prevent blocking the logging call.
/// </summary>
internal class FileSink : IDisposable
{
    private readonly FileLoggerOptions _options;
    private readonly Dictionary<LogLevel, LogLevelFormat> _logLevelFormats;
    private readonly bool _useShortNames;
    private readonly string _timestampFormat;
    private readonly LogOutputFormat _outputFormat;

    private readonly object _fileLock = new object();
    private readonly BlockingCollection<LogEntry> _messageQueue;
    private readonly Thread _writerThread;
    private readonly string _sessionStartSuffix;

    private string? _currentFilePath;
    private string? _currentBasePath;
    private int _sizeRollPart;
    private DateTime _currentFileDate;
    private long _currentFileSize;
    private bool _disposed;

    /// <summary>
    /// Creates a new FileSink.
    /// </summary>
    public FileSink(FileLoggerOptions options, Dictionary<LogLevel, LogLevelFormat> logLevelFormats,
                    bool useShortNames, string timestampFormat, LogOutputFormat outputFormat)
    {
        _options = options;
        _logLevelFormats = logLevelFormats;
        _useShortNames = useShortNames;
        _timestampFormat = timestampFormat;
        _outputFormat = outputFormat;
        // This is taken once per instance, so every date-rolled file from this process shares the
        // same session suffix.
        _sessionStartSuffix = DateTime.Now.ToString("HHmmss");

        // Archiving runs before the writer thread starts, so nothing can append to the file while
        // it is renamed. An IO error here propagates out of the constructor.
        if (_options.Enabled && _options.RollingInterval == RollingInterval.Session && _options.NewFileOnStartup)
        {
            ArchivePreviousSession();
        }

        // Initialize background writer
        _messageQueue = new BlockingCollection<LogEntry>();
        _writerThread = new Thread(ProcessQueue)
        {
            IsBackground = true,
            Name = "StarLogger-FileWriter"
        };
        _writerThread.Start();
    }

    /// <summary>
    /// Writes a log entry to the file.
    /// </summary>
    public void Write(LogEntry? entry)
    {
        if (_disposed || !_options.Enabled) return;
        if (entry == null) return;
        if (entry.Level < _options.MinimumLevel) return;

        // This only enqueues. Formatting and disk IO happen on the writer thread, so the caller
        // never blocks on IO. An entry that races Dispose is dropped instead of throwing.
        try { _messageQueue.Add(entry); } catch (InvalidOperationException) { }
    }

    private void ProcessQueue()
    {
        try
        {
            // The loop ends after CompleteAdding, once the queue has been drained.
            foreach (var entry in _messageQueue.GetConsumingEnumerable())
            {
                try
                {
                    var formatted = FormatLogEntry(entry);
                    WriteToFile(formatted);
                }
                catch (Exception ex)
                {
                    // A failing entry is dropped, and the loop continues so one bad write does not
                    // stop logging.
                    Debug.WriteLine($"FileSink error: {ex}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private string FormatLogEntry(LogEntry entry)
    {
        // Use the shared LogEntry.Format method
        return entry.Format(
            _outputFormat,
            level => GetLogLevelString(level),
            _timestampFormat,
            true);
    }

    private string GetLogLevelString(LogLevel level)
    {
        if (_logLevelFormats.TryGetValue(level, out var format))
        {
            return _useShortNames ? format.ShortName : format.LongName;
        }
        return level.ToString().ToUpperInvariant();
    }

    private void WriteToFile(string message)
    {
        // Only the writer thread calls this. The lock guards the current-file fields.
        lock (_fileLock)
        {
            var now = DateTime.Now;
            string basePath = GetFilePath(now);
            // The size limit is a double, so 0.5 gives 524288 bytes before the cast.
            long maxFileSizeBytes = (long)(_options.MaxFileSizeMB * 1024 * 1024);

            // Check if we need to open a new file
            if (_currentBasePath != basePath)
            {
                _currentBasePath = _currentFilePath = basePath;
                _sizeRollPart = 0;
                _currentFileDate = now;
                _currentFileSize = File.Exists(basePath) ? new FileInfo(basePath).Length : 0;
            }
            if (_currentFileSize >= maxFileSizeBytes)
            {
                // A full file is set aside: the session's live file is archived under its own
                // name, any other file continues in the next numbered part.
                if (_options.RollingInterval == RollingInterval.Session) ArchivePreviousSession();
                else _currentFilePath = Path.ChangeExtension(basePath, null) + _options.FileNameSeparator + ++_sizeRollPart + Path.GetExtension(basePath);
                _currentFileSize = File.Exists(_currentFilePath) ? new FileInfo(_currentFilePath!).Length : 0;
            }

            // Write to file
            WriteLineToFile(_currentFilePath!, message);
            // The size is tracked by hand instead of re-reading the file, which saves a stat call
            // per line. It counts UTF-8 bytes of the message plus the newline; the encoding
            // preamble is not counted.
            _currentFileSize += Encoding.UTF8.GetByteCount(message) + Environment.NewLine.Length;

            // Clean up old files
            CleanOldFiles();
        }
    }

    private void WriteLineToFile(string filePath, string message)
    {
        string? directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The file is reopened for every line, so no handle stays open between entries and other
        // processes can read or rotate the file.
        using var writer = new StreamWriter(filePath, append: true, encoding: Encoding.UTF8);
        writer.WriteLine(message);
        writer.Flush();
    }

    /// <summary>
    /// Generates the file path based on rolling interval and session start.
    /// </summary>
    private string GetFilePath(DateTime date)
    {
        // For session-based rolling and a single file forever, just use the base filename
        if (_options.RollingInterval is RollingInterval.Session or RollingInterval.Infinite)
        {
            // Use the configured filename directly
            return Path.Combine(_options.LogDirectory, $"{_options.FileNamePrefix}.{GetFileExtension()}");
        }

        // For date-based rolling, add session suffix (HHmmss) to allow same-day restarts
        string? datePattern = _options.RollingInterval switch
        {
            RollingInterval.Year => "yyyy",
            RollingInterval.Month => "yyyy-MM",
            RollingInterval.Day => "yyyy-MM-dd",
            RollingInterval.Hour => "yyyy-MM-dd_HH",
            RollingInterval.Minute => "yyyy-MM-dd_HH-mm",
            _ => null
        };

        // A blank extension falls back to "log". A leading dot is stripped because the dot is
        // added when the path is built.
        string ext = string.IsNullOrWhiteSpace(_options.FileExtension) ? "log" : _options.FileExtension.TrimStart('.');

        // Use session suffix for date-based rolling when NewFileOnStartup is enabled
        string dateStamp;
        if (datePattern == null)
        {
            // Fallback to timestamp if RollingInterval is unknown
            dateStamp = date.ToString("yyyy-MM-dd_HH-mm-ss");
        }
        else 
        {
            dateStamp = date.ToString(datePattern);
        }
        
        // Add session suffix if NewFileOnStartup is enabled (prevents same-day file collision)
        if (_options.NewFileOnStartup)
        {
            // With NewFileOnStartup set, the HHmmss of construction time is appended so same-day
            // restarts get a separate file. For example, "App_2024-05-01_093012.log" for Day
            // rolling.
            dateStamp = dateStamp + _options.FileNameSeparator + _sessionStartSuffix;
        }

        string fileName = $"{_options.FileNamePrefix}{_options.FileNameSeparator}{dateStamp}.{ext}";
        return Path.Combine(_options.LogDirectory, fileName);
    }

    private string GetFileExtension()
    {
        return string.IsNullOrWhiteSpace(_options.FileExtension)
            ? "log"
            : _options.FileExtension.TrimStart('.');
    }

    /// <summary>
    /// Archives the existing log file by renaming it with its last write timestamp.
    /// </summary>
    private void ArchivePreviousSession()
    {
        string sourcePath = GetFilePath(DateTime.Now);
        
        if (!File.Exists(sourcePath)) return;

        string lastWriteTimeStr = File.GetLastWriteTime(sourcePath).ToString("yyyy-MM-dd_HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        string archiveName = $"{_options.FileNamePrefix} {lastWriteTimeStr}";
        string ext = GetFileExtension();
        string destPath = Path.Combine(_options.LogDirectory, $"{archiveName}.{ext}");

        // Handle potential collision if archive file already exists
        int counter = 1;
        // The archive name uses a space, not FileNameSeparator, so session cleanup can match
        // archives with "prefix *.ext" and never match the live file. A numeric suffix is added
        // until the name is free, so an archive from the same second is never overwritten.
        while (File.Exists(destPath))
        {
            destPath = Path.Combine(_options.LogDirectory, $"{archiveName}_{counter++}.{ext}");
        }
        
        File.Move(sourcePath, destPath);
    }

    private void CleanOldFiles()
    {
        try
        {
            if (!Directory.Exists(_options.LogDirectory)) return;

            string ext = string.IsNullOrWhiteSpace(_options.FileExtension) ? "log" : _options.FileExtension.TrimStart('.');
            bool isSession = _options.RollingInterval == RollingInterval.Session;
            // Session mode matches archives, which use a space. Date modes match rolled files,
            // which use the separator.
            string separator = isSession ? " " : _options.FileNameSeparator;
            string pattern = $"{_options.FileNamePrefix}{separator}*.{ext}";
            
            var files = Directory.GetFiles(_options.LogDirectory, pattern)
                .Select(f => new System.IO.FileInfo(f))
                .ToList();

            // In session mode the live file does not match the pattern, so one slot is reserved
            // for it. For example, MaxRetainedFiles = 10 keeps 9 archives, and 0 or 1 keeps none.
            int toKeep = isSession ? Math.Max(1, _options.MaxRetainedFiles) - 1 : _options.MaxRetainedFiles;
            
            // Newest files come first. Files with equal write times are ordered by name, so the
            // set that is kept stays the same from run to run.
            var filesToDelete = files
                .OrderByDescending(f => f.LastWriteTime)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(toKeep)
                .ToList();

            foreach (var file in filesToDelete)
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _messageQueue.CompleteAdding();
        // The wait is limited to five seconds, so entries not yet written after that may be lost.
        // The queue is disposed only when the writer has ended; one still draining keeps using it.
        if (_writerThread.Join(TimeSpan.FromSeconds(5))) _messageQueue.Dispose();
    }
}
