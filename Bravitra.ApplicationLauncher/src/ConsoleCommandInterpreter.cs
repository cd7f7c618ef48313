/*
 * Runs the launcher's console commands. The constructor takes each engine service once into fields
 * and registers help entries for the commands. ExecuteAppCommand then picks a handler by command
 * name and awaits it. Handlers read options from two parallel lists: the value for the parameter
 * name at Parameters[i] sits at Args[i]. Most handlers only write reports through the logging
 * manager; lupdate and mdupdate work through the software update manager, login and logout change
 * the user session, and continue hands control back to the engine. The status report runs
 * software, user, connectivity and EULA sections in turn, then builds a final summary from their
 * results.
 */
using Bravitra.Console.WinUI;
using Bravitra.Logging;
using Bravitra.Logging.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bravitra.ApplicationLauncher
{
    /// <summary>
    /// Keeps one reference per engine service so every handler works on the same instances.
    /// Dispatch is the switch in ExecuteAppCommand, not the Commands list, so that switch also
    /// accepts names that are not registered here, such as ver and info.
    /// </summary>
    class ConsoleCommandInterpreter : IExternalCommandHandler
    {
        /// <summary>
        /// The engine supplies every service below. Handlers also ask it for IsStopping, its
        /// service managers, version printing and the developer continue step.
        /// </summary>
        LauncherEngine _engine;
        /// <summary>
        /// These service fields start as null and are all assigned in the constructor. Handlers use
        /// them directly; ExecuteLogout and ExecuteLogin still test _user for null.
        /// </summary>
        private readonly LicenseManager _licenseManager = null;
        private readonly UserManager _user = null;
        private readonly LauncherDetailsManager _launcherManager = null;
        private readonly MainAppDetailManager _mainAppManager = null;
        private readonly StarLoggingManager _loggingManager = null;
        private readonly FileSystemManager _fileManager = null;
        private readonly BackEndServiceManager _backendManager = null;
        private readonly LoginManager _loginManager = null;
        private readonly Diagnostics _diagnostics = null;

        /// <summary>
        /// Command descriptions, filled once by the constructor; none of the handlers in this class
        /// read the list.
        /// </summary>
        public List<ConsoleCommand> Commands { get; }=new List<ConsoleCommand>();

        /// <summary>
        /// Resolves every service before registering commands, so the fields are set before any
        /// handler can run.
        /// </summary>
        public ConsoleCommandInterpreter(LauncherEngine engine)
        {
            _engine = engine;
            _loggingManager = _engine.GetRequiredSoftwareService<StarLoggingManager>();
            _mainAppManager = _engine.GetRequiredSoftwareService<MainAppDetailManager>();
            _launcherManager = _engine.GetRequiredSoftwareService<LauncherDetailsManager>();
            _user= _engine.GetRequiredSoftwareService<UserManager>();
            _fileManager = _engine.GetRequiredSoftwareService<FileSystemManager>();
            _licenseManager = _engine.GetRequiredSoftwareService<LicenseManager>();
            _loginManager = _engine.GetRequiredSoftwareService<LoginManager>();
            _backendManager = _engine.GetRequiredSoftwareService<BackEndServiceManager>();
            _diagnostics = _engine.GetRequiredSoftwareService<Diagnostics>();

            // Each entry gives the name, the command type, the help text and a trailing verb. The
            // option names in the help text must match the parameter names the handlers search
            // for, such as packages and history, which StatusReportOptions parses.
            Commands.Add(new ConsoleCommand("status", COMMAND_TYPE.APPLICATION, "Launcher, installations, user, F5 connectivity, EULAs and summary. Options: -packages true|false -history true|false", "", null, null, "show"));
            // The 20 in this help text matches SessionHistory.DefaultLogLimit only if that
            // constant stays 20; ExecuteSessionsAsync prints the constant itself.
            Commands.Add(new ConsoleCommand("sessions", COMMAND_TYPE.APPLICATION, "Summarize the 20 newest previous launcher logs (excluding current): lifecycle events and errors. Options: -all -export \"pdf|xls|xlsx\"", "", null, null, "show"));
            Commands.Add(new ConsoleCommand("software", COMMAND_TYPE.APPLICATION, "Show launcher version, build, Git details, runtime, MSIX package, location and NuGet packages.", "", null, null, "show"));
            Commands.Add(new ConsoleCommand("eula", COMMAND_TYPE.APPLICATION, "Displays all available EULAs and if they are accepted...", "", null, null, "list"));
            Commands.Add(new ConsoleCommand("user", COMMAND_TYPE.APPLICATION, "Displays user data", "", null, null, "show"));
            // Flagged IsSensitive because its arguments carry a password; diag below carries one
            // too and is flagged the same way.
            Commands.Add(new ConsoleCommand("login", COMMAND_TYPE.APPLICATION, "Login to backend servers (login -name \"name\" -password \"password\")", "", null, null, "list") { IsSensitive=true });
            Commands.Add(new ConsoleCommand("logout", COMMAND_TYPE.APPLICATION, "Log out current user", "", null, null, "list"));
            Commands.Add(new ConsoleCommand("services", COMMAND_TYPE.APPLICATION, "List status of all services", "", null, null, "show"));
            // Hands control back to the engine's launch flow through ExecuteContinue.
            Commands.Add(new ConsoleCommand("continue", COMMAND_TYPE.APPLICATION, "Continue with the launch process", "", null, null, "execute"));
            Commands.Add(new ConsoleCommand("diag", COMMAND_TYPE.APPLICATION, "Run diagnostics with required Developer credentials: -login \"<username>\" -password \"<password>\". Options: -repeat \"<count>\" -export \"pdf|xls|xlsx\"", "", null, null, "execute") { IsSensitive = true });
            // Both update commands default to a check-only run. ExecuteLUpdate and ExecuteMDUpdate
            // show how force, check and silent choose between checking and installing.
            Commands.Add(new ConsoleCommand("lupdate", COMMAND_TYPE.APPLICATION, "Check for new launcher and install (dev only). Options: -force true -silent true", "", null, null, "check"));
            Commands.Add(new ConsoleCommand("mdupdate", COMMAND_TYPE.APPLICATION, "Check for new medical device updates and install (dev only). Options: -force true -silent true", "", null, null, "check"));
        }

        /// <summary>
        /// Entry point for a parsed command. CommandLet is matched exactly and case-sensitively, so
        /// "Status" reaches the default branch. Each handler is awaited here, so its exceptions
        /// reach the catches below.
        /// </summary>
        public async Task ExecuteAppCommand(COMMAND_STRUCT cmd)
        {
            try
            {
                switch (cmd.CommandLet)
                {
                    case "status":
                        await ExecuteStatus(cmd);
                        break;
                    case "software":
                        // Prints the same launcher block that status prints, with the flag set to
                        // true.
                        _loggingManager.Clean("=== Software ===", ConsoleColor.Magenta);
                        _engine.PrintLauncherVersionInformation(true);
                        break;
                    case "sessions":
                        await ExecuteSessionsAsync(cmd);
                        break;
                    case "mdupdate":
                        await ExecuteMDUpdate(cmd);
                        break;
                    case "lupdate":
                        await ExecuteLUpdate(cmd);
                        break;
                    // ver and info only point users to status; they have no handler of their own.
                    case "ver":
                    case "info":
                        _loggingManager.Clean("The ver and info reports have been replaced by status.");
                        break;
                    case "eula":
                        await ExecuteEula(cmd);
                        break;
                    case "user":
                        await ExecuteUser(cmd);
                        break;
                    case "login":
                        await ExecuteLogin(cmd);
                        break;
                    case "logout":
                        await ExecuteLogout(cmd);
                        break;
                    case "services":
                        _loggingManager.Clean("=== Services ===", ConsoleColor.Magenta);
                        _loggingManager.Clean($"{"Service",-30}State");
                        // Lists every manager the engine returns, with names padded to 30
                        // characters. Each row is colored passed or failed by IsInitialized.
                        foreach (var service in _engine.GetServiceManagers())
                            _loggingManager.Clean($"{service.Name,-30}{(service.IsInitialized ? "Initialized" : "Not initialized")}", service.IsInitialized ? ConsoleReportColors.Passed : ConsoleReportColors.Failed);
                        break;
                    case "continue":
                        await ExecuteContinue(cmd);
                        break;
                    case "diag":
                        await ExecuteDiagnostics(cmd);
                        break;
                    default:
                        // Any other name, including a registered one without a case here, only
                        // gets a warning.
                        _loggingManager.Warning("Command " + cmd.CommandLet + " not implemented yet...");
                        break;
                }
            }
            catch (OperationCanceledException) when (_engine.IsStopping)
            {
            }
            catch (Exception ex)
            {
                // Reached by every exception except cancellation during engine shutdown, which the
                // filter above swallows silently. Cancellation while the engine is still running
                // is logged here too. Nothing is rethrown, so callers never see a handler failure.
                _loggingManager.Error($"Error executing \"{cmd.CommandLet}\"... ({ex.Message})", ex);
            }
        }


        /// <summary>
        /// Checks or installs the main application. With the defaults (check true, force false) it
        /// only compares versions and returns. With -force true it skips the comparison and
        /// installs through UpdateMainApp, then reads back the installed version.
        /// </summary>
        private async Task ExecuteMDUpdate(COMMAND_STRUCT cmd)
        {
            try
            {
                _loggingManager.Info("Attempting remote " + _launcherManager.MainAppName + " update or check...");

                // The parameter's position in Parameters picks its value in Args. The bounds check
                // skips a name that has no value at the same index.
                int forceIndex = cmd.Parameters.FindIndex(p => p.Equals("force", StringComparison.OrdinalIgnoreCase));
                bool force = false;
                if (forceIndex >= 0 && forceIndex < cmd.Args.Count)
                {
                    // bool.TryParse writes false when the text is not true or false in any case,
                    // so force needs an explicit true.
                    bool.TryParse(cmd.Args[forceIndex], out force);
                }

                int silentIndex = cmd.Parameters.FindIndex(p => p.Equals("silent", StringComparison.OrdinalIgnoreCase));
                // silent starts true, but a value that fails to parse, such as yes, turns it
                // false, because TryParse writes false on failure.
                bool silent = true;
                if (silentIndex >= 0 && silentIndex < cmd.Args.Count)
                {
                    bool.TryParse(cmd.Args[silentIndex], out silent);
                }

                int checkIndex = cmd.Parameters.FindIndex(p => p.Equals("check", StringComparison.OrdinalIgnoreCase));
                bool check = true;
                if (checkIndex >= 0 && checkIndex < cmd.Args.Count)
                {
                    bool.TryParse(cmd.Args[checkIndex], out check);
                }

                // Unlike the required lookups in the constructor, this lookup is null-checked, so
                // a missing update service ends the command with an error.
                var updateManager = _engine.GetSoftwareService<SoftwareUpdateManager>();
                if (updateManager == null)
                {
                    _loggingManager.Error("SoftwareUpdateManager service not available.");
                    return;
                }

                if (check && !force)
                {
                    // A missing version becomes 0.0.0, which the check below treats as not
                    // installed. A missing build mode falls back to the enum's default value.
                    Version CurrentMDVersion = _mainAppManager.GetCurrentMainAppVersion() ?? new Version(0, 0, 0);
                    BuildMode CurrentMDBuildMode = _mainAppManager.GetCurrentMainAppBuildMode().GetValueOrDefault();
                    // Asks the server for the latest medical device version, passing silent
                    // through to the query.
                    var result = await updateManager.GetRemoteSoftwareUpdateInfo(SoftwareType.MEDICAL_DEVICE, silent);
                    if (result.IsValid())
                    {
                        _loggingManager.Append("Server response is valid (Response message: " + result.Message + ")", AppendStatus.OK);

                        if (CurrentMDVersion == new Version(0, 0, 0))
                        {
                            _loggingManager.Clean("-> Installed Version     : Not Installed Yet");
                        }
                        else
                        {
                            _loggingManager.Clean($"-> Installed Version     : {CurrentMDVersion} {CurrentMDBuildMode}");
                        }
                        _loggingManager.Clean($"-> Latest Remote Version : {result.LatestVersion} {result.LatestBuildMode}");

                        // Example: a remote 2.1.0 against an installed 2.0.5 reports an update and
                        // returns without installing. An equal or older remote version reports up
                        // to date. When nothing is installed, 0.0.0 is lower than any real remote
                        // version.
                        if (result.LatestVersion > CurrentMDVersion)
                        {
                            _loggingManager.Warning("A new " + _launcherManager.MainAppName + " version is available, but installation will not run. Run 'mdupdate -force \"true\"' to Install the update.");
                            return;
                        }
                        else
                        {
                            _loggingManager.Info("Current " + _launcherManager.MainAppName + " version is up to date. No update is nessecary...");
                            return;
                        }
                    }
                    else
                    {
                        _loggingManager.Error("Failed to fetch latest remote version: " + result.Message);
                    }
                }

                if (force)
                {
                    _loggingManager.Info("Contacting remote server at " + _backendManager.GetCurrentURL(SERVICE_URLS.MAIN_APP_QUERY) + "...");
                    // Result checks run in this order: null, then ErrorOccured, then
                    // UpdateHasBeenInstalled. Only a completed install reaches the version refresh
                    // below.
                    var result = await updateManager.UpdateMainApp(false, null);
                    if (result == null)
                    {
                        _loggingManager.Error("Update check failed (null result).");
                        return;
                    }
                    if (result.ErrorOccured)
                    {
                        _loggingManager.Error("Updating " + _launcherManager.MainAppName + " failed: " + result.Message);
                        return;
                    }
                    if (!result.UpdateHasBeenInstalled)
                    {
                        _loggingManager.Warning("No " + _launcherManager.MainAppName + " was updated: " + result.Message);
                        return;
                    }

                    // Refresh local main app information after successful install
                    Version CurrentMDVersion = _mainAppManager.GetCurrentMainAppVersion() ?? new Version(0, 0, 0);
                    // Read again from the manager so the report shows what is now on disk, not the
                    // version returned by the update call.
                    BuildMode CurrentMDBuildMode = _mainAppManager.GetCurrentMainAppBuildMode().GetValueOrDefault();
                    // A result of 0.0.0 after a reported install means the manager found no
                    // version on the host, so this is logged as an error, not a success.
                    if (CurrentMDVersion == new Version(0, 0, 0))
                    {
                        _loggingManager.Error("Strange... installation went ok, but no new version found on host");
                        return;
                    }
                    _loggingManager.Append($"Newly Installed Version: {CurrentMDVersion} {CurrentMDBuildMode}", AppendStatus.OK);
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the version lookups and update calls so the command ends
                // with a message naming mdupdate.
                _loggingManager.Error("mdupdate failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Parses options the same way as mdupdate, but branches differently. Only check true with
        /// force false runs the check-only query. Every other combination, such as -check false or
        /// -force true, calls UpdateLauncher directly and may end the process.
        /// </summary>
        private async Task ExecuteLUpdate(COMMAND_STRUCT cmd)
        {
            try
            {
                _loggingManager.Info("Attempting remote Launcher update");

                // parse optional parameters
                int forceIndex = cmd.Parameters.FindIndex(p => p.Equals("force", StringComparison.OrdinalIgnoreCase));
                bool force = false;
                if (forceIndex >= 0 && forceIndex < cmd.Args.Count)
                {
                    bool.TryParse(cmd.Args[forceIndex], out force);
                }

                int silentIndex = cmd.Parameters.FindIndex(p => p.Equals("silent", StringComparison.OrdinalIgnoreCase));
                bool silent = true;
                if (silentIndex >= 0 && silentIndex < cmd.Args.Count)
                {
                    bool.TryParse(cmd.Args[silentIndex], out silent);
                }

                int checkIndex = cmd.Parameters.FindIndex(p => p.Equals("check", StringComparison.OrdinalIgnoreCase));
                bool check = true;
                if (checkIndex >= 0 && checkIndex < cmd.Args.Count)
                {
                    bool.TryParse(cmd.Args[checkIndex], out check);
                }

                var updateManager = _engine.GetSoftwareService<SoftwareUpdateManager>();
                if (updateManager == null)
                {
                    _loggingManager.Error("SoftwareUpdateManager service not available.");
                    return;
                }

                if (check && !force)
                {
                    // Queries the launcher entry on the server, with silent passed through as for
                    // mdupdate.
                    var result = await updateManager.GetRemoteSoftwareUpdateInfo(SoftwareType.LAUNCHER, silent);
                    if (result.IsValid())
                    {
                        _loggingManager.Append("Server response is valid (Response message: " + result.Message+ ")", AppendStatus.OK);
                        _loggingManager.Clean($"-> Installed Version     : {_launcherManager.version} {_launcherManager.buildMode}");
                        _loggingManager.Clean($"-> Latest Remote Version : {result.LatestVersion} {result.LatestBuildMode}");
                        // Compares against the launcher's own version field. A newer remote
                        // version only prints a hint naming -check false, which leads to the
                        // install branch.
                        if (result.LatestVersion > _launcherManager.version)
                        {
                            _loggingManager.Warning("A new launcher version is available, but installation will not run. Run 'lupdate -check \"false\"' to Install the update.");
                            return;
                        }
                        else
                        {
                            _loggingManager.Info("Current Launcher version is up to date. No update is nessecary...");
                            return;
                        }
                    }
                    else
                    {
                        _loggingManager.Error("Failed to fetch latest remote version (" + result.Message + ")");
                    }
                }
                else
                {
                    _loggingManager.Info("Contacting remote server at " + _backendManager.GetCurrentURL(SERVICE_URLS.LAUNCHER_APP_QUERY) + "...");
                    // Uses CancellationToken.None, so this update call is not tied to any engine
                    // or backend token.
                    var result = await updateManager.UpdateLauncher(silent, CancellationToken.None);
                    if (result == null)
                    {
                        _loggingManager.Error("Update check failed (null result).");
                        return;
                    }
                    else
                    {
                        // Prints both versions before the error and availability checks, so they
                        // appear whenever a result came back.
                        _loggingManager.Clean($"Installed Version: {_launcherManager.version} {_launcherManager.buildMode}");
                        _loggingManager.Clean($"Latest Remote Version: {result.NewVersion} {result.buildMode}");
                    }
                    if (result.ErrorOccured)
                    {
                        _loggingManager.Error("Updating the Launcher failed: " + result.Message);
                        return;
                    }
                    // Ordered checks: an error, no update available, or an update not marked for
                    // installation each return before any script is written.
                    if (!result.UpdateAvailable)
                    {
                        _loggingManager.Append("Current Launcher version is up to date. No update is nessecary...", AppendStatus.OK);
                        return;
                    }
                    if (!result.UpdateShallBeInstalled)
                    {
                        _loggingManager.Warning("Update found but not prepared for installation: " + result.Message);
                        return;
                    }
                    // The installer is a script carried in the result; a blank script returns
                    // here, so no empty file is written or started.
                    if (string.IsNullOrWhiteSpace(result.InstallationPowerShellScript))
                    {
                        _loggingManager.Error("Update prepared, but installer script is missing.");
                        return;
                    }

                    //OK to go!
                    // write the script to a temp .ps1 file and start it detached, then exit
                    string tempPs1 = Path.Combine(Path.GetTempPath(),$"bravitra_launcher_update_{Guid.NewGuid():N}.ps1");
                    // The GUID in the file name keeps repeated runs from overwriting each other's
                    // script in the temp folder. The write is awaited before PowerShell starts, so
                    // the file is complete.
                    await File.WriteAllTextAsync(tempPs1, result.InstallationPowerShellScript);
                    _loggingManager.Info("Launcher update prepared. Launching installer script: " + tempPs1);

                    try
                    {
                        // -NoProfile and -ExecutionPolicy Bypass let the script run without
                        // loading the user's profile and without the local execution policy
                        // getting in the way. UseShellExecute with a normal window starts it as
                        // its own visible process.
                        var psi = new ProcessStartInfo
                        {
                            FileName = "powershell",
                            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + tempPs1 + "\"",
                            UseShellExecute = true,
                            CreateNoWindow = false,
                            WindowStyle = ProcessWindowStyle.Normal
                        };

                        // Process.Start can return null without throwing. That case becomes an
                        // exception, so the catch below reports it and the launcher keeps running.
                        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Installer process did not start.");
                        // Written to session history before the exit, so the sessions report on a
                        // later run shows that an update was started.
                        _engine.GetRequiredSoftwareService<SessionHistory>()
                            .Record(SessionHistory.LauncherUpdateStarted, "Launcher installer started; restart requested.");
                        _loggingManager.Append("Installer script started. Exiting current process to allow installation.", AppendStatus.OK);
                        
                        // We started the installer, and we expect the installer to close the running Launcher
                        await Task.Delay(500);
                        // Ends the launcher with exit code 0 after a 500 ms pause; nothing after
                        // this line runs. The installer keeps running as a separate process.
                        System.Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        // If the start fails, the launcher stays open and the script file stays in
                        // the temp folder.
                        _loggingManager.Error("Failed to start installer script: " + ex.Message, ex);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _loggingManager.Error("lupdate failed: " + ex.Message, ex);
            }
        }


        /// <summary>
        /// Builds a TestSpecification from optional parameters and passes it to the diagnostics
        /// service. Unsupported or invalid values fall back to defaults with a warning instead of
        /// ending the command.
        /// </summary>
        private async Task ExecuteDiagnostics(COMMAND_STRUCT cmd)
        {
            TestSpecification testSpecification = new TestSpecification();
            // Export is set to NONE before parsing, so a missing or unknown -export value leaves
            // no export.
            testSpecification.export=ExportFormat.NONE;

            int exportIndex = cmd.Parameters.FindIndex(p => p.Equals("export", StringComparison.OrdinalIgnoreCase));
            if (exportIndex >= 0 && exportIndex < cmd.Args.Count)
            {
                // Null becomes an empty string, then the value is trimmed and lower-cased, so "
                // PDF " and "Excel" both match. An empty value reaches the default case.
                string exportParam = (cmd.Args[exportIndex] ?? "").Trim().ToLowerInvariant();
                switch (exportParam)
                {
                    case "pdf":
                        testSpecification.export = ExportFormat.PDF;
                        break;
                    case "xls":
                    case "xlsx":
                    case "excel":
                        // xls, xlsx and excel all produce the same XLSX format.
                        testSpecification.export = ExportFormat.XLSX;
                        break;
                    case "csv":
                        testSpecification.export=ExportFormat.CSV;
                        break;
                    case "none":
                    case "no":
                    case "false":
                        testSpecification.export = ExportFormat.NONE;
                        break;
                    default:
                        _loggingManager.Warning($"Unsupported diagnostics export type. Using NONE. Supported: none, pdf, xls, xlsx");
                        testSpecification.export = ExportFormat.NONE;
                        break;
                }
                _loggingManager.Trace($"Diagnostics export format: {testSpecification.export}");
            }


            int repeatIndex=cmd.Parameters.FindIndex(p => p.Equals("repeat", StringComparison.OrdinalIgnoreCase));
            if (repeatIndex>=0 && repeatIndex<cmd.Args.Count)
            {
                // Only whole numbers above zero are taken. 0, -3 or abc log a warning and leave
                // the specification's own repeatCount unchanged.
                if (int.TryParse(cmd.Args[repeatIndex], out int repeatCount) && repeatCount>0)
                {
                    testSpecification.repeatCount=repeatCount;
                    _loggingManager.Trace($"Diagnostics will be repeated {testSpecification.repeatCount} times.");
                }
                else
                {
                    _loggingManager.Warning("Diagnostics repeat count must be a positive integer. Using default of 1.");
                }
            }

            int loginNameIndex=cmd.Parameters.FindIndex(p => p.Equals("login", StringComparison.OrdinalIgnoreCase));
            if (loginNameIndex>=0 && loginNameIndex<cmd.Args.Count)
            {
                string loginName=cmd.Args[loginNameIndex];
                // The login name is stored without logging, unlike the other options.
                testSpecification.loginName=loginName;
            }

            int passwordIndex=cmd.Parameters.FindIndex(p => p.Equals("password", StringComparison.OrdinalIgnoreCase));
            if (passwordIndex>=0 && passwordIndex<cmd.Args.Count)
            {
                string password=cmd.Args[passwordIndex];
                testSpecification.loginPassword=password;
                // Only the fact that a password was given is traced, never its value.
                _loggingManager.Trace("Diagnostics will use provided password.");
            }

            int testAllUserModesIndex=cmd.Parameters.FindIndex(p => p.Equals("usermodes", StringComparison.OrdinalIgnoreCase));
            if (testAllUserModesIndex>=0 && testAllUserModesIndex<cmd.Args.Count)
            {
                // An unparsable value logs a warning and leaves TestAllUserMode at its default.
                if (bool.TryParse(cmd.Args[testAllUserModesIndex], out bool testAllUserModes))
                {
                    testSpecification.TestAllUserMode=testAllUserModes;
                    _loggingManager.Trace($"Diagnostics will test all user modes: {testSpecification.TestAllUserMode}");
                }
                else
                {
                    _loggingManager.Warning("Invalid diagnostics usermodes value. Using default of false.");
                }
            }

            int testNetworkIndex = cmd.Parameters.FindIndex(p => p.Equals("environments", StringComparison.OrdinalIgnoreCase));
            if (testNetworkIndex >= 0 && testNetworkIndex < cmd.Args.Count)
            {
                if (bool.TryParse(cmd.Args[testNetworkIndex], out bool testNetwork))
                {
                    // The environments parameter sets TestAllServiceEnvironment; the local
                    // variable is named testNetwork, but it holds that flag.
                    testSpecification.TestAllServiceEnvironment = testNetwork;
                    _loggingManager.Trace($"Diagnostics will test environments: {testSpecification.TestAllServiceEnvironment}");
                }
                else
                {
                    _loggingManager.Warning("Invalid diagnostics environments value. Using default of false.");
                }

            }

            try
            {
                // The password stays in the specification only while Start runs; the finally block
                // clears it.
                await _diagnostics.Start(testSpecification);
            }
            finally
            {
                // Runs even when Start throws. The password is blanked in the specification and in
                // the command's argument list, so neither object still holds it after diagnostics
                // ends.
                testSpecification.loginPassword = string.Empty;
                if (passwordIndex >= 0 && passwordIndex < cmd.Args.Count)
                {
                    cmd.Args[passwordIndex] = string.Empty;
                }

            }
        }

        private async Task ExecuteContinue(COMMAND_STRUCT cmd)
        {
            _loggingManager.Append("Continuing launch process as per user command...", AppendStatus.OK);
            // Hands control back to the engine's launch flow; this handler does nothing else
            // besides the log line.
            await _engine.TriggerDeveloperContinueAsync();
            await Task.CompletedTask;
        }

        private async Task ExecuteUser(COMMAND_STRUCT cmd)
        {
            // Prints only for a bare user command, or for exactly one parameter show with the
            // value true. Anything else, such as -show false, prints nothing.
            if ((cmd.Parameters.Count == 0) || (cmd.Parameters.Count == 1 && !string.IsNullOrEmpty(cmd.Parameters[0]) && cmd.Parameters[0]=="show" && cmd.Args.Count==1 && cmd.Args[0]=="true"))
            {
                PrintCurrentUser();
            }

            await Task.CompletedTask;
        }

        private async Task ExecuteLogout(COMMAND_STRUCT cmd)
        {
            // Without a user service or a signed-in user, this only warns and changes nothing.
            if (_user != null && _user.IsLoggedIn())
            {
                // The name is read before Logout, so the confirmation can still show it after the
                // session ends.
                string loggedOutUser = _user.UserName;
                _user.Logout();
                _loggingManager.Append("User '" + loggedOutUser + "' logged out successfully.", AppendStatus.OK);
            }
            else
            {
                _loggingManager.Warning("No user is currently logged in.");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Works in two modes. With no parameters, or -list true, it reports the session state.
        /// Otherwise it signs in, but only when both -name and -password are present.
        /// </summary>
        private async Task ExecuteLogin(COMMAND_STRUCT cmd)
        {
            if (cmd.Parameters.Count == 0 || (cmd.Parameters.Count==1 && !string.IsNullOrEmpty(cmd.Parameters[0]) && cmd.Parameters[0]=="list" && cmd.Args[0]=="true"))
            {
                if (_user != null)
                {
                    if (_user.IsLoggedIn())
                    {
                        _loggingManager.Append("User is currently logged in as '" + _user.UserName + "'.", AppendStatus.OK);
                    }
                    else
                    {
                        _loggingManager.Info("User is not logged in.");
                    }
                }
                else
                {
                    _loggingManager.Error("UserManager service is not available.");
                }
            }
            else
            {
                // Names are lower-cased before matching, so -Name and -NAME also match. If either
                // index stays -1, no sign-in is tried and nothing is logged.
                int IndexName = cmd.Parameters.FindIndex(p => p.ToLower() == "name");
                int IndexPassword = cmd.Parameters.FindIndex(p => p.ToLower() == "password");

                if (IndexName >=0 && IndexPassword >=0)
                {
                    string username = cmd.Args[IndexName];
                    string password = cmd.Args[IndexPassword];

                    // Perform login
                    var result = await _loginManager.SignInAsync(username, password,false);
                    // On failure the log shows the user name and the error message, but never the
                    // password.
                    if (result.Status==LoginFlowStatus.Success)
                    {
                        _loggingManager.Info("User logged in via the Console.");
                    }
                    else
                    {
                        _loggingManager.Error($"User '{username}' login failed: {result.ErrorMessage}");
                    }
                }
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Writes the running launcher block, a table of installed main app versions, and then,
        /// depending on the options, package lists and install history.
        /// </summary>
        private async Task PrintSoftwareStatusAsync(StatusReportOptions options)
        {
            _loggingManager.Clean("=== Running launcher ===", ConsoleColor.Magenta);
            _engine.PrintLauncherVersionInformation(options.Packages);

            // Refreshes before reading, so the table reflects installations currently found rather
            // than an earlier scan.
            _mainAppManager.RefreshVersions();
            var current=_mainAppManager.GetCurrentMainApp();
            // Sorts newest version first, then by build mode, then by path ignoring case. Example:
            // 3.1.0 lists before 3.0.2, and two 3.0.2 builds follow build-mode order.
            var installed=_mainAppManager.availableVersions.OrderByDescending(app=>app.Version).ThenBy(app=>app.BuildMode).ThenBy(app=>app.executablePath,StringComparer.OrdinalIgnoreCase).ToList();

            _loggingManager.Clean("");
            _loggingManager.Clean("=== Installed " + _launcherManager.MainAppName + " versions ===", ConsoleColor.Magenta);
            _loggingManager.Clean($"Current user mode: {_user._userMode}", ConsoleReportColors.User(_user.IsLoggedIn(),_user._userMode));
            if(installed.Count==0)_loggingManager.Clean("No Main App installations were discovered.",ConsoleColor.Gray);
            else
            {
                _loggingManager.Clean($"{"Version",-18}{"Build",-10}{"Installed (UTC)",-23}Status");
                foreach(var app in installed)
                {
                    var flags=new List<string>();
                    // Auto launch marks the entry the manager reports as current, and Selected
                    // shows the stored choice. One row can carry both flags, either one, or
                    // neither.
                    if(app==current)flags.Add("Auto launch");
                    if(app.isSelected)flags.Add("Selected");
                    // Flags builds the current user mode may not use; the row is still listed.
                    if(!UserModePolicy.CanUseBuild(_user._userMode,app.BuildMode))flags.Add("Not allowed in this mode");
                    // executablePath holds the path without an extension, so .exe is appended here
                    // and in the executable line below.
                    bool executableExists=File.Exists(app.executablePath+".exe");
                    flags.Add(executableExists ? "EXE present" : "Missing EXE");
                    // DateTime.MinValue means no install time is known, so "-" is shown.
                    string date=app.InstalledUtc==DateTime.MinValue ? "-" : app.InstalledUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    // Rows whose executable is missing are red; all other rows take the color of
                    // their build mode.
                    _loggingManager.Clean($"{app.Version,-18}{app.BuildMode,-10}{date,-23}{string.Join(", ",flags)}",executableExists ? ConsoleReportColors.Build(app.BuildMode) : ConsoleColor.Red);
                    _loggingManager.Clean("  Executable: "+app.executablePath+".exe");
                }
                _loggingManager.Clean("Auto launch = latest eligible runnable version; Selected = stored version selection.");
            }
            // Shown even when installations exist, for example when none are allowed in the
            // current mode or none has its executable.
            if(current==null)_loggingManager.Clean("No installed version is currently eligible for automatic launch.",ConsoleColor.Gray);
            if(options.Packages)
            {
                foreach(var app in installed)
                {
                    _loggingManager.Clean("");
                    // Reads package data from the .deps.json file next to each executable, using
                    // the same path base as the .exe check.
                    SoftwareVersionOutput.WritePackages(line=>_loggingManager.Clean(line),$"{_launcherManager.MainAppName} {app.Version} {app.BuildMode}",NuGetPackageInventory.Read(app.executablePath+".deps.json"));
                }
            }
            if(options.History)
            {
                _loggingManager.Clean("");
                _loggingManager.Clean("=== Installation history (not proof of a current installation) ===",ConsoleColor.Magenta);
                _loggingManager.Clean($"{"Application",-30}{"Version",-18}{"Build",-10}Installed (UTC)");
                // Each history entry holds version, build and install time as Item1 to Item3, and
                // is listed newest first by Item3.
                var launcherHistory=await _launcherManager.GetInstallHistoryAsync();
                foreach(var entry in launcherHistory.OrderByDescending(entry=>entry.Item3))_loggingManager.Clean($"{_launcherManager.Name,-30}{entry.Item1,-18}{entry.Item2,-10}{entry.Item3:yyyy-MM-dd HH:mm:ss}",ConsoleReportColors.Build(entry.Item2));
                var mainHistory=await _mainAppManager.GetInstallHistoryAsync();
                foreach(var entry in mainHistory.OrderByDescending(entry=>entry.Item3))_loggingManager.Clean($"{_launcherManager.MainAppName,-30}{entry.Item1,-18}{entry.Item2,-10}{entry.Item3:yyyy-MM-dd HH:mm:ss}",ConsoleReportColors.Build(entry.Item2));
                // The empty message appears only when both the launcher and main app histories are
                // empty.
                if(launcherHistory.Count==0&&mainHistory.Count==0)_loggingManager.Clean("No installation history is recorded.");
            }
        }

        private async Task ExecuteEula(COMMAND_STRUCT cmd)
        {
            // EulaReportRequest decides between list, display and anything else from the parallel
            // parameter and value lists.
            EulaReportRequest request=EulaReportRequest.Parse(cmd.Parameters,cmd.Args);
            var subject = _user.IsLoggedIn() ? _user.Subject : "";  // display acceptance for the signed-in user only

            if (request.Action==EulaReportAction.List)
            {
                // List reuses the table from the status report, so both outputs stay identical.
                await PrintEulaTableAsync();
                return;
            }

            if (request.Action==EulaReportAction.Display)
            {
                string target=request.Target;
                LicenseManager.EulaItem item;

                // A blank value, true or latest (in any case) shows the newest known EULA. Any
                // other text is used as a version, for example -display "1.2.3". If several items
                // share that version, the first one returned is shown.
                if (string.IsNullOrWhiteSpace(target) || target.Equals("true", StringComparison.OrdinalIgnoreCase) || target.Equals("latest", StringComparison.OrdinalIgnoreCase))
                {
                    item = await _licenseManager.GetLatestKnownEulaItemAsync();
                    if (item == null)
                    {
                        _loggingManager.Warning("No latest EULA found.");
                        return;
                    }
                }
                else
                {
                    var items = await _licenseManager.GetEulaItemsByVersionAsync(target);
                    item = items.FirstOrDefault();
                    if (item == null)
                    {
                        _loggingManager.Warning("EULA with version \"" + target + "\" not found.");
                        return;
                    }
                }



                // ---- header / metadata ----
                _loggingManager.Clean("=== EULA " + (item.VersionString ?? "-") + " ===", ConsoleColor.Magenta);
                // Dates are converted to UTC and cut to the minute; a missing value prints "-".
                _loggingManager.Clean("Effective Date (UTC): " + (item.EffectiveDateUtc?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") ?? "-"));
                _loggingManager.Clean("File Name: " + (item.FileName ?? "-"));
                _loggingManager.Clean("Hash: " + item.Hash);  // gives the user a quick integrity fingerprint
                // Null when nobody is signed in, so the line below reads n/a instead of no.
                bool? acceptedByYou = (!string.IsNullOrWhiteSpace(subject)) ? item.IsAcceptedBy(subject) : null;

                // While signed out, subject is an empty string; the acceptance line then depends
                // on what GetLastAcceptedUtc returns for it.
                DateTime? lastAccepted = item.GetLastAcceptedUtc(subject);
                
                _loggingManager.Clean("Accepted by current subject: " + ((acceptedByYou==true)? "yes" : ((acceptedByYou==false)?"no":"n/a") ), ConsoleReportColors.Acceptance(acceptedByYou));
                _loggingManager.Clean("Accepted UTC: " + (lastAccepted?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm") ?? "-"));

                // ---- who accepted it (subject --> UTC) ----
                var signers = item.Acceptances
                                        .OrderBy(a => string.Equals(a.Subject, "machine", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                                        .ThenBy(a => a.Subject, StringComparer.OrdinalIgnoreCase)
                                        .ToList();
                // The list above puts a subject named machine (any case) first, then the rest
                // alphabetically ignoring case, for example machine, user-a, User-b.
                if (signers.Count > 0)
                {
                    _loggingManager.Clean("Accepted by (subject -> UTC):", ConsoleColor.Magenta);
                    foreach (var a in signers)
                    {
                        _loggingManager.Clean($" - {a.Subject} -> {a.AcceptedUtc.ToUniversalTime():yyyy-MM-dd HH:mm}");
                    }
                }

                // ---- the EULA text itself, indented ----
                _loggingManager.Clean("EULA Text:", ConsoleColor.Magenta);
                _loggingManager.Clean("--------------------------------------------------");
                // Each text line is prefixed with a tab, so the document stands apart from the
                // dashed frame.
                foreach (string line in item.FullTextLines)
                {
                    _loggingManager.Clean("\t" + line);
                }
                _loggingManager.Clean("--------------------------------------------------");

                return;
            }

            // ----- unknown subcommand or missing parameters: show usage -----
            _loggingManager.Clean("Usage:", ConsoleColor.Magenta);
            // Reached only when the request is neither list nor display.
            _loggingManager.Clean("  eula                 (lists all EULAs)");
            _loggingManager.Clean("  eula -display true   (shows latest EULA)");
            _loggingManager.Clean("  eula -display \"1.2.3\" (shows specific version)");

            await Task.CompletedTask;
        }



        /// <summary>
        /// A parse failure prints the options' usage text instead of a partial report.
        /// </summary>
        private async Task ExecuteStatus(COMMAND_STRUCT cmd)
        {
            StatusReportOptions options;
            if(!StatusReportOptions.TryParse(cmd.Parameters,cmd.Args,out options))
            {
                _loggingManager.Clean(StatusReportOptions.Usage,ConsoleColor.Magenta);
                return;
            }
            await PrintStatusAsync(options);
        }

        /// <summary>
        /// Lists summaries of previous launcher logs and, when an export format is given, writes
        /// them to a PDF or XLSX file in a SessionReports folder and opens it.
        /// </summary>
        private async Task ExecuteSessionsAsync(COMMAND_STRUCT cmd)
        {
            // format stays null when no export is requested, and all is set by -all. A parse
            // failure prints usage and returns.
            if(!SessionReportOptions.TryParse(cmd.Parameters,cmd.Args,out string format,out bool all))
            {
                _loggingManager.Clean("Usage: sessions [-all] [-export \"pdf|xls|xlsx\"] (default: 20 newest previous logs; xls exports an .xlsx workbook)");
                return;
            }
            var sessions=_engine.GetRequiredSoftwareService<SessionHistory>();
            // The log path and file listing run through Task.Run, so file system work does not
            // block the caller.
            string currentPath=await Task.Run(()=>_fileManager.GetLogFilePath());
            // The current log's path is passed in so the listing can leave it out.
            string[] paths=await Task.Run(()=>sessions.GetLogPaths(currentPath,all));
            _loggingManager.Clean($"=== Previous launcher logs: {paths.Length} (newest first; current excluded) ===",ConsoleColor.Magenta);
            // GetLogPaths applies the same limit when all is not set.
            if(!all)_loggingManager.Clean($"Limited to the {SessionHistory.DefaultLogLimit} most recent logs. Use sessions -all to include all previous logs.");
            _loggingManager.Clean("Timestamps are as recorded in the source logs. Legacy summaries are best-effort.");
            var reports=new List<SessionHistory.LogSummary>();
            for(int index=0; index<paths.Length; index++)
            {
                // Stop checks run before and after each read, so shutdown ends the report between
                // files without starting new work.
                if(_engine.IsStopping)return;
                _loggingManager.Clean($"[{index + 1}/{paths.Length}] Reading {Path.GetFileName(paths[index])}...", ConsoleColor.Cyan);
                var report=await Task.Run(()=>SessionHistory.ReadLogAsync(paths[index]));
                if(_engine.IsStopping)return;
                // Summaries are kept only when exporting; otherwise each one is printed and
                // dropped.
                if(format!=null)reports.Add(report);
                if(report.IsLegacy)_loggingManager.Clean("  Legacy log: only recorded messages can be shown; start attempts do not prove success.",ConsoleColor.DarkGray);
                // Error entries print red and all other entries gray.
                foreach(var entry in report.Entries)_loggingManager.Clean($"  {entry.Time} | {entry.Kind} | {entry.Message}",entry.IsError?ConsoleColor.Red:ConsoleColor.Gray);
                if(report.Entries.Count==0)_loggingManager.Clean("  No recognized session events or errors found.",ConsoleColor.DarkGray);
                if(report.Warning!=null)_loggingManager.Clean("  "+report.Warning,ConsoleColor.Gray);
                _loggingManager.Clean("");
                // Yields once per log so other pending work can run between files.
                await Task.Yield();
            }
            if(paths.Length==0)_loggingManager.Clean("No previous launcher logs found.");
            // Without an export format, or once the engine is stopping, the report ends after
            // printing.
            if(format==null||_engine.IsStopping)return;
            string directory=Path.Combine(sessions.FolderPath,"SessionReports");
            // XLS and XLSX are both exported as real .xlsx workbooks.
            string extension=format=="pdf"?"pdf":"xlsx";
            // The local-time stamp uses dots instead of colons so it is valid in a file name, and
            // the GUID keeps two exports from the same second apart.
            string path=Path.Combine(directory,$"Sessions {DateTime.Now:yyyy-MM-dd HH.mm.ss} {Guid.NewGuid():N}.{extension}");
            // The PDF font resolver is set up only for PDF output, before the export runs.
            if(format=="pdf")Diagnostics.EnsurePdfFontResolver();
            await Task.Run(()=>SessionReportExporter.Export(reports,path,format));
            _loggingManager.Clean("Sessions exported to: "+path);
            try
            {
                // Opens the file with the system's default program through the shell. Failure only
                // warns, because the report is already saved.
                using var process=Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
            }
            catch(Exception exception)
            {
                _loggingManager.Warning("Report was saved but could not be opened: "+exception.Message);
            }
        }

        /// <summary>
        /// Runs the status sections in order: software, user, connectivity and EULA, then a summary
        /// built from values collected along the way.
        /// </summary>
        private async Task PrintStatusAsync(StatusReportOptions options)
        {
            // Stops before any output when the engine is already shutting down.
            if(_engine.IsStopping)return;
            await PrintSoftwareStatusAsync(options);
            PrintCurrentUser();

            // The environment and token are read once, so every connectivity result belongs to the
            // same environment even if it changes during the checks.
            var environment = _backendManager.Environment;
            var ct = _backendManager.CancelToken;
            _loggingManager.Clean("");
            _loggingManager.Clean($"=== Connectivity - {environment} (F5 checks) ===", ConsoleColor.Magenta);

            // Both checks start before either is awaited, so they run at the same time.
            var internetTask = _backendManager.IsInternetAvailableAsync(ct: ct);
            var endpointTask = _backendManager.CheckEndpointHealthAsync(environment, ct);
            try
            {
                // WhenAll throws if either check fails; the catch below only decides whether to go
                // on.
                await Task.WhenAll(internetTask, endpointTask);
            }
            catch (Exception)
            {
                // Cancellation or engine shutdown ends the report silently. Any other failure adds
                // a note and continues with partial results.
                if (_engine.IsStopping || ct.IsCancellationRequested)
                {
                    return;
                }
                _loggingManager.Clean("Some connectivity checks could not complete; unavailable results are shown below.", ConsoleColor.Gray);
            }
            // Results are read only from tasks that completed successfully, so a failed check
            // becomes null and is formatted as unavailable rather than false.
            bool? internet = internetTask.IsCompletedSuccessfully ? internetTask.Result : null;
            var endpoints = endpointTask.IsCompletedSuccessfully ? endpointTask.Result : null;
            var connectivity=ConsoleStatusFormatting.Connectivity(internet,endpoints);
            _loggingManager.Clean(connectivity,ConsoleReportColors.Connectivity(internet,endpoints));
            if(endpoints!=null)
            {
                foreach(var endpoint in endpoints)_loggingManager.Clean($"{endpoint.Name,-30}: {endpoint.Summary}",ConsoleReportColors.Endpoint(endpoint));
            }
            _loggingManager.Clean($"Checked: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
            _loggingManager.Clean("Responding includes restricted HTTP responses; it does not verify sign-in or API functionality.");
            _loggingManager.Clean("Downloads probes the diagnostic file, not a release package.");

            // The EULA section returns its status line and color, which the summary repeats.
            var eulaStatus=await PrintEulaTableAsync();
            if(_engine.IsStopping)return;
            var current=_mainAppManager.GetCurrentMainApp();
            // Uses the auto-launch candidate's executable folder, or its installation folder if no
            // folder can be read from that path. Without a candidate it falls back to the PROD
            // channel folder.
            string directory=current!=null ? (Path.GetDirectoryName(current.executablePath+".exe")??current.InstallationFolder) : _fileManager.GetMainAppChannelFolder(BuildMode.PROD);

            // If the backend environment changed during the checks, the summary notes which
            // environment was actually tested and asks for a rerun.
            if(_backendManager.Environment!=environment)connectivity+=$" (checked {environment}; environment changed to {_backendManager.Environment}, rerun status)";
            _loggingManager.Clean("");
            _loggingManager.Clean("=== Overall status summary ===", ConsoleColor.Magenta);
            _loggingManager.Clean($"Launcher: {_launcherManager.version} {ConsoleStatusFormatting.BuildName(_launcherManager.buildMode)}",ConsoleReportColors.Build(_launcherManager.buildMode));
            // Every installed version is passed with a flag telling whether its .exe exists; the
            // formatter returns the lines and marks which are runnable.
            var versions=ConsoleStatusFormatting.MainVersionLines(_mainAppManager.availableVersions.Select(app=>(app.Version,app.BuildMode,File.Exists(app.executablePath + ".exe"))));
            // The first line carries the "Main App: " label and later lines are indented by ten
            // spaces to align. Lines that are not runnable print gray.
            for(int index=0;index<versions.Count;index++)_loggingManager.Clean((index==0 ? "Main App: " : "          ")+versions[index].Line,versions[index].IsRunnable ? ConsoleReportColors.Build(versions[index].Build) : ConsoleColor.Gray);
            _loggingManager.Clean("Main App directory: " + directory + (current==null ? " (Prod root; no automatic launch candidate)" : ""));
            // Gray replaces the connectivity color when the environment changed, because the
            // results no longer match the current environment.
            _loggingManager.Clean("Connectivity: " + connectivity,_backendManager.Environment==environment ? ConsoleReportColors.Connectivity(internet,endpoints) : ConsoleColor.Gray);
            _loggingManager.Clean("User: " + ConsoleStatusFormatting.User(_user.IsLoggedIn(),_user.UserName,_user._userMode), ConsoleReportColors.User(_user.IsLoggedIn(), _user._userMode));
            _loggingManager.Clean("EULA: "+eulaStatus.text, eulaStatus.color);
        }

        /// <summary>
        /// A signed-out user gets only the summary line and the backend environment; the detail
        /// lines need a session.
        /// </summary>
        private void PrintCurrentUser()
        {
            _loggingManager.Clean("");
            _loggingManager.Clean("=== Current user ===", ConsoleColor.Magenta);
            _loggingManager.Clean(ConsoleStatusFormatting.User(_user.IsLoggedIn(), _user.UserName, _user._userMode));
            _loggingManager.Clean($"Backend environment: {_backendManager.Environment}");
            if (!_user.IsLoggedIn())
            {
                return;
            }

            _loggingManager.Clean("Name: " + _user.FullName);
            _loggingManager.Clean("Email: " + _user.Email);
            _loggingManager.Clean($"Maximum allowed mode: {_user.MaximumAllowedMode}");
            _loggingManager.Clean("Roles: " + string.Join(", ", _user.RealmRoles));
            // ExpiresAt is shown as its UTC value, to the second.
            _loggingManager.Clean($"Session expires (UTC): {_user.ExpiresAt.UtcDateTime:yyyy-MM-dd HH:mm:ss}");
        }

        /// <summary>
        /// Prints the EULA table and the policy line, and returns that line's text and color for
        /// the status summary. Failures other than cancellation become a gray "unavailable" result
        /// instead of an exception.
        /// </summary>
        private async Task<(string text,ConsoleColor color)> PrintEulaTableAsync()
        {
            _loggingManager.Clean("");
            _loggingManager.Clean("=== EULAs ===",ConsoleColor.Magenta);

            // The subject is taken before any await, so a user change during the checks can be
            // detected below.
            string subject=_user.IsLoggedIn() ? _user.Subject : null;
            try
            {
                // Runs the latest-EULA policy check with the backend's cancellation token, so
                // backend cancellation reaches the catch below.
                var check=await _licenseManager.CheckLatestEulaAsync(null,_backendManager.CancelToken);
                // Offline-safe: reads local EULA documents also when the backend is unavailable.
                var items=await _licenseManager.GetEulaItemsByVersionAsync(null,true);
                // Compares the subject again after the awaits. If another user signed in or out
                // meanwhile, acceptance is hidden and the policy line is replaced.
                bool sameUser=subject==(_user.IsLoggedIn()?_user.Subject:null);
                // Local-only: status does not claim successful sign-in or tenant authorization.
                bool canShowAcceptance=sameUser&&!string.IsNullOrWhiteSpace(subject);
                if(items.Count == 0)_loggingManager.Clean("No local EULA documents found.",ConsoleColor.DarkGray);
                else
                {
                    _loggingManager.Clean("Acceptance below is for the current signed-in user (n/a when unavailable).");
                    _loggingManager.Clean($"{"Version",-12}{"Effective (UTC)",-18}{"Accepted",-10}{"Accepted UTC",-22}{"File",-30}Hash");
                    // Sorts newest version first, with a missing version treated as 0.0, then by
                    // effective date, newest first, with a missing date treated as
                    // DateTime.MinValue.
                    foreach(var item in items.OrderByDescending(item=>item.VersionObj??new Version(0,0)).ThenByDescending(item=>item.EffectiveDateUtc??DateTime.MinValue))
                    {
                        string accepted=!canShowAcceptance ? "n/a" : item.IsAcceptedBy(subject) ? "yes" : "no";
                        var lastAccepted=canShowAcceptance ? item.GetLastAcceptedUtc(subject) : null;
                        string acceptedAt=lastAccepted?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm")??"-";
                        var effective=item.EffectiveDateUtc?.ToUniversalTime().ToString("yyyy-MM-dd")??"-";
                        // Shows at most the first 12 characters of the hash. A 64-character hash
                        // shows its first 12, a 5-character hash shows in full, and an empty one
                        // shows "-".
                        string hash=string.IsNullOrEmpty(item.Hash)?"-":item.Hash[..Math.Min(12,item.Hash.Length)];
                        _loggingManager.Clean($"{item.VersionString ?? "-",-12}{effective,-18}{accepted,-10}{acceptedAt,-22}{item.FileName ?? "-",-30}{hash}",ConsoleReportColors.Acceptance(canShowAcceptance?item.IsAcceptedBy(subject):null));
                    }
                }
                // Uses the check's status and message only while the same user is signed in;
                // otherwise it asks for a rerun.
                string policy=sameUser ? $"{check.Status}: {check.Message}" : "User changed during the EULA check; rerun status.";
                ConsoleColor color=sameUser ? ConsoleReportColors.Eula(check.Status.ToString()) : ConsoleColor.Gray;
                _loggingManager.Clean(policy,color);
                return (policy,color);
            }
            catch(OperationCanceledException)
            {
                // Cancellation is rethrown rather than reported as unavailable, so it ends the
                // status report and reaches ExecuteAppCommand.
                throw;
            }
            catch(Exception exception)
            {
                // Only the exception's type name goes into the text, and that text is also
                // returned for the summary line.
                string unavailable="EULA status unavailable ("+exception.GetType().Name+"); documents or acceptance records could not be checked.";
                _loggingManager.Clean(unavailable,ConsoleColor.Gray);
                return (unavailable,ConsoleColor.Gray);
            }
        }
    }



  
}
