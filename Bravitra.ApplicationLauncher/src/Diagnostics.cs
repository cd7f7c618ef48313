using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using Bravitra.Logging;
using Microsoft.Win32;
using PdfSharp.Fonts;

namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Runs the managers' self-tests for the console's diag command, shows each result as it comes
/// and exports them; also prints the developer facts of the splash step.
/// </summary>
public class Diagnostics
{
    private static readonly object FontGate = new();
    private readonly LauncherEngine _engine;
    private CancellationTokenSource? _run;
    public Diagnostics(LauncherEngine engine) { _engine = engine; }

    /// <summary>
    /// Only a verified Developer account may run diagnostics, so the specification's credentials are
    /// checked before any test. The current user mode and environment run repeatCount times; the
    /// validators read TestAllUserMode and TestAllServiceEnvironment from the specification and
    /// cover the other modes and environments themselves. An aborted run exports nothing.
    /// </summary>
    public async Task Start(TestSpecification testSpec)
    {
        var logging = _engine.GetRequiredSoftwareService<StarLoggingManager>();
        using var run = new CancellationTokenSource();
        // One run at a time, so AbortDiagnostics always reaches the run in progress.
        if (Interlocked.CompareExchange(ref _run, run, null) != null)
        {
            logging.Warning("Diagnostics are already running.");
            return;
        }
        try
        {
            var user = _engine.GetRequiredSoftwareService<UserManager>();
            var backend = _engine.GetRequiredSoftwareService<BackEndServiceManager>();
            try
            {
                await DiagnosticAuthorization.EnsureAuthorizedAsync(testSpec, _engine.GetRequiredSoftwareService<LoginManager>(), user, run.Token);
            }
            catch (UnauthorizedAccessException exception)
            {
                logging.Error(exception.Message);
                return;
            }

            var result = new DiagnoticsSummary { MetaData = CreateMetaData(testSpec) };
            var runs = new List<string>();
            logging.Clean("=== Diagnostics ===", ConsoleReportColors.Heading);
            await RunRepeatedAsync(testSpec, $"{backend.Environment}, {user._userMode} mode", result, runs, run.Token);
            result.MetaData.Description = string.Join("; ", runs);
            run.Token.ThrowIfCancellationRequested();

            var all = result.TestSummaries.SelectMany(summary => summary.Item2).ToList();
            int failed = all.Count(item => item.Status == TestStatus.Failed), warnings = all.Count(item => item.Status == TestStatus.Warning);
            logging.Clean($"Diagnostics finished: {all.Count(item => item.Success)}/{all.Count} passed, {failed} failed, {warnings} warnings in {runs.Count} run(s).",
                failed > 0 ? ConsoleReportColors.Failed : warnings > 0 ? ConsoleReportColors.Warning : ConsoleReportColors.Passed);
            if (testSpec.export == ExportFormat.NONE) return;
            string folder = Path.Combine(_engine.GetRequiredSoftwareService<FileSystemManager>().GetFolderPath("USERDATA"), "Diagnostics");
            string path = Path.Combine(folder, $"Diagnostics {DateTime.Now:yyyy-MM-dd HH.mm.ss} {Guid.NewGuid():N}.{testSpec.export.ToString().ToLowerInvariant()}");
            if (testSpec.export == ExportFormat.PDF) EnsurePdfFontResolver();
            await Task.Run(() => DiagnosticsExporter.Export(result, path, testSpec.export));
            logging.Info("Diagnostics exported to: " + path);
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested)
        {
            logging.Warning("Diagnostics aborted; no report was exported.");
        }
        finally
        {
            Interlocked.CompareExchange(ref _run, null, run);
        }
    }

    /// <summary>Cancels the run in progress; without one it does nothing.</summary>
    public void AbortDiagnostics()
    {
        // The run may end, and dispose its source, at the same moment.
        try { Volatile.Read(ref _run)?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public Task PrintDevInfoToConsole()
    {
        var logging = _engine.GetRequiredSoftwareService<StarLoggingManager>();
        var launcher = _engine.GetRequiredSoftwareService<LauncherDetailsManager>();
        var user = _engine.GetRequiredSoftwareService<UserManager>();
        var selected = _engine.GetRequiredSoftwareService<MainAppDetailManager>().availableVersions.FirstOrDefault(app => app.isSelected);
        logging.Clean($"Launcher Version: {launcher.version} {ConsoleStatusFormatting.BuildName(launcher.buildMode)}", ConsoleReportColors.Build(launcher.buildMode));
        logging.Clean($"Main app: {launcher.MainAppName} ({launcher.MainAppUUID})");
        logging.Clean($"Selected main app version: {(selected == null ? "none" : $"{selected.Version} {selected.BuildMode}")}", selected == null ? ConsoleReportColors.Muted : ConsoleReportColors.Build(selected.BuildMode));
        logging.Clean($"User mode: {user._userMode}", ConsoleReportColors.User(user.IsLoggedIn(), user._userMode));
        logging.Clean($"Backend environment: {_engine.GetRequiredSoftwareService<BackEndServiceManager>().Environment}");
        foreach (var (key, folder) in _engine.GetRequiredSoftwareService<FileSystemManager>().GetAllFolderPaths())
            logging.Clean($"{key + ":",-18} {folder}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// PDFsharp accepts one font resolver per process and none after the first font is used, so the
    /// resolver is set once, under a lock, before the first PDF export.
    /// </summary>
    public static void EnsurePdfFontResolver()
    {
        lock (FontGate) GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    /// <summary>
    /// Runs every manager's validation repeatCount times (at least once), one DiagnosticTestRunner
    /// pass per run, each row shown as it comes. Cancellation ends the repeats by throwing.
    /// </summary>
    private async Task RunRepeatedAsync(TestSpecification testSpec, string configuration, DiagnoticsSummary result, List<string> runs, CancellationToken ct)
    {
        var logging = _engine.GetRequiredSoftwareService<StarLoggingManager>();
        int count = Math.Max(1, testSpec.repeatCount);
        for (int repeat = 1; repeat <= count; repeat++)
        {
            ct.ThrowIfCancellationRequested();
            runs.Add($"Run {runs.Count + 1}: {configuration}, repeat {repeat}/{count}");
            logging.Clean("");
            logging.Clean($"--- {runs[^1]} ---", ConsoleReportColors.Heading);
            var validators = _engine.GetServiceManagers().Select(manager =>
                (manager.Name, (Func<CancellationToken, Task<List<TestItem>?>>)(async token => await manager.ValidateAsync(testSpec, token))));
            var (summary, tests) = await DiagnosticTestRunner.RunAsync(validators, item =>
                logging.Clean($"{item.IDIndex,4} {item.Status,-15}{item.ID}: {item.Message}", item.Status switch
                {
                    TestStatus.Success => ConsoleReportColors.Passed,
                    TestStatus.Failed => ConsoleReportColors.Failed,
                    TestStatus.Warning => ConsoleReportColors.Warning,
                    _ => ConsoleReportColors.Muted
                }), ct);
            result.TestSummaries.Add((summary, tests));
            logging.Clean($"{summary.PassedTests}/{summary.TotalTests} passed, {summary.FailedTests} failed, {summary.WarningTests} warnings, {summary.SkippedTests} skipped, {summary.NotImpemlementedTests} not implemented ({(summary.End - summary.Start).TotalSeconds:0.0} s)");
        }
    }

    /// <summary>The password of the specification is left out of the copy kept for the report.</summary>
    private DiagnosticMetaData CreateMetaData(TestSpecification testSpec)
    {
        var launcher = _engine.GetRequiredSoftwareService<LauncherDetailsManager>();
        var mainApp = _engine.GetRequiredSoftwareService<MainAppDetailManager>();
        // The selected version is the one a start would use; without a selection, the automatic one.
        var app = mainApp.availableVersions.FirstOrDefault(version => version.isSelected) ?? mainApp.GetCurrentMainApp();
        return new DiagnosticMetaData
        {
            Name = $"{launcher.MainAppName} launcher diagnostics",
            LauncherName = launcher.Name, LauncherVersion = launcher.version, LauncherBuild = launcher.buildMode, LauncherUUID = launcher.UUID,
            GitCommitHash = launcher.GitCommitHash, GitCommitDate = launcher.GitCommitDate, GitCommitTag = launcher.GitCommitTag, GitCommitBranch = launcher.GitCommitBranch,
            MainAppName = launcher.MainAppName, MainAppUUID = launcher.MainAppUUID,
            MainAppVersion = app?.Version ?? new Version(), MainAppBuild = app?.BuildMode ?? BuildMode.NA, ExecutableFilePath = app == null ? "" : app.executablePath + ".exe",
            TestSpecification = new TestSpecification { export = testSpec.export, loginName = testSpec.loginName, TestAllUserMode = testSpec.TestAllUserMode, TestAllServiceEnvironment = testSpec.TestAllServiceEnvironment, repeatCount = testSpec.repeatCount },
            HostInfo = ReadHostEnvironment()
        };
    }

    /// <summary>
    /// What .NET tells on any system; the CPU and GPU names only Windows' registry tells, so they
    /// stay empty elsewhere (or when the registry refuses).
    /// </summary>
    private static HostEnvironment ReadHostEnvironment()
    {
        var host = new HostEnvironment
        {
            WindowsUser = Environment.UserName, Machine = Environment.MachineName, WindowsVersion = RuntimeInformation.OSDescription,
            OSArchitecture = RuntimeInformation.OSArchitecture.ToString(), ProcessorArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            NetFramework = RuntimeInformation.FrameworkDescription, TotalRAM = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes
        };
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            host.IPv4Addresses.AddRange(adapter.GetIPProperties().UnicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork).Select(address => address.Address.ToString()));
            var mac = adapter.GetPhysicalAddress().ToString();
            if (mac.Length > 0) host.MACAddresses.Add(mac);
        }
        if (!OperatingSystem.IsWindows()) return host;
        try
        {
            host.CPUName = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string ?? "").Trim();
            // The display adapters' class key; its numbered subkeys are the adapters ("Properties" is not readable).
            using var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var name in adapters?.GetSubKeyNames().Where(name => name.All(char.IsDigit)) ?? [])
            {
                using var adapter = adapters!.OpenSubKey(name);
                if (adapter?.GetValue("DriverDesc") is string gpu) host.GPUList.Add(gpu);
            }
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException) { }
        return host;
    }

    /// <summary>
    /// Serves PdfReportWriter.FontFamily, regular and bold, from system fonts: Arial or else Segoe UI
    /// from the Windows font folder, DejaVu Sans (fonts-dejavu) under /usr/share/fonts elsewhere.
    /// Other family names are not resolved.
    /// </summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
            familyName.Equals(PdfReportWriter.FontFamily, StringComparison.OrdinalIgnoreCase) ? new FontResolverInfo(bold ? "Bold" : "Regular") : null;

        public byte[]? GetFont(string faceName)
        {
            bool bold = faceName == "Bold";
            string? path;
            if (OperatingSystem.IsWindows())
            {
                string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                path = new[] { bold ? "arialbd.ttf" : "arial.ttf", bold ? "segoeuib.ttf" : "segoeui.ttf" }.Select(file => Path.Combine(fonts, file)).FirstOrDefault(File.Exists);
            }
            else
            {
                path = Directory.Exists("/usr/share/fonts") ? Directory.EnumerateFiles("/usr/share/fonts", bold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf", SearchOption.AllDirectories).FirstOrDefault() : null;
            }
            return File.ReadAllBytes(path ?? throw new FileNotFoundException($"No system font found for the PDF export ({faceName})."));
        }
    }
}
