/*
 * Turns parsed command parameters into an export choice, then writes SessionHistory.LogSummary
 * records to a PDF or a spreadsheet. TryParse pairs each parameter name with the value at the same
 * position and yields a lowered format string. Export takes that string together with the
 * summaries and a target path, and creates the target folder first. The PDF holds one section per
 * log. The spreadsheet puts every entry of every log on a single sheet.
 */
using ClosedXML.Excel;
using PdfSharp.Drawing;

namespace Bravitra.ApplicationLauncher;

internal static class SessionReportOptions
{
    /// <summary>
    /// Accepts "-all" (which arrives with the value "") and "-export pdf|xls|xlsx", each at most once;
    /// format stays null without -export. Anything else fails.
    /// </summary>
    public static bool TryParse(IReadOnlyList<string> parameters, IReadOnlyList<string> args, out string? format, out bool all)
    {
        format = null;
        all = false;
        // Names and values are matched by index, so lists of unequal length cannot be paired and
        // are refused.
        if (parameters.Count != args.Count) return false;
        for (var index = 0; index < parameters.Count; index++)
        {
            // Values are trimmed and lowered, so " PDF " is accepted as "pdf"; parameter names are
            // lowered too.
            var value = args[index].Trim().ToLowerInvariant();
            switch (parameters[index].ToLowerInvariant())
            {
                // The when clauses send a repeated parameter to default: a second -all, or an -all
                // with any value, fails the whole parse.
                case "all" when !all && value.Length == 0: all = true; break;
                // "xls" is kept as given rather than mapped to "xlsx"; Export treats both the
                // same.
                case "export" when format == null && value is "pdf" or "xls" or "xlsx": format = value; break;
                default: return false;
            }
        }
        return true;
    }
}

internal static class SessionReportExporter
{
    /// <summary>
    /// "pdf" writes one section per log with its entries; "xls" and "xlsx" both write one .xlsx sheet
    /// with the columns Log, Time, Kind, Message and Error. The folder is created when missing.
    /// </summary>
    public static void Export(List<SessionHistory.LogSummary> reports, string path, string format)
    {
        // Resolving the full path first gives a bare or relative file name a real directory to
        // create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (format == "pdf")
        {
            var pdf = new PdfReportWriter("Launcher sessions");
            pdf.Line("Launcher sessions", 16, true);
            pdf.Line($"{reports.Count} log(s), exported {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            foreach (var report in reports)
            {
                // A blank line separates each log's section from the one before.
                pdf.Line("");
                pdf.Line(Path.GetFileName(report.Path), 12, true);
                if (report.IsLegacy) pdf.Line("Legacy log: only recorded messages can be shown.", color: XColors.Gray);
                foreach (var entry in report.Entries)
                    pdf.Line($"{entry.Time} | {entry.Kind} | {entry.Message}", color: entry.IsError ? XColors.DarkRed : XColors.Black);
                // An empty log still gets its heading, followed by this note instead of entries.
                if (report.Entries.Count == 0) pdf.Line("No recognized session events or errors found.", color: XColors.Gray);
                if (report.Warning != null) pdf.Line(report.Warning, color: XColors.Gray);
            }
            pdf.Save(path);
            return;
        }
        // TryParse only yields these three values, but any other caller's format is refused here
        // before a workbook is created.
        if (format is not ("xls" or "xlsx")) throw new ArgumentOutOfRangeException(nameof(format), format, "Supported: pdf, xls, xlsx.");
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Sessions");
        string[] headers = ["Log", "Time", "Kind", "Message", "Error"];
        for (var column = 0; column < headers.Length; column++) sheet.Cell(1, column + 1).Value = headers[column];
        sheet.Row(1).Style.Font.Bold = true;
        // Row 1 holds the headers, so data starts at row 2; logs without entries add no rows at
        // all.
        var row = 2;
        foreach (var report in reports)
            foreach (var entry in report.Entries)
            {
                sheet.Cell(row, 1).Value = Path.GetFileName(report.Path);
                sheet.Cell(row, 2).Value = entry.Time;
                sheet.Cell(row, 3).Value = entry.Kind;
                sheet.Cell(row, 4).Value = entry.Message;
                // IsError is written as a boolean cell, not as text.
                sheet.Cell(row, 5).Value = entry.IsError;
                row++;
            }
        workbook.SaveAs(path);
    }
}
