/*
 * Finds, downloads and prepares updates of the launcher, and installs updates of the main
 * application; each stage is reported through an optional progress callback unless silent. Both
 * update methods follow one sequence: fetch a release or take a given one, copy its fields into an
 * UpdateResult, decide whether it is an update, ask the user through a callback, download, verify,
 * then finish through Done, which logs, completes the progress and returns the result. Beta users
 * get the Production and the Beta release queried, and ReleaseChannelPolicy picks between them.
 * InitializeAsync must run before any update method, since it resolves every service those methods
 * use.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Bravitra.ApplicationLauncher.Managers;
using Bravitra.UIFramework;
using Bravitra.Utilities.ConfigurationManager;

namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Finds, asks for, downloads and prepares updates of the launcher and the main application. The
/// launcher is only prepared (the engine runs InstallationPowerShellScript after exiting); the
/// main app is installed side by side into its version folder.
/// </summary>
public class SoftwareUpdateManager : ServiceManager
{
    /// <summary>
    /// Read as an int; IsLauncherUpdate defines what each value means.
    /// </summary>
    public const string UpdatePolicyKey = "KEY Update Policy";
    private const string ManifestFileName = "BravitraAppManifest.xml";

    /// <summary>
    /// Used by every backend query and by the main-app download; UpdateLauncher's download uses its
    /// own ct parameter instead.
    /// </summary>
    public CancellationToken CancelToken { get; set; } = CancellationToken.None;
    public Action<ProgressUpdate>? updateProgressFields { get; set; }
    /// <summary>
    /// When null, AskAsync receives no question and the update counts as declined unless silent.
    /// </summary>
    public Func<RemoteSoftwareUpdateFetchValidation, Task<DialogResult>>? GetUserResponseLauncherUpdate { get; set; }
    /// <summary>
    /// The bool passed to it is UpdateResult.IsOptional for the offered release.
    /// </summary>
    public Func<RemoteSoftwareUpdateFetchValidation, bool, Task<DialogResult>>? GetUserResponseMainAppUpdate { get; set; }

    /// <summary>
    /// These fields stay null until InitializeCoreAsync assigns them.
    /// </summary>
    private BackEndServiceManager _backend = null!;
    private FileSystemManager _fileSystem = null!;
    private MainAppDetailManager _mainApp = null!;
    private LauncherDetailsManager _launcher = null!;
    private UserManager _user = null!;
    private ConfigurationManager _configs = null!;
    private SessionHistory _sessions = null!;

    public SoftwareUpdateManager(LauncherEngine engine) : base(engine) { }

    protected override Task InitializeCoreAsync(CancellationToken ct)
    {
        _backend = Require<BackEndServiceManager>();
        _fileSystem = Require<FileSystemManager>();
        _mainApp = Require<MainAppDetailManager>();
        _launcher = Require<LauncherDetailsManager>();
        _user = Require<UserManager>();
        _configs = Require<ConfigurationManager>();
        _sessions = Require<SessionHistory>();
        _loggingManager.Info("SoftwareUpdateManager initialized");
        return Task.CompletedTask;
    }

    public override Task ShutdownAsync() => Task.CompletedTask;

    /// <summary>
    /// Probes both update folders for read/write/delete (a missing folder fails the probe) and
    /// checks that the update policy holds one of its three values.
    /// </summary>
    protected override async Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default)
    {
        var results = new List<TestItem>();
        foreach (var folder in new[] { "UPDATES_LAUNCHER", "UPDATES_MAINAPP" })
        {
            // Each probe's TestItem is renamed per folder, for example Writable.UPDATES_LAUNCHER.
            var writable = await DiagnosticFileChecks.ProbeDirectoryAsync(_fileSystem.GetFolderPath(folder), ct);
            writable.ID = $"Writable.{folder}";
            writable.ClassName = GetType().Name;
            results.Add(writable);
        }
        // The range 1 to 3 is inclusive, so 0 or 4 fails; a missing key fails as well.
        bool policyValid = _configs.TryGetValue(UpdatePolicyKey, out int policy) && policy is >= 1 and <= 3;
        results.Add(new TestItem
        {
            ID = "UpdatePolicy", ClassName = GetType().Name, Description = "Launcher update policy", Type = TestType.General,
            Success = policyValid, Status = policyValid ? TestStatus.Success : TestStatus.Failed,
            Message = policyValid ? $"Update policy is {policy}." : "Update policy is missing or not 1, 2 or 3; policy 1 (newer only) is used."
        });
        return results;
    }

    /// <summary>
    /// Checks for a launcher release (unless one is given, as F5 does), asks the user unless
    /// silent, downloads the package and prepares the PowerShell command that installs it.
    /// </summary>
    public async Task<UpdateResult> UpdateLauncher(bool silent = false, CancellationToken ct = default, RemoteSoftwareUpdateFetchValidation? release = null)
    {
        var result = new UpdateResult();
        var progress = new ProgressUpdate { PrimaryStatus = "Checking for Launcher updates...", PrimaryIndeterminte = true };
        try
        {
            // Reported before the query so the indeterminate checking status shows while waiting.
            Report(progress, silent);
            // A given release skips the query entirely.
            var fetch = release ?? await FetchAsync(SoftwareType.LAUNCHER, silent, _user._userMode, progress).ConfigureAwait(false);
            // Filled before the validity check, so even a failed result carries the fetch's
            // message and test items.
            FillFromFetch(result, fetch);
            if (!fetch.IsValid()) return Done(result, progress, silent, ProgressOutcome.Failed, "Launcher update check failed: " + fetch.Message);
            // A given release bypasses the update policy; otherwise the policy compares
            // LatestVersion with the running launcher's version.
            result.UpdateAvailable = fetch.Status == SoftwareUpdateInfo.UpdateDownloadReady
                && (release != null || IsLauncherUpdate(ReadUpdatePolicy(), fetch.LatestVersion, _launcher.version));
            if (!result.UpdateAvailable) return Done(result, progress, silent, ProgressOutcome.Completed, "Launcher is up to date.");

            // Silent mode accepts without asking.
            result.userAcceptedUpdate = silent || await AskAsync(GetUserResponseLauncherUpdate?.Invoke(fetch)).ConfigureAwait(false);
            if (!result.userAcceptedUpdate) return Done(result, progress, silent, ProgressOutcome.Canceled, "Launcher update declined.");
            // Recorded before the download, so the session history shows the update as initiated
            // even when the download later fails.
            _sessions.Record(SessionHistory.LauncherUpdateInitiated, $"Launcher update to {fetch.LatestVersion} {fetch.LatestBuildMode} initiated.");

            progress.PrimaryStatus = $"Downloading Launcher {fetch.LatestVersion} {fetch.LatestBuildMode}...";
            Report(progress, silent);
            var folder = _fileSystem.GetFolderPath("UPDATES_LAUNCHER");
            // The name comes from the URL path; without a usable name the fallback is built, for
            // example BravitraLauncher-2.1.0-PROD.msix.
            var file = Path.Combine(folder, DownloadFileName(fetch.DownloadableURL, $"BravitraLauncher-{fetch.LatestVersion}-{fetch.LatestBuildMode}.msix"));
            var download = await _backend.DownloadFile(fetch.DownloadableURL, file, progress, ct, silent).ConfigureAwait(false);
            if (!download.Success) return Done(result, progress, silent, ProgressOutcome.Failed, "Launcher download failed: " + download.ErrorMessage);

            // A size of 0 or less from the server skips the size comparison.
            var check = CheckLauncherPackage(file, fetch.Size);
            if (!check.IsValid) return Done(result, progress, silent, ProgressOutcome.Failed, check.Message);
            result.NewAppPackageFolder = folder;
            // Nothing is installed here; the result carries the command, and
            // UpdateShallBeInstalled tells the caller to run it.
            result.InstallationPowerShellScript = LauncherInstallCommand(check.launcherMSIXFilePath);
            result.UpdateShallBeInstalled = true;
            _sessions.RecordLauncherUpdatePrepared(fetch.LatestVersion.ToString(), fetch.LatestBuildMode.ToString());
            return Done(result, progress, silent, ProgressOutcome.Completed, $"Launcher {fetch.LatestVersion} {fetch.LatestBuildMode} is ready; the launcher restarts to install it.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Reached for every exception except cancellation, which propagates to the caller
            // without Done being called.
            return Done(result, progress, silent, ProgressOutcome.Failed, "Launcher update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Checks for a main-app release (unless one is given, as F5 does), asks the user unless
    /// silent, downloads the zip, validates it against the release and installs it into its
    /// version folder.
    /// </summary>
    public async Task<UpdateResult> UpdateMainApp(bool silent = false, RemoteSoftwareUpdateFetchValidation? release = null)
    {
        var result = new UpdateResult();
        var name = _launcher.MainAppName;
        var progress = new ProgressUpdate { PrimaryStatus = $"Checking for {name} updates...", PrimaryIndeterminte = true };
        try
        {
            Report(progress, silent);
            var fetch = release ?? await FetchAsync(SoftwareType.MEDICAL_DEVICE, silent, _user._userMode, progress).ConfigureAwait(false);
            FillFromFetch(result, fetch);
            if (!fetch.IsValid()) return Done(result, progress, silent, ProgressOutcome.Failed, $"{name} update check failed: " + fetch.Message);
            // Null when no main app is installed; NeedsUpdate then receives a null version and
            // BuildMode.NA.
            var installed = _mainApp.GetCurrentMainApp();
            result.UpdateAvailable = fetch.Status == SoftwareUpdateInfo.UpdateDownloadReady && (release != null
                || ReleaseChannelPolicy.NeedsUpdate(fetch.LatestVersion, fetch.LatestBuildMode, installed?.Version, installed?.BuildMode ?? BuildMode.NA));
            if (!result.UpdateAvailable) return Done(result, progress, silent, ProgressOutcome.Completed, $"{name} is up to date.");

            // Computed only once an update is known to exist, and passed to the question callback.
            result.IsOptional = IsOptionalUpdate(fetch.LatestBuildMode, installed != null);
            result.userAcceptedUpdate = silent || await AskAsync(GetUserResponseMainAppUpdate?.Invoke(fetch, result.IsOptional)).ConfigureAwait(false);
            if (!result.userAcceptedUpdate) return Done(result, progress, silent, ProgressOutcome.Canceled, $"{name} update declined.");
            _sessions.Record(SessionHistory.MainAppUpdateInitiated, $"{name} update to {fetch.LatestVersion} {fetch.LatestBuildMode} initiated.");

            progress.PrimaryStatus = $"Downloading {name} {fetch.LatestVersion} {fetch.LatestBuildMode}...";
            Report(progress, silent);
            var zip = Path.Combine(_fileSystem.GetFolderPath("UPDATES_MAINAPP"), DownloadFileName(fetch.DownloadableURL, $"{name}-{fetch.LatestVersion}-{fetch.LatestBuildMode}.zip"));
            // Unlike the launcher download, this one cancels through the CancelToken property.
            var download = await _backend.DownloadFile(fetch.DownloadableURL, zip, progress, CancelToken, silent).ConfigureAwait(false);
            if (!download.Success) return Done(result, progress, silent, ProgressOutcome.Failed, $"{name} download failed: " + download.ErrorMessage);

            progress.PrimaryStatus = $"Installing {name} {fetch.LatestVersion} {fetch.LatestBuildMode}...";
            Report(progress, silent);
            // The target folder is derived from the build mode and version of the release.
            var target = _fileSystem.GetMainAppVersionFolder(fetch.LatestBuildMode, fetch.LatestVersion);
            var validation = InstallMainAppPackage(zip, fetch.LatestVersion, fetch.LatestBuildMode, target);
            // Package checks are copied into the result even when validation fails, so the caller
            // can see which check failed.
            result.testItems.AddRange(validation.testItems);
            if (!validation.IsValid) return Done(result, progress, silent, ProgressOutcome.Failed, validation.Message);
            result.NewAppPackageFolder = target;

            // The ledger entry and the re-selection happen only after the new folder is in place.
            await _mainApp.AddInstallLedgerEntryAsync(fetch.LatestVersion, fetch.LatestBuildMode).ConfigureAwait(false);
            // Without a new selection a previously selected older version would stay the one started.
            _mainApp.RefreshVersions();
            _mainApp.SetCurrentVersionAsSelected();
            result.UpdateHasBeenInstalled = true;
            _sessions.Record(SessionHistory.MainAppUpdated, $"{name} {fetch.LatestVersion} {fetch.LatestBuildMode} installed.");
            return Done(result, progress, silent, ProgressOutcome.Completed, $"{name} {fetch.LatestVersion} {fetch.LatestBuildMode} installed.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Done(result, progress, silent, ProgressOutcome.Failed, $"{name} update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The latest release for requestedMode, or for the user's mode. In Beta mode the Production
    /// release is asked too, and Beta is returned only when ReleaseChannelPolicy.PreferBeta says so.
    /// </summary>
    public Task<RemoteSoftwareUpdateFetchValidation> GetRemoteSoftwareUpdateInfo(SoftwareType type, bool silent, USERMODE? requestedMode = null)
        => FetchAsync(type, silent, requestedMode ?? _user._userMode, null);

    /// <summary>
    /// The backend reports the query on a copy of progress, which keeps it in the caller's
    /// progress operation.
    /// </summary>
    private async Task<RemoteSoftwareUpdateFetchValidation> FetchAsync(SoftwareType type, bool silent, USERMODE mode, ProgressUpdate? progress)
    {
        // Non-Beta modes make one query; Beta makes two, Production first.
        if (mode != USERMODE.Beta) return await QueryAsync(type, silent, mode, progress).ConfigureAwait(false);
        var production = await QueryAsync(type, silent, USERMODE.Standard, progress).ConfigureAwait(false);
        var beta = await QueryAsync(type, silent, USERMODE.Beta, progress).ConfigureAwait(false);
        // A failed Production query passes null, so PreferBeta decides with no Production version
        // to compare.
        var productionVersion = production.Status == SoftwareUpdateInfo.UpdateDownloadReady ? production.LatestVersion : null;
        // When the Beta query fails, the Production answer is returned, even if that query failed
        // too.
        return beta.Status == SoftwareUpdateInfo.UpdateDownloadReady && ReleaseChannelPolicy.PreferBeta(productionVersion, beta.LatestVersion) ? beta : production;
    }

    /// <summary>
    /// One query per channel the account may use. Failed queries are kept so the caller can report
    /// them; of the others only releases that may be installed (a newer launcher, a main app not
    /// installed yet) are returned.
    /// </summary>
    public async Task<IEnumerable<RemoteSoftwareUpdateFetchValidation>> GetAvailableSoftwareReleasesAsync(SoftwareType type)
    {
        var releases = new List<RemoteSoftwareUpdateFetchValidation>();
        foreach (var mode in ReleaseChannelPolicy.GetReleaseQueryModes(_user.MaximumAllowedMode, _user.IsLoggedIn()))
        {
            // Queries run silently, without progress, one channel after another.
            var fetch = await QueryAsync(type, true, mode, null).ConfigureAwait(false);
            // A valid answer that is not UpdateDownloadReady, such as NoNewerVersion, is dropped.
            if (!fetch.IsValid()) releases.Add(fetch);
            else if (fetch.Status == SoftwareUpdateInfo.UpdateDownloadReady && fetch.LatestVersion != null
                && ReleaseChannelPolicy.CanInstallRelease(type == SoftwareType.LAUNCHER, fetch.LatestVersion, _launcher.version,
                    _mainApp.availableVersions.Any(v => v.Version == fetch.LatestVersion && v.BuildMode == fetch.LatestBuildMode)))
                releases.Add(fetch);
        }
        return releases;
    }

    /// <summary>
    /// Whether the remote launcher version is an update under the update policy: 1 = newer,
    /// 2 = newer or equal, 3 = always (force). Any other value counts as 1.
    /// </summary>
    internal static bool IsLauncherUpdate(int policy, Version remote, Version current) => policy switch
    {
        3 => true,
        2 => !ReleaseChannelPolicy.CanInstallRelease(true, current, remote, false),
        _ => ReleaseChannelPolicy.CanInstallRelease(true, remote, current, false)
    };

    /// <summary>A BETA or DEV release over an installed app may be skipped; anything else is mandatory.</summary>
    internal static bool IsOptionalUpdate(BuildMode incoming, bool appInstalled) => appInstalled && incoming is BuildMode.BETA or BuildMode.DEV;

    /// <summary>
    /// Checks the zip's manifest against the release (present, Version, BuildMode, an ExeName the
    /// zip holds), then unpacks it into a temporary sibling of targetFolder and moves that into
    /// place, so a refused or failed package leaves no version folder behind. An existing
    /// targetFolder is replaced.
    /// </summary>
    internal static ApplicationUpdatePackageValidation InstallMainAppPackage(string zipPath, Version version, BuildMode build, string targetFolder)
    {
        var validation = new ApplicationUpdatePackageValidation();
        var target = Path.GetFullPath(targetFolder);
        // The temporary folder is a dot-prefixed sibling with a random suffix, so it sits beside
        // the target and Directory.Move can rename it in place.
        var temp = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.partial-{Guid.NewGuid():N}");
        try
        {
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // Only a manifest at the zip root is found.
                var entry = zip.GetEntry(ManifestFileName);
                XElement? root = null;
                // With no manifest, root stays null and every Tag returns an empty string, so the
                // later checks fail too.
                if (entry != null) using (var stream = entry.Open()) root = XDocument.Load(stream).Root;
                // Only direct children of the root are searched, matched by local name, so a
                // namespace on the tags makes no difference.
                string Tag(string name) => root?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
                var exe = Tag("ExeName");
                // An ExeName without the extension gets it appended, so App becomes App.exe.
                if (exe.Length > 0 && !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
                validation.manifest = new AppMainfest
                {
                    Version = Version.TryParse(Tag("Version"), out var v) ? v : null!,
                    buildMode = Enum.TryParse<BuildMode>(Tag("BuildMode"), true, out var b) && Enum.IsDefined(b) ? b : BuildMode.NA,
                    executablePath = exe.Length > 0 ? Path.Combine(target, exe) : ""
                };
                // All four checks run so every problem is recorded; the refusal message names only
                // the first failed one.
                Check(validation, "Manifest", root != null, $"{ManifestFileName} found in the package.", $"{ManifestFileName} is missing from the package.");
                // Version equality is by value; an unparsable version is null and fails the check.
                Check(validation, "Version", validation.manifest.Version == version, $"Version {version} matches the release.", $"Package version '{Tag("Version")}' does not match the release version {version}.");
                Check(validation, "BuildMode", validation.manifest.buildMode == build, $"Build mode {build} matches the release.", $"Package build mode '{Tag("BuildMode")}' does not match the release build mode {build}.");
                // Separators are normalised and case is ignored, so Bin\App.exe in the manifest
                // matches a zip entry bin/app.exe.
                Check(validation, "ExeName", exe.Length > 0 && zip.Entries.Any(e => string.Equals(e.FullName.Replace('\\', '/'), exe.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase)),
                    $"Executable {exe} found in the package.", $"The executable named by ExeName ('{exe}') is missing from the package.");
                if (validation.testItems.Any(t => !t.Success))
                {
                    validation.Message = "Package refused: " + validation.testItems.First(t => !t.Success).Message;
                    return validation;
                }
                // Extraction goes into the temporary folder only after every check has passed.
                zip.ExtractToDirectory(temp);
            }
            // The existing folder is removed first, because Directory.Move fails when the
            // destination already exists.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(temp, target);
            validation.IsValid = true;
            validation.Message = $"Installed {version} {build} into '{target}'.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException)
        {
            // Only I/O, access, corrupt-archive and XML errors end up here; other exceptions reach
            // UpdateMainApp's catch.
            validation.IsValid = false;
            validation.Message = "Package could not be installed: " + ex.Message;
        }
        finally
        {
            // Runs on every path; after a successful move temp no longer exists, and cleanup
            // errors are swallowed so they cannot replace the result.
            try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return validation;
    }

    /// <summary>The downloaded launcher package must exist, be non-empty and, when the server gave a size, have that size.</summary>
    internal static LauncherUpdateValidationResult CheckLauncherPackage(string file, long expectedSize)
    {
        var info = new FileInfo(file);
        var result = new LauncherUpdateValidationResult { launcherMSIXFilePath = info.FullName };
        result.Message = !info.Exists || info.Length == 0 ? $"Launcher package '{file}' is missing or empty."
            : expectedSize > 0 && info.Length != expectedSize ? $"Launcher package size {info.Length} differs from the expected {expectedSize} bytes."
            : $"Launcher package '{file}' verified.";
        // Uses the same conditions as the message, so the two agree: expected 1000 bytes against
        // an actual 999 gives false along with the size message.
        result.IsValid = info.Exists && info.Length > 0 && (expectedSize <= 0 || info.Length == expectedSize);
        // At most one file is counted, since only the single package is checked.
        result.NrFilesVerified = result.IsValid ? 1 : 0;
        return result;
    }

    /// <summary>
    /// PowerShell command text that installs the package; the path is single-quoted (quotes
    /// doubled), so the engine can pass it inside -Command "...".
    /// </summary>
    internal static string LauncherInstallCommand(string packagePath) =>
        $"Add-AppxPackage -Path '{packagePath.Replace("'", "''")}' -ForceApplicationShutdown";

    /// <summary>Maps the backend's answer; release notes become one entry per non-blank line.</summary>
    internal static RemoteSoftwareUpdateFetchValidation ToFetchValidation(SoftwareUpdateResult answer)
    {
        // NA, UNKNOWN_SERVER_RESPONSE and SERVER_COMMUNICATION_ERROR all fall to
        // ServerCommunicationError.
        var fetch = new RemoteSoftwareUpdateFetchValidation
        {
            Message = answer.Message,
            Status = answer.UpdateResponse switch
            {
                RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE => SoftwareUpdateInfo.UpdateDownloadReady,
                RemoteUpdateResponse.NO_REMOTE_VERSION => SoftwareUpdateInfo.NoNewerVersion,
                RemoteUpdateResponse.NO_INTERNET => SoftwareUpdateInfo.NoInternet,
                RemoteUpdateResponse.AUTHORIZATION_ERROR => SoftwareUpdateInfo.AuthorizationError,
                RemoteUpdateResponse.DATA_ERROR => SoftwareUpdateInfo.DataError,
                _ => SoftwareUpdateInfo.ServerCommunicationError
            }
        };
        // Non-ready answers carry only status and message; version, URL, size and notes stay
        // unset.
        if (fetch.Status != SoftwareUpdateInfo.UpdateDownloadReady) return fetch;
        fetch.LatestVersion = answer.LatestVersion;
        fetch.LatestBuildMode = answer.LatestBuildMode;
        fetch.DownloadableURL = answer.DownloadableURL;
        fetch.Size = answer.Size;
        // For example, "Fix A\r\n\r\n  Fix B " gives the two entries "Fix A" and "Fix B", and null
        // notes give an empty list.
        fetch.ReleaseNotes = (answer.ReleaseNotes ?? "").ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        return fetch;
    }

    /// <summary>A channel the account may not use is reported as an authorization failure.</summary>
    private async Task<RemoteSoftwareUpdateFetchValidation> QueryAsync(SoftwareType type, bool silent, USERMODE mode, ProgressUpdate? progress)
    {
        try
        {
            // The null-forgiving progress! lets callers without progress pass null through to the
            // backend.
            return ToFetchValidation(await _backend.GetLatestSoftware(type, mode, "", silent, progress!, CancelToken, mode).ConfigureAwait(false));
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only UnauthorizedAccessException is turned into a result; other exceptions reach the
            // caller.
            return new RemoteSoftwareUpdateFetchValidation { Status = SoftwareUpdateInfo.AuthorizationError, Message = ex.Message };
        }
    }

    /// <summary>
    /// A missing key gives 1; a stored value outside 1 to 3 is returned as is, and IsLauncherUpdate
    /// then treats it like 1.
    /// </summary>
    private int ReadUpdatePolicy() => _configs.TryGetValue(UpdatePolicyKey, out int policy) ? policy : 1;

    /// <summary>Only DialogResult.Yes accepts; no callback means nobody accepted.</summary>
    private static async Task<bool> AskAsync(Task<DialogResult>? question) => question != null && await question.ConfigureAwait(false) == DialogResult.Yes;

    private static void FillFromFetch(UpdateResult result, RemoteSoftwareUpdateFetchValidation fetch)
    {
        // This message is replaced by Done's message on every exit of the update methods.
        result.Message = fetch.Message;
        result.NewVersion = fetch.LatestVersion;
        result.buildMode = fetch.LatestBuildMode;
        result.releaseNotes = fetch.ReleaseNotes;
        result.testItems.AddRange(fetch.testItems);
    }

    /// <summary>
    /// Every exit of both update methods comes through here, so logging, progress completion and
    /// the final report happen once per run; only Failed sets ErrorOccured, while Canceled logs as
    /// Info.
    /// </summary>
    private UpdateResult Done(UpdateResult result, ProgressUpdate progress, bool silent, ProgressOutcome outcome, string message)
    {
        result.ErrorOccured = outcome == ProgressOutcome.Failed;
        result.Message = message;
        if (result.ErrorOccured) _loggingManager.Error(message);
        else _loggingManager.Info(message);
        // The progress is completed even when silent; only the callback report is skipped.
        progress.Complete(outcome, message);
        Report(progress, silent);
        return result;
    }

    private void Report(ProgressUpdate progress, bool silent)
    {
        if (!silent) updateProgressFields?.Invoke(progress);
    }

    /// <summary>
    /// The resulting IDs read Package.Manifest, Package.Version, Package.BuildMode and
    /// Package.ExeName.
    /// </summary>
    private static void Check(ApplicationUpdatePackageValidation validation, string id, bool success, string passed, string failed) =>
        validation.testItems.Add(new TestItem
        {
            ID = "Package." + id, ClassName = nameof(SoftwareUpdateManager), Description = "Main app package validation", Type = TestType.Application,
            Success = success, Status = success ? TestStatus.Success : TestStatus.Failed, Message = success ? passed : failed
        });

    private static string DownloadFileName(string url, string fallback)
    {
        // Takes the URL path's last segment, unescaped, so a path /files/App%201.zip gives "App
        // 1.zip"; the query string is ignored.
        var name = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)) : "";
        // A relative or unparsable URL, a path ending in a slash, or a name with invalid file-name
        // characters uses the fallback.
        return string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? fallback : name;
    }
}
