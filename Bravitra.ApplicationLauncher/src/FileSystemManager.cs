/*
 * Resolves the folder layout for one main application, creates it, migrates older user data into
 * it and reports on its health. The constructor fills FolderPaths once from the package state and
 * app name, and every path getter reads that dictionary, so all paths exist as strings before
 * InitializeCoreAsync creates the directories. PrepareUserDataAsync moves legacy data on a worker
 * thread, refusing to run while another process of the main executable is alive, and gathers
 * migration warnings for callers. ValidateCoreAsync turns folder existence, writability and the
 * ledger, log and config files into test items.
 */
using Microsoft.UI.Xaml;
using Bravitra.ApplicationLauncher.Managers;
using System.IO;
using Windows.ApplicationModel;
using Windows.Storage;


namespace Bravitra.ApplicationLauncher
{
    public class FileSystemManager : ServiceManager
    {
        private string _mainAppName = string.Empty;
        /// <summary>
        /// Older user data locations, filled by InitializeFolderPaths and handed to the migration
        /// as sources.
        /// </summary>
        private IReadOnlyList<string> _legacyUserDataPaths = Array.Empty<string>();
        /// <summary>
        /// Read-only view of the warnings the migration reports through the list's Add method;
        /// entries from earlier calls are kept.
        /// </summary>
        public IReadOnlyList<string> UserDataMigrationWarnings => _userDataMigrationWarnings;
        public string UserDataInitializationMessage { get; private set; } = string.Empty;
        private readonly List<string> _userDataMigrationWarnings = new();
        private readonly string _mainAppExe;
        /// <summary>
        /// Maps layout keys such as USERDATA or LOGS to absolute paths. It is filled once in the
        /// constructor and read by every getter.
        /// </summary>
        private Dictionary<string, string> FolderPaths = new Dictionary<string, string>();

        /// <summary>
        /// Construction fails outright when the layout can't be resolved, wrapping the cause in
        /// UserDataInitializationException so startup stops before any folder is created or any
        /// data is moved.
        /// </summary>
        public FileSystemManager(LauncherEngine engine, string mainAppName, string mainAppExe) : base(engine)
        {
            _mainAppName = mainAppName;
            _mainAppExe = mainAppExe;
            try { InitializeFolderPaths(); }
            catch (Exception ex)
            {
                throw new UserDataInitializationException(
                    $"Could not prepare user data for '{mainAppName}'. Startup was stopped to protect existing data.\n\n{ex.Message}", ex);
            }

        }

        /// <summary>Migrates legacy user data into the user data folder once the main application is no longer running.</summary>
        public async Task PrepareUserDataAsync(IProgress<string>? progress, CancellationToken ct)
        {
            try
            {
                // Runs the migration on the thread pool with the USERDATA target, the legacy
                // sources, the running-process check and the warning sink. The token given to
                // Task.Run only keeps the work from starting; the one given to PrepareShared
                // reaches the migration itself. Its returned text becomes
                // UserDataInitializationMessage.
                UserDataInitializationMessage = await Task.Run(() => UserDataMigration.PrepareShared(
                    GetFolderPath("USERDATA"), _legacyUserDataPaths, EnsureMainAppStopped, progress, ct,
                    _userDataMigrationWarnings.Add), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown as is above; any other failure is wrapped so callers
                // see one exception type carrying the original message.
                throw new UserDataInitializationException(
                    $"Could not prepare data for '{_mainAppName}'. Source data has not been deleted. Close older applications and retry.\n\n{ex.Message}", ex);
            }
        }

        /// <summary>
        /// Throws when any other process runs under the main executable's name, so data is not
        /// moved while that process may be using it.
        /// </summary>
        private void EnsureMainAppStopped()
        {
            // GetProcessesByName expects a bare name, so a path such as "C:\Apps\Viewer.exe"
            // becomes "Viewer".
            var processName = Path.GetFileNameWithoutExtension(_mainAppExe);
            var running = System.Diagnostics.Process.GetProcessesByName(processName);
            bool blocked = false;
            // Every Process handle is disposed, and the current process is skipped by Id so a
            // launcher sharing the executable's name can't block itself.
            foreach (var process in running)
                using (process)
                    blocked |= process.Id != Environment.ProcessId;
            if (blocked)
                throw new IOException($"Close all '{_mainAppExe}' instances before migrating data, then restart the launcher.");
        }
        protected override Task InitializeCoreAsync(CancellationToken ct)
        {


            // ensure all required folders exist
            if (!CreateRequiredFolders())
            {
                // A folder failure is logged, then thrown so initialization fails instead of
                // continuing with missing folders.
                _loggingManager.Error("Error initializing FileSystemManager: Could not create required folders.", null, null, "InitializeCoreAsync", true);
                throw new Exception("FileSystemManager initialization failed.");
            }

            _loggingManager.Info("FileSystemManager initialized.", null, "InitializeCoreAsync", false);
            return Task.CompletedTask;
        }


        /// <summary>
        /// No handles or resources are held, so shutdown has nothing to do.
        /// </summary>
        public override Task ShutdownAsync() => Task.CompletedTask;

        protected override async Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default)
        {
            // this function validates the files system

            List<TestItem> returnList = new List<TestItem>();
            // One existence item per layout key, identified as "Folder.<key>"; the LOGS key, for
            // example, yields "Folder.LOGS".
            foreach (KeyValuePair<string, string> folder in FolderPaths)
            {
                // Cancellation is honored between folders, not inside a single check.
                ct.ThrowIfCancellationRequested();
                var itemf = new TestItem
                {
                    ID = "Folder." + folder.Key,
                    ClassName = this.GetType().Name,
                    Description = "Folder existence",
                    Success = Directory.Exists(folder.Value),
                    Status = Directory.Exists(folder.Value) ? TestStatus.Success : TestStatus.Failed,
                    Message = Directory.Exists(folder.Value)
                        ? $"Folder '{folder.Key}' exists at path: {folder.Value}"
                        : $"Folder '{folder.Key}' does not exist at path: {folder.Value}",
                    Type = TestType.FileSystem
                };
                returnList.Add(itemf);
            }
            // Writability is probed only for these six keys, one after another. Each probe's own
            // ID is replaced with "Writable.<key>".
            foreach (var folder in new[] { "USERDATA", "CONFIGS", "LOGS", "TEMP", "UPDATES", "Install" })
            {
                var writable = await DiagnosticFileChecks.ProbeDirectoryAsync(GetFolderPath(folder), ct);
                writable.ID = $"Writable.{folder}";
                returnList.Add(writable);
            }
            // The ledger and config items get no ID here and are told apart by their message.
            var item = new TestItem
            {
                ClassName = this.GetType().Name,
                Description = "File existence",
                Success = File.Exists(GetLauncherInstallIndexPath()),
                Status = File.Exists(GetLauncherInstallIndexPath()) ? TestStatus.Success : TestStatus.Failed,
                Message = File.Exists(GetLauncherInstallIndexPath())
                    ? $"Launcher Ledger exists at {GetLauncherInstallIndexPath()}"
                    : $"Launcher Ledger could not be found at {GetLauncherInstallIndexPath()}",
                Type = TestType.FileSystem
            };
            returnList.Add(item);
            var item2 = new TestItem
            {
                ClassName = this.GetType().Name,
                Description = "File existence",
                Success = System.IO.File.Exists(GetMainAppInstallIndexPath()),
                Status = System.IO.File.Exists(GetMainAppInstallIndexPath()) ? TestStatus.Success : TestStatus.Failed,
                Message = System.IO.File.Exists(GetMainAppInstallIndexPath())
                    ? $"Main App Ledger exists at {GetMainAppInstallIndexPath()}"
                    : $"Main App Ledger could not be found at {GetMainAppInstallIndexPath()}",
                Type = TestType.FileSystem
            };
            returnList.Add(item2);
            // Active-log detection and its result item come from DiagnosticFileChecks, using the
            // path that GetLogFilePath finds.
            returnList.Add(DiagnosticFileChecks.CheckActiveLog(GetLogFilePath()));
            var item4 = new TestItem
            {
                ClassName = this.GetType().Name,
                Description = "File existence",
                Success = System.IO.File.Exists(GetConfigFilePath()),
                Status = System.IO.File.Exists(GetConfigFilePath()) ? TestStatus.Success : TestStatus.Failed,
                Message = System.IO.File.Exists(GetConfigFilePath())
                    ? $"Config file exists at {GetConfigFilePath()}"
                    : $"Config file could not be found at {GetConfigFilePath()}",
                Type = TestType.FileSystem
            };

            returnList.Add(item4);


            return returnList;
        }



        /// <summary>
        /// Both ledger files live in USERDATA\Install, with the user data rather than with the
        /// installed binaries under APPDATA.
        /// </summary>
        public string GetLauncherInstallIndexPath()
        {

            return Path.Combine(FolderPaths["Install"], "launcher_install_info.json");
        }
        public string GetMainAppInstallIndexPath()
        {
            return Path.Combine(FolderPaths["Install"], "main_install_info.json");
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so a caller's change alters every path this
        /// manager returns later.
        /// </summary>
        public Dictionary<string, string> GetAllFolderPaths()
        {
            return FolderPaths;
        }


        /// <summary>
        /// Searches the LOGS folder for the active log and sends each probe message to the info log
        /// under DiagnosticFileChecks.LogProbeCategory.
        /// </summary>
        public string GetLogFilePath()
            => DiagnosticFileChecks.FindActiveLog(GetFolderPath("LOGS"), message => _loggingManager.Info(DiagnosticFileChecks.LogProbeCategory, message, null, "GetLogFilePath", false));



        public string GetConfigFilePath()
        {
            return Path.Combine(FolderPaths["CONFIGS"], "config.xml");
        }


        /// <summary>
        /// An unknown key logs an error and returns an empty string instead of throwing.
        /// Path.Combine("", "bin") then gives the relative path "bin", which resolves against the
        /// current directory.
        /// </summary>
        public string GetFolderPath(string folderKey)
        {
            if (FolderPaths.ContainsKey(folderKey))
            {
                return FolderPaths[folderKey];
            }
            else
            {
                _loggingManager.Error($"Folder key '{folderKey}' does not exist.", null, null, "GetFolderPath", true);
                return string.Empty;
            }
        }

        /// <summary>
        /// PROD maps to "bin", the same folder as the MAINAPP key. BETA and DEV get sibling folders
        /// under APPDATA, and any other value throws.
        /// </summary>
        public string GetMainAppChannelFolder(BuildMode buildMode)
        {
            var buildModeFolder = buildMode switch
            {
                BuildMode.PROD => "bin",
                BuildMode.BETA => "beta",
                BuildMode.DEV => "dev",
                _ => throw new ArgumentOutOfRangeException(nameof(buildMode))
            };
            return Path.Combine(GetFolderPath("APPDATA"), buildModeFolder);
        }

        public string GetMainAppVersionFolder(BuildMode buildMode, Version version)
            => Path.Combine(GetMainAppChannelFolder(buildMode), version.ToString());

        /// <summary>
        /// Builds the whole layout from the app name and package state. Keys derived from other
        /// keys (CONFIGS from USERDATA, EULA from LICENSE) must be assigned after them.
        /// </summary>
        private void InitializeFolderPaths()
        {
            UserDataStorage.ValidateAppName(_mainAppName);
            bool packaged;
            // Package.Current throws in a process with no package identity, so any exception
            // counts as unpackaged.
            try { packaged = global::Windows.ApplicationModel.Package.Current is not null; }
            catch { packaged = false; }
            // Packaged runs below build 19041, the release the message names, stop here.
            if (packaged && !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041))
                throw new IOException("Persistent packaged user data requires Windows 10 version 2004 or later.");
            var local = UserDataStorage.GetLocalAppDataPath();
            var userData = UserDataStorage.GetUserDataPath(local, _mainAppName);
            var packageLocal = packaged ? global::Windows.Storage.ApplicationData.Current.LocalFolder.Path : null;
            // When packaged, app data goes under the package's local folder. When unpackaged,
            // APPDATA and USERDATA are the same directory, so Temp, Updates, bin and old sit
            // beside Configs and Logs.
            var appData = packageLocal is not null ? Path.Combine(packageLocal, _mainAppName) : userData;
            // The package folder, or null when unpackaged, is passed to the legacy lookup along
            // with the local and app name.
            _legacyUserDataPaths = UserDataStorage.GetLegacyUserDataPaths(local, _mainAppName, packageLocal);

            FolderPaths["APPDATA"] = appData;
            FolderPaths["USERDATA"] = userData;

            // User-owned content (Configs, Logs, Scripts, Licenses, Install) sits under USERDATA,
            // while Temp, Updates, bin and old sit under APPDATA.
            FolderPaths["CONFIGS"] = Path.Combine(FolderPaths["USERDATA"], "Configs");
            FolderPaths["TEMP"] = Path.Combine(appData, "Temp");
            FolderPaths["UPDATES"] = Path.Combine(appData, "Updates");
            FolderPaths["UPDATES_LAUNCHER"] = Path.Combine(FolderPaths["UPDATES"], "Launcher Updates");
            FolderPaths["UPDATES_MAINAPP"] = Path.Combine(FolderPaths["UPDATES"], _mainAppName ?? "");
            FolderPaths["LOGS"] = Path.Combine(FolderPaths["USERDATA"], "Logs");
            FolderPaths["SCRIPTS"] = Path.Combine(FolderPaths["USERDATA"], "Scripts");
            FolderPaths["MAINAPP"] = Path.Combine(appData, "bin");
            FolderPaths["MAINAPP_OLD"] = Path.Combine(appData, "old");
            FolderPaths["LICENSE"] = Path.Combine(FolderPaths["USERDATA"], "Licenses");
            FolderPaths["EULA"] = Path.Combine(FolderPaths["LICENSE"], "eula");
            FolderPaths["Install"] = Path.Combine(FolderPaths["USERDATA"], "Install");

        }

        /// <summary>
        /// Reports failure as false instead of throwing. CreateDirectory builds missing parents and
        /// ignores existing folders, so dictionary order doesn't matter; folders made before a
        /// failure are kept.
        /// </summary>
        private bool CreateRequiredFolders()
        {
            // in this function all required folders are created
            try
            {
                foreach (var folder in FolderPaths)
                {
                    if (!Directory.Exists(folder.Value))
                    {
                        Directory.CreateDirectory(folder.Value);
                    }
                }
                _loggingManager.Info("File system created successfully.", null, "CreateRequiredFolders", false);
            }
            catch (Exception ex)
            {
                _loggingManager.Error($"Error creating file system: {ex.Message}", ex, null, "CreateRequiredFolders", true);
                return false;
            }
            return true;
        }
    }


}
