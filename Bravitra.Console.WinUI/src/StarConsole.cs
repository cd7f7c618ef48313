/*
 * Hosts a WinUI log console and command prompt: it keeps every log entry in a locked in-memory
 * list and pushes the entries that pass the level filter to a ConsoleWindow through that window's
 * dispatcher queue. Typed input comes in through NotifyInput or ParseUserCommand. A line is
 * recorded in history unless it names a sensitive command, is run as a script when no registered
 * command matches and a script file of that name exists, and otherwise is compiled against the
 * command list and executed. Built-in commands run in ExecuteConsoleCommand and all others go to
 * the external handler. A busy flag, set around each execution and cleared by ESC, lets a running
 * command list or script stop between commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Bravitra.Logging.Shared;

namespace Bravitra.Console.WinUI
{
    public sealed partial class StarConsole : IStarConsole, IDisposable
    {
        // ── Public constants ──────────────────────────────────────────────────────

        public const string VERSION = "2.0.0";

        /// <summary>
        /// Defaults for the optional constructor parameters; the script extension is stored without
        /// a leading dot and later joined as name + "." + extension.
        /// </summary>
        private const string MainDefaultAppName = "My App";
        private const string ScriptFolderDefaultPath = "Scripts";
        private const string ScriptExtensionDefault = "scs";
        private const string HistoryFileDefaultName = "history.txt";
        private const int HistoryMaxEntriesDefault = 500;

        /// <summary>
        /// Fixed output colours; the level colours map onto log levels in GetColorForLogLevel, and
        /// DEFAULT_OUTPUT_COLOR is the fallback for unmapped levels and console colours.
        /// </summary>
        public static readonly Windows.UI.Color DEFAULT_OUTPUT_COLOR = Microsoft.UI.Colors.LightGray;
        public static readonly Windows.UI.Color DEBUG_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 173, 216, 230);
        public static readonly Windows.UI.Color INFO_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 100, 200, 255);
        public static readonly Windows.UI.Color SUCCESS_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 0, 191, 255);
        public static readonly Windows.UI.Color WARNING_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 240, 128, 128);
        public static readonly Windows.UI.Color ERROR_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 219, 112, 147);
        public static readonly Windows.UI.Color CRITICAL_OUTPUT_COLOR = Windows.UI.Color.FromArgb(255, 255, 20, 147);

        // ── Events ────────────────────────────────────────────────────────────────

        public event EventHandler? ConsoleClosed;
        /// <summary>
        /// Raised with the raw text, before variable expansion, for each non-blank input line that
        /// does not resolve to a sensitive command; sensitive input never reaches this event.
        /// </summary>
        public event EventHandler<string>? InputReceived;
        /// <summary>
        /// Raised when the user presses ESC while the console window has focus.
        /// Check <see cref="IsBusy"/> in the handler to decide the right response:
        /// <list type="bullet">
        ///   <item>Busy — cancel the running operation (set a flag the loop observes).</item>
        ///   <item>Idle — ask the user for confirmation before closing.</item>
        /// </list>
        /// Set <see cref="EscPressedEventArgs.RequestClose"/> to close the console.
        /// While busy, set <see cref="EscPressedEventArgs.Handled"/> to keep the busy
        /// state; otherwise the console leaves the busy state itself.
        /// </summary>
        public event EventHandler<EscPressedEventArgs>? EscPressed;

        // ── Busy state ────────────────────────────────────────────────────────────

        private bool _isBusy = false;

        /// <summary>
        /// Indicates whether a command or script is currently executing.
        /// Set to <c>true</c> by the console at the start of command execution and
        /// back to <c>false</c> when execution completes (or when cancelled).
        /// Read this inside an <see cref="EscPressed"/> handler to determine whether
        /// ESC should cancel the running operation or close the console.
        /// </summary>
        public bool IsBusy => _isBusy;

        // ── Script variables ──────────────────────────────────────────────────────

        // Session-only variable store.  Names are case-insensitive.
        // Referenced in any command line as {name}.
        private readonly Dictionary<string, object> _scriptVariables =
            new(StringComparer.OrdinalIgnoreCase);

        // ── Public fields ─────────────────────────────────────────────────────────

        private List<ConsoleCommand> _commandList = new();
        /// <summary>
        /// Oldest-first list of entered commands, capped at the configured maximum by dropping
        /// index 0; at startup it is preloaded from the persisted history file when persistence is
        /// on.
        /// </summary>
        public List<string> CommandHistory = new();
        /// <summary>
        /// Points one past the last history entry after each input or history load, and is -1 only
        /// before any history exists or after 'history clear'.
        /// </summary>
        public int CommandHistoryIndex = -1;

        /// <summary>
        /// Set by the exit, q and quit commands and reset to false on every Display call.
        /// </summary>
        public bool ExitRequested { get; private set; } = false;

        /// <summary>
        /// Handler for external (application-specific) commands.
        /// Set via <see cref="SetCommandHandler"/>.
        /// </summary>
        public IExternalCommandHandler? ExternalHandler { get; set; } = null;

        // ── Private fields ────────────────────────────────────────────────────────

        private string _mainAppName;
        private string _promptPrefix;

        /// <summary>
        /// Captured from the window when it closes; a zero width and height means no window has
        /// been closed yet, so the next window uses the initial size instead.
        /// </summary>
        private Windows.Graphics.RectInt32 _lastPosition;
        private string? _iconFile = null;
        private string _scriptFolderPath;
        private string _scriptExtension;
        /// <summary>
        /// When false, history is neither loaded nor written, and _historyFilePath stays null.
        /// </summary>
        private readonly bool _persistCommandHistory;
        private readonly int _maxHistoryEntries;
        /// <summary>
        /// Null when persistence is off or its setup failed; every later file operation checks this
        /// first and does nothing when it is null or empty.
        /// </summary>
        private string? _historyFilePath;
        private readonly int _initialWidth;
        private readonly int _initialHeight;
        private ConsoleWindow? _consoleWindow;

        /// <summary>
        /// Holds every entry ever written, whatever the display filter, so a filter change can
        /// redraw from it; always read or changed under _logEntriesLock because writers may be on
        /// background threads.
        /// </summary>
        private readonly List<LogEntry> _logEntries = new();
        private readonly object _logEntriesLock = new();
        private ConsoleCloseReason _pendingCloseReason = ConsoleCloseReason.Unknown;
        private bool _disposed = false;

        // ── Display filter ────────────────────────────────────────────────────────

        // Minimum level to display (default: show everything)
        private LogLevel _minimumLevel = LogLevel.Trace;

        // When non-null, only this exact level is displayed (overrides _minimumLevel)
        private LogLevel? _exclusiveLevel = null;

        /// <summary>
        /// Exclusive mode beats the minimum: with minimum Warning, Warning, Error and Critical
        /// pass, but after SetExclusiveLevel(Debug) only Debug entries pass until SetFilterLevel
        /// clears it.
        /// </summary>
        private bool PassesDisplayFilter(LogEntry entry) =>
            _exclusiveLevel.HasValue
                ? entry.Level == _exclusiveLevel.Value
                : entry.Level >= _minimumLevel;

        // ── Constructor ───────────────────────────────────────────────────────────

        public StarConsole(string mainAppName = MainDefaultAppName, string? iconFile = null, string scriptFolder = ScriptFolderDefaultPath, int initialWidth = 1000, int initialHeight = 700, string scriptExtension = ScriptExtensionDefault, bool persistCommandHistory = true, int maxHistoryEntries = HistoryMaxEntriesDefault)
        {
            // The prompt starts as the app name followed by "> " and can be changed later with
            // SetPromptPrefix.
            _mainAppName = mainAppName;
            _promptPrefix = mainAppName;
            _scriptFolderPath = scriptFolder;
            _iconFile = iconFile;
            // Sizes below 320 by 240 are raised to that minimum, so a 100 by 50 request opens at
            // 320 by 240.
            _initialWidth = Math.Max(320, initialWidth);
            _initialHeight = Math.Max(240, initialHeight);
            // Leading dots are stripped, so ".scs" and "scs" both give "scs"; a blank value falls
            // back to the default extension.
            _scriptExtension = string.IsNullOrWhiteSpace(scriptExtension) ? ScriptExtensionDefault : scriptExtension.TrimStart('.');
            _persistCommandHistory = persistCommandHistory;
            _maxHistoryEntries = Math.Max(1, maxHistoryEntries);
            // Order matters: the edit command's help text reads _scriptExtension, and history
            // setup needs _mainAppName and _maxHistoryEntries, all assigned above.
            ConstructBuiltInCommands();
            ConstructFolders();
            InitializeCommandHistoryPersistence();
        }

        // ── Public output API ─────────────────────────────────────────────────────

        public void WriteLine(LogEntry entry)
        {
            // Null entries are ignored rather than stored.
            if (entry == null) return;
            lock (_logEntriesLock)
            {
                // Every entry is stored, even one the current filter hides, so it can reappear
                // after the filter is widened.
                _logEntries.Add(entry);
            }
            // The entry is marshalled to the UI thread; the lambda rereads _consoleWindow, so an
            // entry queued just before the window closed is dropped instead of hitting a null
            // window.
            if (PassesDisplayFilter(entry))
                _consoleWindow?.DispatcherQueue.TryEnqueue(() => _consoleWindow?.AppendMessage(entry));
        }

        /// <summary>
        /// Stores the entry like WriteLine, but the window adds its text to the last paragraph
        /// instead of starting a new line; a replay after a filter change shows it as a separate
        /// line.
        /// </summary>
        public void AppendToLastLine(LogEntry entry)
        {
            if (entry == null) return;
            lock (_logEntriesLock)
            {
                _logEntries.Add(entry);
            }
            if (!PassesDisplayFilter(entry)) return;
            _consoleWindow?.DispatcherQueue.TryEnqueue(() =>
            {
                // The field can be cleared by NotifyWindowClosed between enqueue and execution, so
                // it is copied once and checked.
                var w = _consoleWindow;
                if (w == null) return;
                w.AppendToLastParagraph(entry);
            });
        }

        // ── Level filtering ───────────────────────────────────────────────────────

        /// <summary>
        /// Show all entries at <paramref name="minimumLevel"/> and above.
        /// Also used to clear a previous exclusive filter.
        /// </summary>
        public void SetFilterLevel(LogLevel minimumLevel)
        {
            // Setting a minimum always drops any exclusive filter, which is how 'filter all'
            // returns to showing everything.
            _minimumLevel = minimumLevel;
            _exclusiveLevel = null;

            lock (_logEntriesLock)
            {
                // The notice is stored like a normal Information entry, so it is kept in the log
                // and shown only if Information passes the new filter.
                _logEntries.Add(new LogEntry(
                    DateTimeOffset.Now, LogLevel.Information, "",
                    $"Display filter: {minimumLevel}+",
                    null, null, default, System.ConsoleColor.Cyan));
            }
            // The window is cleared and refilled from the stored entries, not patched, so hidden
            // entries come back and newly filtered ones go away.
            RedrawWithCurrentFilter();
        }

        /// <summary>Show ONLY entries at exactly <paramref name="level"/>.</summary>
        public void SetExclusiveLevel(LogLevel level)
        {
            // _minimumLevel is left as it is, so clearing the exclusive level later through
            // SetFilterLevel sets a new minimum anyway.
            _exclusiveLevel = level;

            lock (_logEntriesLock)
            {
                _logEntries.Add(new LogEntry(
                    DateTimeOffset.Now, LogLevel.Information, "",
                    $"Display filter: {level} only  (type 'filter all' to reset)",
                    null, null, default, System.ConsoleColor.Cyan));
            }
            RedrawWithCurrentFilter();
        }

        /// <summary>
        /// Both the clear and the replay run in one dispatcher callback, so no entry enqueued by
        /// WriteLine can land between them.
        /// </summary>
        private void RedrawWithCurrentFilter()
        {
            _consoleWindow?.DispatcherQueue.TryEnqueue(() =>
            {
                // Runs on the UI thread, so ReplayHistory appends directly without a further
                // dispatch.
                _consoleWindow?.ClearOutput();
                ReplayHistory();
            });
        }

        private void ReplayHistory()
        {
            List<LogEntry> snapshot;
            // The filtered copy is taken under the lock and the appends happen outside it, so
            // writers on other threads are not blocked while the UI fills.
            lock (_logEntriesLock) { snapshot = new List<LogEntry>(_logEntries.Where(PassesDisplayFilter)); }
            foreach (var entry in snapshot)
                _consoleWindow?.AppendMessage(entry);
        }

        /// <summary>
        /// Drops the stored entries too, so cleared output cannot be brought back by a filter
        /// change, and 'count', 'save' and 'log' see an empty log afterwards.
        /// </summary>
        public void Clear()
        {
            lock (_logEntriesLock)
            {
                _logEntries.Clear();
            }

            _consoleWindow?.DispatcherQueue.TryEnqueue(() =>
            {
                _consoleWindow?.ClearOutput();
            });
        }

        /// <summary>
        /// Shorthand that builds an entry with the current time and an empty category; color may be
        /// null to use the level's colour.
        /// </summary>
        public void WriteLine(LogLevel level, string message, System.ConsoleColor? color = null) =>
            WriteLine(new LogEntry(DateTimeOffset.Now, level, string.Empty, message, color: color));

        /// <summary>
        /// Returns a read-only copy taken under the lock, so callers can enumerate it while other
        /// threads keep writing.
        /// </summary>
        public IReadOnlyList<LogEntry> GetAllEntries()
        {
            lock (_logEntriesLock) { return new List<LogEntry>(_logEntries).AsReadOnly(); }
        }

        public void SetPromptPrefix(string prefix)
        {
            ArgumentNullException.ThrowIfNull(prefix);
            // A prefix with a line break is rejected because the prompt is shown as a single line.
            if (prefix.Contains('\r') || prefix.Contains('\n'))
                throw new ArgumentException("The prompt prefix must be a single line.", nameof(prefix));

            _promptPrefix = prefix;
            var window = _consoleWindow;
            if (window == null)
                return;

            // Called on the UI thread the prompt refreshes at once; from other threads it is
            // queued.
            if (window.DispatcherQueue.HasThreadAccess)
                window.RefreshPrompt();
            else
                window.DispatcherQueue.TryEnqueue(() =>
                {
                    // Skips the refresh if the window closed or was replaced before the queued
                    // callback ran.
                    if (_consoleWindow == window)
                        window.RefreshPrompt();
                });
        }

        // ── Visibility ────────────────────────────────────────────────────────────

        public void Show(string? title = null, string? iconPath = null) => Display(true);
        /// <summary>
        /// Hide closes the window, so showing again later creates a new window and replays the
        /// stored entries into it.
        /// </summary>
        public void Hide() => Display(false);

        public void Display(bool show)
        {
            // Any earlier exit request is cleared on every show or hide.
            ExitRequested = false;
            if (show)
            {
                // A window that is already open is only activated; nothing is replayed into it
                // because it already shows the output.
                if (_consoleWindow != null)
                {
                    _consoleWindow.Activate();
                }
                else
                {
                    _consoleWindow = new ConsoleWindow(_mainAppName, _iconFile);
                    // The window asks for the prompt through this delegate, so SetPromptPrefix
                    // only needs to trigger a refresh.
                    _consoleWindow.PromptProvider = () => _promptPrefix + "> ";
                    _consoleWindow.RefreshPrompt();
                    _consoleWindow.SetConsole(this);
                    // A window reopened after a close gets the position and size it had when it
                    // closed; only the first window uses the initial size.
                    if (_lastPosition.Height != 0 || _lastPosition.Width != 0)
                        _consoleWindow.SetPosition(_lastPosition);
                    else
                        _consoleWindow.SetSize(_initialWidth, _initialHeight);
                    _consoleWindow.Activate();
                    // A new window starts empty, so the stored entries that pass the filter are
                    // written into it.
                    ReplayHistory();
                    // Input focus is requested about 100 ms later through the dispatcher, after
                    // Activate has had time to take effect.
                    _ = Task.Delay(100).ContinueWith(_ =>
                        _consoleWindow?.DispatcherQueue.TryEnqueue(() =>
                            _consoleWindow?.FocusInput()));
                }
            }
            else
            {
                // Closing is a no-op when no window exists; the window's close later reaches
                // NotifyWindowClosed, which clears the reference.
                if (_consoleWindow != null)
                {
                    _pendingCloseReason = ExitRequested ? ConsoleCloseReason.ExitCommand : ConsoleCloseReason.Programmatic;
                    _consoleWindow.Close();
                }
            }
        }


        /// <summary>
        /// Commands are appended after the built-ins, and lookups take the first match, so an
        /// application command with a built-in's name is never selected.
        /// </summary>
        public void AddApplicationCommand(ConsoleCommand command) => _commandList.Add(command);

        // ── External handler ──────────────────────────────────────────────────────

        /// <summary>
        /// Wire up a handler that receives all application-specific commands.
        /// Built-in commands (help, clear, exit, history, echo, pwd) are still
        /// handled by StarConsole itself.
        /// </summary>
        public void SetCommandHandler(IExternalCommandHandler handler) =>
            ExternalHandler = handler;

        // ── Command dispatch ─────────────────────────────────────────────────────

        private bool IsSensitiveInput(string input)
        {
            // Checks both the raw line and the line after variable expansion, so a sensitive
            // command reached through a {variable} is caught as well.
            return HasSensitiveCommand(input) || HasSensitiveCommand(ExpandVariables(input));
        }

        private bool HasSensitiveCommand(string input)
        {
            // Splitting with no separators splits on any whitespace, so the command name is the
            // first word; blank input yields null and is not sensitive.
            string? name = input.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (name == null)
                return false;

            // Walks from the typed name through AliasFor links; for example q points to exit, so q
            // counts as sensitive if exit is marked sensitive.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Stack<string>();
            pending.Push(name);

            while (pending.Count > 0)
            {
                name = pending.Pop();
                // Each name is visited once, so aliases that point at each other in a loop cannot
                // make this spin forever.
                if (!seen.Add(name))
                    continue;

                // All definitions with this name are checked, not only the first, and each alias
                // target is queued for its own check.
                foreach (var cmd in _commandList.Where(c => c.CmdLet.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    if (cmd.IsSensitive)
                        return true;
                    if (!string.IsNullOrWhiteSpace(cmd.AliasFor))
                        pending.Push(cmd.AliasFor);
                }
            }

            return false;
        }

        /// <summary>
        /// Public entry that runs a line without echoing it back to the caller.
        /// </summary>
        public Task ParseUserCommand(string commandStr) => ParseUserCommand(commandStr, null);

        internal async Task ParseUserCommand(string commandStr, Action<string>? echoInput)
        {
            // Blank input is still echoed, so the caller can show an empty prompt line, but it is
            // not recorded or executed.
            if (string.IsNullOrWhiteSpace(commandStr))
            {
                echoInput?.Invoke(commandStr);
                return;
            }

            // Replace {varname} tokens with current script variable values.
            // The original commandStr (with placeholders) is still used for history.

            bool isSensitive = IsSensitiveInput(commandStr);
            // Sensitive input is neither echoed, added to history, persisted nor logged.
            if (!isSensitive)
            {
                echoInput?.Invoke(commandStr);
                CommandHistory.Add(commandStr);
                // With the default cap of 500, adding the 501st command removes the oldest so 500
                // remain; the history file keeps all appended lines and is trimmed only when
                // loaded.
                if (CommandHistory.Count > _maxHistoryEntries) CommandHistory.RemoveAt(0);
                if (_persistCommandHistory) AppendCommandHistoryEntry(commandStr);

                // Echo the command text for searchable history
                lock (_logEntriesLock)
                {
                    // Stored as a SearchExcludedEntry so that find does not match the echoed
                    // command lines.
                    _logEntries.Add(new SearchExcludedEntry($"{_promptPrefix}> {commandStr}", System.ConsoleColor.Cyan));
                }

            }

            // Moves the history position one past the newest entry after every input, sensitive or
            // not.
            CommandHistoryIndex = CommandHistory.Count;
            if (!isSensitive)
                InputReceived?.Invoke(this, commandStr);

            // Expansion is done here only to pick a script name; the line used for history and
            // compilation stays unexpanded.
            string expandedForScript = ExpandVariables(commandStr.Trim());
            // Script shadowing: only when command is NOT in _commandList and script exists
            string? firstToken = expandedForScript.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // A script runs only if the input is not sensitive, no registered command matches the
            // whole expanded line and a file for the first word exists in the script folder.
            if (!isSensitive && !_commandList.Any(c => c.IsThisCommandLet(expandedForScript)) && ScriptExists(firstToken))
            {
                SetBusy(true);
                // Busy is cleared only if still set, because an ESC press may already have cleared
                // it during the run.
                try { await RunScriptAsync(firstToken); }
                finally { if (IsBusy) SetBusy(false); }
                return;
            }

            COMMAND_COMPILATION cmds = new();
            // CompileCommand expands variables itself, so the raw text is passed in.
            CompileCommand(ref cmds, commandStr);

            if (cmds.compile)
            {
                SetBusy(true);
                // The finally block leaves the busy state even when a command throws out of
                // ExecuteCommandList.
                try { await ExecuteCommandList(cmds.commands); }
                finally { if (IsBusy) SetBusy(false); }
            }
            else
            {
                // Parse and unknown-command messages are shown as errors; for sensitive input they
                // carry no command text.
                WriteLine(LogLevel.Error, cmds.compileMsg);
            }
        }

        // ── Background task wrapper ───────────────────────────────────────────────
        // Parses and runs the input off the UI thread.
        internal void NotifyInput(string input) => Task.Run(async () => await ParseUserCommand(input));

        // ── Command execution ─────────────────────────────────────────────────────

        private async Task ExecuteCommandList(List<COMMAND_STRUCT> commands)
        {
            // Commands run one at a time in order, each awaited before the next.
            foreach (var cmd in commands)
            {
                // A cleared busy flag, for example after ESC, stops the remaining commands; in a
                // script each later line still compiles but its commands do not run.
                if (!IsBusy) break;
                if (cmd.CommandType == COMMAND_TYPE.CONSOLE)
                {
                    // Only failures of sensitive console commands are caught here, with a generic
                    // message; other console command exceptions leave this method.
                    try { await ExecuteConsoleCommand(cmd); }
                    catch (Exception) when (cmd.IsSensitive)
                    {
                        WriteLine(LogLevel.Error, "Error executing sensitive command.");
                    }
                }
                else if (ExternalHandler != null)
                {
                    // Every error from the external handler is caught and logged, so one failing
                    // application command does not stop the rest of the list.
                    try { await ExternalHandler.ExecuteAppCommand(cmd); }
                    catch (Exception ex)
                    {
                        WriteLine(LogLevel.Error, cmd.IsSensitive ? "Error executing sensitive command." : $"Error executing '{cmd.CommandLet}': {ex.Message}");
                    }
                }
                else
                {
                    // Application commands with no handler set produce a warning and are skipped.
                    WriteLine(LogLevel.Warning, $"No command handler registered for '{cmd.CommandLet}'");
                }
            }
        }

        private async Task ExecuteConsoleCommand(COMMAND_STRUCT cmd)
        {
            // Aliases are matched by their own case labels, so AliasFor is not used for dispatch;
            // a console command with no case here falls to the default error.
            switch (cmd.CommandLet.ToLowerInvariant())
            {
                case "cls":
                case "clear":
                case "clc":
                    Clear();
                    break;

                case "help":
                case "?":
                    ShowHelp(cmd);
                    break;

                case "exit":
                case "q":
                case "quit":
                    // Only records the request; the window is not closed here.
                    ExitRequested = true;
                    break;
                case "echo":
                    WriteLine(LogLevel.Information, string.Join(" ", cmd.Args));
                    break;

                case "pwd":
                    WriteLine(LogLevel.Information, $"Current directory: {Environment.CurrentDirectory}");
                    WriteLine(LogLevel.Information, $"Script folder:     {_scriptFolderPath}");
                    break;

                case "history":
                    // 'history clear' counts whether clear comes as an argument or as a parameter.
                    var clearArg = cmd.Args.Any(a => a.Equals("clear", StringComparison.OrdinalIgnoreCase))
                          || cmd.Parameters.Any(p => p.Equals("clear", StringComparison.OrdinalIgnoreCase));
                    if (clearArg)
                    {
                        CommandHistory.Clear();
                        CommandHistoryIndex = -1;
                        ClearPersistedCommandHistory();
                        WriteLine(LogLevel.Information, "Command history cleared.");
                    }
                    else
                    {
                        ShowCommandHistory();
                    }
                    break;

                case "ver":
                case "version":
                    WriteLine(LogLevel.Information, $"StarConsole  v{VERSION}", System.ConsoleColor.Cyan);
                    WriteLine(LogLevel.Information, $"App          {_mainAppName}", System.ConsoleColor.Gray);
                    break;

                case "count":
                    int count;
                    // Read under the lock; the count includes entries the filter hides.
                    lock (_logEntriesLock) { count = _logEntries.Count; }
                    WriteLine(LogLevel.Information, $"Stored log entries: {count}");
                    break;

                case "log":
                    ExportAndOpenLog();
                    break;

                case "save":
                    // Only the first argument is used as the path.
                    var savePath = cmd.Args.Count > 0 ? cmd.Args[0] : null;
                    if (string.IsNullOrWhiteSpace(savePath))
                    {
                        WriteLine(LogLevel.Warning, "Usage: save <filepath>");
                        break;
                    }
                    SaveToFile(savePath);
                    break;

                case "copy":
                case "clip":
                    CopyToClipboard();
                    break;

                case "find":
                case "grep":
                    // All arguments are rejoined with single spaces, so find treats several words
                    // as one phrase.
                    var term = string.Join(" ", cmd.Args);
                    if (string.IsNullOrWhiteSpace(term))
                    {
                        WriteLine(LogLevel.Warning, "Usage: find <text>");
                        break;
                    }
                    FindInLog(term);
                    break;

                case "edit":
                    var editName = cmd.Args.Count > 0 ? cmd.Args[0] : null;
                    if (string.IsNullOrWhiteSpace(editName))
                    {
                        WriteLine(LogLevel.Warning, "Usage: edit <scriptname>");
                        break;
                    }
                    EditScript(editName);
                    break;

                case "filter":
                    var filterArg = cmd.Args.Count > 0 ? cmd.Args[0] : null;
                    // A parameter named ex, shown in the usage as -ex, makes the level exclusive
                    // instead of a minimum.
                    bool exclusive = cmd.Parameters.Any(p => p.Equals("ex", StringComparison.OrdinalIgnoreCase));
                    // Both all and reset, in any case, return to the default of showing every
                    // level.
                    bool resetAll = filterArg?.Equals("all", StringComparison.OrdinalIgnoreCase) == true
                                 || filterArg?.Equals("reset", StringComparison.OrdinalIgnoreCase) == true;
                    if (resetAll)
                    {
                        SetFilterLevel(LogLevel.Trace);
                    }
                    else if (filterArg != null && Enum.TryParse<LogLevel>(filterArg, true, out var parsedLevel))
                    {
                        // Enum.TryParse ignores case and also accepts numbers, so "filter warning"
                        // and "filter 3" both set Warning as the minimum.
                        if (exclusive) SetExclusiveLevel(parsedLevel);
                        else SetFilterLevel(parsedLevel);
                    }
                    else
                    {
                        // A missing or unknown level prints the usage text and leaves the filter
                        // as it was.
                        WriteLine(LogLevel.Warning, "Usage:\n  filter <level>       show this level and above  (e.g. filter Warning)\n  filter <level> -ex   show ONLY this level       (e.g. filter Debug -ex)\n  filter all           reset — show everything\n  Levels: Trace  Debug  Information  Warning  Error  Critical");
                    }
                    break;

                default:
                    WriteLine(LogLevel.Error, $"Unknown console command: {cmd.CommandLet}");
                    break;
            }

            // Every branch above runs synchronously, so the returned task is already complete.
            await Task.CompletedTask;
        }

        // ── Built-in command implementations ─────────────────────────────────────

        private void ShowHelp(COMMAND_STRUCT cmd)
        {
            // With an argument, the first command whose name matches ignoring case is shown; an
            // alias name shows the alias entry with its target.
            if (cmd.Args.Count > 0)
            {
                // help <commandname>  — show detailed help for one command
                var cmdName = cmd.Args[0];
                // Aliases and application commands are found here as well, since the whole command
                // list is searched.
                var found = _commandList.FirstOrDefault(c =>
                    c.CmdLet.Equals(cmdName, StringComparison.OrdinalIgnoreCase));

                if (found != null)
                {
                    WriteLine(LogLevel.Information, $"Command:  {found.CmdLet}");
                    WriteLine(LogLevel.Information, $"  {found.HelpHeader}");
                    if (!string.IsNullOrEmpty(found.AliasFor))
                        WriteLine(LogLevel.Information, $"  Alias for: {found.AliasFor}");
                    if (!string.IsNullOrEmpty(found.HelpExtended))
                        WriteLine(LogLevel.Information, $"  {found.HelpExtended}");
                }
                else
                {
                    WriteLine(LogLevel.Error, $"Command '{cmdName}' not found.");
                }
                return;
            }

            // help  — list every command grouped by category
            WriteLine(LogLevel.Information, "══════════════════════════════════════════", System.ConsoleColor.Cyan);
            WriteLine(LogLevel.Information, "            Available Commands", System.ConsoleColor.Cyan);
            WriteLine(LogLevel.Information, "══════════════════════════════════════════", System.ConsoleColor.Cyan);

            // Console commands are split into primary ones and aliases by whether AliasFor is
            // null.
            var all = _commandList.Where(c => c.type == COMMAND_TYPE.CONSOLE && c.AliasFor == null).ToList();
            var shortcuts = _commandList.Where(c => c.type == COMMAND_TYPE.CONSOLE && c.AliasFor != null).ToList();

            WriteLine(LogLevel.Information, "\nBuilt-in Commands:", System.ConsoleColor.Yellow);
            foreach (var c in all)
                WriteLine(LogLevel.Information, $"  {c.CmdLet,-14} {c.HelpHeader}");

            if (shortcuts.Any())
            {
                WriteLine(LogLevel.Information, "\nShortcuts / Aliases:", System.ConsoleColor.Yellow);
                foreach (var c in shortcuts)
                    WriteLine(LogLevel.Information, $"  {c.CmdLet,-14} → {c.AliasFor}  ({c.HelpHeader})");
            }

            // Application commands are listed only when any were added.
            var appCmds = _commandList.Where(c => c.type == COMMAND_TYPE.APPLICATION).ToList();
            if (appCmds.Any())
            {
                WriteLine(LogLevel.Information, "\nApplication Commands:", System.ConsoleColor.Yellow);
                foreach (var c in appCmds)
                    WriteLine(LogLevel.Information, $"  {c.CmdLet,-14} {c.HelpHeader}");
            }

            WriteLine(LogLevel.Information, "\nType 'help <command>' for details.", System.ConsoleColor.Gray);
        }

        private void ShowCommandHistory()
        {
            if (CommandHistory.Count == 0)
            {
                WriteLine(LogLevel.Information, "No commands in history.");
                return;
            }

            WriteLine(LogLevel.Information, "Command History:", System.ConsoleColor.Cyan);
            // Shows at most the last 20 commands with their numbers in the full list: with 45
            // entries it prints 26 to 45.
            int startIndex = Math.Max(0, CommandHistory.Count - 20);
            for (int i = startIndex; i < CommandHistory.Count; i++)
                WriteLine(LogLevel.Information, $"  {i + 1,3}. {CommandHistory[i]}");
        }

        /// <summary>
        /// Exports all stored entries, including ones the filter hides, then opens the file with
        /// the shell's default handler.
        /// </summary>
        private void ExportAndOpenLog()
        {
            try
            {
                List<LogEntry> snapshot;
                lock (_logEntriesLock) { snapshot = new List<LogEntry>(_logEntries); }

                // Files go to a StarConsoleLogs folder under the user's temp path, created if
                // missing.
                var tempFolder = Path.Combine(Path.GetTempPath(), "StarConsoleLogs");
                Directory.CreateDirectory(tempFolder);

                var safeAppName = string.IsNullOrWhiteSpace(_mainAppName) ? "StarConsole" : _mainAppName;
                // Characters not allowed in file names are replaced by underscores, and a blank
                // app name becomes StarConsole.
                foreach (var c in Path.GetInvalidFileNameChars())
                    safeAppName = safeAppName.Replace(c, '_');
                // The timestamp is to the second, so an export in the same second as the previous
                // one reuses its file name and overwrites it.
                var fileName = $"{safeAppName}_log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";
                var filePath = Path.Combine(tempFolder, fileName);

                var lines = snapshot.Select(entry => entry.Format(LogOutputFormat.AsParagraph));
                File.WriteAllLines(filePath, lines);

                WriteLine(LogLevel.Information, $"Exported {snapshot.Count} log entries to: {filePath}");

                // Open in default editor
                var psi = new System.Diagnostics.ProcessStartInfo(filePath)
                {
                    UseShellExecute = true
                };
                // Any failure here, including no default program for .txt, ends in the catch and
                // is logged.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, $"Failed to export log: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes all stored entries, ignoring the filter; the file is overwritten if it exists.
        /// </summary>
        private void SaveToFile(string path)
        {
            try
            {
                List<LogEntry> snapshot;
                lock (_logEntriesLock) { snapshot = new List<LogEntry>(_logEntries); }
                // A relative path is resolved against the current directory, which 'pwd' prints.
                var fullPath = Path.GetFullPath(path);
                var dir = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var lines = snapshot.Select(entry => entry.Format(LogOutputFormat.AsParagraph));
                File.WriteAllLines(fullPath, lines);
                WriteLine(LogLevel.Information, $"Saved {snapshot.Count} log entries to: {fullPath}");
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, $"Failed to save log: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike save and log, only the entries that pass the current filter are copied.
        /// </summary>
        private void CopyToClipboard()
        {
            try
            {
                List<LogEntry> snapshot;
                // The filter is applied inside the lock so the list cannot change while it is
                // read.
                lock (_logEntriesLock) { snapshot = _logEntries.Where(PassesDisplayFilter).ToList(); }
                var lines = snapshot.Select(entry => entry.Format(LogOutputFormat.AsParagraph));
                var content = string.Join(Environment.NewLine, lines);

                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(content);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);

                WriteLine(LogLevel.Information, $"Copied {snapshot.Count} visible log entries to clipboard.");
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, $"Failed to copy to clipboard: {ex.Message}");
            }
        }

        /// <summary>
        /// Searches every stored entry, not only visible ones, ignoring case.
        /// </summary>
        private void FindInLog(string term)
        {
            List<LogEntry> snapshot;
            lock (_logEntriesLock) { snapshot = new List<LogEntry>(_logEntries); }

            // The index is the entry's position in the full stored list, so it stays the same
            // across filter changes but shifts after a clear.
            var matches = snapshot
                .Select((entry, idx) => (entry, idx))
                .Where(x => !(x.entry is SearchExcludedEntry) && x.entry.Message.Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matches.Count == 0)
            {
                WriteLine(new SearchExcludedEntry($"No matches for \"{term}\"."));
                return;
            }

            // Result lines are written as SearchExcludedEntry so that later searches do not match
            // earlier search output.
            WriteLine(new SearchExcludedEntry($"Found {matches.Count} match(es) for \"{term}\":", System.ConsoleColor.Cyan));
            foreach (var (entry, idx) in matches)
            {
                var text = entry.Format(LogOutputFormat.AsParagraph);
                WriteLine(new SearchExcludedEntry($"  [{idx}] {text}"));
            }
        }

        // ── Command history persistence ─────────────────────────────────────────

        private void InitializeCommandHistoryPersistence()
        {
            // History lives in LocalApplicationData under StarConsole and a folder named after the
            // app, so separate apps keep separate histories.
            if (!_persistCommandHistory)
                return;

            try
            {
                var safeAppName = string.IsNullOrWhiteSpace(_mainAppName) ? "StarConsole" : _mainAppName;
                foreach (var c in Path.GetInvalidFileNameChars())
                    safeAppName = safeAppName.Replace(c, '_');

                var folderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "StarConsole",
                    safeAppName);

                // Creating the folder also makes sure the later appends have somewhere to write.
                Directory.CreateDirectory(folderPath);
                _historyFilePath = Path.Combine(folderPath, HistoryFileDefaultName);

                if (File.Exists(_historyFilePath))
                {
                    // Blank lines in the file are skipped when loading.
                    var lines = File.ReadAllLines(_historyFilePath)
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .ToList();

                    if (lines.Count > _maxHistoryEntries)
                        lines = lines.Skip(lines.Count - _maxHistoryEntries).ToList();

                    CommandHistory.AddRange(lines);
                    CommandHistoryIndex = CommandHistory.Count;
                }
            }
            catch
            {
                // Any failure disables persistence for this session by clearing the path; history
                // then works in memory only.
                _historyFilePath = null;
            }
        }

        /// <summary>
        /// Appends one line per command; the file is not trimmed here, only on the next load.
        /// </summary>
        private void AppendCommandHistoryEntry(string commandStr)
        {
            if (string.IsNullOrEmpty(_historyFilePath))
                return;

            try
            {
                // Each call opens, appends to and closes the file.
                File.AppendAllLines(_historyFilePath, new[] { commandStr });
            }
            catch
            {
                // Persisting command history should never impact console operation.
            }
        }

        private void ClearPersistedCommandHistory()
        {
            if (string.IsNullOrEmpty(_historyFilePath))
                return;

            try
            {
                // Truncates the file to empty rather than deleting it, so the folder and file
                // remain for later appends.
                File.WriteAllText(_historyFilePath, string.Empty);
            }
            catch
            {
                // Persisting command history should never impact console operation.
            }
        }

        // ── Script helpers ────────────────────────────────────────────────────────

        private string GetScriptPath(string name)
        {
            // Any folder part and extension in the name are dropped: "tools/deploy.txt" and
            // "deploy" both map to deploy plus the configured extension in the script folder.
            var baseName = Path.GetFileNameWithoutExtension(name);
            return System.IO.Path.Combine(_scriptFolderPath, baseName + "." + _scriptExtension);
        }

        /// <summary>
        /// A blank name never matches, so an empty first token cannot start a script.
        /// </summary>
        private bool ScriptExists(string name) =>
            !string.IsNullOrWhiteSpace(name) && File.Exists(GetScriptPath(name));

        /// <summary>
        /// Creates a commented header template for a new script, then opens the file in Notepad.
        /// </summary>
        private void EditScript(string name)
        {
            try
            {
                var path = GetScriptPath(name);
                // Existing scripts are opened unchanged; only missing ones get the template.
                if (!File.Exists(path))
                {
                    var template = $"# ------------------------------" +
                                   Environment.NewLine +
                                   $"# Script: {name}" + Environment.NewLine +
                                   $"# Date:   {DateTime.Now:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine +
                                   "# ------------------------------" + Environment.NewLine + Environment.NewLine;
                    Directory.CreateDirectory(_scriptFolderPath);
                    File.WriteAllText(path, template);
                    WriteLine(LogLevel.Information, "Created script: " + path);
                }
                else
                {
                    WriteLine(LogLevel.Information, "Opening script: " + path);
                }
                // The path is quoted so a script folder with spaces reaches Notepad as one
                // argument.
                var psi = new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + path + "\"")
                {
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, "Failed to edit script: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a script line by line through the same compile and execute path as typed input.
        /// </summary>
        private async Task RunScriptAsync(string name)
        {
            var path = GetScriptPath(name);
            if (!File.Exists(path))
            {
                WriteLine(LogLevel.Error, "Script not found: " + path);
                return;
            }

            WriteLine(LogLevel.Information, "Running script: " + name, System.ConsoleColor.Cyan);

            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch (Exception ex)
            {
                WriteLine(LogLevel.Error, "Failed to read script: " + ex.Message);
                return;
            }

            // Each line runs as its own command list, in file order.
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                // Blank lines and lines starting with # after trimming are skipped, which matches
                // the template's header lines.
                if (line.Length == 0 || line.StartsWith("#")) continue;

                // Normal command execution
                COMMAND_COMPILATION cmds = new();
                // A line that fails to compile is reported with a [script] prefix and the script
                // continues with the next line.
                CompileCommand(ref cmds, line);
                if (cmds.compile)
                    await ExecuteCommandList(cmds.commands);
                else
                    WriteLine(LogLevel.Error, "[script] " + cmds.compileMsg);
            }

            WriteLine(LogLevel.Information, "Script finished: " + name, System.ConsoleColor.Cyan);
        }

        // ── ESC key & busy control ────────────────────────────────────────────────

        // Called by ConsoleWindow when ESC is pressed while the window has focus.
        internal void NotifyEscKeyPressed()
        {
            // The handler gets the busy state at the moment ESC was pressed.
            var args = new EscPressedEventArgs(IsBusy);
            try { EscPressed?.Invoke(this, args); }
            catch (Exception ex) { WriteLine(LogLevel.Error, "ESC handler error: " + ex.Message); }
            // A close request wins over everything else and ends the handling here.
            if (args.RequestClose) { CloseFromHost(); return; }
            // Unless the handler marked the event handled, ESC during execution clears busy, and
            // ExecuteCommandList stops before its next command.
            if (IsBusy && !args.Handled) SetBusy(false);
        }

        // Called by ConsoleWindow when the window is destroyed (by any means).
        internal void NotifyWindowClosed()
        {
            // The window's last position is kept so the next Display(true) reopens it at the same
            // place.
            if (_consoleWindow != null) _lastPosition = _consoleWindow.GetPosition();
            _pendingCloseReason = ConsoleCloseReason.Unknown;
            _consoleWindow = null;
            // ConsoleClosed is raised after the reference is cleared, so handlers calling back in
            // see no window.
            ConsoleClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Closes the window as a programmatic close; it does nothing if no window is open.
        /// </summary>
        public void CloseFromHost()
        {
            _pendingCloseReason = ConsoleCloseReason.Programmatic;
            Display(false);
        }

        /// <summary>
        /// Updates the flag read by ExecuteCommandList and the window's busy indicator.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            _consoleWindow?.SetBusyState(busy);
            // Returning to idle moves focus back to the input box on the UI thread.
            if (!busy)
                _consoleWindow?.DispatcherQueue.TryEnqueue(() => _consoleWindow?.FocusInput());
        }

        // ── Color helpers ─────────────────────────────────────────────────────────

        private static Windows.UI.Color GetColorForLogLevel(LogLevel level) => level switch
        {
            LogLevel.Trace =>       Windows.UI.Color.FromArgb(255, 128, 128, 128),           // gray
            LogLevel.Debug =>       DEBUG_OUTPUT_COLOR,     // LightBlue
            LogLevel.Information => INFO_OUTPUT_COLOR,
            LogLevel.Warning =>     WARNING_OUTPUT_COLOR,   // LightCoral
            LogLevel.Error =>       ERROR_OUTPUT_COLOR,     // PaleVioletRed
            LogLevel.Critical =>    CRITICAL_OUTPUT_COLOR,  // DeepPink
            _ =>                    DEFAULT_OUTPUT_COLOR    // LightGray
        };

        /// <summary>
        /// Maps each ConsoleColor to a WinUI colour; some dark or plain colours are swapped for
        /// lighter RGB values, and unknown values fall back to the default output colour.
        /// </summary>
        private static Windows.UI.Color ConvertConsoleColor(System.ConsoleColor color) => color switch
        {
            System.ConsoleColor.Black => Microsoft.UI.Colors.Black,
            System.ConsoleColor.DarkBlue => Microsoft.UI.Colors.DarkBlue,
            System.ConsoleColor.DarkGreen => Microsoft.UI.Colors.DarkGreen,
            System.ConsoleColor.DarkCyan => Microsoft.UI.Colors.DarkCyan,
            System.ConsoleColor.DarkRed => Microsoft.UI.Colors.DarkRed,
            System.ConsoleColor.DarkMagenta => Microsoft.UI.Colors.DarkMagenta,
            System.ConsoleColor.DarkYellow => Windows.UI.Color.FromArgb(255, 255, 140, 0), // DarkOrange
            System.ConsoleColor.Gray => Microsoft.UI.Colors.Gray,
            System.ConsoleColor.DarkGray => Microsoft.UI.Colors.DarkGray,
            System.ConsoleColor.Blue => Windows.UI.Color.FromArgb(255, 100, 149, 237),    // CornflowerBlue
            System.ConsoleColor.Green => Windows.UI.Color.FromArgb(255, 50, 205, 50),     // LimeGreen
            System.ConsoleColor.Cyan => Microsoft.UI.Colors.Cyan,
            System.ConsoleColor.Red => Windows.UI.Color.FromArgb(255, 255, 69, 0),        // OrangeRed
            System.ConsoleColor.Magenta => Microsoft.UI.Colors.Magenta,
            System.ConsoleColor.Yellow => Microsoft.UI.Colors.Yellow,
            System.ConsoleColor.White => Microsoft.UI.Colors.White,
            _ => DEFAULT_OUTPUT_COLOR
        };

        // ── Folders & built-in commands ───────────────────────────────────────────

        private void ConstructFolders()
        {
            // Script folder lives next to the running EXE
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A relative folder such as the default Scripts is placed under the application base
            // directory; Path.Combine returns an absolute folder unchanged.
            _scriptFolderPath = System.IO.Path.Combine(baseDir, _scriptFolderPath);
            if (!Directory.Exists(_scriptFolderPath))
            {
                // If the folder cannot be created, the path becomes empty, so script paths are
                // then resolved against the current directory.
                try { Directory.CreateDirectory(_scriptFolderPath); }
                catch { _scriptFolderPath = ""; }
            }
        }

        /// <summary>
        /// The list order decides lookups, since compilation and help both take the first matching
        /// entry.
        /// </summary>
        private void ConstructBuiltInCommands()
        {
            // ── Console commands ──────────────────────────────────────────────────
            _commandList.Add(new ConsoleCommand(
                "help", COMMAND_TYPE.CONSOLE,
                "Show available commands or details for a specific command",
                ""));

            _commandList.Add(new ConsoleCommand(
                "clear", COMMAND_TYPE.CONSOLE,
                "Clear all output from the console",
                ""));

            _commandList.Add(new ConsoleCommand(
                "exit", COMMAND_TYPE.CONSOLE,
                "Close the console window",
                ""));

            _commandList.Add(new ConsoleCommand(
                "echo", COMMAND_TYPE.CONSOLE,
                "Print text to the console",
                "Usage: echo <text>"));

            _commandList.Add(new ConsoleCommand(
                "pwd", COMMAND_TYPE.CONSOLE,
                "Show current directory paths",
                ""));

            _commandList.Add(new ConsoleCommand(
                "history", COMMAND_TYPE.CONSOLE,
                "Show recent command history (persisted across sessions)",
                "Usage: history          — show recent commands\n  history clear    — clear command history (in-memory and on disk)"));

            _commandList.Add(new ConsoleCommand(
                "ver", COMMAND_TYPE.CONSOLE,
                "Show StarConsole version and app name",
                ""));

            _commandList.Add(new ConsoleCommand(
                "count", COMMAND_TYPE.CONSOLE,
                "Show the number of stored log entries",
                ""));

            _commandList.Add(new ConsoleCommand(
                "filter", COMMAND_TYPE.CONSOLE,
                "Set the visible log level range, or show one level exclusively",
                "filter <level>      — minimum level  (e.g. filter Warning)\n  filter <level> -ex  — exclusive level (e.g. filter Debug -ex)\n  filter all          — reset, show everything"));

            _commandList.Add(new ConsoleCommand(
                "log", COMMAND_TYPE.CONSOLE,
                "Export all stored log entries to a text file and open it in the OS default editor",
                ""));
            _commandList.Add(new ConsoleCommand(
                "save", COMMAND_TYPE.CONSOLE,
                "Save all stored log entries to a specific file path",
                "Usage: save <filepath>"));
            _commandList.Add(new ConsoleCommand(
                "copy", COMMAND_TYPE.CONSOLE,
                "Copy currently visible log entries to the clipboard",
                ""));

            _commandList.Add(new ConsoleCommand(
                "find", COMMAND_TYPE.CONSOLE,
                "Search stored log entries for a substring",
                "Usage: find <text>"));

            _commandList.Add(new ConsoleCommand(
                "edit", COMMAND_TYPE.CONSOLE,
                "Create or open a script file for editing",
                "Usage: edit <scriptname>  — creates/opens <scriptname>." + _scriptExtension + " in the script folder.\n  Run a script by typing its name at the prompt, e.g. \"myscript\"."));

            // ── Shortcuts / aliases ───────────────────────────────────────────────
            _commandList.Add(new ConsoleCommand("cls", COMMAND_TYPE.CONSOLE, "Clear console", "") { AliasFor = "clear" });
            // Each alias has its own entry with AliasFor set; help lists them separately and the
            // sensitivity check follows the link to the target.
            _commandList.Add(new ConsoleCommand("clc", COMMAND_TYPE.CONSOLE, "Clear console", "") { AliasFor = "clear" });
            _commandList.Add(new ConsoleCommand("?", COMMAND_TYPE.CONSOLE, "Show help", "") { AliasFor = "help" });
            _commandList.Add(new ConsoleCommand("q", COMMAND_TYPE.CONSOLE, "Close console", "") { AliasFor = "exit" });
            _commandList.Add(new ConsoleCommand("quit", COMMAND_TYPE.CONSOLE, "Close console", "") { AliasFor = "exit" });
            _commandList.Add(new ConsoleCommand("version", COMMAND_TYPE.CONSOLE, "Show version", "") { AliasFor = "ver" });
            _commandList.Add(new ConsoleCommand("grep", COMMAND_TYPE.CONSOLE, "Search log entries", "") { AliasFor = "find" });
            _commandList.Add(new ConsoleCommand("clip", COMMAND_TYPE.CONSOLE, "Copy log entries to clipboard", "") { AliasFor = "copy" });
        }

        // ── Compilation ───────────────────────────────────────────────────────────

        private void CompileCommand(ref COMMAND_COMPILATION cmds, string commandLet)
        {
            // The flag is reset first so an unmatched or unparsable line always reports failure.
            cmds.compile = false;

            // Expand {varname} before parsing — placeholders may appear anywhere
            bool isSensitive = IsSensitiveInput(commandLet);
            // Variables are expanded before matching, so a {variable} can supply the command name
            // itself.
            string expanded = ExpandVariables(commandLet);

            // The first definition that accepts the expanded line is used.
            var cmdDef = _commandList.FirstOrDefault(c => c.IsThisCommandLet(expanded));
            if (cmdDef != null)
            {
                var cmd = cmdDef.ParseCommandLine(expanded);
                // The parsed command carries the sensitivity flag so execution errors can hide its
                // details.
                cmd.IsSensitive = isSensitive;
                if (cmd.Parsing == CommandParsing.OK)
                {
                    cmds.commands.Add(cmd);
                    cmds.compile = true;
                }
                else
                {
                    // For sensitive input the messages leave out the expanded text, which may
                    // contain substituted values.
                    cmds.compileMsg = isSensitive ? "Error parsing sensitive command." : "Error parsing command: " + expanded;
                }
            }
            else
            {
                cmds.compileMsg = isSensitive
                    ? "Unable to parse sensitive command. Check the command syntax."
                    : "Unknown command: \"" + expanded + "\". Type 'help' for available commands.";
            }
        }

        // ── Script variable helper ────────────────────────────────────────────────

        // Replaces every {identifier} token in the line with the current value of
        // that variable from _scriptVariables. Unknown names are left unchanged.
        // Called just before the command is parsed, so variables can appear anywhere
        // the ConsoleCommand template allows literal text.
        private string ExpandVariables(string line)
        {
            // Returns the input as is when it is empty or when no variables are defined.
            if (string.IsNullOrEmpty(line) || _scriptVariables.Count == 0)
                return line;

            // A token is a brace, a letter or underscore, then word characters, then a brace; {9x}
            // and {a-b} are not tokens and stay as written.
            return System.Text.RegularExpressions.Regex.Replace(
                line,
                @"\{([A-Za-z_]\w*)\}",
                m =>
                {
                    var key = m.Groups[1].Value;
                    // Lookup ignores case, so with dir set to logs both {dir} and {DIR} become
                    // logs; a null value or an unknown name leaves the token unchanged.
                    return _scriptVariables.TryGetValue(key, out var val) && val != null
                        ? val.ToString() ?? ""
                        : m.Value; // leave unknown {tokens} untouched
                });
        }

        // ── IDisposable ───────────────────────────────────────────────────────────

        public void Dispose()
        {
            // Closes the window, then tells the GC the finalizer no longer needs to run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (!_disposed)
            {
                // The window is closed only on an explicit Dispose, not from the finalizer.
                if (disposing)
                    Display(false);
                _disposed = true;
            }
        }

        /// <summary>
        /// Finalizer path: only marks the object disposed and does not touch the window.
        /// </summary>
        ~StarConsole()
        {
            Dispose(false);
        }
    }
}
