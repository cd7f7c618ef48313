namespace Bravitra.ApplicationLauncher;

internal static class SessionReportOptions
{
    public static bool TryParse(IReadOnlyList<string> parameters, IReadOnlyList<string> args, out string? format, out bool all) => throw new NotImplementedException("Issue 7");
}

internal static class SessionReportExporter
{
    public static void Export(List<SessionHistory.LogSummary> reports, string path, string format) => throw new NotImplementedException("Issue 7");
}
