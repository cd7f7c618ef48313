/*
 * Hosts a WinUI console made of an output pane of colored lines above a single-line input box,
 * where the command follows a fixed prompt that the user cannot edit. ConsoleWindow builds its
 * controls in code. It forwards Escape, window closing and entered commands to an attached
 * StarConsole, and reads that console's command history for Up and Down. Handlers on the input box
 * keep the caret, the selection and any edit out of the prompt region, whose text is held in
 * _currentPrompt. OnKeyDown does nothing until SetConsole has attached a console. A small
 * extension adds a task-returning enqueue to DispatcherQueue, and two event-args classes carry
 * Escape and close details.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Window = Microsoft.UI.Xaml.Window;
using WinRT.Interop;

// .NET 8 Backward-compatible EnqueueAsync
namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// Adds an awaitable way to run an Action on a DispatcherQueue and observe when it finishes or
    /// fails.
    /// </summary>
    public static class DispatcherQueueExtensionsCompat
    {
        // Simulates EnqueueAsync(Action) for .NET 8
        public static Task EnqueueAsync(this DispatcherQueue dispatcherQueue, Action callback)
        {
            var tcs = new TaskCompletionSource<object>();

            // The callback runs on the queue's thread. Its exception is delivered through the
            // returned task instead of being raised on that thread; a queue that refuses it fails
            // the task.
            bool queued = dispatcherQueue.TryEnqueue(() =>
            {
                try
                {
                    callback();
                    // The task is used only as a plain Task, so the object result carries no
                    // meaning and null is enough.
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }

            });
            // A false return means the callback will never run, so the task is failed here rather
            // than left pending forever.
            if (!queued)
                tcs.SetException(new InvalidOperationException("The dispatcher queue did not accept the callback."));

            return tcs.Task;
        }
    }

    /// <summary>
    /// A code-built console window whose input handling depends on an attached StarConsole for
    /// commands, history and notifications.
    /// </summary>
    public sealed class ConsoleWindow : Window
    {
        /// <summary>
        /// Used only by IsConsoleWindowForeground to compare the foreground window handle with this
        /// window's handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// Simple console window for output and input.
        /// Input is disabled while busy via SetBusyState.
        /// </summary>

        private StarConsole console;

        /// <summary>
        /// Captured from the constructing thread, so the window must be created on its UI thread;
        /// ScrollToBottom posts its scroll back through this queue after its delay.
        /// </summary>
        private readonly DispatcherQueue dispatcher;
        /// <summary>
        /// Cap on output lines kept in OutputStack; AddNewLine drops the oldest line once the cap
        /// is reached.
        /// </summary>
        private const int MaxLines = 1000;

        private Grid RootGrid;
        private StackPanel OutputStack;
        private ScrollViewer ScrollContainer;
        private TextBox InputEntry;
        private string AppName = "";
        private string IconFile;

        // Back-compat prompt support (App/Console can set these)
        public Func<string> PromptProvider { get; set; }

        /// <summary>
        /// Prompt text that must stay at the start of InputEntry; every guard compares against it
        /// and measures against its length.
        /// </summary>
        private string _currentPrompt = string.Empty;

        /// <summary>
        /// Length of the prompt, and so the first index the user may edit; a null prompt counts as
        /// 0.
        /// </summary>
        private int PromptLength => _currentPrompt?.Length ?? 0;


        /// <summary>
        /// BuildUI runs InitializePrompt while PromptProvider is still null, so the default
        /// provider is installed; a provider assigned later only shows after RefreshPrompt or the
        /// next InitializePrompt call.
        /// </summary>
        public ConsoleWindow(string appName = "", string IconFile = null)
        {
            AppName = appName;
            dispatcher = DispatcherQueue.GetForCurrentThread();
            // Each activation returns keyboard focus to the input box.
            Activated += (_, _) => FocusInput();
            SizeChanged += (s, e) => ScrollToBottom();
            // Closing the window for any reason, including Hide, reports it to the attached
            // console if there is one.
            Closed += (s, e) => console?.NotifyWindowClosed();
            this.IconFile = IconFile;
            BuildUI();
            CustomizeWindow();

            // Escape key handling via accelerators
            var escAccel = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
            // Escape is caught by an accelerator on the root grid and handed to the console; it is
            // marked handled even when no console is attached.
            escAccel.Invoked += (_, e) =>
            {
                console?.NotifyEscKeyPressed();
                e.Handled = true;
            };
            RootGrid.KeyboardAccelerators.Add(escAccel);
        }

        // --- Position / Size -----------------------------------------------

        public void SetPosition(Windows.Graphics.RectInt32 pos)
        {
            // Applies the rectangle as given, with none of the minimum size that SetSize enforces.
            if (this.AppWindow != null)
                this.AppWindow.MoveAndResize(pos);
        }

        public void SetSize(int width, int height)
        {
            // Keep your minimums, preserve current position, update only size.
            try
            {
                if (this.AppWindow != null )
                {
                    // Sizes are raised to at least 320 by 240; SetSize(200, 500) gives a 320 by
                    // 500 window at its current position.
                    int w = Math.Max(320, width);
                    int h = Math.Max(240, height);

                    var current = this.AppWindow.Position;
                    var newRect = new Windows.Graphics.RectInt32(
                            current.X,
                            current.Y,
                           w,
                            h);

                    this.AppWindow.MoveAndResize(newRect);
                }
            }
            catch
            {
                // swallow to avoid breaking your smoke test; optional: log
            }
        }

        /// <summary>
        /// Combines position and size into one rectangle, or returns an all-zero rectangle when
        /// there is no AppWindow.
        /// </summary>
        public Windows.Graphics.RectInt32 GetPosition()
        {
            if (this.AppWindow != null)
                return new Windows.Graphics.RectInt32(
                    this.AppWindow.Position.X,
                    this.AppWindow.Position.Y,
                    this.AppWindow.Size.Width,
                    this.AppWindow.Size.Height);

            return new Windows.Graphics.RectInt32();
        }

        // --- UI Construction -------------------------------------------------

        private void BuildUI()
        {
            // Root layout: the output pane fills the first row and the input box takes its natural
            // height in the second.
            RootGrid = new Grid
            {
                Background = new SolidColorBrush(Colors.Black),
                RequestedTheme = ElementTheme.Dark
            };

            RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Content = RootGrid;

            // Horizontal scrolling is disabled and lines do not wrap, so text wider than the pane
            // is cut off at its right edge.
            ScrollContainer = new ScrollViewer
            {
                Background = new SolidColorBrush(Colors.Black),
                Padding = new Thickness(10),
                Margin = new Thickness(10, 10, 10, 6),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                IsTabStop = false,
            };

            // Set the scrollbar resource colors directly
            ScrollContainer.Resources["ScrollBarThumbBackground"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 90, 90, 90));
            ScrollContainer.Resources["ScrollBarThumbBackgroundPointerOver"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120));
            ScrollContainer.Resources["ScrollBarThumbBackgroundPressed"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 160, 160, 160));
            ScrollContainer.Resources["ScrollBarTrackBackground"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 40, 40, 40));

            // Holds one RichTextBlock per output line; AddNewLine appends, and ClearLastOutputLine
            // and clear_output remove.
            OutputStack = new StackPanel { Background = new SolidColorBrush(Colors.Black) };
            ScrollContainer.Content = OutputStack;

            Grid.SetRow(ScrollContainer, 0);
            RootGrid.Children.Add(ScrollContainer);

            InputEntry = new TextBox
            {
                Background = new SolidColorBrush(Colors.Black),
                Foreground = new SolidColorBrush(Colors.LightGray),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 80, 80, 80)),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                Padding = new Thickness(8),
                Margin = new Thickness(10, 6, 10, 10),
                CornerRadius = new CornerRadius(4),
            };

            // Force dark theme colors for TextBox resources
            InputEntry.Resources["TextControlBackground"] = new SolidColorBrush(Colors.Black);
            InputEntry.Resources["TextControlBackgroundFocused"] = new SolidColorBrush(Colors.Black);
            InputEntry.Resources["TextControlBackgroundPointerOver"] = new SolidColorBrush(Colors.Black);
            InputEntry.Resources["TextControlForeground"] = new SolidColorBrush(Colors.LightGray);
            InputEntry.Resources["TextControlForegroundFocused"] = new SolidColorBrush(Colors.LightGray);
            InputEntry.Resources["TextControlBorderBrush"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 80, 80, 80));
            InputEntry.Resources["TextControlBorderBrushFocused"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 120, 120, 120));
            InputEntry.Resources["TextControlBorderBrushPointerOver"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 110, 110, 110));
            InputEntry.Resources["TextControlPlaceholderForeground"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 140, 140, 140));
            InputEntry.Resources["TextControlSelectionHighlightColor"] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 64, 64, 64));

            // These handlers together keep the prompt intact: KeyDown blocks keys that would reach
            // it, SelectionChanged clamps the caret, and BeforeTextChanging cancels edits that
            // would alter it.
            InputEntry.KeyDown += OnKeyDown;
            InputEntry.LostFocus += InputEntry_LostFocus;
            InputEntry.SelectionChanged += InputEntry_SelectionChanged;
            InputEntry.BeforeTextChanging += InputEntry_BeforeTextChanging;

            Grid.SetRow(InputEntry, 1);
            RootGrid.Children.Add(InputEntry);

            // Initialize prompt
            InitializePrompt();
        }

        private void CustomizeWindow()
        {
            // Base title; SetBusyState later replaces it with the same name plus a working marker.
            Title = AppName + " Console";

            // Icon failures are ignored and the window keeps its default icon.
            if (!string.IsNullOrEmpty(IconFile))
            {
                try
                {
                    AppWindow.SetTitleBarIcon(IconFile);
                    AppWindow.SetTaskbarIcon(IconFile);
                    AppWindow.SetIcon(IconFile);
                }
                catch { }
            }

            // Dark title bar colors to match the black content, including the inactive state.
            AppWindow.TitleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 205, 205, 205);
            AppWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 35, 35, 35);
            AppWindow.TitleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 205, 205, 205);
            AppWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 35, 35, 35);
            AppWindow.TitleBar.InactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 35, 35, 35);
            AppWindow.TitleBar.InactiveForegroundColor = Windows.UI.Color.FromArgb(255, 205, 205, 205);
            AppWindow.TitleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 205, 205, 205);
            AppWindow.TitleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 35, 35, 35);
        }
  

        // --- Output Methods --------------------------------------------------
        public void AddNewLine(List<(string text, Windows.UI.Color color)> segments)
        {
            // Create the TextBlock as a "line"
            var line = new RichTextBlock
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 14,
                TextWrapping = TextWrapping.NoWrap
            };

            // Add a Paragraph/Block to the RichTextBlock
            var paragraph = new Microsoft.UI.Xaml.Documents.Paragraph();

            // Add all (text, color) pairs as Runs inside the paragraph
            foreach (var (text, rawColor) in segments)
            {
                // A segment color with zero alpha, such as default(Color), is drawn as LightGray,
                // so callers can leave the color unset.
                var effectiveColor = rawColor.A == 0 ? Colors.LightGray : rawColor;
                paragraph.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = text,
                    Foreground = new SolidColorBrush(effectiveColor)
                });
            }

            line.Blocks.Add(paragraph);


            // Add to StackPanel, respecting MaxLines
            if (OutputStack.Children.Count >= MaxLines)
                OutputStack.Children.RemoveAt(0);

            // Removing before adding keeps the count at most MaxLines: with 1000 lines, a new one
            // drops index 0 and the count stays at 1000.
            OutputStack.Children.Add(line);
            // Each added line schedules its own delayed scroll, so a burst of output queues one
            // scroll per line.
            ScrollToBottom();
        }

        /// <summary>
        /// A disabled input box takes no typing or key handling, which stops commands while the app
        /// is working.
        /// </summary>
        public void SetBusyState(bool isBusy)
        {
            if (isBusy)
            {
                AppWindow.Title = $"{AppName} Console <Working>";
                InputEntry.IsEnabled = false;
            }
            else
            {
                AppWindow.Title = $"{AppName} Console";
                InputEntry.IsEnabled = true;
            }
        }

        /// <summary>
        /// Removes the newest line, for example to replace it; does nothing when the output is
        /// empty.
        /// </summary>
        public void ClearLastOutputLine()
        {
            if (OutputStack.Children.Count > 0)
                OutputStack.Children.RemoveAt(OutputStack.Children.Count - 1);
        }

        /// <summary>
        /// Until this is called, OnKeyDown returns at once and Escape and close notifications go
        /// nowhere.
        /// </summary>
        public void SetConsole(StarConsole console)
        {
            this.console = console;
        }

        // --- Input Handling --------------------------------------------------

        public void clear_output()
        {
            // Clears only the output; the input box and its prompt are left as they are.
            OutputStack.Children.Clear();
        }

        /// <summary>
        /// The 50 ms delay lets layout take in the new line so ScrollableHeight includes it; async
        /// void means any failure here is not observed by callers.
        /// </summary>
        private async void ScrollToBottom()
        {
            await Task.Delay(50); // let UI refresh
            dispatcher.TryEnqueue(() =>
            {

                // Scrolls vertically to the maximum offset, leaving horizontal offset and zoom
                // unchanged.
                ScrollContainer.ChangeView(null, ScrollContainer.ScrollableHeight, null);
            });
        }

        // --- Prompt Helpers --------------------------------------------------
        private void InitializePrompt()
        {
            // Default to App.AppName + "> " unless user provides their own
            if (PromptProvider == null)
            {
                // Default prompt is the app name followed by "> ", for example "App> ".
                PromptProvider = () => $"{AppName}> ";
            }

            // A provider result that is null or empty falls back to "> " so there is always a
            // prompt to guard.
            _currentPrompt = PromptProvider?.Invoke() ?? "> ";
            if (string.IsNullOrEmpty(_currentPrompt))
                _currentPrompt = "> ";

            // Ensure UI reflects the prompt
            InputEntry.Text = _currentPrompt;
            // Caret goes after the prompt so typing starts in the command area.
            InputEntry.SelectionStart = InputEntry.Text.Length;
            InputEntry.SelectionLength = 0;
        }

        /// <summary>
        /// Swaps the prompt text while keeping the typed command, for example "App&gt; dir" with a
        /// new prompt "App [1]&gt; " becomes "App [1]&gt; dir".
        /// </summary>
        public void RefreshPrompt()
        {
            // Preserve any text user has typed after the current prompt
            string remainder = string.Empty;
            if (InputEntry.Text != null && InputEntry.Text.Length > PromptLength)
            {
                // Read with the old PromptLength, before _currentPrompt changes below.
                remainder = InputEntry.Text.Substring(PromptLength);
            }

            // A null provider keeps the old prompt; unlike InitializePrompt, an empty result is
            // accepted as the new prompt.
            _currentPrompt = PromptProvider?.Invoke() ?? _currentPrompt ?? "> ";
            // _currentPrompt is updated before Text is set so the new text passes the prefix check
            // in InputEntry_BeforeTextChanging.
            InputEntry.Text = _currentPrompt + remainder;
            InputEntry.SelectionStart = InputEntry.Text.Length;
            InputEntry.SelectionLength = 0;
        }


        // Guard against editing the prompt region
        private void InputEntry_BeforeTextChanging(
            TextBox sender,
            TextBoxBeforeTextChangingEventArgs args)
        {
            // Null is treated as empty, which fails the prefix check below unless the prompt is
            // empty.
            var newText = args.NewText ?? string.Empty;

            // If the entire prompt would be removed or altered, cancel
            if (!newText.StartsWith(_currentPrompt, StringComparison.Ordinal))
            {
                // With prompt "App> ", typing at the end giving "App> x" passes, while deleting a
                // prompt character giving "Ap> " is cancelled.
                args.Cancel = true;

                // If someone replaced whole text and lost the prompt, put it back
                if (!sender.Text.StartsWith(_currentPrompt, StringComparison.Ordinal))
                {
                    // If the current text has also lost the prompt, the box is reset to a bare
                    // prompt.
                    InitializePrompt();
                }
            }
        }

        // Prevent caret/selection from entering the prompt
        private void InputEntry_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // A selection that starts inside the prompt is moved to its end: with prompt length 5,
            // start 2 and length 6 becomes start 5 and length 3; start 1 and length 2 becomes an
            // empty caret at 5.
            if (InputEntry.SelectionStart < PromptLength)
            {
                int selEnd = InputEntry.SelectionStart + InputEntry.SelectionLength;
                InputEntry.SelectionStart = PromptLength;
                InputEntry.SelectionLength = Math.Max(0, selEnd - PromptLength);
            }
        }

        /// <summary>
        /// async void so Enter can await the command; keys not handled here fall through to the
        /// TextBox's normal behavior.
        /// </summary>
        private async void OnKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (console == null)
                return;

            // Ctrl state is read from the current thread's keyboard, since e.Key alone does not
            // show modifiers.
            bool ctrl = (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) &
                         Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;

            switch (e.Key)
            {
                // Prevent BACKSPACE from deleting into the prompt
                case Windows.System.VirtualKey.Back:
                    // With no selection, Backspace at or before the prompt end would delete a
                    // prompt character, so it is blocked.
                    if (InputEntry.SelectionLength == 0 && InputEntry.SelectionStart <= PromptLength)
                    {
                        e.Handled = true;
                        return;
                    }
                    // A selection that overlaps the prompt is trimmed to start at the prompt end,
                    // so Backspace deletes only command text.
                    if (InputEntry.SelectionLength > 0 && InputEntry.SelectionStart < PromptLength)
                    {
                        int selEnd = InputEntry.SelectionStart + InputEntry.SelectionLength;
                        InputEntry.SelectionStart = PromptLength;
                        InputEntry.SelectionLength = Math.Max(0, selEnd - PromptLength);
                    }
                    break;

                // Prevent LEFT ARROW from moving before prompt
                case Windows.System.VirtualKey.Left:
                    // Left at the prompt end is blocked so the caret stays in the command area; a
                    // selection still collapses normally.
                    if (InputEntry.SelectionLength == 0 && InputEntry.SelectionStart <= PromptLength)
                    {
                        e.Handled = true;
                        return;
                    }
                    break;

                // HOME -> move to prompt end
                case Windows.System.VirtualKey.Home:
                    // Home goes to the start of the command rather than the start of the text.
                    InputEntry.SelectionStart = PromptLength;
                    InputEntry.SelectionLength = 0;
                    e.Handled = true;
                    return;

                // Ctrl+A -> select only the user command part (not the prompt)
                case Windows.System.VirtualKey.A:
                    if (ctrl)
                    {
                        InputEntry.SelectionStart = PromptLength;
                        // Selects from the prompt end to the end of the text; a null Text gives
                        // length 0.
                        InputEntry.SelectionLength = Math.Max(0, (InputEntry.Text?.Length ?? PromptLength) - PromptLength);
                        e.Handled = true;
                        return;
                    }
                    break;

                case Windows.System.VirtualKey.Enter:
                    // The command is whatever follows the prompt; text no longer than the prompt
                    // gives an empty command.
                    string fullText = InputEntry.Text ?? string.Empty;
                    string cmd = fullText.Length > PromptLength
                        ? fullText.Substring(PromptLength)
                        : string.Empty;

                    // Accept command, reset to prompt, parse
                    if (!cmd.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
                        InitializePrompt();

                    // Marked before the await, while the key is still being routed.
                    e.Handled = true;
                    // For any command but "exit" the box was reset before parsing, so the prompt
                    // is ready while the command runs; for "exit" the typed text stays in the box.
                    await console.ParseUserCommand(cmd);

                    // After the command, an exit request from the console hides the console
                    // through its Display(false).
                    if (console.ExitRequested)
                    {
                        console.Display(false);
                        return;
                    }
                    return;

                case Windows.System.VirtualKey.Up:
                    // Up and Down are marked handled so the TextBox does not also move the caret.
                    ShowPreviousCommandWithPrompt();
                    e.Handled = true;
                    break;

                case Windows.System.VirtualKey.Down:
                    ShowNextCommandWithPrompt();
                    e.Handled = true;
                    break;
            }
        }


        /// <summary>
        /// The index is decremented before it is read; with 3 entries and index 3, Up shows entry
        /// 2, and at index 0 nothing happens.
        /// </summary>
        private void ShowPreviousCommandWithPrompt()
        {
            if (console == null || console.CommandHistory.Count == 0 || console.CommandHistoryIndex <= 0)
                return;

            console.CommandHistoryIndex--;
            InputEntry.Text = _currentPrompt + console.CommandHistory[console.CommandHistoryIndex];
            InputEntry.SelectionStart = InputEntry.Text.Length;
            InputEntry.SelectionLength = 0;
        }

        private void ShowNextCommandWithPrompt()
        {
            if (console == null || console.CommandHistory.Count == 0)
                return;

            // At or past the newest entry, Down resets to a bare prompt and moves the history
            // index past the newest entry, so that Up shows the newest again.
            if (console.CommandHistoryIndex >= console.CommandHistory.Count - 1)
            {
                // Past end: clear command area but keep prompt
                console.CommandHistoryIndex = console.CommandHistory.Count;
                InitializePrompt();
                return;
            }
            // Moves one entry newer and shows it after the current prompt with the caret at the
            // end.
            console.CommandHistoryIndex++;
            InputEntry.Text = _currentPrompt + console.CommandHistory[console.CommandHistoryIndex];
            InputEntry.SelectionStart = InputEntry.Text.Length;
            InputEntry.SelectionLength = 0;
        }

        /// <summary>
        /// Null check covers calls that arrive before BuildUI has created the input box.
        /// </summary>
        public void FocusInput()
        {
            InputEntry?.Focus(FocusState.Programmatic);
        }

       


        /// <summary>
        /// Closing raises the Closed handler, so the attached console is notified just as when the
        /// user closes the window.
        /// </summary>
        public void Hide()
        {
            this.Close(); // WinUI windows don't have direct "hide" behavior like WPF
        }
        /// <summary>
        /// Compares this window's native handle with the system foreground window.
        /// </summary>
        private bool IsConsoleWindowForeground()
        {
            var hWnd = WindowNative.GetWindowHandle(this);
            var fgWnd = GetForegroundWindow();
            return fgWnd == hWnd;
        }

        /// <summary>
        /// Focus is pulled back only while this window is in the foreground, so clicks on the
        /// output pane return focus to the input box, but switching to another app does not.
        /// </summary>
        private void InputEntry_LostFocus(object sender, RoutedEventArgs e)
        {
            if (IsConsoleWindowForeground())
            { 
                InputEntry?.Focus(FocusState.Programmatic);
            }
        }
    }

    /// <summary>
    /// Describes an Escape press; IsBusy is fixed at construction, while the app sets Handled and
    /// RequestClose.
    /// </summary>
    public sealed class EscPressedEventArgs : EventArgs
    {
        public bool IsBusy { get; }
        public bool Handled { get; set; }      // App sets Handled = true to consume the close
        public bool RequestClose { get; set; } // App sets RequestClose = true to request window close

        public EscPressedEventArgs(bool isBusy) => IsBusy = isBusy;
    }

    /// <summary>
    /// Carries why the console closed and its last rectangle, in the form returned by GetPosition.
    /// </summary>
    public sealed class ConsoleClosedEventArgs : EventArgs
    {
        public ConsoleCloseReason Reason { get; }
        public Windows.Graphics.RectInt32 LastPosition { get; }

        public ConsoleClosedEventArgs(ConsoleCloseReason reason, Windows.Graphics.RectInt32 pos)
        {
            Reason = reason;
            LastPosition = pos;
        }
    }
}
