/*
 * Builds and maintains the catalog of installed Main App builds by reading an XML manifest from
 * the legacy install folder, from every folder under the archive folder, and from each
 * version-named folder in the PROD, BETA and DEV channel folders. Each parsed entry gets a JSON
 * install-date marker in its folder. A JSON ledger at the install-index path keeps one row per
 * version and build, merged from those markers and folder creation times. GetCurrentMainApp picks
 * the newest runnable build for the user mode, and the selection helpers clear every flag before
 * setting one. Archiving moves the current build's folder into the archive folder with retries,
 * and uninstalling deletes one version folder after link checks.
 */
using Bravitra.ApplicationLauncher.Managers;
using System.Xml.Linq;
using System.Text.Json;

namespace Bravitra.ApplicationLauncher;


public class MainAppDetailManager : ServiceManager, IDependsOn<FileSystemManager>, IDependsOn<UserManager>
{
    #region essential to follow function

    /// <summary>
    /// Catalog rebuilt by retreiveVersions; RefreshVersions clears and refills it, so callers must
    /// not keep references to old entries across a refresh.
    /// </summary>
    public List<InstalledMainAppDetail> availableVersions { get; private set; } = new();
    private FileSystemManager _fileSystemManager = null!;

    /// <summary>
    /// Legacy install root read from the "MAINAPP" folder path; it is fixed at construction and is
    /// the only folder treated as a legacy location by the archive and validation code.
    /// </summary>
    private string currentBinFolder;
    /// <summary>
    /// Archive folder whose direct subfolders each hold one archived build; CanUninstallVersion
    /// accepts any folder directly under it.
    /// </summary>
    private string oldBinFolder;
    /// <summary>
    /// Path of the JSON ledger; every ledger method reads the whole file, edits the row list in
    /// memory and rewrites it.
    /// </summary>
    private string _installIndexPath;

    public MainAppDetailManager(LauncherEngine engine) : base(engine)
    {

        // The file-system manager is resolved once here because the folder paths below and every
        // later disk lookup depend on it.
        _fileSystemManager = Require<FileSystemManager>();
        _installIndexPath = _fileSystemManager.GetMainAppInstallIndexPath();

        currentBinFolder = _fileSystemManager.GetFolderPath("MAINAPP");
        oldBinFolder = _fileSystemManager.GetFolderPath("MAINAPP_OLD");
    }
    /// <summary>
    /// Order matters: the catalog must be loaded before the current build can be selected, and
    /// per-folder markers are written before the ledger sync so the ledger can use their
    /// timestamps. Marker and ledger failures are swallowed, so initialization still succeeds with
    /// an empty or stale ledger.
    /// </summary>
    protected override async Task InitializeCoreAsync(CancellationToken ct)
    {
        // reader based on xml tags 
        retreiveVersions();

        // Try to select the current version by default
        SetCurrentVersionAsSelected();

        try
        {
            await EnsurePerFolderInstallMetadata().ConfigureAwait(false);
        }
        catch
        {
            /* best-effort */
        }

        // Cancellation is only checked between the marker pass and the ledger sync; the earlier
        // steps run to completion.
        ct.ThrowIfCancellationRequested();

        // Ledger sync in background
        try
        {
            await EnsureMainAppInstallIndexUpdatedAsync().ConfigureAwait(false);
        }
        catch
        {
            /* best-effort */
        }

        _loggingManager.Info("MainAppManager Initalized");
    }

    /// <summary>
    /// Collects diagnostics in a fixed order: selection checks per user mode, each version-named
    /// channel folder, the legacy root when it holds a manifest, every archive subfolder, then one
    /// summary item about the current build.
    /// </summary>
    protected override Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default)
    {
        var results = new List<TestItem>();

        // With TestAllUserMode all three modes are checked; otherwise only the mode of the
        // signed-in user is checked.
        foreach (var mode in testSpec.TestAllUserMode
            ? [USERMODE.Standard, USERMODE.Beta, USERMODE.Developer]
            : new[] { Require<UserManager>()._userMode })
            results.AddRange(InstallationDiagnostics.CheckSelection(mode));

        foreach (var build in new[] { BuildMode.PROD, BuildMode.BETA, BuildMode.DEV })
        {
            var channel = _fileSystemManager.GetMainAppChannelFolder(build);
            if (!Directory.Exists(channel)) continue;
            foreach (var dir in Directory.GetDirectories(channel))
            {
                ct.ThrowIfCancellationRequested();
                if (Version.TryParse(Path.GetFileName(dir), out var version))
                    results.AddRange(InstallationDiagnostics.Inspect(dir, build, version));
            }
        }
        if (File.Exists(Path.Combine(currentBinFolder, "BravitraAppManifest.xml"))) results.AddRange(InstallationDiagnostics.Inspect(currentBinFolder));
        if (Directory.Exists(oldBinFolder))
        {
            foreach (var dir in Directory.GetDirectories(oldBinFolder))
            {
                ct.ThrowIfCancellationRequested();
                results.AddRange(InstallationDiagnostics.Inspect(dir));
            }
        }
        ct.ThrowIfCancellationRequested();

        // The summary depends on GetCurrentMainApp, which also rewrites every isCurrentVersion
        // flag as a side effect.
        if (isMainAppInstalled())
        {
            if (GetCurrentMainApp() is not null)
            {

                var successTest = new TestItem
                {
                    ClassName = this.GetType().Name,
                    Description = "Medical Device Validation",
                    Success = true,
                    Status = TestStatus.Success,
                    Message = "Main Application is installed. Version: v" + GetCurrentMainApp()?.VersionString + " " + GetCurrentMainApp()?.buildModeString,
                    Type = TestType.Application
                };
                results.Add(successTest);

                // executablePath is stored without its extension, so ".exe" is appended for every
                // existence check and message.
                var executableTest = new TestItem
                {
                    ClassName = this.GetType().Name,
                    Description = "Executable Path Validation",
                    Success = File.Exists(GetCurrentMainApp()?.executablePath + ".exe"),
                    Status = File.Exists(GetCurrentMainApp()?.executablePath + ".exe") ? TestStatus.Success : TestStatus.Failed,
                    Message = File.Exists(GetCurrentMainApp()?.executablePath + ".exe")
                        ? "Main Application executable found at: " + GetCurrentMainApp()?.executablePath + ".exe"
                        : "Main Application executable NOT found at expected path: " + GetCurrentMainApp()?.executablePath + ".exe",
                    Type = TestType.Application
                };
                results.Add(executableTest);
            }
            else
            {
                var failureTest = new TestItem
                {
                    ClassName = this.GetType().Name,
                    Description = "Installation Validation",
                    Success = false,
                    Status = TestStatus.Failed,
                    Message = "Main Application is installed but current version details could not be determined.",
                    Type = TestType.Application
                };
                results.Add(failureTest);
            }
        }
        else
        {
            // Reported as Skipped rather than Failed when no build with an existing executable is
            // allowed for the current mode.
            var skippedTest = new TestItem
            {
                ClassName = this.GetType().Name,
                Description = "Installation Validation",
                Success = false,
                Status = TestStatus.Skipped,
                Message = "No runnable Main App is installed for this mode; launch readiness cannot be verified.",
                Type = TestType.Application
            };
            results.Add(skippedTest);
        }

        return Task.FromResult(results);
    }

    public override Task ShutdownAsync() => Task.CompletedTask;


    /// <summary>
    /// One ledger row per version and build pair; a default InstalledUtc means the install time is
    /// unknown, and every reader sorts such rows last.
    /// </summary>
    private sealed record InstallRow(string Version, string BuildMode, DateTime InstalledUtc);

    // --- ledger I/O helpers ---

    private static async Task<List<InstallRow>> ReadInstallRowsAsync(string path)
    {
        // A missing file, an unreadable file or malformed JSON all yield an empty list, so the
        // next write replaces a corrupt ledger with rows rebuilt from disk.
        try
        {
            if (!File.Exists(path)) return new List<InstallRow>();
            var json = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            return JsonSerializer.Deserialize<List<InstallRow>>(json) ?? new List<InstallRow>();
        }
        catch { return new List<InstallRow>(); }
    }

    private static async Task WriteInstallRowsAsync(string path, List<InstallRow> rows)
    {
        var dir = Path.GetDirectoryName(path);
        // Creates the ledger's parent folder first so the write cannot fail on a missing
        // directory; write errors are left to the caller.
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir!);
        var json = JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json).ConfigureAwait(false);
    }

    /// <summary>
    /// Ensure the ledger has entries for all known installed versions.
    /// This promotes "current" versions into the history list (so you don't have to move
    /// a version to `_old` to see it in history).
    /// </summary>
    public async Task EnsureMainAppInstallIndexUpdatedAsync()
    {
        // Rescans the disk so versions installed since the last scan reach the ledger; the user's
        // selection is kept by RefreshVersions.
        RefreshVersions();
        // Ensure folder metadata exists so we can prefer actual folder creation time.
        await EnsurePerFolderInstallMetadata().ConfigureAwait(false);

        var rows = await ReadInstallRowsAsync(_installIndexPath).ConfigureAwait(false);

        // Include all available versions (including ones without install dates yet)
        foreach (var v in availableVersions)
        {
            // Rows are matched case-insensitively on the version string and the build mode name,
            // so "PROD" and "prod" count as the same row.
            var versionStr = v.VersionString ?? "0.0.0.0";
            var buildStr = v.BuildMode.ToString();
            // Prefer actual install folder creation time when available so the ledger reflects
            // the MainApp version's install date rather than when the ledger was written.
            var installedUtc = v.InstalledUtc != DateTime.MinValue ? v.InstalledUtc : DateTime.UtcNow;
            // The creation time of the executable's directory overrides the marker timestamp
            // whenever the directory exists; any failure keeps the marker value or the current
            // time.
            try
            {
                var dir = TryGetVersionFolder(v);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    installedUtc = Directory.GetCreationTimeUtc(dir);
            }
            catch { }
            var existing = rows.FirstOrDefault(r =>
                string.Equals(r.Version, versionStr, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.BuildMode, buildStr, StringComparison.OrdinalIgnoreCase));

            // Existing rows only ever move earlier: if the ledger time is missing or later than
            // the disk time, the disk time replaces it; a ledger time earlier than the disk time
            // is kept.
            if (existing == null)
            {
                rows.Add(new InstallRow(versionStr, buildStr, installedUtc));
            }
            else
            {
                // Prefer authoritative install timestamp (folder creation) over ledger timestamp.
                var earliest = ((existing.InstalledUtc == default) || (existing.InstalledUtc > installedUtc)) ? installedUtc : existing.InstalledUtc;
                if (earliest != existing.InstalledUtc)
                {
                    var idx = rows.IndexOf(existing);
                    // InstallRow is an immutable record, so the row is replaced at its index
                    // rather than edited.
                    rows[idx] = new InstallRow(existing.Version, existing.BuildMode, earliest);
                }
            }
        }
        // DO NOT inject a synthetic ledger entry for the running application. The ledger
        // should remain authoritative and only contain actual on-disk version installs.
        await WriteInstallRowsAsync(_installIndexPath, rows).ConfigureAwait(false);
    }
    /// <summary>
    /// Append a ledger entry for the provided version/build (only if same version+build isn't already recorded).
    /// </summary>
    public async Task AddInstallLedgerEntryAsync(Version version, BuildMode buildMode, DateTime? installedUtc = null)
    {
        // Unlike the full sync, this touches only one row and writes the file only when it adds a
        // row or fills a missing time.
        var rows = await ReadInstallRowsAsync(_installIndexPath).ConfigureAwait(false);
        var v = version?.ToString() ?? "0.0.0.0";
        var bm = buildMode.ToString();

        var existing = rows.FirstOrDefault(r =>
            string.Equals(r.Version, v, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.BuildMode, bm, StringComparison.OrdinalIgnoreCase));

        if (existing == null)
        {
            // ToUniversalTime treats an Unspecified-kind time as local, so callers passing UTC
            // values should mark them as UTC.
            rows.Add(new InstallRow(v, bm, (installedUtc ?? DateTime.UtcNow).ToUniversalTime()));
            await WriteInstallRowsAsync(_installIndexPath, rows).ConfigureAwait(false);
        }
        else if (existing.InstalledUtc == default(DateTime) && installedUtc.HasValue)
        {
            var idx = rows.IndexOf(existing);
            rows[idx] = new InstallRow(existing.Version, existing.BuildMode, installedUtc.Value.ToUniversalTime());
            await WriteInstallRowsAsync(_installIndexPath, rows).ConfigureAwait(false);
        }
    }

    public async Task<List<string>> GetInstallHistoryTable()
    {
        try
        {
            // The ledger is refreshed from disk first; if that fails the table is built from
            // whatever the file already holds.
            await EnsureMainAppInstallIndexUpdatedAsync().ConfigureAwait(false);
        }
        catch
        {
            /* best-effort: continue using existing ledger if update fails */
        }

        var rows = await ReadInstallRowsAsync(_installIndexPath).ConfigureAwait(false);
        // Rows with no time sort last by mapping them to DateTime.MaxValue; ties order by parsed
        // version, with unparsable versions treated as 0.0. Each line pads the version to 12 and
        // the build to 10 characters, and prints "-" for an unknown time.
        return rows
            .OrderBy(r => r.InstalledUtc == default ? DateTime.MaxValue : r.InstalledUtc)
            .ThenBy(r => { Version tmp; return Version.TryParse(r.Version, out tmp) ? tmp : new Version(0, 0); })
            .Select(r => $"{(string.IsNullOrWhiteSpace(r.Version) ? "0.0.0.0" : r.Version),-12} {r.BuildMode,-10} {(r.InstalledUtc == default ? "-" : r.InstalledUtc.ToUniversalTime().ToString("u")):yyyy-MM-dd HH:mm:ss}")
            .ToList();
    }

    /// <summary>
    /// Return structured history sorted by install date ascending then version: (Version, BuildMode, InstalledUtc).
    /// </summary>
    public async Task<List<(Version Version, string BuildMode, DateTime InstalledUtc)>> GetInstallHistoryAsync()
    {
        try
        {
            await EnsureMainAppInstallIndexUpdatedAsync().ConfigureAwait(false);
        }
        catch
        {
            /* best-effort: continue using existing ledger if update fails */
        }

        var rows = await ReadInstallRowsAsync(_installIndexPath).ConfigureAwait(false);
        // Version strings that do not parse become 0.0 so the tuple list can still be ordered by
        // version.
        var structured = rows.Select(r => (Version: (Version.TryParse(r.Version, out var v) ? v : new Version(0, 0)), BuildMode: r.BuildMode, InstalledUtc: r.InstalledUtc));
        return structured.OrderBy(r => r.InstalledUtc == default ? DateTime.MaxValue : r.InstalledUtc)
                         .ThenBy(r => r.Version)
                         .ToList();
    }

    // Get all installed versions with executable paths for BravitraOptionsDialog
    public Dictionary<string, string> GetInstalledVersions()
    {
        // Rescans the disk and refreshes markers so the returned labels reflect the current
        // folders; the marker pass finishes before the next line because it runs synchronously.
        RefreshVersions();
        // Bring per-folder install info into sync so UI reads updated InstalledUtc
        EnsurePerFolderInstallMetadata();
        var result = new Dictionary<string, string>();

        foreach (var version in availableVersions)
        {
            // Format the option string to include build mode explicitly
            var optionString = $"v.{version.VersionString} {version.buildModeString}".Trim();
            // Keyed by label, so two entries with the same version and build string collapse into
            // one and the later entry's path wins.
            result[optionString] = version.executablePath;
        }

        return result;
    }

    /// <summary>
    /// Blocks the caller until the async move, including its retry delays, has finished.
    /// </summary>
    public void MoveCurrentToOld()
    {
        // Backward-sync wrapper
        MoveCurrentToOldAsync().GetAwaiter().GetResult();
    }

    public async Task<string?> MoveCurrentToOldAsync(CancellationToken ct = default)
    {
        // The folder to archive is whichever build GetCurrentMainApp picks, which can be a channel
        // version folder or the legacy root.
        var currentVersion = GetCurrentMainApp();

        if (currentVersion == null)
        {
            _loggingManager.Warning("No current version found to move to old versions.");
            return null;
        }

        var sourceFolder = currentVersion.InstallationFolder;
        // Moving the legacy root while it contains version-named subfolders would carry those
        // side-by-side installs into the archive with it, so that case is refused before anything
        // changes.
        if (string.Equals(sourceFolder, currentBinFolder, StringComparison.OrdinalIgnoreCase) &&
            Directory.EnumerateDirectories(sourceFolder).Any(folder => Version.TryParse(Path.GetFileName(folder), out _)))
            throw new IOException("Cannot archive a legacy installation containing side-by-side version folders.");

        // Record actual install timestamp (ledger)
        // AddInstallLedgerEntryAsync will update an existing entry with missing install time if needed.
        try { await AddInstallLedgerEntryAsync(currentVersion.Version, currentVersion.BuildMode, currentVersion.InstalledUtc).ConfigureAwait(false); } catch { }

        // Ensure marker is current relative to folder object (it will be moved with folder)
        // Actually, refresh marker at original location before move for accurate timestamp.
        try
        {
            // Refresh marker metadata before we move the folder so the timestamp reflects actual install.
            var binDir = Path.GetDirectoryName(currentVersion.executablePath);
            // The marker is written before the move so the timestamp comes from the folder's
            // original creation time and travels with the folder.
            if (!string.IsNullOrWhiteSpace(binDir) && Directory.Exists(binDir))
                EnsureFolderInstallMetadata(binDir!, currentVersion.VersionString, currentVersion.buildModeString);
        }
        catch (Exception ex) { _loggingManager.Warning("Failed ensuring install metadata before move: " + ex.Message); }

        var baseOld = Path.Combine(oldBinFolder, "v" + currentVersion.VersionString + "_" + currentVersion.buildModeString);
        // The target name is fixed once before the retries, so a folder created at that name by
        // another process during the retries is not avoided.
        string targetOldBinFolder = GetUniqueDirectoryName(baseOld);
        // Up to eight attempts with a 300 ms pause after each access or I/O failure, including the
        // last, so a fully locked folder waits about 2.4 seconds before the final exception.
        for (int attempt = 0; attempt < 8; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Some files may be read-only; strip attributes then move
                StripReadOnlyAttributesRecursive(sourceFolder!);
                // Directory.Move fails with IOException when the target exists or files are
                // locked, which is handled by the retry below.
                Directory.Move(sourceFolder!, targetOldBinFolder);
                // The legacy root is recreated empty so later path lookups against it still find a
                // folder.
                if (string.Equals(sourceFolder, currentBinFolder, StringComparison.OrdinalIgnoreCase))
                    Directory.CreateDirectory(currentBinFolder);
                _loggingManager.Info($"Moved current version v{currentVersion.VersionString} {currentVersion.buildModeString} to old versions at '{targetOldBinFolder}'.");
                // Refresh marker after move (folder now under _old) to keep timestamp with moved folder
                try { EnsureFolderInstallMetadata(targetOldBinFolder, currentVersion.VersionString, currentVersion.buildModeString); } catch (Exception ex) { _loggingManager.Warning("Failed ensuring install metadata after move: " + ex.Message); }
                // The returned path is the archive folder the build now lives in; null is returned
                // only when there was no current build.
                return targetOldBinFolder;
            }
            catch (UnauthorizedAccessException)
            {
                await Task.Delay(300, ct); // give antivirus or other process time
            }
            catch (IOException)
            {
                await Task.Delay(300, ct);
            }
        }

        throw new IOException($"Failed to move current installation from '{sourceFolder}' to '{targetOldBinFolder}'. Files may be locked by another process.");
    }

    /// <summary>
    /// Clears the read-only flag on every nested file and then every nested directory so the move
    /// or delete is not blocked; failures on single entries are ignored, and the root folder's own
    /// attributes are left as they are.
    /// </summary>
    private static void StripReadOnlyAttributesRecursive(string path)
    {
        if (!Directory.Exists(path)) return;
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                var attrs = File.GetAttributes(file);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(file, attrs & ~FileAttributes.ReadOnly);
            }
            catch { /* ignore */ }
        }
        foreach (var dir in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
        {
            try
            {
                // File.GetAttributes and File.SetAttributes also work on directory paths.
                var attrs = File.GetAttributes(dir);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(dir, attrs & ~FileAttributes.ReadOnly);
            }
            catch { /* ignore */ }
        }
    }

    private static string GetUniqueDirectoryName(string basePath)
    {
        if (!Directory.Exists(basePath)) return basePath;
        var suffix = 1;
        string candidate;
        do
        {
            candidate = $"{basePath}__{suffix++}";
        } while (Directory.Exists(candidate));
        return candidate;
    }

    // Public method to get the currently selected version
    public Version GetSelectedVersion()
    {
        // A selected entry that the policy no longer allows counts as no selection, which returns
        // 0.0.0.
        var selectedVersion = availableVersions.FirstOrDefault(v => v.isSelected && IsVersionAllowed(v));
        return selectedVersion?.Version ?? new Version(0, 0, 0);
    }

    /// <summary>
    /// Only the installed build mode is checked here; GetCurrentMainApp additionally filters by the
    /// signed-in user mode.
    /// </summary>
    private bool IsVersionAllowed(InstalledMainAppDetail version)
        => UserModePolicy.CanRunInstalledBuild(version.BuildMode);

    public bool IsSelectedVersionAllowed()
        => availableVersions.Any(v => v.isSelected && IsVersionAllowed(v));

    // Public method to get the currently selected version's executable path
    public string GetSelectedVersionExecutablePath()
    {
        // Returns an empty string rather than null when nothing allowed is selected.
        var selectedVersion = availableVersions.FirstOrDefault(v => v.isSelected && IsVersionAllowed(v));
        return selectedVersion?.executablePath ?? "";
    }

    // ---- Version selection helpers ======================================================

    // Select version and ensure only one is marked as selected.
    // Accepts the same formatted string returned by GetAvailableVersionStrings
    public bool SetSelectedVersionByString(string versionString)
    {
        // The string must match "{Version} {BuildMode}"; the " *" that GetAvailableVersionStrings
        // adds for the current version is dropped first.
        var version = availableVersions.FirstOrDefault(v => $"{v.Version} {v.BuildMode.ToString()}" == versionString?.TrimEnd(' ', '*'));
        // Compares against Version.ToString, not the manifest's VersionString, so the input must
        // use the same form GetAvailableVersionStrings produces. A disallowed match is rejected
        // without clearing the existing selection.
        if (version != null && IsVersionAllowed(version))
        {
            // Clear selection
            foreach (var v in availableVersions)
                v.isSelected = false;

            // Mark chosen version
            version.isSelected = true;
            return true;
        }

        return false;
    }

    // Select version based on executable path and ensure single selection
    public bool SetSelectedVersionByPath(string executablePath)
    {
        // Path matching here is exact and case-sensitive, unlike RefreshVersions and the uninstall
        // helpers, which compare paths ignoring case.
        var version = availableVersions.FirstOrDefault(v => v.executablePath == executablePath);
        if (version != null && IsVersionAllowed(version))
        {
            // Clear selection
            foreach (var v in availableVersions)
                v.isSelected = false;

            // Mark chosen version
            version.isSelected = true;
            return true;
        }

        return false;
    }

    public List<string> GetAvailableVersionStrings()
        => availableVersions
            .Where(IsVersionAllowed)
            .Select(v => $"{v.Version} {v.BuildMode.ToString()}{(v.isCurrentVersion ? " *" : "")}")
            .ToList();

    /// <summary>
    /// Returns label+path pairs (label: "v.{Version} {BuildMode}", with " [Current]" for the current version)
    /// </summary>
    public IEnumerable<(string label, string path)> GetAvailableVersionOptions()
    {
        // Ensure list is up to date in case new folders were added.
        RefreshVersions();
        // The marker pass completes synchronously before the enumeration is built, so InstalledUtc
        // is current when the options are read.
        EnsurePerFolderInstallMetadata();
        // The query is returned lazily, so it is evaluated against availableVersions when the
        // caller enumerates it. Newest versions come first and, at equal versions, the current
        // build comes before the others; entries without a label or path are dropped.
        return availableVersions
            .Where(IsVersionAllowed)
            .OrderByDescending(v => v.Version)
            .ThenByDescending(v => v.isCurrentVersion)
            .Select(v =>
            {
                string label = $"v.{v.VersionString} {v.buildModeString}".Trim();
                if (v.isCurrentVersion) label += " [Current]";
                return (label, path: v.executablePath);
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.label) && !string.IsNullOrWhiteSpace(x.path));
    }

    // Set current version as selected by default
    public bool SetCurrentVersionAsSelected()
    {
        // Also recomputes every isCurrentVersion flag, and the selection is cleared even when no
        // allowed current build exists, leaving nothing selected.
        var currentVersion = GetCurrentMainApp();
        foreach (var v in availableVersions)
            v.isSelected = false;

        if (currentVersion != null && IsVersionAllowed(currentVersion))
        {
            currentVersion.isSelected = true;
            return true;
        }

        return false;
    }

    // ---- Current version / Old version helpers ==========================================

    public bool isMainAppInstalled()
    {
        // True only when at least one catalog entry has an executable on disk and a build the user
        // mode may use.
        return GetCurrentMainApp() != null;
    }

    public BuildMode? GetCurrentMainAppBuildMode()
    {
        var currentMainApp = GetCurrentMainApp();
        return currentMainApp?.BuildMode;
    }

    public Version? GetCurrentMainAppVersion()
    {
        var currentMainApp = GetCurrentMainApp();
        return currentMainApp?.Version;
    }

    public InstalledMainAppDetail? GetCurrentMainApp()
    {
        // Only builds whose ".exe" exists on disk compete, so an entry with a manifest but no
        // executable never becomes current. Every entry's isCurrentVersion flag is rewritten,
        // making exactly the returned entry current, or none when it is null.
        var mode = Require<UserManager>()._userMode;
        var newest = SelectLatestVersion(
            availableVersions .Where(v => File.Exists(v.executablePath + ".exe")), mode);
        foreach (var entry in availableVersions) entry.isCurrentVersion = ReferenceEquals(entry, newest);
        return newest;
    }

    /// <summary>
    /// Highest version wins; at equal versions PROD beats BETA, which beats any other build. For
    /// example, 2.0 DEV against 2.0 PROD picks PROD, but 2.1 DEV against 2.0 PROD picks 2.1 DEV.
    /// </summary>
    internal static InstalledMainAppDetail? SelectLatestVersion(IEnumerable<InstalledMainAppDetail> versions, USERMODE mode)
        => versions.Where(version => UserModePolicy.CanUseBuild(mode, version.BuildMode))
            .OrderByDescending(version => version.Version)
            .ThenByDescending(version => version.BuildMode == BuildMode.PROD)
            .ThenByDescending(version => version.BuildMode == BuildMode.BETA)
            .FirstOrDefault();

    public void RefreshVersions()
    {
        // The selection is remembered by executable path because the refill creates new entry
        // objects.
        var selectedPath = availableVersions.FirstOrDefault(v => v.isSelected)?.executablePath;
        availableVersions.Clear();
        retreiveVersions();

        var restoredUserSelection = false;
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            var selected = availableVersions.FirstOrDefault(v =>
                string.Equals(v.executablePath, selectedPath, StringComparison.OrdinalIgnoreCase));
            // The remembered selection is restored only if it still exists on disk and is still
            // allowed.
            if (selected is not null && IsVersionAllowed(selected))
            {
                foreach (var v in availableVersions) v.isSelected = false;
                selected.isSelected = true;
                restoredUserSelection = true;
            }
        }

        // Falls back to the current build when the old selection is gone or disallowed, so a
        // refresh does not leave the launcher without a target while a runnable build exists.
        if (!restoredUserSelection && !availableVersions.Any(v => v.isSelected))
        {
            var currentVersion = GetCurrentMainApp();
            if (currentVersion != null && IsVersionAllowed(currentVersion))
            {
                foreach (var v in availableVersions) v.isSelected = false;
                currentVersion.isSelected = true;
            }
        }
    }


    // ---- XML reading of manifest ========================================================

    private void retreiveVersions()
    {
        // Loads the legacy root first, then the archive and the channels; the same build found in
        // several places produces separate entries.
        retreiveCurrentVersion();
        retreiveOldVersion();

        foreach (BuildMode build in new[] { BuildMode.PROD, BuildMode.BETA, BuildMode.DEV })
        {
            var channel = _fileSystemManager.GetMainAppChannelFolder(build);
            if (!Directory.Exists(channel)) continue;
            foreach (var folder in Directory.GetDirectories(channel))
            {
                if (!Version.TryParse(Path.GetFileName(folder), out _)) continue; // include only side-by-side
                var parsed = ParseXML(Path.Combine(folder, "BravitraAppManifest.xml"));
                if (parsed != null && parsed.BuildMode == build) availableVersions.Add(parsed);
            }
        }
        // The isCurrentVersion value set by retreiveCurrentVersion is overwritten here by the
        // newest runnable build.
        GetCurrentMainApp(); // Updates isCurrentVersion flags
    }

    private void retreiveCurrentVersion()
    {
        // Read current install marker from BIN folder (if present)
        var manifestPath = Path.Combine(currentBinFolder, "BravitraAppManifest.xml"); // we expect tags in app manifest etc.
        // ParseXML returns null for a missing, unreadable or incomplete manifest, so a legacy root
        // without a valid manifest adds nothing.
        var parsed = ParseXML(manifestPath);
        if (parsed != null)
        {
            parsed.isCurrentVersion = true;
            availableVersions.Add(parsed);
        }
    }

    private void retreiveOldVersion()
    {
        if (!Directory.Exists(oldBinFolder)) return;
        // Unlike the channels, every archive subfolder is read regardless of its name.
        var versionDirs = Directory.GetDirectories(oldBinFolder);
        foreach (var versionDir in versionDirs)
        {
            var manifestPath = Path.Combine(versionDir, "BravitraAppManifest.xml");
            var parsed = ParseXML(manifestPath);
            if (parsed != null)
            {
                availableVersions.Add(parsed);
            }
        }
    }

    /// <summary>
    /// Reads the root's direct child elements by local name, skipping empty values, so a later
    /// duplicate tag overrides an earlier one. An entry is returned only with a version string, an
    /// allowed build and an executable path. A side effect is writing the folder's install marker
    /// once the Version tag has not rejected the manifest.
    /// </summary>
    private InstalledMainAppDetail? ParseXML(string manifestFilePath)
    {
        if (File.Exists(manifestFilePath))
        {
            // The installation folder is the folder that holds the manifest, and ExeName is
            // resolved against it.
            var currentInstallationFolder = Directory.GetParent(manifestFilePath)?.FullName ?? "";
            XDocument doc;
            try { doc = XDocument.Load(manifestFilePath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            { _loggingManager.Warning($"Cannot read installed manifest '{manifestFilePath}': {ex.Message}"); return null; }
            var root = doc.Root;
            if (root == null) return null;

            var tags = root.Elements()
                           .Select(e => new { name = e.Name.LocalName, value = e.Value })
                           .ToList();

            var versionDetails = new InstalledMainAppDetail { InstallationFolder = currentInstallationFolder };
            foreach (var tag in tags)
            {
                var key = tag.name;
                var val = tag.value;
                // An empty tag is ignored entirely, so an empty Version or ExeName leaves that
                // field unset and the manifest is then rejected at the end.
                if (string.IsNullOrEmpty(val)) continue;

                switch (key)
                {
                    case "Version":
                        if (!Version.TryParse(val, out var parsedVersion))
                            return null; // invalid manifest must not populate the channel catalog
                        versionDetails.VersionString = val;
                        versionDetails.Version = parsedVersion;
                        break;
                    case "BuildMode":
                        versionDetails.buildModeString = val;
                        // Enum.IsDefined rejects numeric strings that parse but name no member; an
                        // unrecognized value keeps the entry's starting BuildMode while
                        // buildModeString keeps the raw text.
                        if (Enum.TryParse<BuildMode>(val, true, out var bm) && Enum.IsDefined(typeof(BuildMode), bm))
                        {
                            versionDetails.BuildMode = bm;
                        }
                        else
                        {
                            _loggingManager.Warning($"Unrecognized BuildMode '{val}' in manifest. Using default value ({versionDetails.BuildMode}).");
                        }
                        break;
                    case "ExeName":
                        var exePath = Path.GetFullPath(Path.Combine(currentInstallationFolder, val));
                        // The resolved executable must lie inside the installation folder; for
                        // example, ExeName "..\Other.exe" resolves outside it and the manifest is
                        // rejected.
                        if (!exePath.StartsWith(currentInstallationFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                            return null;
                        // The ".exe" suffix is removed so executablePath is stored without an
                        // extension; for example, "bin\App.exe" becomes "<folder>\bin\App".
                        versionDetails.executablePath = exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                            ? exePath[..^4] : exePath;
                        break;
                    default:
                        break;
                }
            }

            versionDetails.isCurrentVersion = false; // set later

            if (!string.IsNullOrWhiteSpace(currentInstallationFolder) && Directory.Exists(currentInstallationFolder))
            {
                versionDetails.InstallInfoPath = GetInstallInfoPath(currentInstallationFolder);
                // Install time comes from the folder's marker, which is created from the folder's
                // creation time if missing.
                versionDetails.InstalledUtc    = EnsureFolderInstallMetadata(currentInstallationFolder, versionDetails.VersionString, versionDetails.BuildMode.ToString());
            }


            if (!string.IsNullOrEmpty(versionDetails.VersionString) &&
                UserModePolicy.CanRunInstalledBuild(versionDetails.BuildMode) &&
                !string.IsNullOrEmpty(versionDetails.executablePath)
                )
            {
                return versionDetails;
            }
        }
        return null;
    }

    public bool CanUninstallVersion(string executablePath)
    {
        var version = availableVersions.FirstOrDefault(v => string.Equals(v.executablePath, executablePath, StringComparison.OrdinalIgnoreCase));
        // Unknown paths and entries with no folder cannot be uninstalled.
        if (version is null || string.IsNullOrWhiteSpace(version.InstallationFolder)) return false;
        var folder = Path.GetFullPath(version.InstallationFolder);
        var parent = Path.GetDirectoryName(folder);
        // Allowed only for a folder directly under the archive folder, or for a folder equal to
        // the versioned channel folder of any build for this version; the legacy root matches
        // neither.
        return string.Equals(parent, Path.GetFullPath(oldBinFolder), StringComparison.OrdinalIgnoreCase) ||
               new[] { BuildMode.PROD, BuildMode.BETA, BuildMode.DEV }.Any(build => string.Equals(folder, Path.GetFullPath(_fileSystemManager.GetMainAppVersionFolder(build, version.Version)), StringComparison.OrdinalIgnoreCase));
    }

    public void UninstallVersion(string executablePath)
    {
        var users = Require<UserManager>();
        // Requires an account allowed developer tools; the check runs before anything is rescanned
        // or deleted.
        if (!UserModePolicy.CanAccessDeveloperTools(users.MaximumAllowedMode, users.IsLoggedIn()))
            throw new UnauthorizedAccessException("Sign in with a Beta or Developer account to uninstall versions.");
        RefreshVersions();
        if (!CanUninstallVersion(executablePath))
            throw new InvalidOperationException("Only individual version folders can be uninstalled; a legacy channel root cannot be deleted.");
        // First cannot fail here because CanUninstallVersion has just confirmed an entry with this
        // path exists after the refresh.
        var version = availableVersions.First(v => string.Equals(v.executablePath, executablePath, StringComparison.OrdinalIgnoreCase));
        var folder = version.InstallationFolder!;
        // Walks from the version folder up through every ancestor so a link anywhere in the path
        // stops the delete before anything is removed.
        for (var info = new DirectoryInfo(folder); info is not null; info = info.Parent)
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cannot uninstall through a directory link.");
        EnsureNoDirectoryLinks(folder);
        StripReadOnlyAttributesRecursive(folder);
        // Deletion is recursive and not atomic; a failure partway leaves some files removed.
        Directory.Delete(folder, true);
        _loggingManager.Info($"Uninstalled Main App {version.Version} {version.BuildMode} from '{folder}'.");
        // The deleted build is dropped from the catalog and the current build is reselected, so a
        // selection of the removed version does not survive.
        RefreshVersions(); SetCurrentVersionAsSelected();
    }

    /// <summary>
    /// Throws on the first file or folder link found; links are rejected before recursion, so the
    /// walk never descends into a linked folder.
    /// </summary>
    private static void EnsureNoDirectoryLinks(string folder)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
        {
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cannot uninstall a version containing file or directory links.");
            if ((attributes & FileAttributes.Directory) != 0) EnsureNoDirectoryLinks(entry);
        }
    }

    // ------------------------------------------------------------------
    // Install metadata (install date) helpers
    // ------------------------------------------------------------------
    private static string GetInstallInfoPath(string folder) => Path.Combine(folder, "main_install_info.json");

    // ------------------------------------------------------------------
    // Install-info marker handling and per-folder metadata helpers
    // ------------------------------------------------------------------
    private sealed class InstallInfo
    {
        /// <summary>
        /// Marker fields mirror the ledger row; a MinValue timestamp, which equals
        /// default(DateTime), marks an unknown install time.
        /// </summary>
        public string Version { get; set; } = "";
        public string BuildMode { get; set; } = "";
        public DateTime InstalledUtc { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// Ensures a per-folder install metadata file exists and returns its UTC install timestamp.
    /// The metadata file stores version/build and a UTC install timestamp so we always
    /// have a persistent marker that moves with the folder.
    /// </summary>
    private DateTime EnsureFolderInstallMetadata(string folder, string version, string buildMode)
    {
        // A marker with a known timestamp is returned as UTC and never rewritten, so the first
        // recorded install time sticks. A missing, unreadable or time-less marker is replaced
        // using the folder's creation time; if even writing fails, the current time is returned
        // without a marker.
        try
        {
            var markerPath = GetInstallInfoPath(folder);
            if (File.Exists(markerPath))
            {
                try
                {
                    var json = File.ReadAllText(markerPath);
                    var obj = JsonSerializer.Deserialize<InstallInfo>(json) ?? new InstallInfo();
                    if (obj != null && obj.InstalledUtc != default)
                    {
                        return obj.InstalledUtc.ToUniversalTime();
                    }
                }
                catch
                {
                    // fall through to create a fresh marker
                }
            }

            // Marker missing or unreadable — create one using folder creation time as best-effort.
            var installedUtc = DateTime.UtcNow;
            // Creation time falls back to the current time if the folder cannot be queried.
            try { installedUtc = Directory.GetCreationTimeUtc(folder); } catch { }
            var info = new InstallInfo { Version = version ?? "", BuildMode = buildMode ?? "", InstalledUtc = installedUtc };
            var outJson = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            // WriteAllText overwrites an unreadable marker in place.
            File.WriteAllText(markerPath, outJson);
            return installedUtc;
        }
        catch
        {
            // The current time is returned as a last resort, so callers always get a usable
            // timestamp even when the folder is read-only.
            return DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Uses the executable's directory, which differs from InstallationFolder when ExeName points
    /// into a subfolder; returns null when there is no path.
    /// </summary>
    private static string? TryGetVersionFolder(InstalledMainAppDetail v)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(v.executablePath))
            {
                var dir = Path.GetDirectoryName(v.executablePath);
                if (!string.IsNullOrWhiteSpace(dir)) return dir;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Refreshes InstallInfoPath and InstalledUtc on every entry whose executable directory exists.
    /// The work is synchronous and the returned task is already complete, so callers that do not
    /// await it still see updated values.
    /// </summary>
    public Task EnsurePerFolderInstallMetadata()
    {
        foreach (var v in availableVersions)
        {
            var folder = TryGetVersionFolder(v);
            // Entries whose executable directory has been removed keep their previous marker path
            // and time.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;

            // Set the marker path and read or create the folder's install timestamp.
            v.InstallInfoPath = GetInstallInfoPath(folder);
            v.InstalledUtc = EnsureFolderInstallMetadata(folder!, v.VersionString, v.BuildMode.ToString());
        }
        return Task.CompletedTask;
    }

    #endregion
}
