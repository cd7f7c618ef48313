/*
 * Runs StarLoggingManager against a real temporary folder owned by each instance and checks what
 * ends up in the files and the console. It covers line shape, draining queued lines on dispose,
 * session archiving and retention, size-based rolling, appended console text, and entry
 * formatting. Launcher builds a manager that writes files unbuffered at trace level, optionally
 * wired to a console. FakeConsole records every call so tests can assert on their exact order.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Bravitra.ApplicationLauncher;
using Bravitra.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Bravitra.Tests;

public sealed class LoggingTests : IDisposable
{
    /// <summary>
    /// Log files are named from this prefix; the live file of the current session is the prefix
    /// plus ".txt".
    /// </summary>
    private const string Prefix = "APP_PACK Launcher log";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-log-" + Guid.NewGuid());

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    // The options LauncherEngine.CreateSoftwareServicesAsync gives the logging manager.
    private StarLoggingManager Launcher(IStarConsole? console = null, int maxRetainedFiles = 500,
        double maxFileSizeMB = 10, RollingInterval rolling = RollingInterval.Session) => new(
        new StarLoggerOptions
        {
            MinimumLevel = LogLevel.Trace,
            UseShortLevelNames = false,
            IncludeCallerMemberName = false,
            MaxHistoryEntries = 20_000,
            FileLogging = new FileLoggerOptions
            {
                Enabled = true,
                Buffered = false,
                LogDirectory = _folder,
                FileNamePrefix = Prefix,
                FileNameSuffix = ".txt",
                MinimumLevel = LogLevel.Trace,
                MaxRetainedFiles = maxRetainedFiles,
                MaxFileSizeMB = maxFileSizeMB,
                RollingInterval = rolling
            }
        }, console);

    private string LivePath => Path.Combine(_folder, Prefix + ".txt");

    private string[] AllLines() => Directory.GetFiles(_folder).SelectMany(File.ReadAllLines).ToArray();

    [Fact]
    public void LauncherLog_LinesReachTheLiveFileInTheShapeSessionHistoryReads()
    {
        // Reads SessionHistory's private static LogLine regex through reflection. This checks the
        // written lines against the exact pattern, with its level and message groups, that
        // SessionHistory parses.
        var logLine = (Regex)typeof(SessionHistory).GetField("LogLine", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // Disposing the manager before reading makes sure every line has been written.
        using (var log = Launcher())
        {
            log.Info("Launcher 1.0 PROD started.");
            log.Warning("Disk almost full");
        }

        var lines = File.ReadAllLines(LivePath).Select(l => logLine.Match(l)).ToArray();
        Assert.All(lines, m => Assert.True(m.Success));
        Assert.Equal(new[] { "INFO|Launcher 1.0 PROD started.", "WARNING|Disk almost full" },
            lines.Select(m => m.Groups["level"].Value + "|" + m.Groups["message"].Value));
    }

    [Fact]
    public void Dispose_WritesEveryQueuedLine()
    {
        // Dispose must drain all 500 queued lines into the file before it returns.
        using (var log = Launcher())
            for (int i = 0; i < 500; i++) log.Info("line " + i);

        Assert.Equal(500, File.ReadAllLines(LivePath).Length);
    }

    [Fact]
    public void AddStarLogger_ContainerDisposeWritesEveryQueuedLine()
    {
        // Disposing the container disposes the logger provider. FileExtension "txt" without a dot
        // still produces the same live file path.
        using (var services = new ServiceCollection().AddLogging(b => b.AddStarLogger(o =>
                   o.FileLogging = new FileLoggerOptions { LogDirectory = _folder, FileNamePrefix = Prefix, FileExtension = "txt" }))
                   .BuildServiceProvider())
        {
            var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Setup");
            for (int i = 0; i < 500; i++) logger.LogInformation("line {Index}", i);
        }

        Assert.Equal(500, File.ReadAllLines(LivePath).Length);
    }

    [Fact]
    public void NewSession_ArchivesThePreviousLiveFileAndKeepsMaxRetainedFiles()
    {
        // Four sessions with a retention of 3: the live file holds only session 4, and session 1's
        // archive has been deleted.
        for (int session = 1; session <= 4; session++)
            using (var log = Launcher(maxRetainedFiles: 3))
                log.Info("session " + session);

        Assert.Equal(3, Directory.GetFiles(_folder).Length);
        Assert.EndsWith("session 4", Assert.Single(File.ReadAllLines(LivePath)));
        // l[^9..] takes the last nine characters, which is exactly "session N", so the three
        // remaining files hold sessions 2, 3 and 4.
        Assert.Equal(new[] { "session 2", "session 3", "session 4" }, AllLines().Select(l => l[^9..]).Order());
    }

    [Theory]
    [InlineData(RollingInterval.Day)]
    [InlineData(RollingInterval.Session)]
    public void FullFile_RollsToASecondFile(RollingInterval rolling)
    {
        // 0.001 MB is about 1048 bytes, so forty lines of roughly 70 characters each cannot fit in
        // one file.
        using (var log = Launcher(maxFileSizeMB: 0.001, rolling: rolling))
            for (int i = 0; i < 40; i++) log.Info($"line {i:00} " + new string('x', 60));

        var files = Directory.GetFiles(_folder);
        Assert.True(files.Length >= 2);
        // Each file stays under 1048 bytes plus 120 bytes of slack for one line that crosses the
        // limit, and no line is lost across the files.
        Assert.All(files, f => Assert.True(new FileInfo(f).Length < 1048 + 120));
        Assert.Equal(40, AllLines().Length);
        if (rolling == RollingInterval.Session)
            Assert.All(files.Where(f => f != LivePath), f => Assert.StartsWith(Prefix + " ", Path.GetFileName(f)));
    }

    [Fact]
    public void InfiniteRolling_KeepsOneFileAcrossSeconds()
    {
        using (var log = Launcher(rolling: RollingInterval.Infinite))
        {
            log.Info("first");
            // The pause spans a change of second; Infinite rolling must still keep a single file.
            Thread.Sleep(1100);
            log.Info("second");
        }

        Assert.Equal(2, File.ReadAllLines(Assert.Single(Directory.GetFiles(_folder))).Length);
    }

    [Fact]
    public void Append_JoinsTheConsoleLine_OrIsRecordedOnceWithoutConsole()
    {
        var console = new FakeConsole();
        using (var log = Launcher(console))
        {
            log.Info("Installing...");
            log.AppendOk();
            log.Append("(cached)", AppendStatus.Faded);
            // Append calls go to the console's last line, not as new lines, and in call order;
            // AppendOk appends "Ok" in green.
            Assert.Equal(new[] { "line:Installing...", "append:Ok", "append:(cached)" }, console.Calls);
            Assert.True(console.Appended[^1].Highlighted);
            Assert.Equal(ConsoleColor.Green, console.Appended[0].Color);
        }

        using var plain = Launcher();
        plain.Info("Installing...");
        plain.AppendOk();
        // Without a console, the appended "Ok" is stored exactly once as its own entry.
        Assert.Single(plain.GetLogEntries(), e => e.Message == "Ok");
    }

    [Fact]
    public void GetLogEntries_PrefersTheConsole_AndFallsBackToTheProviderWhenItIsEmpty()
    {
        var console = new FakeConsole();
        var filter = new DiagnosticConsoleFilter(console);
        using var log = Launcher(filter);
        log.Info("first");
        // Through the filter, GetLogEntries returns the console's own entry objects.
        Assert.Same(console.Lines[0], Assert.Single(log.GetLogEntries()));

        filter.Detach();
        // After Detach the filter gives no entries, so GetLogEntries falls back to the provider's
        // history.
        Assert.Equal("first", Assert.Single(log.GetLogEntries()).Message);
    }

    [Fact]
    public void Format_EveryValueGivesALine_AndOnlyMessageOnlyDropsTheException()
    {
        // A fixed UTC timestamp makes the Prefix format's output predictable.
        var entry = new LogEntry(new DateTimeOffset(2024, 1, 5, 14, 3, 7, TimeSpan.Zero), LogLevel.Warning, "Setup", "Disk low",
            exception: new IOException("boom"));

        foreach (var format in Enum.GetValues<LogOutputFormat>())
            Assert.Contains("Disk low", entry.Format(format));
        Assert.StartsWith("2024-01-05 14:03:07 [WRN] Disk low", entry.Format(LogOutputFormat.Prefix, timestampFormat: "yyyy-MM-dd HH:mm:ss"));
        // AsParagraph places the exception on the second line; MessageOnly leaves it out entirely.
        Assert.Contains("boom", entry.Format(LogOutputFormat.AsParagraph).Split(Environment.NewLine)[1]);
        Assert.Equal("Disk low", entry.Format(LogOutputFormat.MessageOnly));
    }
}

/// <summary>Records what it is handed (also used by DiagnosticRulesTests); Raise fires its events.</summary>
internal sealed class FakeConsole : IStarConsole
{
    public List<string> Calls { get; } = new();
    public List<LogEntry> Lines { get; } = new();
    public List<LogEntry> Appended { get; } = new();

    public void WriteLine(LogEntry entry) { Calls.Add("line:" + entry.Message); Lines.Add(entry); }
    /// <summary>
    /// The color is ignored, and the call is routed through the LogEntry overload, so Calls and
    /// Lines record it the same way.
    /// </summary>
    public void WriteLine(LogLevel level, string message, ConsoleColor? color = null) => WriteLine(new LogEntry(DateTimeOffset.Now, level, "", message));
    public void AppendToLastLine(LogEntry entry) { Calls.Add("append:" + entry.Message); Appended.Add(entry); }
    public void Clear() => Calls.Add("clear");
    public void SetFilterLevel(LogLevel minimumLevel) => Calls.Add("level");
    /// <summary>
    /// Returns the same Lines list, so tests can compare entry objects by reference.
    /// </summary>
    public IReadOnlyList<LogEntry> GetAllEntries() => Lines;
    public event EventHandler? ConsoleClosed;
    public event EventHandler<string>? InputReceived;
    public void Raise() { ConsoleClosed?.Invoke(this, EventArgs.Empty); InputReceived?.Invoke(this, "cmd"); }
    /// <summary>
    /// Lets tests check whether anything is still subscribed to the console's events.
    /// </summary>
    public bool HasHandlers => ConsoleClosed != null || InputReceived != null;
    public void Dispose() { }
}
