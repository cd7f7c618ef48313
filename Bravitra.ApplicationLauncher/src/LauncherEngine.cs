/*
 * Runs the launcher's startup sequence and hands control to the main application. CreateAsync
 * constructs the service managers and registers each one in a SoftwareService lookup. Start then
 * fills a queue of CurrentExecutionState steps based on the launcher mode, and executeNextInQueue
 * runs them in order until one returns false or a stop is requested. Several steps wait on
 * TaskCompletionSource gates, which UI callbacks such as login, password update and developer
 * continue complete. Steps that end the launch call OnApplicationExit, which runs an exit-specific
 * action and then Stop; Stop cancels the shared token, releases the gates and tears down the
 * console and window. After login, a per-account Beta preference is chosen and later steers the
 * main-application update.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Bravitra.ApplicationLauncher.Managers;
using Bravitra.ApplicationLauncher.UI;
using Bravitra.Console.WinUI;
using Bravitra.Logging;
using Bravitra.Logging.Configuration;
using Bravitra.Logging.Shared;
using Bravitra.Utilities.ConfigurationManager;
using Bravitra.Utilities.SoftwareService;
using Bravitra.UIFramework;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace Bravitra.ApplicationLauncher
{
    public partial class LauncherEngine
    {
        /// <summary>
        /// Maps configuration identifiers to the key strings stored in config.xml.
        /// InitializeConfigurations looks up UPDATE_POLICY here; indexing an identifier that has no
        /// entry would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<AVAILABLE_CONFIGURATIONS, string> ConfigurationKeys = new()
        {
            { AVAILABLE_CONFIGURATIONS.DEVELOPER_MODE, "KEY Developer Mode" },
            { AVAILABLE_CONFIGURATIONS.UPDATE_POLICY, "KEY Update Policy" },
            { AVAILABLE_CONFIGURATIONS.ALLOW_LAUNCHER_BETA, "JoinBeta" }
        };
        private static readonly bool START_APP_ANONYMOUS_PIPE = true;
        /*Global properties*/
        private StarConsole? _console = null;
        /// <summary>
        /// Sits between the logging manager and the console so that log entries reach the console.
        /// Stop, HandleUserExitAsync and OnApplicationExit call Detach on it before tearing
        /// anything down.
        /// </summary>
        private DiagnosticConsoleFilter? _consoleOutput = null;
        /// <summary>
        /// Holds the managers in creation order for GetServiceManagers. The configuration manager
        /// and Diagnostics are registered as services but never added to this list.
        /// </summary>
        List<IServiceManager> _services = new List<IServiceManager>();

        private LauncherDetailsManager? _launcherManager = null;
        private LicenseManager? _licenseManager = null;
        private FileSystemManager? _fileSystemManager = null;
        private BackEndServiceManager? _backendManager = null;
        private MainAppDetailManager? _mainAppVersionManager = null;
        public SoftwareUpdateManager? _updateManager { get; set; } = null; //public because engine gets UI commands
        public LoginManager? _loginManager { get; set; } = null; //public because engine gets UI commands
        private UserManager? _userManager = null;
        private Diagnostics? _diagnostics = null;
        private SoftwareService? _softwareService = null;
        private ConfigurationManager? _configs = null;
        /// <summary>
        /// Captures the dispatcher of the thread that constructs the engine. Stop uses it to
        /// re-post itself to that thread. If construction ran on a thread without a dispatcher, the
        /// value is null and Stop runs inline.
        /// </summary>
        private readonly DispatcherQueue? _uiDispatcher = DispatcherQueue.GetForCurrentThread();
        
        private StarLoggingManager? _loggingManager = null;

        private ConsoleCommandInterpreter? interpreter = null;

        /// <summary>
        /// Filled by Start and drained front to back by executeNextInQueue. Steps left in it when
        /// the loop breaks are simply never run.
        /// </summary>
        Queue<CurrentExecutionState> ExecutionProcess = new Queue<CurrentExecutionState>();

        /// <summary>
        /// Set through SetOpenLogFileOnExit. When true, Stop writes the in-memory log lines to
        /// LauncherTempLog.txt in the LOGS folder and opens that file with the shell.
        /// </summary>
        bool openLogFileOnExit = false;

        // Window wrappers
        private LauncherWindow? _launcherWindow;
        /// <summary>
        /// Throws until InitializeWindow has run, which happens inside InitializeServicesAsync
        /// during the INITIALIZATION step. Code that can run earlier uses _launcherWindow with null
        /// checks instead.
        /// </summary>
        private LauncherWindow _window => _launcherWindow ?? throw new InvalidOperationException("Launcher window has not been initialized.");
        /// <summary>
        /// Set by executeProcessStep before each step runs. The dev hotkey handler and
        /// HandleDeveloperContinue read it to decide whether the hotkey is allowed and which gate
        /// to release.
        /// </summary>
        private CurrentExecutionState _currentUiState;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private ExitResult _exitResult = new ExitResult();
        /// <summary>
        /// True from the first accepted F5 press until HandleDeveloperContinue or the init gate
        /// clears it. While true, the DEVELOPER_SETTINGS step shows its page, and it is a
        /// precondition for the F5 version and install methods.
        /// </summary>
        private bool _devHotkeyActive = false;
        /// <summary>
        /// Holds 0 or 1. Stop swaps it to 1 with Interlocked.Exchange so that its teardown body
        /// runs only once, even if Stop is called from several callbacks.
        /// </summary>
        private int _stopRequested;
        /// <summary>
        /// Becomes true as soon as Stop starts or the token is cancelled. HandleUserExitAsync
        /// cancels the token before Stop runs, so UI marshalling and the step loop stop early.
        /// </summary>
        public bool IsStopping => Volatile.Read(ref _stopRequested) != 0 || _cts.IsCancellationRequested;
        /// <summary>
        /// Gate awaited by the DEVELOPER_SETTINGS step. HandleDeveloperContinue completes it with
        /// true; Stop completes it with false, which makes the step return false and ends the
        /// queue.
        /// </summary>
        private TaskCompletionSource<bool>? _developerCompletionSource;

        /// <summary>
        /// Recreated for each pass of the login loop. A successful sign-in or password update
        /// completes it with true, HandleDeveloperContinue does the same when a user is already
        /// logged in, and Stop completes it with false.
        /// </summary>
        private TaskCompletionSource<bool>? _loginCompletionSource;
        private string? _authToken;
        /// <summary>
        /// Holds the INITIALIZATION step open when F5 was pressed during initialization.
        /// HandleDeveloperContinue releases it while the state is still INITIALIZATION, and Stop
        /// releases it with false.
        /// </summary>
        private TaskCompletionSource<bool>? _inlineDevGateForInit;
        /// <summary>
        /// Set after the init gate opens so that the queued DEVELOPER_SETTINGS step does not show
        /// the developer page a second time. That step clears the flag when it consumes it.
        /// </summary>
        private bool _skipQueuedDevStepOnce = false;
        /// <summary>
        /// Path of an installed version chosen in F5, without the .exe extension. While it is set,
        /// the UPDATE_APPLICATION step returns at once so the chosen build is not replaced.
        /// TriggerDeveloperContinueAsync clears it.
        /// </summary>
        private string? _explicitMainAppPath;
        /// <summary>
        /// Beta preference loaded for the current login. ChooseNormalBetaPreferenceAsync resets it
        /// to null on every pass.
        /// </summary>
        private BetaChannelPreference? _betaPreference;
        /// <summary>
        /// Store that loads and saves the preference for the issuer/subject pair. It stays null
        /// when the account is not eligible, and SaveBetaPreference then does nothing.
        /// </summary>
        private BetaChannelPreferenceStore? _betaPreferenceStore;
        /// <summary>
        /// Records the account as issuer, newline, subject when the preference was loaded. Later
        /// update steps apply the preference only while the signed-in account still matches this
        /// value.
        /// </summary>
        private string? _betaPreferenceAccount;
        /// <summary>
        /// True while the Beta choice dialog is open. The dev hotkey is ignored during that time.
        /// </summary>
        private bool _choosingBetaPreference;

        // Login helpers
        private bool _passwordUpdateInProgress = false;
        /// <summary>
        /// User name waiting for a password change. HandleLoginAsync ignores sign-in attempts for
        /// this name, compared case-insensitively, while _passwordUpdateInProgress is true.
        /// </summary>
        private string _pendingUserNameForPasswordUpdate = string.Empty;
        private string _temporaryPasswordBeforeUpdate = string.Empty;
        /// <summary>
        /// Set to true only at the end of InitializeServicesAsync, after every manager has
        /// initialized, and reset to false by Stop. HandleDeveloperContinue and the F5 methods do
        /// nothing or throw while it is false.
        /// </summary>
        public bool DeveloperToolsReady { get; private set; }
        /// <summary>
        /// Settable from outside. While true, HandleDeveloperContinue and
        /// TriggerDeveloperStartVersionAsync return without doing anything.
        /// </summary>
        public bool DeveloperOperationInProgress { get; set; }
        /// <summary>
        /// Private so that instances come only from CreateAsync, which has already built all
        /// service managers before the caller gets the engine.
        /// </summary>
        private LauncherEngine() { }

        /// <summary>
        /// Construction happens in two phases. This method creates and registers the managers,
        /// while their InitializeAsync calls run later, when Start executes the INITIALIZATION
        /// step. A cancelled ct surfaces as an OperationCanceledException after user data
        /// preparation.
        /// </summary>
        public static async Task<LauncherEngine> CreateAsync(IProgress<string>? progress = null, CancellationToken ct = default)
        {
            var engine = new LauncherEngine();
            await engine.CreateSoftwareServicesAsync(progress, ct);
            return engine;
        }

        // ---- Async builder pieces ----
        private async Task CreateSoftwareServicesAsync(IProgress<string> progress, CancellationToken ct)
        {
            // The service registry registers itself and the engine first, so managers created with
            // this engine can look up each other and the engine through GetSoftwareService.
            _softwareService = new SoftwareService();
            _softwareService.RegisterService<SoftwareService>(_softwareService);
            _softwareService.RegisterService<LauncherEngine>(this);

            // Create launcher details
            _launcherManager = new LauncherDetailsManager(this);
            // The launcher details manager is created first because its MainAppName and MainAppExe
            // feed the file system manager, the console title, the log file prefix and the process
            // check for an already running main app.
            _softwareService.RegisterService<LauncherDetailsManager>(_launcherManager);
            _services.Add(_launcherManager);
            
            
            // 1) Create Filesystem Manager ...
            _fileSystemManager = new FileSystemManager(this, _launcherManager.MainAppName, _launcherManager.MainAppExe);
            _softwareService.RegisterService<FileSystemManager>(_fileSystemManager);
            _services.Add(_fileSystemManager);
            // User data must be prepared before the console and logger are created, because both
            // take their SCRIPTS and LOGS folders from this manager. Cancellation is checked right
            // after the await.
            await _fileSystemManager.PrepareUserDataAsync(progress, ct);
            ct.ThrowIfCancellationRequested();
            
            //Create console
            string scriptFolder = _fileSystemManager.GetFolderPath("SCRIPTS");
            string logFolder = _fileSystemManager.GetFolderPath("LOGS");
            // CreateDirectory does nothing if the folder already exists, so the console and the
            // file logger can assume both folders are present.
            Directory.CreateDirectory(scriptFolder);
            Directory.CreateDirectory(logFolder);
            //initialize console class with path to scripts...
            _console = new StarConsole($"{_launcherManager.MainAppName ?? ""}", AppConstants.Files.ConsoleIconPath, scriptFolder, 800, 600, ".appscript", true, 500);
            // These handlers decide how Esc and closing behave in the console. Stop unsubscribes
            // them before it disposes the console.
            _console.EscPressed += OnConsoleEscPressed;
            _console.ConsoleClosed += OnConsoleClosed;
            _softwareService.RegisterService<StarConsole>(_console);
            
            _consoleOutput = new DiagnosticConsoleFilter(_console);

            // Create Logging manager
            _loggingManager = new StarLoggingManager(
                options: new StarLoggerOptions
                {
                    MinimumLevel = Microsoft.Extensions.Logging.LogLevel.Trace,
                    UseShortLevelNames = false,
                    IncludeCallerMemberName = false,
                    MaxHistoryEntries = 20_000,
                    FileLogging = new FileLoggerOptions()
                    {
                        Enabled = true,
                        Buffered = false,
                        LogDirectory = logFolder,
                        FileNamePrefix = _launcherManager.MainAppName + " Launcher log",
                        FileNameSuffix = ".txt",
                        MinimumLevel = Microsoft.Extensions.Logging.LogLevel.Trace,
                        MaxRetainedFiles = 500,
                    }
                },
                _consoleOutput
                );
            // The logger records Trace and above to the console filter and to unbuffered text
            // files in the LOGS folder. It keeps up to 500 log files and an in-memory history of
            // up to 20,000 entries.
            _softwareService.RegisterService<StarLoggingManager>(_loggingManager);
            // Messages and migration warnings collected by the file system manager before the
            // logger existed are written out now, so they appear in the log.
            _loggingManager.Info(_fileSystemManager.UserDataInitializationMessage);
            foreach (var warning in _fileSystemManager.UserDataMigrationWarnings)
                _loggingManager.Warning(warning);

            // The session history writes into the same LOGS folder with the same file prefix as
            // the logger and echoes each record through Info.
            var sessions = new SessionHistory(logFolder, _launcherManager.MainAppName + " Launcher log", message => _loggingManager.Info(message));
            _softwareService.RegisterService<SessionHistory>(sessions);
            sessions.Record(SessionHistory.LauncherStarted, $"Launcher {_launcherManager.version} {_launcherManager.buildMode} started.");

            //2) Create login manager (needs filesystem manager first)
            _loginManager = new(this);
            _softwareService.RegisterService<LoginManager>(_loginManager);
            _services.Add(_loginManager);
            
            
            //3) Create App version manager (needs Filesystem manager first)
            _mainAppVersionManager = new MainAppDetailManager(this);
            _softwareService.RegisterService<MainAppDetailManager>(_mainAppVersionManager);
            _services.Add(_mainAppVersionManager);
                 
            //4) create backend manager
            _backendManager = new BackEndServiceManager(this);
            // The backend and update managers receive the shared token, so the cancel in Stop or
            // HandleUserExitAsync also reaches their background work.
            _backendManager.CancelToken = _cts.Token;
            _softwareService.RegisterService<BackEndServiceManager>(_backendManager);
            _services.Add(_backendManager);
            
            //5) create license manager
            _licenseManager = new LicenseManager(this);
            _softwareService.RegisterService<LicenseManager>(_licenseManager);
            _services.Add(_licenseManager);

           
            
            
            //6) create user manager
            _userManager = new UserManager(this);
            _softwareService.RegisterService<UserManager>(_userManager);
            _services.Add(_userManager);
            
            //7) Create Configuration manager (startup will be handled after creation)
            _configs = new ConfigurationManager();
            // The configuration manager is registered but not added to _services, so
            // GetServiceManagers never returns it. Its file is assigned later in
            // InitializeConfigurations.
            _softwareService.RegisterService<ConfigurationManager>(_configs);
            
            
            //8) Create update manager  
            _updateManager = new SoftwareUpdateManager(this);
            _updateManager.CancelToken = _cts.Token;
            _softwareService.RegisterService<SoftwareUpdateManager>(_updateManager);
            _services.Add(_updateManager);
            
            // 9) Diagnostics creation
            _diagnostics = new Diagnostics(this);
            // Diagnostics is reachable only through the registry and this field; it is not in
            // _services either.
            _softwareService.RegisterService<Diagnostics>(_diagnostics);
            
            
        }


        /// <summary>
        /// Builds a new list on each call that contains only the managers deriving from
        /// ServiceManager, in creation order.
        /// </summary>
        public List<ServiceManager> GetServiceManagers()
        {
            return _services.OfType<ServiceManager>().ToList();
        }
        
        /// <summary>
        /// The order here matters. The file system comes first because InitializeConfigurations
        /// needs the CONFIGS folder. The user and launcher managers come before InitializeWindow
        /// because the window takes the launcher theme and subscribes to user state. The remaining
        /// managers follow, and only then are progress handlers wired and developer tools enabled.
        /// </summary>
        private async Task InitializeServicesAsync(CancellationToken ct)
        {
            await _fileSystemManager!.InitializeAsync(ct).ConfigureAwait(false);
            InitializeConfigurations();
            await _userManager!.InitializeAsync(ct).ConfigureAwait(false);
            _loggingManager!.Info("User mode initialized to Standard. Saved mode settings are ignored.");
            await _launcherManager!.InitializeAsync(ct).ConfigureAwait(false);
            // 5) after configurations are loaded, init UI
            InitializeWindow();
            
            await _mainAppVersionManager!.InitializeAsync(ct).ConfigureAwait(false);
            
            await _backendManager!.InitializeAsync(ct).ConfigureAwait(false);
            
            await _loginManager!.InitializeAsync(ct).ConfigureAwait(false);
             
            await _licenseManager!.InitializeAsync(ct).ConfigureAwait(false);
            
            await _updateManager!.InitializeAsync(ct).ConfigureAwait(false);

            WireUiProgressHandlers();
            // The flag is raised before the installation list refresh, so an F5 press that arrives
            // during the refresh can already act.
            DeveloperToolsReady = true;
            OnUI(() => _window.RefreshDeveloperInstallations());
            
            // The interpreter is created last because its commands act on fully initialized
            // managers. Each of its commands is added to the console.
            interpreter = new ConsoleCommandInterpreter(this);
            _console?.SetCommandHandler(interpreter);
            foreach (var c in interpreter.Commands) _console?.AddApplicationCommand(c); //Console command will appear when user select them in console
        }

       

        /// <summary>
        /// Points the configuration manager at CONFIGS/config.xml. Entries already in the file but
        /// missing from the list are kept, and each update is saved at once. The launcher update
        /// policy is registered with default 1 and options 1, 2 and 3. If the sync fails, a warning
        /// is logged and startup continues.
        /// </summary>
        private void InitializeConfigurations()
        {
            // Initialize configuration file
            SaveFileInfo config_save = new SaveFileInfo();
             
            string path =  System.IO.Path.Combine(_fileSystemManager!.GetFolderPath("CONFIGS"), "config.xml");
            config_save._currentFilepath = path;
            config_save.KeepEntriesOnlyFromList = false;
            config_save.SaveWhenEntryIsUpdated = true;
            _configs!.SetFilePath(config_save);

            List<IConfigurationEntry> liste = new List<IConfigurationEntry>
            {
                new ConfigurationEntry<int>(
                    key: ConfigurationKeys[AVAILABLE_CONFIGURATIONS.UPDATE_POLICY],
                    value: 1,
                    displayName: "Label: Update Launcher Policy",
                    description: "Help: 1 = update if newer, 2 = update if newer or equal, 3 = force (not rec.)",
                    category: "Launcher",
                    null,
                    null,
                    options: ["1", "2", "3"],
                    false,
                    "Launcher")
            };
            
            
            // Add or update config entries into the configuration manager...
            _configs.AddEntry(liste);
            if (!_configs.UpdateFile())
            {
                _loggingManager?.Warning("Error syncing with configuration xml: " + _configs.LastError);
            }
            _loggingManager?.Info("ConfigurationManager initialized");
        }

        private void InitializeWindow()
        {
            // Main window creation
            
            _launcherWindow = new Bravitra.ApplicationLauncher.UI.LauncherWindow(this, _launcherManager!._uiTheme);
            // User state changes can arrive on any thread, so the overlay refresh is routed
            // through OnUI. Once stopping has started, OnUI drops it.
            _userManager!.StateChanged += (_, _) => OnUI(() => _launcherWindow?.UpdateOverlaychrome());

            //Create events from UI
            _window.SetOnLoginAttempt(async (string username, string password) =>
            {
                await HandleLoginAsync(username, password);
            });

            _window.SetOnUserExit(HandleUserExitAsync);


            _window.SetOnPasswordUpdate(async (string currentPassword, string newPassword) =>
            {
                await HandlePasswordUpdateAsync(currentPassword, newPassword);
            });
            // Cancelling the password change clears the pending state. Without this, later sign-in
            // attempts for the same user would keep being ignored by HandleLoginAsync.
            _window.SetOnPasswordUpdateCancel(() =>
            {
                _passwordUpdateInProgress = false;
                _pendingUserNameForPasswordUpdate = string.Empty;
                _temporaryPasswordBeforeUpdate = string.Empty;
            });
            
            _window.SetOnDeveloperContinue(HandleDeveloperContinue);
            // F5 is honoured only during the INITIALIZATION and LOGIN states and not while the
            // Beta dialog is open. The first press enters developer mode without awaiting it.
            // Later presses only refresh the list of installed versions.
            _window.SetOnDevHotkey(() =>
            {
                if (_choosingBetaPreference) return;
                if (_currentUiState == CurrentExecutionState.INITIALIZATION || _currentUiState == CurrentExecutionState.LOGIN)
                {
                    if (_devHotkeyActive)
                    {
                        _window.RefreshDeveloperInstallations();
                    }
                    else
                    {
                        _devHotkeyActive = true;
                        _ = EnterDeveloperModeAsync();
                    }
                }
                else
                {
                    _loggingManager?.Trace("Dev hotkey ignored (only active during Initialization or Login).");
                }
            });
            // The developer page's abort button stops any running diagnostic.
            _window.SetOnDevAbort(() => _diagnostics!.AbortDiagnostics());
    

            _loggingManager?.Info("UI created");
                
        }

        /// <summary>
        /// Opens mode selection and shows the developer page, but does not block the running step.
        /// Initialization and the queued DEVELOPER_SETTINGS step check _devHotkeyActive themselves
        /// and wait on their own gates.
        /// </summary>
        private async Task EnterDeveloperModeAsync()
        {
            _userManager!.OpenModeSelection();
            GetRequiredSoftwareService<SessionHistory>().Record(SessionHistory.DeveloperSettingsEntered, "F5 mode settings opened.");
            _loggingManager?.Info("F5 mode settings opened. Log in to select authorized modes and check available releases.");
            await _window.ShowWindow(CurrentExecutionState.DEVELOPER_SETTINGS);
        }

        /// <summary>
        /// Runs the action inline when no window exists yet or the caller is already on the window
        /// thread; otherwise it queues the action. The queued lambda checks IsStopping again
        /// because Stop may start between queueing and running.
        /// </summary>
        private void OnUI(Action action)
        {
            if (IsStopping) return;
            var dispatcher = _launcherWindow?.DispatcherQueue;
            if (dispatcher == null || dispatcher.HasThreadAccess) action();
            else dispatcher.TryEnqueue(() =>
            {
                if (!IsStopping) action();
            });
        }

        /// <summary>
        /// When the console reports busy, Esc aborts the running diagnostic and keeps the console
        /// open. If the abort throws, execution falls through to the idle check below.
        /// </summary>
        private void OnConsoleEscPressed(object? sender, EscPressedEventArgs e)
        {
            if (IsStopping) return;
            if (e.IsBusy)
            {
                // A running diagnostic is aborted first; the console stays open
                try
                {
                    _diagnostics?.AbortDiagnostics();
                    e.RequestClose = false;
                    return;
                }
                catch { }
            }
            // Only an idle console is hidden. The event is marked handled so the console does not
            // act on Esc itself.
            if (_console?.IsBusy == false)
            {
                e.Handled = true;
                _console.Display(false);
            }
        }

        private void OnConsoleClosed(object? sender, EventArgs e)
        {
            OnUI(() => _launcherWindow?.SetDeveloperConsoleActive(false));
        }

        /// <summary>
        /// Returns a cancelled task when stopping, and runs f inline when there is no window
        /// dispatcher or the caller already has access. Otherwise the work is queued and its result
        /// or exception is passed through the completion source. The task is cancelled if queueing
        /// fails or stopping began before it ran.
        /// </summary>
        private Task<T> OnUIRet<T>(Func<Task<T>> f)
        {
            if (IsStopping) return Task.FromCanceled<T>(new CancellationToken(true));
            var dispatcher = _launcherWindow?.DispatcherQueue;
            if (dispatcher == null || dispatcher.HasThreadAccess) return f();
            // RunContinuationsAsynchronously keeps code awaiting this task from running inline
            // inside TrySetResult on the UI thread.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!dispatcher.TryEnqueue(async () =>
            {
                if (IsStopping) { tcs.TrySetCanceled(); return; }
                try { tcs.TrySetResult(await f().ConfigureAwait(false)); }
                catch (Exception exception) { tcs.TrySetException(exception); }
            })) tcs.TrySetCanceled();
            return tcs.Task;
        }

        /// <summary>
        /// Connects the managers' progress callbacks to the window's status fields, and routes
        /// update prompts through OnUIRet so the dialogs run on the UI thread. The callbacks drop
        /// updates once the token is cancelled. Stop sets all of these delegates back to null.
        /// </summary>
        private void WireUiProgressHandlers()
        {
            // Wire progress handlers to UI
            var backendMgr = GetSoftwareService<BackEndServiceManager>();
            if (backendMgr != null)
            {
                backendMgr.updateProgressFields = update =>
                {
                    if (!_cts.IsCancellationRequested)
                        _window.UpdateStatusFields(update);
                };
            }

            if (_updateManager != null)
            {
                _updateManager.updateProgressFields = update =>
                {
                    if (!_cts.IsCancellationRequested)
                        _window.UpdateStatusFields(update);
                };
                // The launcher and main-app prompts return the user's answer as a task, so the
                // update manager can await the dialog result before it decides.
                _updateManager.GetUserResponseLauncherUpdate = release => OnUIRet(() => _window.UpdateLauncherUserInputDialog(release));
                _updateManager.GetUserResponseMainAppUpdate = (release, isOptional) => OnUIRet(() => _window.UpdateApplicationUserInputDialog(release, isOptional));
            }

            if (_loginManager != null)
            {
                _loginManager.updateProgressToUI = update =>
                {
                    if (!_cts.IsCancellationRequested)
                        _window.UpdateStatusFields(update);
                };
            }
        }
        

        // Return the concrete typed service from the underlying software service(s).
        public T? GetSoftwareService<T>() where T : class
        {
            // Returns null before CreateSoftwareServicesAsync has created the registry, or when
            // the registry returns nothing for T.
            return _softwareService?.GetService<T>();
        }

        /// <summary>
        /// Gets a service manager that must be available during normal launcher startup.
        /// </summary>
        /// <typeparam name="T">The required service type.</typeparam>
        /// <returns>The registered service.</returns>
        public T GetRequiredSoftwareService<T>() where T : class
        {
            // Same lookup as GetSoftwareService, but a missing service becomes an
            // InvalidOperationException that names the type.
            return GetSoftwareService<T>() ?? throw new InvalidOperationException($"Required service '{typeof(T).Name}' is not registered.");
        }
        
        /// <summary>
        /// Frames the diagnostic developer information with separator lines. It runs right after
        /// the splash is shown.
        /// </summary>
        private async Task PrintInformationToConsole()
        {
            _loggingManager?.Clean("----------------------------------------------");
            await _diagnostics!.PrintDevInfoToConsole();
            _loggingManager?.Clean("----------------------------------------------");
        }
        
        public void SetOpenLogFileOnExit(bool openLogFile)
        {
                openLogFileOnExit = openLogFile;
        }

        // Exposed for the interpreter, reports build info and some helpful descriptions.
        public void PrintLauncherVersionInformation(bool includePackages = true)
        {
            // Prints build identity: version with build mode in a build-specific colour, commit
            // hash, local commit time, branch, and tag, with "-" when the tag is blank.
            _loggingManager!.Clean($"Launcher for {_launcherManager!.MainAppName}");
            _loggingManager.Clean($"Version: {_launcherManager.version} {_launcherManager.buildMode}", ConsoleReportColors.Build(_launcherManager.buildMode));
            _loggingManager.Clean($"Commit SHA: {_launcherManager.GitCommitHash}");
            _loggingManager.Clean($"Commit Date: {_launcherManager.GitCommitDate.ToLocalTime():yyyy-MM-dd HH:mm:ss}");
            _loggingManager.Clean($"Branch: {_launcherManager.GitCommitBranch}");
            _loggingManager.Clean($"Tag: {(string.IsNullOrWhiteSpace(_launcherManager.GitCommitTag) ? "-" : _launcherManager.GitCommitTag)}");
            _loggingManager.Clean($"Runtime: {RuntimeInformation.FrameworkDescription} ({RuntimeInformation.ProcessArchitecture})");
            try
            {
                // Package.Current throws when the process has no package identity. The catch turns
                // that into an "unavailable" line instead of failing the command.
                var packageId = Package.Current.Id;
                var packageVersion = packageId.Version;
                _loggingManager.Clean($"MSIX package: {packageId.Name} {packageVersion.Major}.{packageVersion.Minor}.{packageVersion.Build}.{packageVersion.Revision}");
            }
            catch (Exception)
            {
                _loggingManager.Clean("MSIX package: unavailable (unpackaged or inaccessible).");
            }
            _loggingManager.Clean($"Location: {AppContext.BaseDirectory}");
            // With includePackages false, the output stops after the install location and skips
            // the dependency list.
            if (!includePackages) return;
            // The deps file is expected next to the binaries and named after the assembly; an
            // assembly named X reads X.deps.json.
            var deps = Path.Combine(AppContext.BaseDirectory, typeof(LauncherEngine).Assembly.GetName().Name + ".deps.json");
            SoftwareVersionOutput.WritePackages(line => _loggingManager.Clean(line), "Launcher", NuGetPackageInventory.Read(deps));
        }

        /// <summary>
        /// Builds the step queue. INITIALIZATION always comes first and FINALIZING last, and the
        /// launcher mode picks the steps between them. For example, LOGIN_ONLY yields
        /// INITIALIZATION, LOGIN, FINALIZING, and a mode with no matching case yields only
        /// INITIALIZATION and FINALIZING.
        /// </summary>
        public async Task Start()
        {
            _loggingManager?.Info("Application starting...");

            //always start with the intialization screen
            ExecutionProcess.Enqueue(CurrentExecutionState.INITIALIZATION);

            //Create the execution queue
            switch (_launcherManager!._launcherMode)
            {
                case LauncherMode.SPLASH_ONLY:
                    // Show splash screen only
                    ExecutionProcess.Enqueue(CurrentExecutionState.SPLASH);
                    ExecutionProcess.Enqueue(CurrentExecutionState.DEVELOPER_SETTINGS);
                    break;

                case LauncherMode.SPLASH_UPDATE_LAUNCHER:
                    ExecutionProcess.Enqueue(CurrentExecutionState.SPLASH);
                    ExecutionProcess.Enqueue(CurrentExecutionState.DEVELOPER_SETTINGS);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_LAUNCHER);
                    break;

                case LauncherMode.SPLASH_UPDATE_LAUNCH_LOGIN:
                    ExecutionProcess.Enqueue(CurrentExecutionState.SPLASH);
                    ExecutionProcess.Enqueue(CurrentExecutionState.DEVELOPER_SETTINGS);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_LAUNCHER);
                    ExecutionProcess.Enqueue(CurrentExecutionState.LOGIN);
                    break;

                case LauncherMode.SPLASH_UPDATE_LAUNCHER_AND_APP:
                    ExecutionProcess.Enqueue(CurrentExecutionState.SPLASH);
                    ExecutionProcess.Enqueue(CurrentExecutionState.DEVELOPER_SETTINGS);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_LAUNCHER);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_APPLICATION);
                    break;

                case LauncherMode.LOGIN_ONLY:
                    // Skip Splash, show Login
                    ExecutionProcess.Enqueue(CurrentExecutionState.LOGIN);
                    break;

                // Only the full mode includes ENSURE_EULA_ACCEPT, and it runs after LOGIN because
                // the EULA check takes the user manager.
                case LauncherMode.SPLASH_UPDATE_LAUNCHER_LOGIN_UPDATE_APP:
                    // DEFAULT - all steps
                    ExecutionProcess.Enqueue(CurrentExecutionState.SPLASH);
                    ExecutionProcess.Enqueue(CurrentExecutionState.DEVELOPER_SETTINGS);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_LAUNCHER);
                    ExecutionProcess.Enqueue(CurrentExecutionState.LOGIN);
                    ExecutionProcess.Enqueue(CurrentExecutionState.ENSURE_EULA_ACCEPT);
                    ExecutionProcess.Enqueue(CurrentExecutionState.UPDATE_APPLICATION);
                    break;
            }


            ExecutionProcess.Enqueue(CurrentExecutionState.FINALIZING);

            // Awaits the whole sequence, so Start completes only when the queue is empty, a step
            // returns false, or stopping has begun.
            await executeNextInQueue();

           
        }
            
        /// <summary>
        /// After a step returns false, the next pass breaks before dequeuing, so the remaining
        /// steps never run. IsStopping is also checked before each step, so an exit raised inside a
        /// step ends the loop.
        /// </summary>
        private async Task executeNextInQueue()
        {
            
            bool _continueExecution = true;
            
            while (ExecutionProcess.Count > 0 && !IsStopping)      // Process Loop
            {
                if (!_continueExecution)
                {
                    break;
                }

                var current = ExecutionProcess.Dequeue();
                _continueExecution = await executeProcessStep(current);
            }
            
        }

        /// <summary>
        /// _currentUiState is updated before the step runs, so UI callbacks fired during the step
        /// see the new state. A state without a case returns true and the queue continues.
        /// </summary>
        private async Task<bool> executeProcessStep(CurrentExecutionState  currentExecutionState)
        {
                _currentUiState = currentExecutionState;
                switch (currentExecutionState)
                {
                    case CurrentExecutionState.INITIALIZATION:
                        return await ExecuteInitializationAsync();

                    case CurrentExecutionState.SPLASH:
                        return await ExecuteSplashAsync();

                    case CurrentExecutionState.DEVELOPER_SETTINGS:
                        return await ExecuteDeveloperSettingsAsync();

                    case CurrentExecutionState.UPDATE_LAUNCHER:
                        return await ExecuteUpdateLauncherStepAsync();

                    case CurrentExecutionState.LOGIN:
                        return await ExecuteLoginAsync();
                    
                    case CurrentExecutionState.ENSURE_EULA_ACCEPT:
                        return await ExecuteEnsureEulaAcceptAsync();

                    case CurrentExecutionState.UPDATE_APPLICATION:
                        return await ExecuteUpdateApplicationStepAsync();
                    
                    case CurrentExecutionState.FINALIZING:
                        return await ExecuteFinalizingAsync();

                    
                }

                return true;
            
        }

        #region ExecutionProcess

        /// <summary>
        /// Services are initialized before the window is shown, because InitializeServicesAsync
        /// creates the window. Failures to update either install index are logged as warnings and
        /// do not stop the launch.
        /// </summary>
        private async Task<bool> ExecuteInitializationAsync()
        {
            _loggingManager?.Info("Initializing...");
            
            // Now yield to allow the UI to be shown with "Initializing..." text (created earlier)
            //for asynchronosns loading of services, we need a cancellation token
            await InitializeServicesAsync(_cts.Token);
            await _window.ShowWindow(CurrentExecutionState.INITIALIZATION);
            try { await _launcherManager!.EnsureLauncherInstallIndexUpdatedAsync(); }
            catch (Exception exception) { _loggingManager?.Warning("Install index (launcher) update failed: " + exception.Message); }
            try { await _mainAppVersionManager!.EnsurePerFolderInstallMetadata(); }
            catch (Exception exception) { _loggingManager?.Warning("Install index (main app) update failed: " + exception.Message); }

            // While the dev hotkey is active, wait here until developer settings are closed
            if (_devHotkeyActive && _currentUiState == CurrentExecutionState.INITIALIZATION)
            {
                // The ??= keeps a gate that already exists. The skip flag set next prevents the
                // queued DEVELOPER_SETTINGS step from opening the page again after this wait.
                _inlineDevGateForInit ??= new TaskCompletionSource<bool>();
                _skipQueuedDevStepOnce = true;  //avoid devmode to be shown twice
                // HandleDeveloperContinue completes this with true and Stop with false. The step
                // returns true either way, and the loop's IsStopping check ends the sequence after
                // a stop.
                await _inlineDevGateForInit.Task.ConfigureAwait(false);
                _inlineDevGateForInit = null;
                _devHotkeyActive = false;
            }
           
            return true;
        }

        /// <summary>
        /// Starts a chosen installed build. The path is matched case-insensitively against the
        /// refreshed version list, and the release-channel policy must allow that build for the
        /// account. The path is stored without extension, so "...\App" is checked as "...\App.exe".
        /// The main app must not be running. Finally the path is recorded so UPDATE_APPLICATION
        /// skips, and the launch continues as a developer continue.
        /// </summary>
        public async Task TriggerDeveloperStartVersionAsync(string executablePath)
        {
            EnsureDeveloperVersionAccess();
            // A developer operation already in progress makes this call a silent no-op, not an
            // error.
            if (DeveloperOperationInProgress) return;
            _mainAppVersionManager!.RefreshVersions();
            var requestedVersion = _mainAppVersionManager.availableVersions.FirstOrDefault(v =>
                string.Equals(v.executablePath, executablePath, StringComparison.OrdinalIgnoreCase));
            if (requestedVersion == null || !ReleaseChannelPolicy.CanStartExplicitBuild(_userManager!.MaximumAllowedMode, _userManager.IsLoggedIn(), requestedVersion.BuildMode))
                throw new UnauthorizedAccessException("This account is not authorized to start the selected build.");
            if (!_mainAppVersionManager.SetSelectedVersionByPath(executablePath) ||
                !File.Exists(executablePath + ".exe"))
                throw new FileNotFoundException("The selected installed version is no longer available.");
            if (IsMainAppAlreadyRunning())
                throw new InvalidOperationException("Close the Main App before starting another version.");

            _explicitMainAppPath = executablePath;
            await HandleDeveloperContinue();
        }

        /// <summary>
        /// Requires F5 access and a closed main app before the version manager removes the
        /// installation.
        /// </summary>
        public void UninstallDeveloperVersion(string executablePath)
        {
            EnsureDeveloperVersionAccess();
            if (IsMainAppAlreadyRunning())
                throw new InvalidOperationException("Close the Main App before uninstalling a version.");
            _mainAppVersionManager!.UninstallVersion(executablePath);
        }

        /// <summary>
        /// Two separate checks give callers distinct exceptions. InvalidOperationException means
        /// the F5 tools are not active or not initialized; UnauthorizedAccessException means the
        /// signed-in account lacks a Beta or Developer mode.
        /// </summary>
        private void EnsureDeveloperVersionAccess()
        {
            if (!_devHotkeyActive || !DeveloperToolsReady)
                throw new InvalidOperationException("F5 tools are not ready.");
            if (!UserModePolicy.CanAccessDeveloperTools(_userManager!.MaximumAllowedMode, _userManager.IsLoggedIn()))
                throw new UnauthorizedAccessException("Sign in with a Beta or Developer account to manage installed versions.");
        }

        /// <summary>
        /// Clears any build chosen earlier, so continuing from F5 runs the normal update step.
        /// </summary>
        public Task TriggerDeveloperContinueAsync()
        {
            _explicitMainAppPath = null;
            return HandleDeveloperContinue();
        }

        /// <summary>
        /// Installs a release from F5; a launcher install ends the launcher and starts its installer.
        /// </summary>
        public async Task<UpdateResult> InstallDeveloperReleaseAsync(SoftwareType softwareType, RemoteSoftwareUpdateFetchValidation? release)
        {
            // Repeats the EnsureDeveloperVersionAccess checks with messages worded for installing.
            // A null release is passed through to the update manager unchanged.
            if (!_devHotkeyActive || !DeveloperToolsReady) throw new InvalidOperationException("Developer tools are not ready.");
            if (!UserModePolicy.CanAccessDeveloperTools(_userManager!.MaximumAllowedMode, _userManager.IsLoggedIn()))
                throw new UnauthorizedAccessException("Sign in with a Beta or Developer account to install releases from F5.");
            var result = softwareType switch
            {
                SoftwareType.LAUNCHER => await _updateManager!.UpdateLauncher(true, CancellationToken.None, release),
                SoftwareType.MEDICAL_DEVICE => await _updateManager!.UpdateMainApp(true, release),
                _ => throw new ArgumentOutOfRangeException(nameof(softwareType))
            };
            // Only a successful launcher install that has a script to run ends the launcher.
            // IsExplicitLauncherInstall makes OnUpdateLauncher apply the explicit-build policy
            // instead of CanUseBuild. A main-app install returns its result without exiting.
            if (softwareType == SoftwareType.LAUNCHER && !result.ErrorOccured && result.UpdateShallBeInstalled)
            {
                await OnApplicationExit(new ExitResult
                {
                    exitState = ExitState.LAUNCHER_UPDATE,
                    UpdateLauncherScript = result.InstallationPowerShellScript,
                    LauncherUpdateBuildMode = result.buildMode,
                    IsExplicitLauncherInstall = true
                });
            }

            return result;
        }

        /// <summary>
        /// Shows the splash, prints developer info, then enforces a single instance by looking for
        /// a process with the main app's executable name. When one is found, the message stays for
        /// three seconds and the launch exits without starting anything.
        /// </summary>
        private async Task<bool> ExecuteSplashAsync()
        {
            _window.UpdateSplashStatusText("Initializing...");
            await _window.ShowWindow(CurrentExecutionState.SPLASH);
            
            //generate output after Splashscreen shown
            await PrintInformationToConsole();
            
            if (IsMainAppAlreadyRunning()) // Check if app is already running ...
            {
                _window.UpdateSplashStatusText($"{_launcherManager!.MainAppName} is already running!\nOnly one instance allowed. Exiting...");
                await Task.Delay(3000);
                
                ExitResult exit = new ExitResult();
                exit.exitState = ExitState.APPLICATION_ALREADY_RUNNING;
                await OnApplicationExit(exit);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when F5 was not pressed, or once after the init gate already showed
        /// the page. Otherwise the gate is created before the page is shown, so a fast Continue
        /// cannot complete a missing source. A false result from Stop ends the queue.
        /// </summary>
        private async Task<bool> ExecuteDeveloperSettingsAsync()
        {
            
            // Early return if dev hotkey not active or gate already completed inline
            if (!_devHotkeyActive )
            {
                return true;
            }

            if (_skipQueuedDevStepOnce)
            {
                //this normally happens when Dev access is ok and no release is installed
                _skipQueuedDevStepOnce = false;
                return true;
            }

            _loggingManager?.Trace("Launch Sequence *Developer Settings* started!");
           

            _developerCompletionSource = new TaskCompletionSource<bool>();
            await _window.ShowWindow(CurrentExecutionState.DEVELOPER_SETTINGS);
            
            // Block until user continues
            return await _developerCompletionSource.Task;
        }

        /// <summary>
        /// Maps the launcher update result to an exit decision. With no update, it logs and
        /// continues. An accepted, installable update ends the launcher as LAUNCHER_UPDATE. An
        /// accepted update that errored or cannot be installed becomes ERROR_FOUND, shown briefly
        /// before continuing. A declined update ends the launch.
        /// </summary>
        private async Task<bool> ExecuteUpdateLauncherStepAsync()
        {

            _window.UpdateSplashStatusText("Checking for software updates...");
            await _window.ShowWindow(CurrentExecutionState.UPDATE_LAUNCHER);


            ExitResult potentialExit = new ExitResult();
            potentialExit.exitState = ExitState.UNKNOWN;

            UpdateResult launcherUpdateResponse = await _updateManager!.UpdateLauncher();
            if (launcherUpdateResponse.UpdateAvailable)
            {
                if (launcherUpdateResponse.userAcceptedUpdate)
                {
                    if (!launcherUpdateResponse.ErrorOccured && launcherUpdateResponse.UpdateShallBeInstalled)
                    {
                        _loggingManager?.Trace("Launcher is about to be updated");
                        potentialExit.exitState = ExitState.LAUNCHER_UPDATE;
                        potentialExit.UpdateLauncherScript = launcherUpdateResponse.InstallationPowerShellScript;
                        potentialExit.LauncherUpdateBuildMode = launcherUpdateResponse.buildMode;
                    }
                    else
                    {
                        potentialExit.exitState = ExitState.ERROR_FOUND;
                        potentialExit.status = "Update should be installed but cannot be found.";
                    }
                }
                else
                {
                    //user  declined
                    _loggingManager?.Warning("New mandatory Launcher is availble but user declined");

                    
                    potentialExit.exitState = ExitState.USER_DECLINED_LAUNCHER_UPDATE;
                    potentialExit.user = "User declined mandatory software update";
                }
            }
            else
            {
                if (!launcherUpdateResponse.ErrorOccured)
                    _loggingManager?.Info("No Launcher update found...");
                else
                    _loggingManager?.Error("Update Launcher FAILED (" + launcherUpdateResponse.Message + ")");
            }

            await Task.Delay(500);

            // These exit states end the launch here. ERROR_FOUND is not among them, so a failed
            // launcher update lets the launch continue with the current launcher.
            if (potentialExit.exitState == ExitState.LAUNCHER_UPDATE || potentialExit.exitState == ExitState.USER_EXIT ||
                potentialExit.exitState == ExitState.USER_DECLINED_LAUNCHER_UPDATE) // handle an exit later...
            {
                await OnApplicationExit(potentialExit);
                return false;
            }
            
            //this is only for error output to user for a while
            if (potentialExit.exitState == ExitState.ERROR_FOUND)
            {
                // The error only stays on the splash for one second; the step still returns true.
                _window.UpdateSplashStatusText("Error when updating launcher (" + potentialExit.status +")", true);
                await Task.Delay(1000);
            }

            return true;
        }

        /// <summary>
        /// Shows the login page only when no user is logged in and waits for its gate, which Stop
        /// completes with false. After authentication, the Beta choice runs. If it reports that the
        /// session changed, it has logged the user out, and the next pass shows login again.
        /// </summary>
        private async Task<bool> ExecuteLoginAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                if (!_userManager!.IsLoggedIn())
                {
                    _loggingManager?.Trace("Launch Sequence *Login* started!");
                    _loginCompletionSource = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    await _window.ShowWindow(CurrentExecutionState.LOGIN);
                    if (!await _loginCompletionSource.Task) return false;
                }
                // The normal-release choice is asked after every authenticated login.
                // If the session changed meanwhile, the loop returns to login.
                if (await ChooseNormalBetaPreferenceAsync()) return true;
            }

            return false;
        }

        /// <summary>
        /// Repeats the EULA check until it passes. A failure other than a decline offers a retry
        /// dialog, and Yes runs the check again. A decline, or a refused retry, ends the launch as
        /// USER_DECLINED_EULA or ERROR_FOUND respectively, carrying the result message.
        /// </summary>
        private async Task<bool> ExecuteEnsureEulaAcceptAsync()
        {
            _loggingManager?.Trace("Checking EULAs");
            await _window.ShowWindow(CurrentExecutionState.ENSURE_EULA_ACCEPT);
            while (!_cts.IsCancellationRequested)
            {

                _window.UpdateSplashStatusText("Checking license...");
                var result = await _licenseManager!.EnsureLatestEulaAcceptedAsync(_userManager!, _window, _cts.Token);
                if (result.CanProceed) return true;
                
                bool declined = (result.Status == LicenseManager.EulaCheckStatus.Declined);

                if (!declined)
                {
                    _loggingManager?.Warning(result.Message);
                    if (await _window.ShowEulaErrorDialog(result.Message) == Bravitra.UIFramework.DialogResult.Yes)
                    {
                        continue;
                    }
                }

                ExitResult exit = new ExitResult
                {
                    exitState = declined ? ExitState.USER_DECLINED_EULA : ExitState.ERROR_FOUND,
                    status = result.Message
                };
                await OnApplicationExit(exit);
                return false;
            }

            return false;
        }


        /// <summary>
        /// Skipped when F5 chose a specific build. PrepareNormalReleaseChannelAsync returning true
        /// means a previously skipped Beta is kept and nothing is updated. Otherwise UpdateMainApp
        /// runs, the Beta outcome is remembered, and a required Production release may replace a
        /// skipped Beta.
        /// </summary>
        private async Task<bool> ExecuteUpdateApplicationStepAsync()
        {
            if (_explicitMainAppPath != null) return true;
            _loggingManager?.Trace("Checking for Medical Device Application Updates");
            
            await _window.ShowWindow(CurrentExecutionState.UPDATE_APPLICATION);
            if (await PrepareNormalReleaseChannelAsync()) return true;
            
            //now UI is shown
            if (_mainAppVersionManager!.isMainAppInstalled())
                _window.UpdateSplashStatusText($"Checking {_launcherManager!.MainAppName} updates...");
            else
                _window.UpdateSplashStatusText("Installing " + _launcherManager!.MainAppName);
            await Task.Delay(250);
            
            UpdateResult mainAppUpdateResponse = await _updateManager!.UpdateMainApp();
            RememberBetaUpdateResult(mainAppUpdateResponse);
            mainAppUpdateResponse = await EnsureProductionAfterBetaSkipAsync(mainAppUpdateResponse);
            // Only a declined mandatory update ends the launch here; a declined optional one
            // continues with the installed version.
            if (mainAppUpdateResponse.UpdateAvailable && !mainAppUpdateResponse.userAcceptedUpdate && !mainAppUpdateResponse.IsOptional)
            {
                ExitResult declined = new ExitResult
                {
                    exitState = ExitState.USER_DECLINED_MAINAPP_UDAPTE,
                    status = "User declined software update"
                };
                await OnApplicationExit(declined);
                return false;
            }
            

            if (mainAppUpdateResponse.UpdateHasBeenInstalled)
            {
                _window.UpdateSplashStatusText($"Version {mainAppUpdateResponse.NewVersion} {mainAppUpdateResponse.buildMode.ToString()} installed");
            }

            // The launch cannot proceed without an installed main app, whatever the update result
            // was.
            if (!_mainAppVersionManager.isMainAppInstalled())
            {
                _window.UpdateSplashStatusText("Error: Main Application is missing...", true);
                await Task.Delay(500);
                
                ExitResult noMainAppResult = new ExitResult
                {
                    exitState = ExitState.ERROR_FOUND,
                    status = _launcherManager!.MainAppName + " not installed"
                };
                await OnApplicationExit(noMainAppResult);
                return false;
            }

            // An update error is shown for three seconds. It ends the launch only when the failed
            // update was mandatory; a failed optional update continues.
            if (mainAppUpdateResponse.ErrorOccured)
            {
                _window.UpdateSplashStatusText("Error updating application: " + mainAppUpdateResponse.Message, true);
                await Task.Delay(3000);
                if (mainAppUpdateResponse.UpdateAvailable && !mainAppUpdateResponse.IsOptional)
                {
                    await OnApplicationExit(new ExitResult { exitState = ExitState.ERROR_FOUND, status = "The required application update could not be installed." });
                    return false;
                }
            }
       
            return true;
        }

        /// <summary>
        /// Shows the finalizing page for 700 ms, lets the window react to the coming start, then
        /// exits with APPLICATION_LAUNCH, which runs OnApplicationStart before Stop.
        /// </summary>
        private async Task<bool> ExecuteFinalizingAsync()
        {
            _loggingManager?.Trace("Launch Sequence *Finalizing Before Application* started!");
            await _window.ShowWindow(CurrentExecutionState.FINALIZING);
            await Task.Delay(700);
            

            // 1) Start main application
            await _window.UponStartingMainApplication();

            ExitResult exitResult = new ExitResult();
            exitResult.exitState = ExitState.APPLICATION_LAUNCH;
            await OnApplicationExit(exitResult);

            return true;
        }

        #endregion
        
        // --- Stop & events ---
        public void Stop()
        {
            // Window/task callbacks may request shutdown while this thread is creating COM objects.
            // Marshal subsequent shutdown work once to avoid
            // "The application called an interface that was marshalled for a different thread."
            if (_uiDispatcher != null && !_uiDispatcher.HasThreadAccess)
            {
                // When called off the engine's thread, Stop re-posts itself to the dispatcher and
                // returns. All teardown then runs on the thread that created the window objects.
                _ = _uiDispatcher.TryEnqueue(Stop);
                return;
            }
            // Only the first call gets past this exchange; later or concurrent calls return
            // immediately.
            if (Interlocked.Exchange(ref _stopRequested, 1) != 0) return;
            DeveloperToolsReady = false;
            _consoleOutput?.Detach();
            _loggingManager?.Info("Application stopping...");

            if (openLogFileOnExit)
            {
                // The in-memory log lines are written to a fixed temporary file and opened with
                // the shell's default handler. A failure here is logged and does not stop the
                // shutdown.
                var logs = _loggingManager?.GetLogs();
                if (logs != null)
                {
                    var sb = new StringBuilder();
                    foreach (var line in logs)
                        sb.AppendLine(line);

                    var logFilePath = System.IO.Path.Combine(_fileSystemManager!.GetFolderPath("LOGS"), "LauncherTempLog.txt");
                    try
                    {
                        System.IO.File.WriteAllText(logFilePath, sb.ToString());
                        Process.Start(new ProcessStartInfo { FileName = logFilePath, UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        _loggingManager?.Warning("Error writing temporary log file: " + ex.Message);
                    }
                }
            }

            // Cancel background work
            try { _cts.Cancel(); } catch { }
            // Stop diagnostics polling
            try { _diagnostics?.AbortDiagnostics(); } catch { }

            // Unblock any waiters
            _developerCompletionSource?.TrySetResult(false);
            // Releasing the gates with false lets any step still awaiting developer, login or init
            // input return. The step loop then exits on IsStopping.
            _loginCompletionSource?.TrySetResult(false);
            _inlineDevGateForInit?.TrySetResult(false);
            // Detach UI progress handlers
            if (_backendManager != null) _backendManager.updateProgressFields = null;
            // The update manager's delegates are set to null so that late progress reports or
            // prompts no longer reach a window that is closing.
            if (_updateManager != null)
            {
                _updateManager.updateProgressFields = null;
                _updateManager.GetUserResponseLauncherUpdate = null;
                _updateManager.GetUserResponseMainAppUpdate = null;
            }
            if (_loginManager != null) _loginManager.updateProgressToUI = null;

            // Unsubscribe console events, dispose console and window
            if (_console != null)
            {
                _console.EscPressed -= OnConsoleEscPressed;
                _console.ConsoleClosed -= OnConsoleClosed;
            }
            // Dispose logging manager
            try { _loggingManager?.Dispose(); } catch { }
            // Dispose console (closes window, releases input thread)
            try { _console?.Dispose(); } catch (Exception) { }
            // The logger is disposed before the console it writes to. The console field is set to
            // null so later Esc or close handling finds no console.
            _console = null;

            //Destroy window
            try { _launcherWindow?.CloseWindow(); } catch (Exception) { }

            //dispose cancellationtoken
            try { _cts.Dispose(); } catch { }
            
        }

        

        /// <summary>
        /// Does nothing when no window exists; otherwise it waits for the window's password update
        /// view.
        /// </summary>
        private async Task ShowPasswordUpdateUIAsync()
        {
          
             if (_launcherWindow != null)  await _launcherWindow.ShowPasswordUpdateAsync();

        }
        
        

        private async Task<bool> SimulatePasswordUpdateAsync(string user, string cur, string np)
        {
            await Task.Delay(400);
            if (string.IsNullOrWhiteSpace(np) || np.Length < 8) return false;
            return true;
        }
        
        /// <summary>
        /// Ignored until developer tools are ready or while an operation runs. The gate released
        /// depends on the current state. In LOGIN, it completes the login gate if a user is logged
        /// in, or shows the login page otherwise. In INITIALIZATION, it opens the init gate. In any
        /// other state, it completes the developer gate.
        /// </summary>
        private async Task HandleDeveloperContinue()
        {
            if (!DeveloperToolsReady || DeveloperOperationInProgress) return;
            _userManager!.CloseModeSelection();
            _window.RestoreDeveloperWindowSize();
            if (_currentUiState == CurrentExecutionState.LOGIN)
            {
                if (_userManager.IsLoggedIn())
                {
                    // If user is logged in, proceed to login step
                    _loginCompletionSource?.TrySetResult(true);
                }
                else
                {
                    // If not logged in, switch to login view to enforce login
                    await _window.ShowWindow(CurrentExecutionState.LOGIN);
                }
            }
            else
            {
                if (_currentUiState == CurrentExecutionState.INITIALIZATION)
                {
                    // Release the early dev gate that blocks Initialization
                    _inlineDevGateForInit?.TrySetResult(true);
                }
                else
                {
                    _developerCompletionSource?.TrySetResult(true);
                }
            }
            // The flag is cleared after the gate is released, so the DEVELOPER_SETTINGS step and
            // the F5 methods treat developer mode as finished.
            _devHotkeyActive = false;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Sends the credentials to the login manager and turns each outcome into UI. On success,
        /// the screen stays for about 2.75 seconds before the token is stored and the gate
        /// completes. A required password change stores the user and switches to the update view.
        /// Any other status shows its error message, or a default one.
        /// </summary>
        private async Task HandleLoginAsync(string username, string password)
        {
            // Guard against recursive calls during password update flow
            if (_passwordUpdateInProgress && string.Equals(username, _pendingUserNameForPasswordUpdate, StringComparison.OrdinalIgnoreCase))
            {
                // Ignore login attempts triggered by password-update internals
                return;
            }

            var outcome = await _loginManager!.SignInAsync(username, password);

            switch (outcome.Status)
            {
                case LoginFlowStatus.Success:
                    // Clear password update state if any
                    _passwordUpdateInProgress = false;
                    _pendingUserNameForPasswordUpdate = string.Empty;
                    _temporaryPasswordBeforeUpdate = string.Empty;
                    
                    PrintUserInfoToConsole();

                    _window.UpdateOverlaychrome();
                    await Task.Delay(250);

                    _window.SetSuccessfulLoginScreen(_userManager!);
                    // Signal completion step after showing success
                    await Task.Delay(2500);
                    // The token is stored before the gate completes, so the next step already sees
                    // it.
                    _authToken = outcome.AuthToken;
                    _loginCompletionSource?.TrySetResult(true);
                    break;

                case LoginFlowStatus.RequiresPasswordUpdate:
                    _loggingManager?.Info("Login indicates account requires initial password change.");
                    await _window.SetLoginStatusMessage(outcome.ErrorMessage ?? "Account requires password setup.", error: true);
                    // Enter password update mode and show update UI
                    _passwordUpdateInProgress = true;
                    // The user name and password given here are kept for the update view. Login
                    // attempts for this user are then ignored until the update finishes or is
                    // cancelled.
                    _pendingUserNameForPasswordUpdate = username;
                    _temporaryPasswordBeforeUpdate = password;
                    await ShowPasswordUpdateUIAsync();
                    break;

                case LoginFlowStatus.Failure:
                    await _window.SetLoginStatusMessage(outcome.ErrorMessage ?? "General error.", error: true);
                    break;
                
                case LoginFlowStatus.CommunicationError:
                    await _window.SetLoginStatusMessage(outcome.ErrorMessage ?? "Communication error.", error: true);
                    break;
                case LoginFlowStatus.Cancelled:
                default:
                    await _window.SetLoginStatusMessage(outcome.ErrorMessage ?? "Invalid username or password.", error: true);
                    break;
            }
        }

        // The password update flow intentionally remains in the engine because
        // it drives the existing login UI and maintains its authentication state.
        private async Task HandlePasswordUpdateAsync(string currentPassword, string newPassword)
        {
            // Acts only while a change requested by the login flow is pending. After the change
            // succeeds, it signs in again with the new password. The pending state is cleared and
            // the login gate completed only when that second sign-in succeeds, so a failure leaves
            // the form ready for another try.
            if (!_passwordUpdateInProgress) return;
            var outcome = await _loginManager!.CompletePasswordUpdateAsync(_pendingUserNameForPasswordUpdate,currentPassword,newPassword);

            if (outcome.Status == LoginFlowStatus.Success)
            {
                // After updating, revert internal state and attempt login with the new password
                
                outcome = await _loginManager.SignInAsync(_pendingUserNameForPasswordUpdate, newPassword);

                if (outcome.Status != LoginFlowStatus.Success)
                {
                    await _window.SetUpdatePasswordStatusMessage(outcome.ErrorMessage ?? "Password update failed. Try again.", true);
                }
                else
                {
                    _window.SetSuccessfullUpdatePasswordStatusMessage();
                    _passwordUpdateInProgress = false;
                    _pendingUserNameForPasswordUpdate = string.Empty;
                    _temporaryPasswordBeforeUpdate = string.Empty;

                    PrintUserInfoToConsole();
                    _window.SetSuccessfulLoginScreen(_userManager!);

                    // Signal completion step after showing success
                    await Task.Delay(2500);

                    _authToken = outcome.AuthToken;
                    _loginCompletionSource?.TrySetResult(true);
                }
            }
            else if (outcome.Status == LoginFlowStatus.RequiresPasswordUpdate)
            {
                await _window.SetUpdatePasswordStatusMessage(outcome.ErrorMessage ?? "Password update required.", true);
                await ShowPasswordUpdateUIAsync();
            }
            else
            {
                await _window.SetUpdatePasswordStatusMessage(outcome.ErrorMessage ?? "Password update failed. Try again.", true);
            }
        }

        /// <summary>
        /// Prints identity claims and roles as aligned key/value lines. Keys are left-aligned in 25
        /// characters, so "Email" is followed by 20 spaces and then " : " and the value. Each
        /// client's roles get a line of their own.
        /// </summary>
        private void PrintUserInfoToConsole()
        {
            if (_userManager == null)
            {
                _loggingManager?.Clean("No user logged in...");
            }
            else
            {
                _loggingManager?.Clean("Current User -------------------------------");

                // Collect outputs as key-value pairs
                var outputs = new List<(string Key, string Value)>();

                // Basic identity
                outputs.Add(("UserName", _userManager.UserName));
                outputs.Add(("FirstName", _userManager.FirstName));
                outputs.Add(("Email", _userManager.Email));
                outputs.Add(("FullName", _userManager.FullName));
                outputs.Add(("Subject (sub)", _userManager.Subject));
                outputs.Add(("Issuer", _userManager.Issuer));
                outputs.Add(("Audience", _userManager.Audience));
                outputs.Add(("IssuedAt", _userManager.IssuedAt.ToString()));
                outputs.Add(("ExpiresAt", _userManager.ExpiresAt.ToString()));

                // Roles
                outputs.Add(("Realm roles", string.Join(", ", _userManager.RealmRoles)));
                foreach (var (client, roles) in _userManager.ClientRoles)
                {
                    outputs.Add(($"Client roles[{client}]", string.Join(", ", roles)));
                }

                // Example role checks
                outputs.Add(("HasRole(\"doctor\")", _userManager.HasRole("doctor").ToString()));
                
                // Print outputs via LoggingManager
                foreach (var (k, v) in outputs)
                {
                    // simple column alignment
                    _loggingManager?.Clean($"{k,-25} : {v}");
                }

            }
        }

        /// <summary>
        /// The token is cancelled before the exit runs. Pending steps, progress callbacks and UI
        /// marshalling then stop, even though OnApplicationExit still delays before calling Stop.
        /// </summary>
        private async Task HandleUserExitAsync(string reason, string source)
        {
            _consoleOutput?.Detach();
            _cts.Cancel();
            ExitResult exit = new ExitResult();
            exit.exitState = ExitState.USER_EXIT;
            _loggingManager?.Trace("User requested launcher exit...");
            await OnApplicationExit(exit);
    
        }

        /// <summary>
        /// Stores the exit result, then runs the matching action. UNKNOWN throws before Stop is
        /// reached. For the other states the console output is detached, a 200 ms pause follows,
        /// and Stop runs. APPLICATION_ALREADY_RUNNING and unlisted states have no action of their
        /// own.
        /// </summary>
        private async Task OnApplicationExit(ExitResult exit)
        {
            _exitResult = exit;
            switch (_exitResult.exitState)
            {
                case ExitState.UNKNOWN:
                    throw new Exception("Error detecting application launcer exit state");
                case ExitState.APPLICATION_LAUNCH:
                    await OnApplicationStart();
                    break;
                case ExitState.USER_EXIT:
                    await OnUserExit();
                    break;
                case ExitState.APPLICATION_ALREADY_RUNNING:
                    break;
                case ExitState.USER_DECLINED_LAUNCHER_UPDATE:
                    await OnUserDeclinedLauncherUpdate();
                    break;
                case ExitState.USER_DECLINED_MAINAPP_UDAPTE:
                    await OnUserDeclinedMainAppUpdate();
                    break;
                case ExitState.USER_DECLINED_EULA:
                    await OnUserDeclinedEULA();
                    break;
                case ExitState.LAUNCHER_UPDATE:
                    await OnUpdateLauncher();
                    break;
                
                case ExitState.ERROR_FOUND:
                    await OnError();
                    break;
                    
                default:
                    break;
            }
            
            _consoleOutput?.Detach();
            await Task.Delay(200); //quick very small delay would be ok
            Stop();
        }

        private Task OnUserExit()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the decline message on the splash for three seconds before shutdown continues.
        /// </summary>
        private async Task OnUserDeclinedEULA()
        {
            _window.UpdateSplashStatusText("User declined the required EULA... Application will exit.", true); 
            await Task.Delay(3000);
        }

        private async Task OnUserDeclinedLauncherUpdate()
        {
            _loggingManager?.Clean("Exiting Launcher...");
            _window.UpdateSplashStatusText("Exiting since user declined update", true); // i.e. exit.user

            await Task.Delay(3000); // user feedback
        }

        /// <summary>
        /// Same pattern as the launcher decline: a log line plus a three-second splash message
        /// before Stop.
        /// </summary>
        private async Task OnUserDeclinedMainAppUpdate()
        {
            _loggingManager?.Clean($"Exiting main app since user declined mandatory update..");
            _window.UpdateSplashStatusText("Mandatory update rejected by user", true);
            await Task.Delay(3000); // user feedback
        }

        /// <summary>
        /// Wraps the update script in a hidden PowerShell command. Authorization is checked again
        /// at exit time against the current account: an explicit F5 install uses
        /// CanStartExplicitBuild, and a regular update uses CanUseBuild. When blocked, only an
        /// error is logged. When started, the session history records it if a process handle came
        /// back.
        /// </summary>
        private async Task OnUpdateLauncher()
        {
            _loggingManager?.Trace("Starting Launcher update process...");
            string lupdateScript = _exitResult.UpdateLauncherScript!;
            // start script detached and exit
            var lupdateProcess = new ProcessStartInfo("powershell.exe",
                "-Command \"" + lupdateScript + "\"")
            {
                UseShellExecute = true,  //should be TRUE to see the GUI process (progress). FALSE would be possible to get confirmation but no process bar
                CreateNoWindow = true //otherwise a console appears for CMD and POWERSHELL
            };

            await Task.Delay(100); //let user see message...
            bool canInstall = _exitResult.IsExplicitLauncherInstall
                ? ReleaseChannelPolicy.CanStartExplicitBuild(_userManager!.MaximumAllowedMode, _userManager.IsLoggedIn(), _exitResult.LauncherUpdateBuildMode)
                : _userManager!.CanUseBuild(_exitResult.LauncherUpdateBuildMode);
            if (!canInstall)
                _loggingManager?.Error($"Launcher update blocked: the account is no longer authorized for {_exitResult.LauncherUpdateBuildMode}.");
            else
            {
                using var installer = Process.Start(lupdateProcess);
                if (installer != null) GetRequiredSoftwareService<SessionHistory>().Record(SessionHistory.LauncherUpdateStarted, "Launcher installer started; restart requested.");
            }
        }
        
        /// <summary>
        /// Builds a compact JSON payload. It holds format version "1.0", the launcher manager's
        /// public readable instance properties, public instance fields and public constants as
        /// strings, the token response, refresh token, user mode, environment and paths. Any
        /// exception yields "{}".
        /// </summary>
        private string BuildPipeInjectionString()
        {
            try
            {
                // ---- format marker ----
                var payloadVersion = new Version(1, 0).ToString();

                // ---- Launcher flags/fields (all public props/fields, incl. constants) ----
                var launcherValues = new Dictionary<string, string>(StringComparer.Ordinal);
                if (_launcherManager != null)
                {
                    var launcherType = _launcherManager.GetType();

                    // Public instance properties (readable only)
                    foreach (var p in launcherType.GetProperties(
                                 BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (!p.CanRead) continue;
                        object? val = null;
                        try { val = p.GetValue(_launcherManager); } catch {}
                        if (val is null) continue;
                        // Keys are compared ordinally. A field read later with the same name as a
                        // property overwrites that property's value, and null values are skipped.
                        launcherValues[p.Name] = FormatPipeValue(val);
                    }

                    // Public instance fields
                    foreach (var f in launcherType.GetFields(
                                 BindingFlags.Public | BindingFlags.Instance))
                    {
                        object? val = null;
                        try { val = f.GetValue(_launcherManager); } catch {}
                        if (val is null) continue;
                        launcherValues[f.Name] = FormatPipeValue(val);
                    }

                    // Public static literal constants (e.g., const string MainAppName)
                    foreach (var f in launcherType.GetFields(
                                 BindingFlags.Public | BindingFlags.Static))
                    {
                        // IsLiteral restricts this loop to const fields; static readonly fields
                        // are not included.
                        if (!f.IsLiteral || f.IsInitOnly) continue;
                        object? val = null;
                        try { val = f.GetRawConstantValue(); } catch { /* ignore */ }
                        if (val is null) continue;
                        launcherValues[f.Name] = FormatPipeValue(val);
                    }

                  
                }

                // ---- Token as raw JSON (not stringified) ----
                var tokenRaw = _userManager?.ResponsePayload ?? string.Empty;
                var refreshToken = _userManager?.RefreshToken ?? string.Empty;
                var userMode = _userManager?._userMode.ToString() ?? string.Empty;
                // Missing managers produce empty strings, so the payload keeps the same shape.
                var environment = _backendManager?.Environment.ToString() ?? string.Empty;

                Dictionary<string, JsonElement>? tokenElement = null;
                // The token response is parsed into a dictionary so that it is embedded as a
                // nested JSON object rather than as an escaped string. Unparseable text leaves it
                // null, and serialization then omits it.
                if (!string.IsNullOrWhiteSpace(tokenRaw))
                {
                    try
                    {
                        tokenElement = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(tokenRaw);
                    }
                    catch
                    {
                        // ignore invalid token payloads
                    }
                }

                // ---- Payload ----
                var payloadObj = new
                {
                    payloadVersion,
                    launcher = launcherValues,            // {"ModeFlag": "DEBUG", "Name": "Bravitra.Launcher", ...}
                    tokenjson = tokenElement,              // raw JSON object or null
                    refreshToken,
                    userMode,
                    environment,
                    paths = new { userData = _fileSystemManager?.GetFolderPath("USERDATA") ?? string.Empty,
                        mainLog = _fileSystemManager?.GetLogFilePath() ?? string.Empty,
                        mainAppLaunch = "shell:AppsFolder\\" + AppUserModelId() }
                };

                // UnsafeRelaxedJsonEscaping leaves characters such as '<' and non-ASCII letters
                // unescaped; WhenWritingNull drops tokenjson when it is null.
                return JsonSerializer.Serialize(payloadObj, new JsonSerializerOptions
                {
                    WriteIndented = false,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull // omit null tokenjson
                });
            }
            catch (Exception ex)
            {
                _loggingManager?.Warning("Failed to build pipe payload: " + ex.Message);
                return "{}";
            }
        }

        /// <summary>
        /// Forms the application user model ID as familyName!applicationId. The ID comes from the
        /// first Applications/Application element in the package manifest, resolved in the root's
        /// default namespace, with "App" as the fallback. Without package identity it returns
        /// "Debug package!App".
        /// </summary>
        private string AppUserModelId()
        {
            var familyName = "";
            var applicationId = "";
            Package? package = null;
            try { package = Package.Current; }
            catch { }

            if (package != null)
            {
                familyName = package.Id.FamilyName;
                var manifest = Path.Combine(package.InstalledLocation.Path, "AppxManifest.xml");
                var xdoc = XDocument.Load(manifest);
                var root = xdoc.Root ?? throw new InvalidDataException("Application manifest has no root element.");
                var uap = root.GetDefaultNamespace();
                applicationId = root.Element(uap + "Applications")?.Element(uap + "Application")?.Attribute("Id")?.Value ?? "App";
                
                return familyName + "!" + applicationId;
            }
            else
                return "Debug package!App";
        }
    


        // ---------parallel processes-------------
        // true when there is already another Application instance running
        private bool IsMainAppAlreadyRunning()
        {
            // GetProcessesByName takes the name without extension. The returned Process objects
            // are disposed in finally once the count has been read.
            var procs = Process.GetProcessesByName(_launcherManager!.MainAppExe);
            try
            {
                return procs.Length > 0;
            }
            finally
            {
                foreach (var p in procs) p.Dispose();
            }
        }

        /// <summary>
        /// Dates use the round-trip "o" format, with fractional seconds and offset or kind. Other
        /// values use ToString, and null becomes an empty string.
        /// </summary>
        internal static string FormatPipeValue(object? v)
        {
            return v switch
            {
                null => string.Empty,
                DateTime dt => dt.ToString("o"),
                DateTimeOffset dto => dto.ToString("o"),
                _ => v.ToString() ?? string.Empty
            };
        }

        
        private async Task OnError()
        {
            await Task.Delay(100);  // Short step for demo
        }
        #region Icon load

        /// <summary>
        /// Throws FileNotFoundException when the resource name is not embedded in the assembly
        /// containing App. The bytes are copied into a MemoryStream so the image source does not
        /// depend on the resource stream, which the using block disposes.
        /// </summary>
        public static BitmapImage LoadEmbeddedImage(string resourceName)
        {
            var assembly = typeof(App).GetTypeInfo().Assembly;
            using (var stream = assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException("Embedded image resource was not found.", resourceName))
            {
                var image = new BitmapImage();

                var mem = new MemoryStream();
                stream.CopyTo(mem);
                mem.Position = 0;

                image.SetSource(mem.AsRandomAccessStream());
                return image;
            }
        }
        #endregion

        #region Beta preference

        /// <summary>
        /// Runs after every authenticated login. It returns true without asking when a mode was
        /// chosen explicitly in F5 or the account cannot use Beta. Otherwise it loads the stored
        /// preference, with Production on read errors, and asks the user. It returns false, after
        /// logging out, if the account, mode or token changed while the dialog was open.
        /// </summary>
        private async Task<bool> ChooseNormalBetaPreferenceAsync()
        {
            _betaPreference = null; _betaPreferenceStore = null; _betaPreferenceAccount = null;
            if (_userManager!.HasExplicitModeSelection) return true;
            // Normal release mode starts as Production, so a skipped or failed choice never leaves
            // Beta enabled from an earlier session.
            _userManager.SetNormalReleaseMode(false);
            if (!ReleaseChannelPolicy.CanUseNormalBeta(_userManager.MaximumAllowedMode, _userManager.IsLoggedIn())) return true;

            // The account key joins issuer and subject with a newline; the same form is compared
            // in PrepareNormalReleaseChannelAsync, EnsureReleaseChoiceAccount and
            // RememberBetaUpdateResult.
            string account = _userManager.Issuer + "\n" + _userManager.Subject;
            string token = _userManager.AccessToken!;
            try
            {
                _betaPreferenceStore = new BetaChannelPreferenceStore(_fileSystemManager!.GetFolderPath("USERDATA"), _userManager.Issuer, _userManager.Subject);
                _betaPreference = _betaPreferenceStore.Load();
            }
            catch (Exception exp) when (exp is IOException || exp is UnauthorizedAccessException || exp is JsonException || exp is ArgumentException)
            {
                _loggingManager!.Warning("Could not read the Beta preference. Using Production by default.");
                _betaPreference = new BetaChannelPreference();
            }
            _betaPreferenceAccount = account;

            _choosingBetaPreference = true;
            try
            {
                bool enabled = await OnUIRet(() => _window.ChooseBetaPreferenceAsync(_userManager, _betaPreference!.Enabled, _cts.Token));
                _cts.Token.ThrowIfCancellationRequested();
                if (!(_userManager.IsLoggedIn() && _userManager.MaximumAllowedMode == USERMODE.Beta
                    && account == _userManager.Issuer + "\n" + _userManager.Subject && token == _userManager.AccessToken))
                {
                    _loggingManager!.Warning("The session changed or expired before Continue. Please sign in again.");
                    _userManager.Logout();
                    return false;
                }
                // The choice is saved and applied only after the session check passes.
                _betaPreference!.SetEnabled(enabled);
                SaveBetaPreference();
                _userManager.SetNormalReleaseMode(enabled);
                return true;
            }
            finally
            {
                _choosingBetaPreference = false;
            }
        }

        /// <summary>
        /// Returns true only when the update step should keep the installed app. That happens when
        /// Beta is enabled, the newest Beta is one the user skipped, and no newer Production
        /// release is required. Production and the next release are both fetched, and the account
        /// is rechecked after the network calls.
        /// </summary>
        private async Task<bool> PrepareNormalReleaseChannelAsync()
        {
            if (_userManager!.HasExplicitModeSelection) return false;
            _userManager.SetNormalReleaseMode(false);
            string account = _userManager.Issuer + "\n" + _userManager.Subject;
            if (!(ReleaseChannelPolicy.CanUseNormalBeta(_userManager.MaximumAllowedMode, _userManager.IsLoggedIn()) && _betaPreference != null && _betaPreferenceAccount == account)) return false;
            _userManager.SetNormalReleaseMode(_betaPreference.Enabled);
            // The overlay is refreshed on the UI thread so the shown channel matches the mode just
            // applied.
            await OnUIRet(() =>
            {
                _window.UpdateOverlaychrome();
                return Task.FromResult(true);
            });
            if (!_betaPreference.Enabled) return false;

            string token = _userManager.AccessToken!;
            _window.UpdateSplashStatusText("Checking Production and Beta releases...");
            var production = await _updateManager!.GetRemoteSoftwareUpdateInfo(SoftwareType.MEDICAL_DEVICE, true, USERMODE.Standard);
            var next = await _updateManager.GetRemoteSoftwareUpdateInfo(SoftwareType.MEDICAL_DEVICE, true);
            EnsureReleaseChoiceAccount(account, token);
            if (next.Status == SoftwareUpdateInfo.UpdateDownloadReady && next.LatestVersion != null
                && _betaPreference.ShouldSkip(next.LatestVersion, next.LatestBuildMode, _mainAppVersionManager!.isMainAppInstalled()))
            {
                if (SelectRequiredProductionAfterBetaSkip(production)) return false;
                _loggingManager!.Info($"Beta {next.LatestVersion} was previously skipped; continuing with the installed application.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true and switches the normal mode to Production when a PROD release is ready and
        /// NeedsUpdate reports it newer than the installed version. A missing installation counts
        /// as version null with build NA.
        /// </summary>
        private bool SelectRequiredProductionAfterBetaSkip(RemoteSoftwareUpdateFetchValidation production)
        {
            var installed = _mainAppVersionManager!.GetCurrentMainApp();
            if (production.Status == SoftwareUpdateInfo.UpdateDownloadReady && production.LatestVersion != null && production.LatestBuildMode == BuildMode.PROD
                && ReleaseChannelPolicy.NeedsUpdate(production.LatestVersion, BuildMode.PROD, installed?.Version, installed?.BuildMode ?? BuildMode.NA))
            {
                _userManager!.SetNormalReleaseMode(false);
                _loggingManager!.Info("The Beta was skipped, but a newer Production release is required.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies only when an optional Beta offer was declined with Beta enabled. If a newer
        /// Production release is then required, UpdateMainApp runs again, now in Production mode,
        /// and its result replaces the original one.
        /// </summary>
        private async Task<UpdateResult> EnsureProductionAfterBetaSkipAsync(UpdateResult result)
        {
            if (_betaPreference?.Enabled == true && result.IsOptional && !result.userAcceptedUpdate
                && result.UpdateAvailable && result.buildMode == BuildMode.BETA)
            {
                string token = _userManager!.AccessToken!;
                var production = await _updateManager!.GetRemoteSoftwareUpdateInfo(SoftwareType.MEDICAL_DEVICE, true, USERMODE.Standard);
                EnsureReleaseChoiceAccount(_betaPreferenceAccount, token);
                if (SelectRequiredProductionAfterBetaSkip(production))
                    return await _updateManager.UpdateMainApp();
            }
            return result;
        }

        /// <summary>
        /// Throws on cancellation, or when the signed-in account, its Beta mode or its access token
        /// differs from the one captured before the release lookups.
        /// </summary>
        private void EnsureReleaseChoiceAccount(string? account, string? token)
        {
            _cts.Token.ThrowIfCancellationRequested();
            if (!(_userManager!.IsLoggedIn() && _userManager.MaximumAllowedMode == USERMODE.Beta
                && account == _userManager.Issuer + "\n" + _userManager.Subject && token == _userManager.AccessToken))
                throw new UnauthorizedAccessException("The signed-in account changed while choosing a release. Please sign in again.");
        }

        /// <summary>
        /// Acts only on Beta results for the account that owns the loaded preference. A declined
        /// optional Beta stores its version as skipped, an installed update clears the skip, and
        /// any other result returns without saving.
        /// </summary>
        private void RememberBetaUpdateResult(UpdateResult result)
        {
            if (_betaPreference == null || !_betaPreference.Enabled || result.buildMode != BuildMode.BETA
                || result.NewVersion == null || _betaPreferenceAccount != _userManager!.Issuer + "\n" + _userManager.Subject) return;
            if (result.IsOptional && result.UpdateAvailable && !result.userAcceptedUpdate)
                _betaPreference.SkippedVersion = result.NewVersion.ToString();
            else if (result.UpdateHasBeenInstalled) _betaPreference.SkippedVersion = null;
            else return;
            SaveBetaPreference();
        }

        /// <summary>
        /// Only I/O and access errors are caught; they reduce the choice to the current launch, and
        /// other exceptions propagate to the caller.
        /// </summary>
        private void SaveBetaPreference()
        {
            if (_betaPreferenceStore == null || _betaPreference == null) return;
            try { _betaPreferenceStore.Save(_betaPreference); }
            catch (Exception exp) when (exp is IOException || exp is UnauthorizedAccessException)
            {
                _loggingManager!.Warning("Could not save the Beta preference. The choice applies to this launch only.");
            }
        }
        #endregion
    }
}
