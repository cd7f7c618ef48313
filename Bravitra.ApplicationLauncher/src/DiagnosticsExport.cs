using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Writes a diagnostics summary as PDF, XLSX or CSV. The PDF needs
/// Diagnostics.EnsurePdfFontResolver first.
/// </summary>
internal static class DiagnosticsExporter
{
    private static readonly string[] Columns = ["Run", "Index", "ID", "Service", "Description", "Type", "Status", "Start", "Message"];

    /// <summary>The folder is created when missing; NONE throws, as there is nothing to write.</summary>
    public static void Export(DiagnoticsSummary summary, string path, ExportFormat format)
    {
        if (format is not (ExportFormat.PDF or ExportFormat.XLSX or ExportFormat.CSV)) throw new ArgumentOutOfRangeException(nameof(format), format, "Nothing to export.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (format == ExportFormat.PDF) WritePdf(summary, path);
        else if (format == ExportFormat.XLSX) WriteXlsx(summary, path);
        else WriteCsv(summary, path);
    }

    /// <summary>
    /// The session's facts as label and value: metadata, host and one line of totals per run. The
    /// password of the specification is never among them.
    /// </summary>
    internal static List<(string Key, string Value)> Facts(DiagnoticsSummary summary)
    {
        var meta = summary.MetaData;
        var host = meta.HostInfo;
        var spec = meta.TestSpecification;
        var facts = new List<(string Key, string Value)>
        {
            ("Name", meta.Name), ("Test UUID", meta.TestUUID), ("Date", meta.TestDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("Description", meta.Description),
            ("Launcher", $"{meta.LauncherName} {meta.LauncherVersion} {meta.LauncherBuild}"), ("Launcher UUID", meta.LauncherUUID),
            ("Git commit", $"{meta.GitCommitHash} ({meta.GitCommitDate:yyyy-MM-dd HH:mm:ss}) {meta.GitCommitBranch} {meta.GitCommitTag}".Trim()),
            ("Main app", $"{meta.MainAppName} {meta.MainAppVersion} {meta.MainAppBuild}"), ("Main app UUID", meta.MainAppUUID),
            ("Executable", meta.ExecutableFilePath),
            ("Specification", $"login {spec.loginName}, repeat {spec.repeatCount}, user modes {spec.TestAllUserMode}, environments {spec.TestAllServiceEnvironment}, export {spec.export}"),
            ("User", host.WindowsUser), ("Machine", host.Machine), ("Operating system", host.WindowsVersion),
            ("Architecture", $"OS {host.OSArchitecture}, process {host.ProcessorArchitecture}"), (".NET", host.NetFramework),
            ("Memory", $"{host.TotalRAM / (1024 * 1024)} MB"), ("CPU", host.CPUName), ("GPU", string.Join(", ", host.GPUList)),
            ("IPv4", string.Join(", ", host.IPv4Addresses)), ("MAC", string.Join(", ", host.MACAddresses))
        };
        for (var index = 0; index < summary.TestSummaries.Count; index++)
        {
            var totals = summary.TestSummaries[index].Item1;
            facts.Add(($"Run {index + 1}", $"{totals.PassedTests}/{totals.TotalTests} passed, {totals.FailedTests} failed, {totals.WarningTests} warnings, {totals.SkippedTests} skipped, {totals.NotImpemlementedTests} not implemented"));
        }
        return facts;
    }

    /// <summary>One test in the order of Columns; run is the 1-based run number.</summary>
    private static string[] Row(int run, TestItem item) =>
    [
        run.ToString(CultureInfo.InvariantCulture), item.IDIndex.ToString(CultureInfo.InvariantCulture), item.ID, item.ClassName,
        item.Description, item.Type.ToString(), item.Status.ToString(), item.Start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), item.Message
    ];

    private static IEnumerable<string[]> Rows(DiagnoticsSummary summary) =>
        summary.TestSummaries.SelectMany((run, index) => run.Item2.Select(item => Row(index + 1, item)));

    private static void WritePdf(DiagnoticsSummary summary, string path)
    {
        var pdf = new PdfReportWriter("Launcher diagnostics");
        pdf.Line(string.IsNullOrEmpty(summary.MetaData.Name) ? "Launcher diagnostics" : summary.MetaData.Name, 16, true);
        foreach (var (key, value) in Facts(summary)) pdf.Line($"{key}: {value}");
        for (var index = 0; index < summary.TestSummaries.Count; index++)
        {
            pdf.Line("");
            pdf.Line($"Run {index + 1}", 12, true);
            foreach (var item in summary.TestSummaries[index].Item2)
                pdf.Line($"{item.IDIndex}. {item.Status} - {item.ID} ({item.Description}): {item.Message}", color: item.Status switch
                {
                    TestStatus.Success => XColors.DarkGreen,
                    TestStatus.Failed => XColors.DarkRed,
                    TestStatus.Warning => XColors.DarkOrange,
                    _ => XColors.Gray
                });
        }
        pdf.Save(path);
    }

    private static void WriteXlsx(DiagnoticsSummary summary, string path)
    {
        using var workbook = new XLWorkbook();
        var facts = workbook.Worksheets.Add("Summary");
        var row = 1;
        foreach (var (key, value) in Facts(summary))
        {
            facts.Cell(row, 1).Value = key;
            facts.Cell(row++, 2).Value = value;
        }
        facts.Column(1).Style.Font.Bold = true;
        var tests = workbook.Worksheets.Add("Tests");
        for (var column = 0; column < Columns.Length; column++) tests.Cell(1, column + 1).Value = Columns[column];
        tests.Row(1).Style.Font.Bold = true;
        row = 2;
        foreach (var values in Rows(summary))
        {
            for (var column = 0; column < values.Length; column++) tests.Cell(row, column + 1).Value = values[column];
            row++;
        }
        workbook.SaveAs(path);
    }

    /// <summary>The test table with a header line, fields quoted as RFC 4180 asks, CRLF line ends.</summary>
    private static void WriteCsv(DiagnoticsSummary summary, string path)
    {
        var text = new StringBuilder();
        foreach (var values in Rows(summary).Prepend(Columns))
            text.Append(string.Join(",", values.Select(Quote))).Append("\r\n");
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    /// <summary>A field with a comma, quote, CR or LF is put in quotes, and its quotes doubled.</summary>
    internal static string Quote(string value) =>
        value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}

/// <summary>
/// Writes lines of text onto pages (PDFsharp's default A4): long lines wrap at spaces (a word wider than the page is cut)
/// and a full page starts the next. Needs Diagnostics.EnsurePdfFontResolver first.
/// </summary>
internal sealed class PdfReportWriter
{
    /// <summary>The one family the exports use; the font resolver serves only this name.</summary>
    public const string FontFamily = "Arial";
    private const double Margin = 40;
    private readonly PdfDocument _document = new();
    private XGraphics _graphics = null!;
    private double _y, _bottom, _width;

    public PdfReportWriter(string title)
    {
        _document.Info.Title = title;
        NewPage();
    }

    public void Line(string text, double size = 9, bool bold = false, XColor? color = null)
    {
        var font = new XFont(FontFamily, size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
        var brush = new XSolidBrush(color ?? XColors.Black);
        foreach (var part in text.Replace('\t', ' ').ReplaceLineEndings("\n").Split('\n').SelectMany(line => Wrap(line, font)))
        {
            if (_y + font.GetHeight() > _bottom) NewPage();
            _graphics.DrawString(part, font, brush, Margin, _y, XStringFormats.TopLeft);
            _y += font.GetHeight();
        }
    }

    public void Save(string path)
    {
        _graphics.Dispose();
        _document.Save(path);
    }

    private void NewPage()
    {
        _graphics?.Dispose();
        var page = _document.AddPage();
        _graphics = XGraphics.FromPdfPage(page);
        _y = Margin;
        _bottom = page.Height.Point - Margin;
        _width = page.Width.Point - 2 * Margin;
    }

    private IEnumerable<string> Wrap(string text, XFont font)
    {
        bool Fits(string value) => _graphics.MeasureString(value, font).Width <= _width;
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (Fits(candidate)) { line = candidate; continue; }
            if (line.Length > 0) yield return line;
            line = word;
            while (!Fits(line))
            {
                var cut = line.Length - 1;
                while (cut > 1 && !Fits(line[..cut])) cut--;
                yield return line[..cut];
                line = line[cut..];
            }
        }
        yield return line;
    }
}
