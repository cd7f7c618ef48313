/*
 * Tests the launcher's session-history reading and report exports. Logs are written through a
 * StarLoggingManager set up like the launcher's, with SessionHistory routing its records into that
 * log, and are then read back with ReadLogAsync. The reader is expected to pick marker lines out
 * as session events, keep error lines, count unreadable markers in a warning, and fall back to
 * legacy message matching when no markers exist. The remaining tests check report option parsing
 * and the PDF, XLSX and CSV files the exporters produce, reopened with PdfSharp and ClosedXML.
 */
using Bravitra.ApplicationLauncher;
using Bravitra.Logging;
using Bravitra.Logging.Configuration;
using ClosedXML.Excel;
using System.Globalization;
using Microsoft.Extensions.Logging;
using PdfSharp.Pdf.IO;

namespace Bravitra.Tests;

public sealed class DiagnosticsReportTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, created in the constructor and deleted with its contents in
    /// Dispose.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-diag-" + Guid.NewGuid().ToString("N"));

    public DiagnosticsReportTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    // The logging manager as LauncherEngine builds it, without a console.
    private StarLoggingManager LauncherLogging() => new(new StarLoggerOptions
    {
        MinimumLevel = LogLevel.Trace, UseShortLevelNames = false, IncludeCallerMemberName = false, MaxHistoryEntries = 20_000,
        FileLogging = new FileLoggerOptions
        {
            Enabled = true, Buffered = false, LogDirectory = _folder, FileNamePrefix = "APP PACK Launcher log", FileNameSuffix = ".txt",
            MinimumLevel = LogLevel.Trace, MaxRetainedFiles = 500
        }
    });

    [Fact]
    public async Task ReadLogAsync_ReadsEventsAndErrorsOfALauncherLog()
    {
        var logging = LauncherLogging();
        // The callback sends session records into the same log, so markers and ordinary messages
        // share one file.
        var sessions = new SessionHistory(_folder, "APP PACK Launcher log", message => logging.Info(message));
        sessions.Record(SessionHistory.LauncherStarted, "Launcher 1.0.0 PROD started.");
        logging.Info("Application starting...");
        logging.Error("Backend unreachable.");
        sessions.RecordLogin("dev");
        // A marker followed by invalid JSON is the one line the warning counts.
        logging.Info(SessionHistory.Marker + "{not json");
        // Disposing closes the log before it is read, and Single then requires exactly one file in
        // the folder.
        logging.Dispose();

        var report = await SessionHistory.ReadLogAsync(Directory.GetFiles(_folder).Single());

        Assert.False(report.IsLegacy);
        // Plain Info messages are left out, the Error line becomes an ERROR entry, and session
        // events keep their kind names.
        Assert.Equal(new[] { "LauncherStarted", "ERROR", "LoginSucceeded" }, report.Entries.Select(entry => entry.Kind));
        Assert.Equal(new[] { false, true, false }, report.Entries.Select(entry => entry.IsError));
        Assert.Equal("User \"dev\" logged in.", report.Entries[2].Message);
        Assert.Equal("1 session event line(s) could not be read.", report.Warning);
    }

    [Fact]
    public async Task ReadLogAsync_ReadsALogWrittenUnderACultureWithDotsInTheTime()
    {
        // fi-FI formats times with dots, as the regex checks, and the reader is expected to accept
        // that separator.
        CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
        var logging = LauncherLogging();
        new SessionHistory(_folder, "APP PACK Launcher log", message => logging.Info(message)).RecordLogin("dev");
        logging.Dispose();
        string path = Directory.GetFiles(_folder).Single();
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}\.\d{2}\.\d{2}", File.ReadAllLines(path)[^1]);

        var report = await SessionHistory.ReadLogAsync(path);

        Assert.Equal("LoginSucceeded", Assert.Single(report.Entries).Kind);
    }

    [Fact]
    public async Task ReadLogAsync_FallsBackToLegacyMessagesWithoutMarkers()
    {
        string path = Path.Combine(_folder, "old.txt");
        // With no marker lines the legacy path applies. Known messages are picked out and "Some
        // other message" is not. The CRITICAL line counts as an error, its stack-trace
        // continuation is skipped, and the ISO timestamp is kept as written.
        File.WriteAllLines(path,
        [
            "2024-01-05 14:03:07 [INFO] Application starting...",
            "2024-01-05 14:03:08 [INFO] Some other message",
            "2024-01-05T14:03:09.250+01:00 [CRITICAL] Crashed",
            "   at Some.Stack.Frame()",
            "2024-01-05 14:03:10 [INFO] EULA accepted for APP PACK"
        ]);

        var report = await SessionHistory.ReadLogAsync(path);

        Assert.True(report.IsLegacy);
        Assert.Null(report.Warning);
        Assert.Equal(new[] { "Application starting...", "Crashed", "EULA accepted for APP PACK" }, report.Entries.Select(entry => entry.Message));
        Assert.Equal("2024-01-05T14:03:09.250+01:00", report.Entries[1].Time);
        Assert.True(report.Entries[1].IsError);
    }

    [Fact]
    public async Task ReadLogAsync_ReportsAnUnreadableLogAsWarning()
    {
        // A missing file gives no entries and a warning rather than an exception.
        var report = await SessionHistory.ReadLogAsync(Path.Combine(_folder, "missing.txt"));

        Assert.Empty(report.Entries);
        Assert.StartsWith("Log could not be read:", report.Warning);
    }

    // Options arrive as the console's parallel lists; "-all" comes with the value "".
    [Theory]
    [InlineData(new string[0], new string[0], true, null, false)]
    [InlineData(new[] { "all" }, new[] { "" }, true, null, true)]
    [InlineData(new[] { "export" }, new[] { "PDF" }, true, "pdf", false)]
    [InlineData(new[] { "all", "export" }, new[] { "", "xls" }, true, "xls", true)]
    [InlineData(new[] { "Export", "ALL" }, new[] { "xlsx", "" }, true, "xlsx", true)]
    [InlineData(new[] { "export" }, new[] { "csv" }, false, null, false)]
    [InlineData(new[] { "all" }, new[] { "true" }, false, null, false)]
    [InlineData(new[] { "all", "all" }, new[] { "", "" }, false, null, false)]
    [InlineData(new[] { "export", "export" }, new[] { "pdf", "xls" }, false, null, false)]
    [InlineData(new[] { "all", "export" }, new[] { "pdf" }, false, null, false)]
    [InlineData(new[] { "show" }, new[] { "show" }, false, null, false)]
    public void SessionReportOptions_AcceptOnlyAllAndExport(string[] parameters, string[] args, bool valid, string? format, bool all)
    {
        // Option names match regardless of case. export accepts pdf, xls and xlsx and returns them
        // lowercased, while csv is rejected. all accepts only the empty value. A repeated option,
        // lists of different lengths or any other option fail the whole parse.
        Assert.Equal(valid, SessionReportOptions.TryParse([.. parameters], [.. args], out var parsedFormat, out var parsedAll));
        if (!valid) return;
        Assert.Equal(format, parsedFormat);
        Assert.Equal(all, parsedAll);
    }

    /// <summary>
    /// The first log holds many long entries to force PDF page breaks. The second is a legacy log
    /// with one error row and a read warning.
    /// </summary>
    private static List<SessionHistory.LogSummary> TwoLogs(int entries) =>
    [
        new(Path.Combine("logs", "APP PACK Launcher log 1.txt"),
            Enumerable.Range(1, entries).Select(index => new SessionHistory.ReportEntry("2024-01-05 14:03:07", "MainAppStarted", $"Start {index}: " + new string('x', 150))).ToList(), false, null),
        new(Path.Combine("logs", "APP PACK Launcher log 2.txt"),
            [new("2024-01-06 09:00:00", "Legacy", "Application starting..."), new("2024-01-06 09:00:01", "ERROR", "Crashed", true)], true, "1 session event line(s) could not be read.")
    ];

    [Fact]
    public void SessionReportExporter_WritesPagedPdf()
    {
        string path = Path.Combine(_folder, "reports", "sessions.pdf");
        Diagnostics.EnsurePdfFontResolver();

        // 120 entries of over 150 characters each are expected to span more than two pages.
        SessionReportExporter.Export(TwoLogs(120), path, "pdf");

        using var document = PdfReader.Open(path, PdfDocumentOpenMode.ReadOnly);
        Assert.True(document.PageCount > 2);
    }

    [Fact]
    public void SessionReportExporter_WritesXlsxForXls()
    {
        string path = Path.Combine(_folder, "reports", "sessions.xlsx");

        // "xls" still yields an xlsx workbook, which ClosedXML can open.
        SessionReportExporter.Export(TwoLogs(2), path, "xls");

        using var workbook = new XLWorkbook(path);
        var sheet = workbook.Worksheet(1);
        Assert.Equal(new[] { "Log", "Time", "Kind", "Message", "Error" }, Enumerable.Range(1, 5).Select(column => sheet.Cell(1, column).GetString()));
        // One header row plus four entries gives five rows. The Log column holds only the file
        // name, and the Error column holds booleans.
        Assert.Equal(5, sheet.LastRowUsed()!.RowNumber());
        Assert.Equal("APP PACK Launcher log 2.txt", sheet.Cell(5, 1).GetString());
        Assert.Equal("Crashed", sheet.Cell(5, 4).GetString());
        Assert.True(sheet.Cell(5, 5).GetBoolean());
        Assert.False(sheet.Cell(4, 5).GetBoolean());
    }

    [Fact]
    public async Task DiagnosticsExporter_WritesPdfXlsxAndCsv()
    {
        // Two runs as Diagnostics.Start collects them: the runner numbers and prefixes the rows.
        var summary = new DiagnoticsSummary();
        summary.MetaData.Name = "APP PACK launcher diagnostics";
        // Running twice gives two TestSummaries. In each run, rows are numbered from 1 and IDs are
        // prefixed with the validator name.
        for (int run = 0; run < 2; run++)
            summary.TestSummaries.Add(await DiagnosticTestRunner.RunAsync(
            [
                ("FileSystemManager", _ => Task.FromResult<List<TestItem>?>([new TestItem { ID = "Logs", Status = TestStatus.Success, Description = "Folder", Message = "ok" }])),
                ("UserManager", _ => Task.FromResult<List<TestItem>?>([new TestItem { ID = "Mode", Status = TestStatus.Failed, Description = "User mode", Message = "Mode \"Beta\", maximum Standard\r\nsee log" }]))
            ], _ => { }, CancellationToken.None));
        string folder = Path.Combine(_folder, "Diagnostics");
        Diagnostics.EnsurePdfFontResolver();

        DiagnosticsExporter.Export(summary, Path.Combine(folder, "d.pdf"), ExportFormat.PDF);
        DiagnosticsExporter.Export(summary, Path.Combine(folder, "d.xlsx"), ExportFormat.XLSX);
        DiagnosticsExporter.Export(summary, Path.Combine(folder, "d.csv"), ExportFormat.CSV);

        using (var document = PdfReader.Open(Path.Combine(folder, "d.pdf"), PdfDocumentOpenMode.ReadOnly))
            Assert.True(document.PageCount >= 1);
        using (var workbook = new XLWorkbook(Path.Combine(folder, "d.xlsx")))
        {
            // The Tests sheet has one header row plus two rows per run.
            Assert.Equal(5, workbook.Worksheet("Tests").LastRowUsed()!.RowNumber());
            Assert.Equal("UserManager.Mode", workbook.Worksheet("Tests").Cell(5, 3).GetString());
            // Run 2 has one success and one failure, so its summary starts with "1/2 passed, 1
            // failed".
            Assert.Contains(workbook.Worksheet("Summary").RowsUsed(), row => row.Cell(1).GetString() == "Run 2" && row.Cell(2).GetString().StartsWith("1/2 passed, 1 failed"));
        }
        string csv = File.ReadAllText(Path.Combine(folder, "d.csv"));
        // CSV rows end in CRLF, and Type reads General for items that set none.
        Assert.StartsWith("Run,Index,ID,Service,Description,Type,Status,Start,Message\r\n1,1,FileSystemManager.Logs,", csv);
        Assert.Contains("\r\n2,1,FileSystemManager.Logs,FileSystemManager,Folder,General,Success,", csv);
        // A field with quotes or a line break is wrapped in quotes with inner quotes doubled, and
        // the CRLF inside the message is kept.
        Assert.EndsWith(",\"Mode \"\"Beta\"\", maximum Standard\r\nsee log\"\r\n", csv);
    }
}
