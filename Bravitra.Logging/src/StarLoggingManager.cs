using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Sinks;
using Bravitra.Logging.Shared;

namespace Bravitra.Logging
{
    public class StarLoggingManager : IDisposable
    {
        private readonly StarLoggerProvider? _starLoggerProvider;
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _rootLogger;
        private readonly StarLoggerOptions _options;
        private IStarConsole? _console;
        private bool _disposed = false;

        /// <summary>
        /// Initializes a new instance of the StarLoggingManager class with the provided options and optional console.
        /// </summary>
        /// <param name="options">Configuration options for the logger.</param>
        /// <param name="console">An optional console for displaying logs.</param>
        public StarLoggingManager(StarLoggerOptions? options = null, IStarConsole? console = null)
        {
            // With no options given, everything from Trace upward is logged. Files go under a temp
            // "Logs" folder, and only Debug and above is written to them.
            _options = options ?? new StarLoggerOptions()
            {
                MinimumLevel = LogLevel.Trace,
                FileLogging = new FileLoggerOptions
                {
                    Enabled = true,
                    LogDirectory = Path.Combine(Path.GetTempPath(), "Logs"),
                    FileNamePrefix = "App",
                    MaxFileSizeMB = 10,
                    MaxRetainedFiles = 10,
                    MinimumLevel = LogLevel.Debug,
                    RollingInterval = RollingInterval.Session
                }
            };
            // An explicit console wins over options.Console. Log writes to this field, while
            // loggers created from the factory still write to options.Console.
            _console = console ?? _options.Console;
            _loggerFactory = CreateLoggerFactory(_options, out _starLoggerProvider);
            // An empty category name, so entries from the root logger carry no category prefix.
            _rootLogger = _loggerFactory.CreateLogger(string.Empty);
        }

        public void SetConsole(IStarConsole console) => _console = console;

        public IStarConsole? Console => _console;

        /// <summary>
        /// Creates a logger for the specified category type.
        /// </summary>
        /// <typeparam name="T">The category type to log for.</typeparam>
        /// <returns>A logger instance associated with T.</returns>
        public ILogger<T> CreateLogger<T>() => _loggerFactory.CreateLogger<T>();

        /// <summary>
        /// Creates a logger for the specified category name.
        /// </summary>
        /// <param name="categoryName">The category to log under.</param>
        /// <returns>A logger instance associated with the category name.</returns>
        public ILogger CreateLogger(string categoryName) => _loggerFactory.CreateLogger(categoryName);

        /// <summary>
        /// Gets a bounded list of formatted log strings captured by the provider (used for the summary footer).
        /// </summary>
        public List<string> GetLogs() =>
            GetLogEntries().Select(entry => entry.Format(_options.FileOutputFormat, timestampFormat: _options.TimestampFormat)).ToList();

        /// <summary>
        /// Gets a bounded list of log entries. Prefers console history if available (as it contains UI state).
        /// </summary>
        public IReadOnlyList<LogEntry> GetLogEntries()
        {
            // Console history is preferred over the provider history while it holds entries. When
            // no console is set, or a detached one returns nothing, the provider history is used,
            // and an empty list is returned when there is no provider either.
            if (_console?.GetAllEntries() is { Count: > 0 } consoleEntries)
            {
                return consoleEntries;
            }
            return _starLoggerProvider?.GetHistory() ?? new List<LogEntry>();
        }

        /// <summary>
        /// Sets up the logger factory with custom options.
        /// </summary>
        /// <param name="options">Configuration options for the logger.</param>
        /// <param name="provider">The custom log provider.</param>
        /// <returns>An ILoggerFactory instance.</returns>
        private static ILoggerFactory CreateLoggerFactory(StarLoggerOptions options, out StarLoggerProvider provider)
        {
            var localProvider = new StarLoggerProvider(options);
            provider = localProvider;
            return LoggerFactory.Create(builder =>
            {
                // Entries are filtered twice: once by the factory here, and again by
                // StarLogger.IsEnabled. Both filters use options.MinimumLevel.
                builder.SetMinimumLevel(options.MinimumLevel);
                builder.Services.AddSingleton<ILoggerProvider>(localProvider);
            });
        }

        public void Log(LogEntry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));

            // The provider records the entry in history and the file before the console shows it.
            // The entry does not go through StarLogger, so the minimum level is not applied here.
            _starLoggerProvider?.WriteLogEntry(entry);

            if (_console is not null)
                _console.WriteLine(entry);

            if (_options.WriteToDebug)
                System.Diagnostics.Debug.WriteLine($"[{entry.Level}] {entry.Category}: {entry.Message}");
        }

        public void Log(string message)
        {
            Log(new LogEntry(DateTimeOffset.Now, LogLevel.Information, null, message));
        }

        public void Log(string message, LogLevel level)
        {
            Log(new LogEntry(DateTimeOffset.Now, level, null, message));
        }

        /// <summary>
        /// Appends a message to the previously logged console line.
        /// </summary>
        /// <param name="message">Message to append.</param>
        /// <param name="status">Preset style for the appended text.</param>
        /// <param name="category">Optional category to preserve the same line key as the original message.</param>
        public void Append(string message, AppendStatus status = AppendStatus.Info, string? category = null)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));

            var (level, color, isHighlighted) = GetStatusStyle(status);
            var entry = new LogEntry(DateTimeOffset.Now, level, category, message, color: color, isHighlighted: isHighlighted);

            if (_console is not null)
            {
                // With a console, the text joins the previous console line instead of starting a
                // new one.
                _starLoggerProvider?.WriteLogEntry(entry);
                _console.AppendToLastLine(entry);
            }
            else
            {
                Log(entry);
            }
        }
        
        /// <summary>
        /// Convenience overload of <see cref="Append(string, AppendStatus, string?)"/> that appends
        /// a literal "Ok" (green, non-highlighted) to the previously logged console line.
        /// Useful for confirming async step completion, e.g. "Installing Contentful... Ok".
        /// </summary>
        /// <param name="category">Optional category to preserve the same line key as the original message.</param>
        public void AppendOk(string? category = null) =>
            Append("Ok", AppendStatus.OK, category);
        
        /// <summary>
        /// Acentúa un texto en amarillo (ej. valores dinámicos como versiones, URLs, rutas) sin
        /// iniciar un nuevo paso.
        /// </summary>
        /// <param name="message">Texto a destacar.</param>
        /// <param name="category">Optional category to preserve the same line key as the original message.</param>
        public void AppendHighlighted(string message, string? category = null)
            => Append(message, AppendStatus.Highlighted, category);

        /// <summary>
        /// Logs a clean message (no date, level, or category prefix). Only color and message are shown.
        /// Defaults to Information level and white; pass color to override.
        /// </summary>
        public void Clean(string message, ConsoleColor? color = null)
            => Clean(LogLevel.Information, message, color);

        /// <summary>
        /// The Faded, Warning, Error and Critical statuses keep the default color and set the
        /// highlight flag instead. Unknown statuses fall back to plain Information with no color.
        /// </summary>
        private static (LogLevel level, ConsoleColor? color, bool isHighlighted) GetStatusStyle(AppendStatus status) => status switch
        {
            AppendStatus.OK => (LogLevel.Information, ConsoleColor.Green, false),
            AppendStatus.Success => (LogLevel.Information, ConsoleColor.Cyan, false),
            AppendStatus.Faded => (LogLevel.Information, null, true),
            AppendStatus.Warning => (LogLevel.Warning, null, true),
            AppendStatus.Error => (LogLevel.Error, null, true),
            AppendStatus.Critical => (LogLevel.Critical, null, true),
            AppendStatus.Highlighted => (LogLevel.Information, ConsoleColor.Yellow, false),
            _ => (LogLevel.Information, null, false)
        };

        /// <summary>
        /// Logs a clean message with the specified level and optional color.
        /// No date, level, or category is prepended; only color (when set) and message are shown.
        /// </summary>
        /// <param name="level">Log level.</param>
        /// <param name="message">Message text.</param>
        /// <param name="color">Optional console color for the message.</param>
        public void Clean(LogLevel level, string message, ConsoleColor? color = null)
        {
            // An empty category, rather than null, is passed here to mark clean output with no
            // category prefix.
            var entry = new LogEntry(
                timestamp: DateTimeOffset.Now,
                level: level,
                category: string.Empty,
                message: message,
                caller: null,
                exception: null,
                eventId: default,
                color: color);
            Log(entry);
        }

          /// <summary>
          /// Logs a trace message.
          /// </summary>
          /// <param name="message">The message to log.</param>
          /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
          /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
          /// <param name="highlighted">Whether to highlight this entry.</param>
          public void Trace(string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Trace(category: null, message, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs a trace message with a specific category.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Trace(string? category, string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Trace, category, message, GetCallerMemberName(LogLevel.Trace, includeCaller, caller), isHighlighted: highlighted));
        
        /// <summary>
        /// Logs a debug message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Debug(string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Debug(category: null, message, includeCaller, caller, highlighted);

         /// <summary>
        /// Logs a debug message with a specific category.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Debug(string? category, string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Debug, category, message, includeCaller ?? true ? caller : null, isHighlighted: highlighted));

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Info(string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Info(category: null, message, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an informational message with a specific category.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Info(string? category, string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => WriteInformation(category, message, color: null, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an informational message with explicit console color and no default category.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="color">Console color to use.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Info(string message, ConsoleColor color, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Info(category: null, message, color, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an informational message with an explicit category and console color.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="color">Console color to use.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Info(string? category, string message, ConsoleColor color, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => WriteInformation(category, message, color, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an informational message styled by a preset status (color and optional highlight), replacing
        /// the need to pass raw <see cref="ConsoleColor"/>. Equivalent to <see cref="Info(string, ConsoleColor, bool?, string?, bool)"/>
        /// when color is in the tone palette.
        /// </summary>
        public void Info(string message, AppendStatus status, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool? highlighted = null)
            => Info(category: null, message, status, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an informational message with a category styled by a preset status.
        /// </summary>
        public void Info(string? category, string message, AppendStatus status, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool? highlighted = null)
        {
            var (level, color, isHighlighted) = GetStatusStyle(status);
            // An explicit highlighted argument overrides the status preset. The entry stays at
            // Information level, and the status level travels only as HighlightLevel.
            WriteInformation(category, message, color, includeCaller, caller,
                highlighted ?? isHighlighted, level);
        }

        /// <summary>
        /// The level is always Information. highlightLevel only styles the entry and does not
        /// change its level.
        /// </summary>
        private void WriteInformation(string? category, string message, ConsoleColor? color, bool? includeCaller, string? caller, bool highlighted, LogLevel? highlightLevel = null)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Information, category, message, GetCallerMemberName(LogLevel.Information, includeCaller, caller), color: color, isHighlighted: highlighted) { HighlightLevel = highlightLevel });

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Warning(string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Warning(category: null, message, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs a warning message with a specific category.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to manager options).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry.</param>
        public void Warning(string? category, string message, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = false)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Warning, category, message, GetCallerMemberName(LogLevel.Warning, includeCaller, caller), isHighlighted: highlighted));

        /// <summary>
        /// Logs an error message with optional exception, caller name, and category. Highlighted by default.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">Optional exception to include.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry (defaults to true for errors).</param>
        public void Error(string message, Exception? exception = null, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = true)
            => Error(category: null, message, exception, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs an error message with a specific category, optional exception, and caller name. Highlighted by default.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">Optional exception to include.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry (defaults to true for errors).</param>
        public void Error(string? category, string message, Exception? exception = null, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = true)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Error, category, message, (includeCaller ?? true) ? caller : null, exception, isHighlighted: highlighted));

         /// <summary>
         /// Logs an exception as an error message with optional caller name and category. Highlighted by default.
         /// </summary>
         /// <param name="exception">The exception to log.</param>
         /// <param name="message">Optional custom message (defaults to exception.Message).</param>
         /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
         /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
         /// <param name="highlighted">Whether to highlight this entry (defaults to true for errors).</param>
         public void Exception(Exception exception, string? message = null, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = true)
         {
            // Thrown here so that exception.Message below is never read from null.
            ArgumentNullException.ThrowIfNull(exception);
            Error(message ?? exception.Message, exception, includeCaller, caller, highlighted);
        }

        /// <summary>
        /// Logs a critical message with optional exception, caller name, and category. Highlighted by default.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">Optional exception to include.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry (defaults to true for critical).</param>
        public void Critical(string message, Exception? exception = null, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = true)
            => Critical(category: null, message, exception, includeCaller, caller, highlighted);

        /// <summary>
        /// Logs a critical message with a specific category, optional exception, and caller name. Highlighted by default.
        /// </summary>
        /// <param name="category">The category for this log entry.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">Optional exception to include.</param>
        /// <param name="includeCaller">Whether to include caller information (defaults to true).</param>
        /// <param name="caller">The caller member name (automatically populated by CallerMemberName).</param>
        /// <param name="highlighted">Whether to highlight this entry (defaults to true for critical).</param>
        public void Critical(string? category, string message, Exception? exception = null, bool? includeCaller = null, [CallerMemberName] string? caller = null, bool highlighted = true)
            => Log(new LogEntry(DateTimeOffset.Now, LogLevel.Critical, category, message, (includeCaller ?? true) ? caller : null, exception, isHighlighted: highlighted));
        
        /// <summary>
        /// Logs multiple entries at once using colored params syntax.
        /// </summary>
        /// <param name="entries">Entries to log.</param>
        public void LogBatch(params LogEntry[] entries)
        {
            foreach (var entry in entries)
            {
                // Entries are logged one by one in order. A null entry throws in Log and stops the
                // rest of the batch.
                Log(entry);
            }
        }

        /// <summary>
        /// Gets the caller member name when includeCaller resolves to true. Without an explicit value it follows the manager options,
        /// and is always included for debug, error and critical messages.
        /// </summary> 
        private string? GetCallerMemberName(LogLevel level, bool? includeCaller, string? caller)
            => (includeCaller ??
                _options.IncludeCallerMemberName || 
                level is LogLevel.Debug or LogLevel.Error or LogLevel.Critical) ? 
                caller : null;

        /// <summary>
        /// Disposes the logger manager and its resources.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                (_console as IDisposable)?.Dispose();
                _loggerFactory?.Dispose();
                // The provider was handed to the factory as an instance, so the factory does not
                // dispose it; its file sink flushes the lines still queued.
                _starLoggerProvider?.Dispose();
                // The flag is set after disposal, so a repeated Dispose call does nothing.
                _disposed = true;
            }
        }
    }
}
