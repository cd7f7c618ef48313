/*
 * StarConsole keeps a coloured, line-based output history and an optional log file, shows them in
 * a WinUI window, and turns typed lines or script files into lists of commands that it then runs.
 * ParseUserCommand echoes the input and compiles it through CompileCommand, which handles variable
 * assignments, if() directives, built-in or registered commands, or a script file of the same
 * name. Only when compilation succeeds does it run the resulting list in order, sending CONSOLE
 * commands to the built-in switch and APPLICATION commands to ExternalHandler. Every Out(string,
 * ...) call appends to output_Items and writes to the log under _logSync, and Display(true) builds
 * a new window that replays that history. Script variables and the if-frame stack are shared state
 * used while compiling, and close reasons are stored in _pendingCloseReason before the window is
 * closed and resolved in NotifyWindowClosed.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;


namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// Console class StarConsole that displays a content in a WinUI 3 window (like a console)
    /// 
    /// Optional logfile if instantiated with a path
    /// Next, you can Append strings and colors to be shown in the console
    /// When ready, call Display(true) to show the console window
    /// When done, call Display(false) to hide the console window, or call DestroyWindow() to release resources. 
    /// Dispose also hides the window.
    /// 
    /// Exit should be handled by a "close" event handler
    /// 
    /// </summary>
    /// 
    public class StarConsole : IDisposable
    {
        public const string VERSION = "0.3.0";

        /// <summary>
        /// GetColorFromType maps each OUTPUT_TYPE to one of these colours, and any value outside
        /// the enum falls back to DEFAULT_OUTPUT_COLOR.
        /// </summary>
        public static readonly Color DEFAULT_OUTPUT_COLOR = Colors.LightGray;
        public static readonly Color VERBOSE_OUTPUT_COLOR = Colors.Yellow;
        public static readonly Color DEBUG_OUTPUT_COLOR = Colors.AliceBlue;
        public static readonly Color HIGHLIGHTED2_OUTPUT_COLOR = Colors.LawnGreen;
        public static readonly Color SUCCESS_OUTPUT_COLOR = Colors.DeepSkyBlue;
        public static readonly Color HIGHLIGHTED_OUTPUT_COLOR = Colors.DeepPink;
        public static readonly Color WARNING_OUTPUT_COLOR = Colors.LightCoral;
        public static readonly Color ERROR_OUTPUT_COLOR = Colors.PaleVioletRed;
        public static readonly Color USERINPUT_OUTPUT_COLOR = Colors.GreenYellow;

        /// <summary>
        /// One console line, made of text segments that each carry their own colour.
        /// append_to_console adds segments to the last line, while the log file and
        /// GetCurrentOutputStrings join the segment texts with no separator and drop the colours.
        /// </summary>
        public struct output_item
        {
            /// <summary>
            /// Because the struct only holds a reference to this list, a copy such as
            /// output_Items[i] shares the list with the stored item. So Add on that copy still
            /// changes the line kept in history, and append_to_console relies on this.
            /// </summary>
            public List<(string, Color)> values;

            /// <summary>
            /// Copies the caller's segments into a new list, so later changes to the list passed in
            /// do not alter the stored line.
            /// </summary>
            public output_item(List<(string, Color)> val)
            {
                values = new List<(string, Color)>();

                foreach (var v in val)
                {
                    Add(v.Item1, v.Item2);
                }
            }

            /// <summary>
            /// Single-segment line, used when append_to_console finds the history empty.
            /// </summary>
            public output_item(string Text, Color Color)
            {
                values = new List<(string, Windows.UI.Color)>();

                Add(Text, Color);
            }

            public void Add(string Text, Color Color)
            {
                values.Add((Text, Color));
            }

        }
        /// <summary>
        /// Result of compiling one input line, passed by ref through CompileCommand,
        /// CompileScriptFile and CompileExpandedCommand. commands gathers parsed commands in run
        /// order, and nested scripts add to the same list. compile reports success, and compile_msg
        /// holds the error text when compile is false.
        /// </summary>
        public struct COMMAND_COMPILATION
        {
            public string compile_msg;
            public List<COMMAND_STRUCT> commands;
            public bool compile;

            /// <summary>
            /// The explicit parameterless constructor is what gives a non-null empty command list;
            /// default(COMMAND_COMPILATION) would bypass it and leave commands null.
            /// </summary>
            public COMMAND_COMPILATION()
            {
                compile_msg = "";
                compile = false;
                commands = new List<COMMAND_STRUCT>();
            }
        }
        /// <summary>
        /// Event fired when the console window closes, with detailed reason.
        /// </summary>
        public event EventHandler<ConsoleClosedEventArgs>? ConsoleClosed;
        /// <summary>
        /// Fired when user hits ESC while a command runs; set e.RequestClose = true to destroy the window.
        /// </summary>
        public event EventHandler<EscPressedEventArgs>? EscPressed;
        // track why the window is closing next (if we close it ourselves with specific cause)
        private ConsoleCloseReason _pendingCloseReason = ConsoleCloseReason.Unknown;

        /// <summary>
        /// True while ParseUserCommand runs a compiled command list; NotifyEscKeyPressed can clear
        /// it before the list finishes.
        /// </summary>
        public bool IsBusy => _isBusy;
        // was the last programmatic close due to an explicit "exit" command?
        public bool ExitRequested { get; private set; }

        private bool _isBusy;


        //---- preferences
        private const string MainDefaultAppName = "My App";
        /// <summary>
        /// Window title and log header name, passed to ConsoleWindow and written into the log
        /// header and generated script headers.
        /// </summary>
        private string MainAppName = MainDefaultAppName;
        /// <summary>
        /// Window rectangle captured in NotifyWindowClosed. While Width and Height are both 0,
        /// which is the case before any window has closed, Display uses the initial size instead of
        /// restoring a position.
        /// </summary>
        private RectInt32 LastPosition;

        private const string ScriptFolderDefaultPath = "Scripts";
        /// <summary>
        /// Made absolute against the application base folder by ConstructFolders; set to an empty
        /// string there when the folder cannot be created.
        /// </summary>
        private string ScriptFolderPath = ScriptFolderDefaultPath;
        //constant list of command lets that is available. the actual commands are added to the commands at construction
        private readonly List<string> AvailableCommandsLets = new List<string>()
        {
            "clc","help","exit","read","pwd","echo","log","compile","edit","logfile"
        };
        /// <summary>
        /// Variables set by assignment lines. Lookup ignores case, so "Count" and "count" are one
        /// variable. Stored values are either bool or string; numbers are kept as strings.
        /// </summary>
        private readonly Dictionary<string, object?> _scriptVariables
            = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Start time with dots in the time part, written into every log header.
        /// </summary>
        private string StartTime = "";
        private string LogFilePath;
        /// <summary>
        /// Appended to a command name to look for a script, e.g. "setup" with the default folder
        /// resolves to &lt;base folder&gt;\Scripts\setup.txt.
        /// </summary>
        private string ScriptFileEnding = ".txt";
        private string IconFile;
        //--- lists of commands and in/outputs to console and log file
        private List<ConsoleCommand> CommandList = new List<ConsoleCommand>();  //list of maintained commands
        /// <summary>
        /// ParseUserCommand appends each non-blank input and sets CommandHistoryIndex one past the
        /// last entry; after three commands the index is 3.
        /// </summary>
        public List<string> CommandHistory = new List<string>();
        /// <summary>
        /// Stays -1 until the first command is entered.
        /// </summary>
        public int CommandHistoryIndex = -1;

        /// <summary>
        /// Starts true and is switched off by ConstructLogFile for an empty path, by
        /// ConstructFolders when the log folder cannot be created, or by SetLogFilePath.
        /// </summary>
        private bool SaveToLogFile = true;
        /// <summary>
        /// Every line shown in the console, in order. It is replayed into each new window and
        /// cleared by "clc".
        /// </summary>
        private List<output_item> output_Items = new List<output_item>();   //list of all old inputs
        private StreamWriter? writer = null;

        /// <summary>
        /// Guards writer and _logFlushedCount, so a log switch, a flush and save_to_logfile never
        /// use the writer at the same time.
        /// </summary>
        private readonly object _logSync = new();
        /// <summary>
        /// FlushUnwrittenHistoryToLog_NoLock writes items from this index onward. For example, with
        /// no log file, five Out calls leave the count at 0; a later SetLogFilePath then writes
        /// those five lines and sets the count to 5.
        /// </summary>
        private int _logFlushedCount = 0;   // how many items from output_Items have been written to writer

        private bool disposed;
        /// <summary>
        /// Receives APPLICATION commands in ExecuteApplicationCommand; when it is null those
        /// commands do nothing.
        /// </summary>
        public IExternalCommandHandler? ExternalHandler { get; set; }
        // Script-local IF/ENDIF tracking

        private enum IfParseResult
        {
            /// <summary>
            /// The line does not start with if(...), so it is compiled as a normal command.
            /// </summary>
            NotAnIf,
            /// <summary>
            /// The condition is true and a command follows the closing parenthesis on the same
            /// line.
            /// </summary>
            SingleLine_Execute,
            /// <summary>
            /// The condition is false and a command follows it; the caller drops the line.
            /// </summary>
            SingleLine_Skip,
            /// <summary>
            /// Nothing follows the condition, and ParseIfDirective has already pushed an IfFrame
            /// for the lines that come next.
            /// </summary>
            OpenBlock_FramePushed
        }

        /// <summary>
        /// One pending if() while a script compiles. Execute holds the condition result.
        /// ConsumesNextOnly means the frame governs only the next command line, until a "{" turns
        /// it into a block that ends with "}" or "endif".
        /// </summary>
        private sealed class IfFrame
        {
            public bool Execute;
            public bool ConsumesNextOnly;
            public bool Closed;
        }
        // ---- Script If/EndIf state (stack supports nesting) ----
        private Stack<IfFrame> _ifStack = new Stack<IfFrame>();
        // ---- script files being compiled, to stop a script that calls itself ----
        private readonly HashSet<string> _compilingScripts = new HashSet<string>();
        /// <summary>
        /// Selects the colour through GetColorFromType and the text prefix through
        /// CompileOutPutItem; only DEBUG, ERROR and USER_INPUT get a prefix.
        /// </summary>
        public enum OUTPUT_TYPE
        {
            DEBUG = 0,
            VERBOSE = 1,
            NORMAL = 2,
            HIGHLIGHTED = 3,
            HIGHLIGHTED2 = 4,
            SUCCUSS = 5,
            WARNING = 6,
            ERROR = 7,
            USER_INPUT = 8
        }

        // ---- Initial size ----
        private readonly int _initialWidth;
        private readonly int _initialHeight;

        /// <summary>
        /// Steps run in a fixed order: built-in commands first, then folders, which makes the
        /// script path absolute and creates the log folder, then the log file. The log file comes
        /// last because its StreamWriter needs the folder to exist.
        /// </summary>
        public StarConsole(string MainAppName = MainDefaultAppName,
            string? IconFile = null, string ScriptFolder = ScriptFolderDefaultPath,
            string LogFilePath = "",
            int initialWidth = 1000, int initialHeight = 700)
        {
            this.StartTime = System.DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
            this.MainAppName = MainAppName;
            this.ScriptFolderPath = ScriptFolder;
            this.LogFilePath = LogFilePath;
            this.IconFile = IconFile;
            // defensive defaults
            _initialWidth = Math.Max(320, initialWidth);
            _initialHeight = Math.Max(240, initialHeight);

            ConstructBuiltInCommands();
            ConstructFolders();
            ConstructLogFile();
        }
        /// <summary>
        /// Updates the flag and the window's busy state. When busy is cleared, focus is handed back
        /// to the input through the window's dispatcher queue, so FocusInput runs on that window's
        /// UI thread.
        /// </summary>
        private void SetBusy(bool busy, string? hint = null)
        {
            _isBusy = busy;

            if (_consoleWindow != null)
            {
                _consoleWindow.SetBusyState(busy);
                if (!busy)
                {
                    _consoleWindow.DispatcherQueue.TryEnqueue(() =>
                    {
                        _consoleWindow?.FocusInput();
                    });
                }
            }
        }
        /// <summary>
        /// Call named different because we do other stuff too. 
        /// </summary>
        internal void NotifyEscKeyPressed()
        {
            // The arguments report whether a command list was running when ESC arrived.
            var args = new EscPressedEventArgs(IsBusy);
            // An exception from a subscriber is shown as an ERROR line rather than thrown back
            // into the window's key handling.
            try { EscPressed?.Invoke(this, args); } catch (Exception ex) { Out("ESC handler error: " + ex.Message, OUTPUT_TYPE.ERROR); }
            // A close request takes priority: the window is closed and the busy flag is left as it
            // is.
            if (args.RequestClose)
            {
                CloseFromHost();
                return;
            }
            // Clears only the flag and the window's busy state when no subscriber set Handled;
            // ExecuteCommandList does not read IsBusy.
            if (IsBusy && !args.Handled)
            {
                SetBusy(false);
            }
        }
        /// <summary>
        /// Returns true only when a new writer was opened. A blank path turns logging off, closes
        /// any writer and returns false. A relative path is resolved against the application base
        /// folder, not the current directory.
        /// </summary>
        public bool SetLogFilePath(string path, bool append = false, bool flushHistory = true)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // Disable logging
                SaveToLogFile = false;
                CloseWriter();
                LogFilePath = path; // may be empty
                return false;
            }

            bool success = false;
            try
            {
                // Resolve relative to base folder if not rooted
                string fullPath = Path.IsPathRooted(path)
                    ? path
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

                // Ensure directory exists
                string? dir = Path.GetDirectoryName(fullPath);
                // Creates the parent folder when missing, e.g. "logs\run.txt" creates <base
                // folder>\logs before the writer opens the file.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The old writer is replaced inside the lock, so a concurrent save_to_logfile
                // never writes to a disposed writer.
                lock (_logSync)
                {
                    // Close existing writer if any
                    if (writer != null)
                    {
                        // Marks the switch in the old file; a failed write is ignored so the
                        // switch can still go ahead.
                        try { writer.WriteLine("--- Switching log file ---"); } catch { /* ignore */ }
                        writer.Dispose();
                        writer = null;
                    }

                    // Create/append file
                    writer = new StreamWriter(fullPath, append) { AutoFlush = true };
                    // Each new target starts with a header line, whether it is truncated or
                    // appended to.
                    writer.WriteLine($"--- Logfile of {MainAppName} {StartTime} ---");
                    LogFilePath = fullPath;
                    SaveToLogFile = true;

                    // Flush prior console history only once per target file switch
                    if (flushHistory)
                    {
                        // Writes only the history that no earlier writer received, so lines
                        // already logged in the old file are not written again.
                        FlushUnwrittenHistoryToLog_NoLock();
                    }

                    success = true;
                }
            }
            catch (Exception ex)
            {
                // After any failure logging is off and no writer remains, so the error line below
                // reaches only the window and the history.
                SaveToLogFile = false;
                CloseWriter();
                Out("Failed to set log file: " + ex.Message, OUTPUT_TYPE.ERROR);
            }

            return success;
        }
        /// <summary>
        /// Forces all console outputs stored in output_Items (history) that have not yet been written to the log file.
        /// </summary>
        public void FlushAllOutputToLog()
        {
            // Returns early without locking when logging is off; the flush itself runs inside the
            // lock.
            if (!SaveToLogFile || writer == null) return;

            lock (_logSync)
            {
                FlushUnwrittenHistoryToLog_NoLock();
            }
        }
        /// <summary>
        /// Set a new script folder path. Creates it if it doesn't exist.
        /// </summary>
        public bool SetScriptFolder(string folder)
        {
            // Blank input returns false and keeps the current folder.
            if (string.IsNullOrWhiteSpace(folder)) return false;

            try
            {
                string fullPath = Path.IsPathRooted(folder)
                    ? folder
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);

                // Directory.CreateDirectory does nothing when the folder already exists, so an
                // existing folder is accepted as is.
                Directory.CreateDirectory(fullPath);
                ScriptFolderPath = fullPath;
                return true;
            }
            catch (Exception ex)
            {
                Out("Failed to set script folder: " + ex.Message, OUTPUT_TYPE.ERROR);
                return false;
            }
        }
        /// <summary>
        /// Write output_Items[_logFlushedCount.._end) to the file.
        /// Assumed to be called while holding _logSync.
        /// </summary>
        private void FlushUnwrittenHistoryToLog_NoLock()
        {
            // Callers must hold _logSync. Items from _logFlushedCount up to the end of
            // output_Items are written, one line per item.
            for (int i = _logFlushedCount; i < output_Items.Count; i++)
            {
                // Segment texts are joined with no separator and the colours are dropped, e.g.
                // ("ERROR: ", red) and ("disk full", red) become "ERROR: disk full".
                var txt = string.Concat(output_Items[i].values.Select(v => v.Item1));
                writer?.WriteLine(txt);
            }
            _logFlushedCount = output_Items.Count;
        }

        /// <summary>
        /// Writes an end marker and disposes the writer under the lock; used when logging is turned
        /// off or a log switch fails.
        /// </summary>
        private void CloseWriter()
        {
            lock (_logSync)
            {
                if (writer != null)
                {
                    try { writer.WriteLine("--- End of log ---"); } catch { /* ignore */ }
                    writer.Dispose();
                    writer = null;
                }
            }
        }

      

        /// <summary>
        /// Standard dispose pattern; the finalizer below calls Dispose(false).
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true it closes the writer under the lock and hides the window. With
        /// disposing false it only sets the flag. After disposal, save_to_logfile throws
        /// ObjectDisposedException while SaveToLogFile is still true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    lock (_logSync)
                    {
                        if (writer != null)
                        {
                            try { writer.WriteLine("--- End of log ---"); } catch { /* ignore */ }
                            writer.Close();
                            writer.Dispose();
                            writer = null;
                        }
                    }
                    // With a window open, the close reason becomes DisposeOrHide, or ExitCommand
                    // after an "exit" command.
                    Display(false);
                }

                disposed = true;
            }
        }

        // Use C# finalizer syntax for finalization code.
        // This finalizer will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide finalizer in types derived from this class.
        ~StarConsole()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(disposing: false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Returns the live history list, not a copy, so changes by the caller affect what is
        /// replayed and logged.
        /// </summary>
        public List<output_item> GetCurrentOutput()
        {
            return output_Items;
        }

        /// <summary>
        /// Flattens each line into plain text with the colours dropped.
        /// </summary>
        public List<string> GetCurrentOutputStrings()
        {
            var lst = new List<string>();
            foreach (output_item item in output_Items)
            {
                string line = "";
                foreach (var part in item.values)
                    line += part.Item1;
                lst.Add(line);
            }
            return lst;
        }

        /// <summary>
        /// Opening with append false truncates an existing file at that path.
        /// </summary>
        private void ConstructLogFile()
        {
            if (string.IsNullOrEmpty(this.LogFilePath))
            {
                //no specified file path for a log
                SaveToLogFile = false;
            }
            // SaveToLogFile may already be false here, because ConstructFolders clears it when the
            // log folder cannot be created.
            if (SaveToLogFile)
            {
                // Create (truncate) new log on startup so the user sees "clearing" the file
                writer = new StreamWriter(LogFilePath, append: false) { AutoFlush = true };
                writer.WriteLine("--- Logfile of " + MainAppName + " " + StartTime + " ---");
            }
        }

        /// <summary>
        /// Both folders are checked; a failure only turns the matching feature off and never
        /// throws.
        /// </summary>
        private void ConstructFolders()
        {
            string folder_path = AppDomain.CurrentDomain.BaseDirectory;
            //check script folder

            ScriptFolderPath = Path.Combine(folder_path, ScriptFolderPath);

            // ScriptFolderPath is absolute at this point, e.g. "Scripts" becomes <base
            // folder>\Scripts.
            if (!Directory.Exists(ScriptFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(ScriptFolderPath);
                }
                catch (Exception)
                {
                    // An empty script path makes later Path.Combine calls look for "name.txt"
                    // alone.
                    ScriptFolderPath = "";
                    //no script folder as the folder could not be created

                }
            }

            // A bare file name such as "app.log" has no folder part, so nothing is created for it.
            string? logFolder = Path.GetDirectoryName(this.LogFilePath);
            if (!string.IsNullOrEmpty(logFolder) && !Directory.Exists(logFolder))
            {
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception)
                {
                    SaveToLogFile = false;
                }
            }
        }

        // -------------------------------
        // Console window creation / close
        // -------------------------------
        private ConsoleWindow? _consoleWindow;

        /// <summary>
        /// Records the last window position, resolves why the window closed and drops the window
        /// reference so later Out calls only record history. ConsoleClosed fires with the result.
        /// </summary>
        public void NotifyWindowClosed()
        {
            if (_consoleWindow != null)
            {
                // capture last known position -> we need it for restore position.
                LastPosition = _consoleWindow.GetPosition();
            }

            // A reason of Unknown means nothing in this class started the close, so it is reported
            // as UserClosed.
            var reason = _pendingCloseReason == ConsoleCloseReason.Unknown
                ? ConsoleCloseReason.UserClosed
                : _pendingCloseReason;

            // Reset so that the next close does not reuse this reason.
            _pendingCloseReason = ConsoleCloseReason.Unknown; // reset for next time

            _consoleWindow = null;

            ConsoleClosed?.Invoke(this, new ConsoleClosedEventArgs(reason, LastPosition));
        }
        /// <summary>
        /// Used by NotifyEscKeyPressed when a subscriber asks for the window to close.
        /// </summary>
        public void CloseFromHost()
        {
            _pendingCloseReason = ConsoleCloseReason.Programmatic;
            Display(false);
        }
        /// <summary>
        /// Showing always creates a new window and closes any existing one first. The window gets
        /// the saved position or the initial size, and the full history is replayed without logging
        /// it again. Hiding only sets the close reason and closes the window; the reference is
        /// cleared later in NotifyWindowClosed.
        /// </summary>
        public void Display(bool show)
        {
            if (show)
            {
                // Cleared so that an earlier "exit" does not mark the next close of the new window
                // as ExitCommand.
                ExitRequested = false;
                if (_consoleWindow != null)
                {
                    _pendingCloseReason = ConsoleCloseReason.Programmatic;
                    _consoleWindow.Close();
                    _consoleWindow = null;
                }

                _consoleWindow = new ConsoleWindow(MainAppName, IconFile);
                // Gives the window its back reference to this console before anything is shown in
                // it.
                _consoleWindow.SetConsole(this);

                // A zero-sized LastPosition means no window has closed yet, so the initial size
                // from the constructor is used.
                if (LastPosition.Height != 0 || LastPosition.Width != 0)
                {
                    _consoleWindow.SetPosition(LastPosition);
                }
                else
                {
                    _consoleWindow.SetSize(_initialWidth, _initialHeight);
                }

                _consoleWindow.Activate();
                // Replays after Activate; each line is queued to the window's dispatcher with
                // toLogFile false, so the log file does not get the lines twice.
                out_history();
                // The continuation runs on a thread pool thread, so focusing goes through the
                // dispatcher queue of whatever window _consoleWindow holds after the 100 ms delay.
                Task.Delay(100).ContinueWith(_ =>
                {
                    _consoleWindow?.DispatcherQueue.TryEnqueue(() =>
                    {
                        _consoleWindow?.FocusInput();
                    });
                });
            }
            else
            {
                // Nothing happens when no window is open; _consoleWindow stays set until
                // NotifyWindowClosed clears it.
                if (_consoleWindow != null)
                {
                    // we are initiating the close
                    _pendingCloseReason = ExitRequested
                        ? ConsoleCloseReason.ExitCommand
                        : ConsoleCloseReason.DisposeOrHide;

                    _consoleWindow.Close();
                }
            }
        }

        /// <summary>
        /// The whole line, including every line of a script it names, is compiled before anything
        /// runs. If row 20 of a script fails to compile, none of its commands run. The busy flag is
        /// always cleared in finally, but exceptions from commands still reach the caller.
        /// </summary>
        public async Task ParseUserCommand(string command_str)
        {
            if (string.IsNullOrWhiteSpace(command_str))
            {
                // A blank line is echoed as "> " but is neither added to CommandHistory nor
                // compiled.
                Out("", OUTPUT_TYPE.USER_INPUT); // echo a blank input line
                return;
            }

            // Echo the exact user input once so logs and UI are clean.
            Out(command_str, OUTPUT_TYPE.USER_INPUT);

            CommandHistory.Add(command_str);
            // Points one past the last entry, so the history starts from the newest command.
            CommandHistoryIndex = CommandHistory.Count;

            COMMAND_COMPILATION comp = new COMMAND_COMPILATION();
            CompileCommand(ref comp, command_str); // may enqueue executions

            if (comp.compile)
            {
                SetBusy(true, "Executing... Press ESC to interrupt or close.");
                try
                {
                    await ExecuteCommandList(comp.commands);
                }
                finally
                {
                    // ESC handling may already have cleared the flag, in which case SetBusy is not
                    // called a second time.
                    if (IsBusy)
                    {
                        SetBusy(false);
                    }
                }
            }
            else
            {
                // Shown with the ERROR prefix, e.g. "ERROR: Unknown command or script file ...".
                Out(comp.compile_msg, OUTPUT_TYPE.ERROR);
            }
        }
        /// <summary>
        /// Tries each kind of line in turn: a variable assignment, then an if() directive, then a
        /// registered command, then a script file of that name. cmds.compile is reset first, so
        /// every call, including one per script line, reports its own success. Parsed commands are
        /// added to the shared cmds.commands list.
        /// </summary>
        private void CompileCommand(ref COMMAND_COMPILATION cmds, string command_let)
        {
            cmds.compile = false;

            // --- Variable assignment handling (script + interactive) --------------------
            // Support:  name = 123
            //           var name = 'hello world'
            //           flag = true
            // Assignments can appear in script or manually at console.
            if (TryParseVariableAssignment(command_let, out string assignError))
            {
                // TryParseVariableAssignment returns false only when the line is NOT an assignment.
                if (assignError == null)
                {
                    // Assignments take effect now, during compilation, not when commands run. In a
                    // script "n = 5" followed by "echo {n}", the echo is compiled as "echo 5", and
                    // reassigning n later affects only the lines after it.
                    cmds.compile = true;
                    return;
                }
                else
                {
                    // Only the catch block in TryParseVariableAssignment sets an error, e.g. for a
                    // value that is a single quote character.
                    cmds.compile_msg = assignError;
                    return;
                }
            }
            // ---------------------------------------------------------------------------
            // Stand-alone IF directive double-check (file processing also looks here):
            // Detect if(expr) … even when it is *not* a script file.
            IfParseResult ifParse;
            try
            {
                // EvaluateCondition throws for condition syntax it does not support; the message
                // becomes compile_msg.
                ifParse = ParseIfDirective(command_let);
            }
            catch (Exception e)
            {
                cmds.compile_msg = e.Message;
                return;
            }

            switch (ifParse)
            {
                case IfParseResult.SingleLine_Execute:
                    // Inline command: if(cond) parameter -p=5 runparticle
                    {
                        // find remainder after first ')'
                        int idx = command_let.IndexOf(')');
                        // The condition pattern excludes ')', so the first ')' always closes the
                        // condition; "if(x) echo hi" gives idx 4 and the command "echo hi".
                        if (idx >= 0 && idx + 1 < command_let.Length)
                        {
                            string inlineCmd = command_let[(idx + 1)..].Trim();
                            if (string.IsNullOrEmpty(inlineCmd))
                            {
                                cmds.compile = true;
                                return;
                            }

                            // Variables are expanded before matching, so "{name}" references also
                            // work in the command name.
                            string expanded = ExpandVariables(inlineCmd);

                            // find matching ConsoleCommand
                            ConsoleCommand? c = null;
                            // The first command whose IsThisCommandLet accepts the line wins;
                            // built-ins come first because registered commands are appended after
                            // them.
                            foreach (ConsoleCommand cm in CommandList)
                            {
                                if (cm.IsThisCommandLet(expanded))
                                {
                                    c = cm;
                                    break;
                                }
                            }
                            if (c == null)
                            {
                                // maybe script
                                string expandedScriptPath = Path.Combine(ScriptFolderPath, expanded + ScriptFileEnding);
                                // Without a matching command, the text is tried as a script name,
                                // e.g. "if(go) setup" compiles setup.txt when go is true.
                                if (File.Exists(expandedScriptPath))
                                {
                                    // nested script file triggered inline if; treat normally
                                    CompileScriptFile(ref cmds, expandedScriptPath);
                                    return;
                                }
                                else
                                {
                                    cmds.compile_msg = "Unknown command in inline if: \"" + expanded + "\"";
                                    return;
                                }
                            }

                            // parse it
                            COMMAND_STRUCT cmd_struct = c.ParseCommandLine(expanded, null);
                            if (cmd_struct.Parsing == CommandParsing.OK)
                            {
                                cmds.commands.Add(cmd_struct);
                                cmds.compile = true;
                            }
                            else
                            {
                                cmds.compile_msg = "Error parsing inline if command: " + expanded;
                            }
                        }
                        else
                        {
                            cmds.compile = true; // nothing after if()
                        }
                        return;
                    }

                // A false condition compiles to no command but still counts as success, so nothing
                // runs and no error is shown.
                case IfParseResult.SingleLine_Skip:
                    cmds.compile = true;
                    return;

                // ParseIfDirective has already pushed a frame. Typed input has no following lines
                // to close it, so the stack is cleared and the frame does not carry into the next
                // input.
                case IfParseResult.OpenBlock_FramePushed:
                    // For stand-alone inline we don't support block (needs multi-line).
                    _ifStack.Clear();
                    cmds.compile_msg = "Block-style 'if(...)' without inline command is only supported in script files.";
                    return;

                case IfParseResult.NotAnIf:
                default:
                    {
                        string expanded = ExpandVariables(command_let);

                        ConsoleCommand? matchedCmd = null;
                        foreach (ConsoleCommand c in CommandList)
                        {
                            if (c.IsThisCommandLet(expanded))
                            {
                                matchedCmd = c;
                                break;
                            }
                        }

                        if (matchedCmd != null)
                        {
                            // The line passed in is already expanded; the parsed parameters and
                            // arguments are expanded once more below.
                            COMMAND_STRUCT cmd_struct = matchedCmd.ParseCommandLine(expanded, null);
                            switch (cmd_struct.Parsing)
                            {
                                case CommandParsing.OK:
                                    // Runs a second expansion over the parsed parameter values and
                                    // positional arguments.
                                    ExpandVariablesInParsedCommand(cmd_struct);
                                    cmds.commands.Add(cmd_struct);
                                    cmds.compile = true;
                                    break;
                                case CommandParsing.PARAMTER_ARGUMENT_ERROR:
                                    cmds.compile_msg = "Error in -parameter argument: " + expanded;
                                    break;
                            }
                            return;
                        }

                        // For example "setup" becomes <script folder>\setup.txt.
                        string scriptPath = Path.Combine(ScriptFolderPath, expanded + ScriptFileEnding);
                        if (File.Exists(scriptPath))
                        {
                            CompileScriptFile(ref cmds, scriptPath);
                        }
                        else
                        {
                            cmds.compile_msg = "Unknown command or script file \"" + expanded + "\" type 'help' for available commands...";
                        }
                        return;
                    }
            }
        }
        // -------------------------------------------------------------
        // Variable expansion: replaces {nameVar} with value from _scriptVariables
        // -------------------------------------------------------------
        private string ExpandVariables(string line)
        {
            // Returns the input unchanged when it is empty or no variables exist yet.
            if (string.IsNullOrEmpty(line) || _scriptVariables.Count == 0)
                return line;

            // Replaces each {identifier} with the variable's text, ignoring case. With name =
            // 'Bob', "echo Hi {name}" becomes "echo Hi Bob". A bool true becomes "True", and
            // unknown or null variables stay as "{name}".
            return Regex.Replace(line, @"\{([A-Za-z_]\w*)\}", m =>
            {
                string varName = m.Groups[1].Value;
                if (_scriptVariables.TryGetValue(varName, out object? val) && val != null)
                    return val.ToString();
                return m.Value; // leave as is if not found
            });
        }
        /// <summary>
        /// If line is an assignment, applies it. Sets assignError (non-null if the assignment attempt failed).
        /// Returns true if the line *was* an assignment (so caller skips command parsing).
        /// </summary>
        private bool TryParseVariableAssignment(string line, out string? assignError)
        {
            // Returns false only when the line does not look like an assignment. When it returns
            // true, assignError says whether applying the value failed.
            assignError = null;

            // Allow optional leading 'var ' keyword.
            // Pattern: [var]? name = rest
            Match m = Regex.Match(line.Trim(), @"^(?:var\s+)?([A-Za-z_]\w*)\s*=\s*(.+)$");
            // Any line made of an identifier followed directly by "=" counts as an assignment,
            // e.g. "x=5" or "var x = 5". "echo x=5" does not, because "echo" is followed by a
            // space and then "x".
            if (!m.Success)
                return false;

            string varName = m.Groups[1].Value;
            string rhs = m.Groups[2].Value.Trim();

            try
            {
                object? val;

                // Quoted string
                if ((rhs.StartsWith("\"") && rhs.EndsWith("\"")) ||
                    (rhs.StartsWith("'") && rhs.EndsWith("'")))
                {
                    // Strips one pair of matching quotes, e.g. 'hello world' stores hello world. A
                    // value made of one quote character fails here and becomes the error below.
                    val = rhs[1..^1];
                }
                else
                {
                    // bool
                    if (bool.TryParse(rhs, out bool b))
                        val = b;
                    // int / double
                    else if (Regex.IsMatch(rhs, @"^-?\d+(\.\d+)?$"))
                        val = rhs; // numeric values are kept as text
                    else
                        val = rhs; // fallback raw
                }

                // Overwrites any earlier value. Numbers are stored as strings, e.g. "n = 5" stores
                // "5" and "ok = true" stores the bool true.
                _scriptVariables[varName] = val;
                return true;
            }
            catch (Exception ex)
            {
                // Still returns true, so the caller reports this message instead of treating the
                // line as a command.
                assignError = "Variable assignment error: " + ex.Message;
                return true; // treat as assignment attempt
            }
        }

        /// <summary>
        /// The condition is evaluated at once with the variables known at compile time. For block
        /// style, a frame is pushed onto _ifStack as a side effect, so every caller must pop or
        /// clear it.
        /// </summary>
        private IfParseResult ParseIfDirective(string line)
        {
            // Patterns accepted (very forgiving):
            // if(cond) parameter -p=2 create -100 200
            // if(cond) delay 600
            // if(cond) { ... } ... endif
            // Condition syntax (supported):
            //   if(x == true)
            //   if(x == 3)
            //   if(x != false)
            //   if(!x)
            //   if(x)               (truthy check for bool or non-empty)
            // Note: condition must be single token var or var op literal.
            Match m = Regex.Match(line.Trim(),
                @"^if\s*\(([^)]+)\)\s*(.*)$",
                RegexOptions.IgnoreCase);

            // Matching ignores case, so "IF(x)" also works. An empty "if()" does not match and
            // falls through to command matching.
            if (!m.Success)
                return IfParseResult.NotAnIf;

            string condition = m.Groups[1].Value.Trim();
            string remainder = m.Groups[2].Value.Trim();
           
            // May throw for unsupported syntax; CompileCommand catches this, while in
            // CompileScriptFile the exception reaches its catch block.
            bool execute = EvaluateCondition(condition);

            // Text after ')' makes it a single-line if; its result only says whether that text
            // should be compiled.
            if (!string.IsNullOrEmpty(remainder))
            {
                // Single-line if: if(cond) command...
                if (!execute) return IfParseResult.SingleLine_Skip;
                return IfParseResult.SingleLine_Execute;
            }
            // Otherwise block style (needs { } or endif)
            _ifStack.Push(new IfFrame
            {
                Execute = execute,
                ConsumesNextOnly = true,
                Closed = false
            });
            // Frames start as ConsumesNextOnly; CompileScriptFile turns one into a block when the
            // next line is "{".
            return IfParseResult.OpenBlock_FramePushed;
        }
      
        /// <summary>
        /// Tries negation, then "==" or "!=", then a bare variable name; anything else throws, e.g.
        /// "x &gt; 3".
        /// </summary>
        private bool EvaluateCondition(string expr)
        {
            // Supported forms:
            //   ! var              => negation
            //   var                => truthy
            //   var == true | var != false | var == 5 | var != test
            expr = expr.Trim();

            // Handle unary negation
            if (Regex.IsMatch(expr, @"^!\s*[A-Za-z_]\w*$"))
            {
                // Drops the "!" and any spaces after it, e.g. "! ready" becomes "ready".
                string nm = expr[1..].Trim();
                return !GetVarTruthy(nm);
            }

            // binary
            Match m = Regex.Match(expr, @"^([A-Za-z_]\w*)\s*(==|!=)\s*(.+)$");
            // The right-hand side is literal text, not another variable; quotes around it are
            // removed.
            if (m.Success)
            {
                string varName = m.Groups[1].Value;
                string op = m.Groups[2].Value;
                string rhs = m.Groups[3].Value.Trim();

                // strip quotes if any on rhs
                if ((rhs.StartsWith("\"") && rhs.EndsWith("\"")) ||
                    (rhs.StartsWith("'") && rhs.EndsWith("'")))
                    rhs = rhs[1..^1];

                // A missing or null variable compares as an empty string, so for an undefined x,
                // "x == ''" is true.
                _scriptVariables.TryGetValue(varName, out object? val);
                string lhsStr = val?.ToString() ?? "";

                bool eq;
                // compare booleans if both look like bool literal
                if (bool.TryParse(rhs, out bool rhsBool) &&
                    bool.TryParse(lhsStr, out bool lhsBool))
                {
                    // Used only when both sides parse as bool, so "True" and "true" are equal.
                    eq = (lhsBool == rhsBool);
                }
                else
                {
                    // Otherwise sides are compared as text ignoring case; numbers are not
                    // converted, so with n = 5, "n == 5.0" is false.
                    eq = string.Equals(lhsStr, rhs, StringComparison.OrdinalIgnoreCase);
                }

                return op == "==" ? eq : !eq;
            }

            // fallback: truthy variable alone
            if (Regex.IsMatch(expr, @"^[A-Za-z_]\w*$"))
                return GetVarTruthy(expr);

            // If nothing matched, treat as error
            throw new Exception("Unsupported condition syntax '" + expr + "'");
        }

        /// <summary>
        /// Missing or null variables are false, bools give their own value, and text that parses as
        /// a bool counts as that bool. Any other non-empty text is true, so "false" gives false but
        /// "0" gives true.
        /// </summary>
        private bool GetVarTruthy(string name)
        {
            if (!_scriptVariables.TryGetValue(name, out object? val) || val == null)
                return false;

            if (val is bool b) return b;
            string s = val.ToString() ?? "";
            if (bool.TryParse(s, out bool parsed)) return parsed;
            // non-empty string counts truthy
            return !string.IsNullOrEmpty(s);
        }
        // ---------------------- OUTPUT METHODS --------------------------
        public void Out(string message, OUTPUT_TYPE output_type = OUTPUT_TYPE.NORMAL, bool log = false)
        {
            // Records the line, shows it and writes it to the log whenever logging is on. The log
            // flag only adds a timestamp prefix; it does not decide whether the file receives the
            // line.
            var list = CompileOutPutItem(message, output_type, log);
            // store in history
            output_Items.Add(new output_item(list));
            // push to console
            out_to_console(list);
        }

        /// <summary>
        /// Same as Out with a timestamp prefix; the line reaches the file only when logging is
        /// enabled.
        /// </summary>
        public void Log(string message, OUTPUT_TYPE outputType = OUTPUT_TYPE.NORMAL)
        {
            Out(message, outputType, true);
        }
        /// <summary>
        /// Shows and logs the given line but does not add it to output_Items, so it is not replayed
        /// when the window is shown again.
        /// </summary>
        public void Out(output_item o)
        {
            out_to_console(o.values);
        }
        public async Task LogAsync(string message, OUTPUT_TYPE outputType = OUTPUT_TYPE.NORMAL)
        {
            await OutAsync(message, outputType, true);
        }
        /// <summary>
        /// Without a window the line is only stored in history and nothing is written to the log
        /// file. With a window, Out is run on the window's dispatcher queue and awaited.
        /// </summary>
        public async Task OutAsync(string message, OUTPUT_TYPE outputType = OUTPUT_TYPE.NORMAL, bool log = false)
        {
            // Always record history
            if (_consoleWindow is null)
            {
                var list = CompileOutPutItem(message, outputType, log);
                output_Items.Add(new output_item(list));
                return;
            }
            await _consoleWindow.DispatcherQueue.EnqueueAsync(() =>
                     Out(message, outputType, log));
        }
        /// <summary>
        /// Passes toLogFile false because these lines were already logged when they were first
        /// produced.
        /// </summary>
        private void out_history()
        {
            foreach (var output_Item in this.output_Items)
            {
                out_to_console(output_Item.values, false);
            }
        }
        /// <summary>
        /// Returns two segments in the same colour: a prefix and the text. For example ("disk
        /// full", ERROR) gives ("ERROR: ", PaleVioletRed) and ("disk full", PaleVioletRed). With
        /// log set, the prefix starts with a "yyyy-MM-dd HH:mm:ss " timestamp.
        /// </summary>
        private List<(string, Color)> CompileOutPutItem(
            string text,
            OUTPUT_TYPE output_type,
            bool log)
        {
            string outPutString;

            switch (output_type)
            {
                case OUTPUT_TYPE.DEBUG:
                    outPutString = "[Debug] ";
                    break;
                case OUTPUT_TYPE.ERROR:
                    outPutString = "ERROR: ";
                    break;
                case OUTPUT_TYPE.USER_INPUT:
                    outPutString = "> ";
                    break;
                default:
                    outPutString = "";
                    break;
            }

            // timestamp for log-only or mixed
            if (log)
                outPutString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + outPutString;

            Color txt_color = GetColorFromType(output_type);

            return new List<(string, Color)>
            {
                (outPutString, txt_color),
                (text, txt_color)
            };
        }


        /// <summary>
        /// The window update is queued to its dispatcher, while the log write happens at once on
        /// the calling thread.
        /// </summary>
        private void out_to_console(List<(string, Color)> values, bool toLogFile = true)
        {
            if (_consoleWindow != null)
            {
                _consoleWindow.DispatcherQueue.TryEnqueue(() =>
                {
                    _consoleWindow?.AddNewLine(values);
                });
            }

            if (toLogFile)
                save_to_logfile(string.Concat(values.Select(v => v.Item1)));
        }
        /// <summary>
        /// Throws ObjectDisposedException after Dispose while SaveToLogFile is still true;
        /// otherwise it writes under the lock.
        /// </summary>
        private void save_to_logfile(string txt)
        {
            if (SaveToLogFile)
            {
                if (disposed) { throw new ObjectDisposedException(nameof(StarConsole)); }
                lock (_logSync)
                {
                    writer?.WriteLine(txt);
                    // Counted only when a writer exists, so lines produced while logging is off
                    // stay pending for FlushUnwrittenHistoryToLog_NoLock.
                    if (writer != null) _logFlushedCount++;
                }
            }
        }
        /// <summary>
        /// Appends the message without a new line to the console...
        /// </summary>
        /// <param name="message"></param>
        /// <param name="outputType"></param>
        private void append_to_console(string message, OUTPUT_TYPE outputType)
        {
            // Adds a segment to the last history line, removes the last displayed line and shows
            // the longer line again. Out("Compiling ") followed by Append("x") shows "Compiling x"
            // on one line, but the log file gets "Compiling " and then "Compiling x" as two lines.
            Color text_col = GetColorFromType(outputType);

            if (output_Items.Count > 0)
            {
                // Works on the stored line because the copied struct shares its segment list with
                // output_Items.
                output_Items[output_Items.Count - 1].Add(message, text_col);
            }
            else
            {
                // With an empty history the message starts a new line instead.
                output_item i = new output_item(message, text_col);
                output_Items.Add(i);
            }
            if (_consoleWindow != null)
            {
              

                // Queued before the redraw that out_to_console adds to the same dispatcher queue,
                // so the old line is removed first.
                _consoleWindow.DispatcherQueue.TryEnqueue(() =>
                {
                    _consoleWindow?.ClearLastOutputLine();
                });
            }
            out_to_console(output_Items[output_Items.Count - 1].values);
        }
        public void Append(string message, OUTPUT_TYPE output_Type = OUTPUT_TYPE.NORMAL)
        {
            append_to_console(message, output_Type);
        }
        /// <summary>
        /// Writes "ok!" as a new SUCCUSS line through Out, not appended to the current line.
        /// </summary>
        public void AppendOk()
        {
            Out("ok!", OUTPUT_TYPE.SUCCUSS);
        }

        // ---------- Apply variable expansions in parsed command AFTER ExpandVariables ----------
        private void ExpandVariablesInParsedCommand(COMMAND_STRUCT command)
        {
            // Parameters are stored like "name=value" or "flag" 
            for (int i = 0; i < command.Parameters.Count; i++)
            {
                // Parameters of the form key=value get their value expanded. Regex.Replace returns
                // the same string instance when nothing matches, so unchanged values are left as
                // they are.
                string p = command.Parameters[i];
                // standard '-param=value'
                int eq = p.IndexOf('=');
                // eq > 0 skips plain flags without "=" and entries that start with "=".
                if (eq > 0)
                {
                    string key = p.Substring(0, eq);
                    string valRaw = p.Substring(eq + 1);
                    string valExp = ExpandVariables(valRaw);
                    if (!ReferenceEquals(valExp, valRaw))
                    {
                        command.Parameters[i] = key + "=" + valExp;
                    }
                }
            }

            // positional args
            for (int i = 0; i < command.Args.Count; i++)
            {
                // Positional arguments are expanded and written back every time, changed or not.
                string a = command.Args[i];
                string aExp = ExpandVariables(a);
                command.Args[i] = aExp;
            }
        }
        /// <summary>
        /// Compiles a script line by line into the shared cmds, with a guard against scripts
        /// calling themselves and an if stack of its own. The first line that fails stops
        /// compilation with its row number. compile is set true only after the whole file is read,
        /// and the caller's if stack and the guard entry are restored in finally.
        /// </summary>
        private void CompileScriptFile(ref COMMAND_COMPILATION cmds, string file_path)
        {
            cmds.compile = false;

            if (File.Exists(file_path))
            {
                // Add fails when the same path is already being compiled higher up, e.g. a.txt
                // calling b.txt, which calls a.txt again.
                if (!_compilingScripts.Add(file_path))
                {
                    cmds.compile_msg = "Script file \"" + file_path + "\" calls itself";
                    return;
                }
                // Printed at compile time, even when a later line of this file fails.
                Out("Executing script file: " + file_path, OUTPUT_TYPE.VERBOSE);
                // this script gets its own IF state; the caller's comes back when it is compiled
                Stack<IfFrame> callerIfStack = _ifStack;
                // A fresh stack keeps frames of the calling line or script from affecting this
                // file, and this file's frames from leaking back.
                _ifStack = new Stack<IfFrame>();
                try
                {
                    string[] lines_of_file = File.ReadAllLines(file_path);
                    int linecount = 0;
                    while (linecount < lines_of_file.Length)
                    {
                        string l_org = lines_of_file[linecount];
                        string l = l_org.Trim();
                        // Incremented before any use, so row numbers in messages start at 1.
                        linecount++;

                        // Comments must start with "#" after trimming; a "#" later in a line is
                        // not treated as a comment.
                        if (l.Length == 0 || l.StartsWith("#"))
                            continue;   // blanks & comments always

                        // ---------------- block structure control ----------------
                        if (l == "}" || l.Equals("endif", StringComparison.OrdinalIgnoreCase))
                        {
                            // A "}" or "endif" with no open frame fails the whole script.
                            if (_ifStack.Count == 0)
                            {
                                cmds.compile_msg = $"Unexpected block close at line {linecount}";
                                return;
                            }
                            // Closes the innermost frame, whether or not it was a block.
                            _ifStack.Pop();
                            continue;
                        }
                        // ---------------------------------------------------------

                        // ---------------------- script-local if() handling ----------------------
                        if (_ifStack.Count > 0)
                        {
                            IfFrame top = _ifStack.Peek();

                            // A '{' right after a block-style if() turns the frame into a block
                            if (top.ConsumesNextOnly && l == "{")
                            {
                                // Turns the pending single-line frame into a block, e.g. "if(x)"
                                // then "{" makes every line up to "}" depend on x.
                                top.ConsumesNextOnly = false;
                                continue;
                            }
                        }

                        // Parse if()? (works at any nesting level)
                        var ifResult = ParseIfDirective(l);

                        switch (ifResult)
                        {
                            // A false single-line if is dropped; frames already on the stack are
                            // left unchanged.
                            case IfParseResult.SingleLine_Skip:
                                // condition false; the inline command is skipped
                                continue;

                            case IfParseResult.OpenBlock_FramePushed:
                                // Frame pushed; wait for body lines { ... } or endif
                                continue;

                            // Inside any false frame the inline command is skipped like other
                            // lines and may use up a pending single-line frame.
                            case IfParseResult.SingleLine_Execute:
                                // inside a false block the line is skipped like any other command line
                                if (_ifStack.Any(f => !f.Execute))
                                    goto default;
                                // Execute the command part that followed ')'
                                int idx = l.IndexOf(')');
                                // The text after the first ')' is compiled like a typed line, so
                                // it may be an assignment, a command or a script name.
                                string remainder = l[(idx + 1)..].Trim();
                                // The remainder is the actual command text; we compile it normally:
                                CompileExpandedCommand(ref cmds, remainder, linecount, file_path);
                                // The failure message already carries the row number added by
                                // CompileExpandedCommand.
                                if (!cmds.compile)
                                {
                                    return; // error
                                }
                                break;

                            case IfParseResult.NotAnIf:
                            default:
                                // One false frame anywhere on the stack disables the line, so a
                                // true if nested in a false block never runs.
                                if (_ifStack.Any(f => !f.Execute))
                                {
                                    // we're inside a false block => skip command lines;
                                    // a pending single-next frame is consumed here
                                    if (_ifStack.Count > 0 && _ifStack.Peek().ConsumesNextOnly)
                                        _ifStack.Pop();
                                }
                                else
                                {
                                    // We are in an executable region (or no if at all)
                                    if (_ifStack.Count > 0 && _ifStack.Peek().ConsumesNextOnly)
                                        _ifStack.Pop(); // we've now consumed the single-next command

                                    // The untrimmed line is passed on, and CompileCommand trims it
                                    // where it parses.
                                    CompileExpandedCommand(ref cmds, l_org, linecount, file_path);
                                    if (!cmds.compile)
                                    {
                                        return; // error
                                    }
                                }
                                break;
                        }
                    }

                    // Unterminated blocks at the end are cleared silently
                    if (_ifStack.Count > 0)
                    {
                        // Frames left open at the end of the file are dropped without an error.
                        _ifStack.Clear();
                    }

                    cmds.compile = true;
                }
                catch (Exception e)
                {
                    // Also catches exceptions from reading the file and from condition syntax
                    // errors in ParseIfDirective. The message then has no row number.
                    cmds.compile_msg = $"Failed to compile script file \"{file_path}\" ({e.Message})";
                }
                finally
                {
                    // Runs on every exit path, including the early returns for errors, so the
                    // caller's if state and the recursion guard are always restored.
                    _ifStack = callerIfStack;
                    _compilingScripts.Remove(file_path);
                }
            }
            else
            {
                cmds.compile_msg = "Cannot find " + file_path;
            }
        }

        /// <summary>
        /// Small helper to compile one command line of a script file.
        /// </summary>
        private void CompileExpandedCommand(ref COMMAND_COMPILATION cmds, string line, int linenr, string file)
        {
            // Nested scripts wrap the message once per level, e.g. Error in row #3 of scriptfile
            // "a.txt" (Error in row #1 of scriptfile "b.txt" (Unknown command ...)).
            CompileCommand(ref cmds, line);
            if (!cmds.compile)
            {
                cmds.compile_msg = $"Error in row #{linenr} of scriptfile \"{file}\" ({cmds.compile_msg})";
            }
        }
        private Color GetColorFromType(OUTPUT_TYPE type)
        {
            switch (type)
            {
                case OUTPUT_TYPE.DEBUG:
                    return DEBUG_OUTPUT_COLOR;

                case OUTPUT_TYPE.NORMAL:
                    return DEFAULT_OUTPUT_COLOR;

                case OUTPUT_TYPE.VERBOSE:
                    return VERBOSE_OUTPUT_COLOR;

                case OUTPUT_TYPE.HIGHLIGHTED:
                    return HIGHLIGHTED_OUTPUT_COLOR;

                case OUTPUT_TYPE.HIGHLIGHTED2:
                    return HIGHLIGHTED2_OUTPUT_COLOR;

                case OUTPUT_TYPE.SUCCUSS:
                    return SUCCESS_OUTPUT_COLOR;

                case OUTPUT_TYPE.WARNING:
                    return WARNING_OUTPUT_COLOR;

                case OUTPUT_TYPE.ERROR:
                    return ERROR_OUTPUT_COLOR;
                case OUTPUT_TYPE.USER_INPUT:
                    return USERINPUT_OUTPUT_COLOR;

                default:
                    return DEFAULT_OUTPUT_COLOR;
            }
        }
        /// <summary>
        /// Commands run one after another, each awaited before the next starts.
        /// </summary>
        private async Task ExecuteCommandList(List<COMMAND_STRUCT> cmds)
        {
            foreach (COMMAND_STRUCT c in cmds)
            {
                await ExecuteCommand(c);
            }
        }
        /// <summary>
        /// Command types other than CONSOLE and APPLICATION are ignored.
        /// </summary>
        private async Task ExecuteCommand(COMMAND_STRUCT cmd)
        {
            switch (cmd.CommandType)
            {
                case COMMAND_TYPE.CONSOLE:
                    ExecuteConsoleCommand(cmd);
                    break;
                case COMMAND_TYPE.APPLICATION:
                    await ExecuteApplicationCommand(cmd);
                    break;
            }
        }
        private async Task ExecuteApplicationCommand(COMMAND_STRUCT cmd)
        {
            if (this.ExternalHandler != null)
            {
                await this.ExternalHandler.ExecuteAppCommand(cmd);
            }
        }
        /// <summary>
        /// Execute all built in commands here...
        /// </summary>
        /// <param name="cmd"></param>
        private void ExecuteConsoleCommand(COMMAND_STRUCT cmd)
        {
            string message;
            // Matches the exact built-in names; registered commands are APPLICATION type and never
            // reach this switch.
            switch (cmd.CommandLet)
            {
                case "log":
                    message = cmd.GetArgumentOfParameter("message");
                    Log(message);
                    break;

                case "logfile":
                    ExecuteLogfileCommand(cmd);
                    break;

                case "echo":
                    message = cmd.GetArgumentOfParameter("message");
                    Out(message, OUTPUT_TYPE.NORMAL, false);
                    break;

                case "clc":
                    // Clears the history and the window but not the log file, so a later
                    // Display(true) replays only newer lines.
                    output_Items.Clear();
                    _consoleWindow?.clear_output();
                    break;

                case "exit":
                    // Only sets the flag. The next Display(false) while a window is open then
                    // reports ExitCommand as the close reason.
                    ExitRequested = true;
                    break;

                case "help":
                    Out("List of available commands:", OUTPUT_TYPE.VERBOSE);
                    // Lists the built-ins first, then registered commands in the order they were
                    // added.
                    foreach (var c in CommandList)
                    {
                        Out(c.CmdLet + "\t\t" + c.HelpHeader);
                    }
                    break;

                case "read":
                    ExecuteReadCommand(cmd);
                    break;

                case "compile":
                    ExecuteCompileCommand(cmd);
                    break;

                case "pwd":
                    // Shows the application base folder, not the process's current directory.
                    string path = AppContext.BaseDirectory;
                    Out(path, OUTPUT_TYPE.VERBOSE);
                    break;
                case "edit":
                    ExecuteEditCommand(cmd);
                    break;
            }
        }
        /// <summary>
        /// Updated command most for windows/WinUI 3
        /// Opens up a file with our own path folder...If the file isn't found, it creates
        /// a new one for you of course starting off with a "automatic generated header"
        /// </summary>
        /// <param name="cmd"></param>
        private void ExecuteEditCommand(COMMAND_STRUCT cmd)
        {
            // The script name comes from the "script" parameter. A missing file is created with a
            // short header before it is opened in the program the OS registers for the file type.
            string scriptFileName = cmd.GetArgumentOfParameter("script") + ScriptFileEnding;
            string scriptFilePath = Path.Combine(ScriptFolderPath, scriptFileName);

            if (!File.Exists(scriptFilePath))
            {
                Out("Could not find script file \""+ scriptFilePath+"\"...creating new." ,OUTPUT_TYPE.VERBOSE);
                List<string> AutomaticGenerateText = new List<string>();

                AutomaticGenerateText.Add("#Automatically generated script-file");

                AutomaticGenerateText.Add("echo \"--------------------------------------\"");
                AutomaticGenerateText.Add("echo \"" + MainAppName + "\"");
                AutomaticGenerateText.Add("echo \"Scriptname:" + cmd.GetArgumentOfParameter("script") +"\"");
                AutomaticGenerateText.Add("echo \"Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\"");
                AutomaticGenerateText.Add("echo \"--------------------------------------\"");
                AutomaticGenerateText.Add("log \"starting script... (add your own content below)\"");
                
                try
                {
                    // If the file cannot be written, the command stops here and does not try to
                    // open it.
                    File.WriteAllLines(scriptFilePath, AutomaticGenerateText);
                }
                catch(Exception e)
                {
                    Out("Could not write to the file\""+ scriptFilePath + "\"in Windows (" + e.Message +")", OUTPUT_TYPE.ERROR);
                    return;
                }
            }

            // If we reached here, the file either existed or was created.
            // Now, ask the OS to open it in the default text editor.
            Out("Opening script \"" + scriptFilePath + "\"...", OUTPUT_TYPE.VERBOSE);
            // The editor is started off this thread, so the failure is caught there.
            Task.Run(() =>
            {
                try
                {
                    // Started on a thread pool thread; a failure is reported from there as an
                    // ERROR line.
                    System.Diagnostics.Process.Start(new ProcessStartInfo(scriptFilePath)
                    {
                        UseShellExecute = true
                    });
                }
                catch(Exception e)
                {
                    Out("Could not open the file\"" + scriptFilePath + "\"in Windows (" + e.Message + ")", OUTPUT_TYPE.ERROR);
                }
            });
        }
        private void ExecuteCompileCommand(COMMAND_STRUCT cmd)
        {
            // Lists the script with numbered lines, then compiles it by name only to report
            // success or the first error; the compiled commands are discarded. Assignments in the
            // script still change variables, because they take effect at compile time.
            string scriptFileName = cmd.GetArgumentOfParameter("script") + ScriptFileEnding;
            string fileLoc = Path.Combine(ScriptFolderPath, scriptFileName);

            if (!File.Exists(fileLoc))
            {
                Out("Could not find script file \"" + fileLoc + "\"...", OUTPUT_TYPE.WARNING);
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(fileLoc);
                Out(fileLoc + ":", OUTPUT_TYPE.NORMAL);
                if (lines.Length > 0)
                {
                    int li = 1;
                    foreach (string l in lines)
                    {
                        // Lines are numbered from 1, e.g. "#1 echo hi".
                        Out("#" + li.ToString() + " " + l);
                        li++;
                    }
                    Out("--- End of file ---", OUTPUT_TYPE.NORMAL);
                }
                else
                {
                    Out("File is empty...", OUTPUT_TYPE.VERBOSE);
                }
            }
            catch (IOException ioex)
            {
                Out("IO error reading file: " + ioex.Message, OUTPUT_TYPE.ERROR);
            }
            catch (UnauthorizedAccessException ua)
            {
                Out("Access denied: " + ua.Message, OUTPUT_TYPE.ERROR);
            }
            catch (Exception e)
            {
                Out("Failed to read file. It may not be a valid text file. " + e.Message, OUTPUT_TYPE.ERROR);
            }

            // Out starts a line, and the two Append calls extend it, giving e.g. Compiling
            // "path"...Compiling succeded!
            Out("Compiling ", OUTPUT_TYPE.VERBOSE);
            Append("\"" + fileLoc + "\"...", OUTPUT_TYPE.NORMAL);
            COMMAND_COMPILATION comp = new COMMAND_COMPILATION();
            CompileCommand(ref comp, cmd.GetArgumentOfParameter("script"));
            if (comp.compile)
            {
                Append("Compiling succeded!", OUTPUT_TYPE.SUCCUSS);
            }
            else
            {
                Append("Compile error \"" + comp.compile_msg + "\"...", OUTPUT_TYPE.WARNING);
            }
        }
        /// <summary>
        /// Updated command processor for logfile (WinUI 3)
        /// </summary>
        /// <param name="cmd"></param>
        private void ExecuteLogfileCommand(COMMAND_STRUCT cmd )
        {
            // Opens the current log file in the program the OS registers for it, from a thread
            // pool thread.
            if (File.Exists(LogFilePath))
            {
                Out("Opening logfile " + LogFilePath + "...", OUTPUT_TYPE.VERBOSE);
                // Open the file using the OS's default application
                Task.Run(() =>
                {
                    Process.Start(new ProcessStartInfo(LogFilePath)
                    {
                        UseShellExecute = true
                    });
                });
            }
            else
            {
                Out("No log files found in the folder.", OUTPUT_TYPE.WARNING);
            }
        }

        private void ExecuteReadCommand(COMMAND_STRUCT cmd)
        {
            // A relative path is resolved by File against the process's current directory.
            string filepath = cmd.GetArgumentOfParameter("path");

            if (!string.IsNullOrEmpty(filepath))
            {
                if (File.Exists(filepath))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(filepath);
                        Out("Content of file " + filepath + ":", OUTPUT_TYPE.VERBOSE);
                        if (lines.Length > 0)
                        {
                            foreach (string l in lines)
                            {
                                Out(l);
                            }
                            Out("--- End of file ---", OUTPUT_TYPE.VERBOSE);
                        }
                        else
                        {
                            Out("File is empty...", OUTPUT_TYPE.VERBOSE);
                        }
                    }
                    catch (IOException ioex)
                    {
                        Out("IO error reading file: " + ioex.Message, OUTPUT_TYPE.ERROR);
                    }
                    catch (UnauthorizedAccessException ua)
                    {
                        Out("Access denied: " + ua.Message, OUTPUT_TYPE.ERROR);
                    }
                    catch (Exception e)
                    {
                        Out("Failed to read file. It may not be a valid text file. " + e.Message, OUTPUT_TYPE.ERROR);
                    }
                }
                else
                {
                    Out("Cannot find " + filepath, OUTPUT_TYPE.ERROR);
                }
            }
            else
            {
                Out("No path specified", OUTPUT_TYPE.ERROR);
            }
        }
        // -------------------------------------------------------------
        // Allows external callers to register their own command
        // -------------------------------------------------------------
        public void AddNewApplicationCommand(ConsoleCommand cmd)
        {
            // Forces the APPLICATION type, so running the command always goes to ExternalHandler.
            // Because the lookup takes the first match, built-ins are tried before these.
            if (cmd.type != COMMAND_TYPE.APPLICATION)
            {
                cmd.type = COMMAND_TYPE.APPLICATION;
            }
            CommandList.Add(cmd);
        }
        /// <summary>
        /// Sets an optional external handler for non-"console" command types.
        /// The console itself stays runtime-agnostic.
        /// </summary>
        public void SetCommandHandler(IExternalCommandHandler handler = null)
        {
            // Passing null removes the handler, after which APPLICATION commands do nothing.
            this.ExternalHandler = handler;
        }

        /// <summary>
        /// Builds one ConsoleCommand per name in AvailableCommandsLets. A name added to that list
        /// without a case here throws from the constructor.
        /// </summary>
        private void ConstructBuiltInCommands()
        {
            CommandList.Clear();
            foreach (string cmd_str in AvailableCommandsLets)
            {
                switch (cmd_str)
                {
                    case "log":
                        // The last string is the same name that ExecuteConsoleCommand passes to
                        // GetArgumentOfParameter, e.g. "message" for log and echo.
                        CommandList.Add(new ConsoleCommand("log", COMMAND_TYPE.CONSOLE, "Logs a message in output with a date and timestamp", "", null, null, "message"));
                        break;
                    case "echo":
                        CommandList.Add(new ConsoleCommand("echo", COMMAND_TYPE.CONSOLE, "Diplays a message in output", "", null, null, "message"));
                        break;
                    case "clc":
                        CommandList.Add(new ConsoleCommand("clc", COMMAND_TYPE.CONSOLE, "Clears the console", "", null, null, ""));
                        break;
                    case "exit":
                        CommandList.Add(new ConsoleCommand("exit", COMMAND_TYPE.CONSOLE, "Closes the console", "", null, null, ""));
                        break;
                    case "help":
                        CommandList.Add(new ConsoleCommand("help", COMMAND_TYPE.CONSOLE, "Displays this help menu", "", null, null, ""));
                        break;
                    case "read":
                        CommandList.Add(new ConsoleCommand("read", COMMAND_TYPE.CONSOLE, "Displays the content of a text file", "", null, null, "path"));
                        break;
                    case "pwd":
                        CommandList.Add(new ConsoleCommand("pwd", COMMAND_TYPE.CONSOLE, "Displays the current directory for the application", "", null, null, ""));
                        break;
                    case "compile":
                        CommandList.Add(new ConsoleCommand("compile", COMMAND_TYPE.CONSOLE, "Compiles a script file", "", null, null, "script"));
                        break;
                    case "edit":
                        CommandList.Add(new ConsoleCommand("edit", COMMAND_TYPE.CONSOLE, "Edit an existing script file or creates a new", "", null, null, "script"));
                        break;
                    case "logfile":
                        CommandList.Add(new ConsoleCommand("logfile", COMMAND_TYPE.CONSOLE, "Opens the latest logfile in OS", "", null, null, "latest"));
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }
    }
}
