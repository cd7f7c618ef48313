/*
 * Shows log output and takes typed commands in a WinUI window. The output is a scrolling
 * RichTextBlock and the input is a TextBox that starts with a prompt. Log entries come in through
 * AppendMessage or AppendToLastParagraph, are split into colored runs, and each is added as a
 * Paragraph; the oldest blocks are dropped above MaxLines, and the view scrolls down after a short
 * delay. BeforeTextChanging, SelectionChanged and OnKeyDown together keep all editing after the
 * prompt. Enter strips the prompt and hands the command to the StarConsole given by SetConsole,
 * which also holds the history index and the exit flag.
 */
using Microsoft.Extensions.Logging;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Bravitra.Console.WinUI;

public sealed class ConsoleWindow : Window
{
	/// <summary>
	/// Taken from the thread that builds the window. ScrollToBottom queues its scroll through it,
	/// and the null-conditional call skips scrolling if that thread had no dispatcher queue.
	/// </summary>
	private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcher;
	/// <summary>
	/// Stays null until SetConsole is called. Until then OnKeyDown ignores every key, and the Esc
	/// and Closed notifications go nowhere.
	/// </summary>
	private StarConsole _console = null;
	/// <summary>
	/// Counts Blocks (paragraphs), not visual lines. An entry with a multi-line stack trace still
	/// counts as one.
	/// </summary>
	private const int MaxLines = 1000;
	private string _appName = "";

	private Grid? _rootGrid;
	private ScrollViewer? _scrollContainer;
	private RichTextBlock? _outputSurface;
	private TextBox? _inputEntry;
	/// <summary>
	/// Characters from 0 up to PromptLength in the input box are treated as read-only by every
	/// input handler.
	/// </summary>
	private string _currentPrompt = string.Empty;
	private string? _iconFile = null;

	[DllImport("user32.dll")]
	private static extern IntPtr GetForegroundWindow();

	/// <summary>
	/// The constructor sets this to a default when it is null, so a provider assigned later is
	/// first used by RefreshPrompt or the next InitializePrompt.
	/// </summary>
	public Func<string>? PromptProvider { get; set; }

	private int PromptLength => _currentPrompt?.Length ?? 0;

	/// <summary>
	/// BuildUI has to run before RegisterKeyboardAccelerators and InitializePrompt, because both
	/// use _rootGrid and _inputEntry, which BuildUI creates. Activated puts focus back in the input
	/// each time the window is activated.
	/// </summary>
	public ConsoleWindow(string appName = "", string? iconFile = null)
	{
		_appName = appName;
		_dispatcher = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
		_iconFile = iconFile;

		Activated += (s, e) => FocusInput();
		SizeChanged += (s, e) => ScrollToBottom();
		Closed += (s, e) => _console?.NotifyWindowClosed();

		BuildUI();
		CustomizeWindow();
		RegisterKeyboardAccelerators();
		InitializePrompt();
	}

	public void SetPosition(RectInt32 pos) => AppWindow?.MoveAndResize(pos);

	/// <summary>
	/// Keeps the current top-left corner and raises the size to at least 320 by 240. For example,
	/// SetSize(100, 500) gives a 320 by 500 window. Any exception from AppWindow is swallowed.
	/// </summary>
	public void SetSize(int width, int height)
	{
		try
		{
			if (AppWindow != null)
			{
				var p = AppWindow.Position;
				var rect = new RectInt32(p.X, p.Y, Math.Max(320, width), Math.Max(240, height));
				AppWindow.MoveAndResize(rect);
			}
		}
		catch { }
	}

	/// <summary>
	/// Returns an all-zero rectangle when there is no AppWindow.
	/// </summary>
	public RectInt32 GetPosition() => AppWindow != null ? new RectInt32(AppWindow.Position.X, AppWindow.Position.Y, AppWindow.Size.Width, AppWindow.Size.Height) : default;

	private void BuildUI()
	{
		// 创建根网格
		_rootGrid = new Grid
		{
			Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
			RequestedTheme = ElementTheme.Dark
		};
		// The first row takes all remaining height for output; the second row fits the input box.
		_rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		_rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		Content = _rootGrid;

		// 创建 ScrollViewer 容器
		_scrollContainer = new ScrollViewer
		{
			Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
			Padding = new Thickness(10),
			Margin = new Thickness(10, 10, 10, 6),
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			IsTabStop = true
		};

		// Customize scrollbar colors
		_scrollContainer.Resources["ScrollBarThumbBackground"] = new SolidColorBrush(Color.FromArgb(255, 90, 90, 90));
		// These brushes override the scroll bar theme resources for this ScrollViewer only.
		_scrollContainer.Resources["ScrollBarThumbBackgroundPointerOver"] = new SolidColorBrush(Color.FromArgb(255, 120, 120, 120));
		_scrollContainer.Resources["ScrollBarThumbBackgroundPressed"] = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
		_scrollContainer.Resources["ScrollBarTrackBackground"] = new SolidColorBrush(Color.FromArgb(255, 40, 40, 40));

		// 创建 RichTextBlock（支持多颜色输出）
		_outputSurface = new RichTextBlock
		{
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 11,
			IsTextSelectionEnabled = true,
			TextWrapping = TextWrapping.NoWrap,
			Foreground = new SolidColorBrush(Microsoft.UI.Colors.LightGray),
			LineHeight = 20,
			LineStackingStrategy = LineStackingStrategy.BlockLineHeight
		};

		// 将 RichTextBlock 放在 Border 中以设置背景色
		var outputBorder = new Border
		{
			Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
			Child = _outputSurface
		};
		// NoWrap together with the horizontal scroll bar makes long lines scroll sideways instead
		// of wrapping.
		_scrollContainer.Content = outputBorder;
		Grid.SetRow(_scrollContainer, 0);

		_rootGrid.Children.Add(_scrollContainer);

		// 创建输入文本框
		_inputEntry = new TextBox
		{
			Background = new SolidColorBrush(Microsoft.UI.Colors.Black),
			Foreground = new SolidColorBrush(Microsoft.UI.Colors.LightGray),
			BorderThickness = new Thickness(1),
			BorderBrush = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80)),
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 11,
			Padding = new Thickness(8),
			Margin = new Thickness(10, 6, 10, 10),
			CornerRadius = new CornerRadius(4)
		};

		// Customize text box button colors to match console theme
		_inputEntry.Resources["TextControlBackground"] = new SolidColorBrush(Microsoft.UI.Colors.Black);
		// Each visual state gets its own resource so the box stays black when it is focused or
		// hovered.
		_inputEntry.Resources["TextControlBackgroundFocused"] = new SolidColorBrush(Microsoft.UI.Colors.Black);
		_inputEntry.Resources["TextControlBackgroundPointerOver"] = new SolidColorBrush(Microsoft.UI.Colors.Black);
		_inputEntry.Resources["TextControlForeground"] = new SolidColorBrush(Microsoft.UI.Colors.LightGray);
		_inputEntry.Resources["TextControlForegroundFocused"] = new SolidColorBrush(Microsoft.UI.Colors.LightGray);
		_inputEntry.Resources["TextControlBorderBrush"] = new SolidColorBrush(Color.FromArgb(255, 80, 80, 80));
		_inputEntry.Resources["TextControlBorderBrushFocused"] = new SolidColorBrush(Color.FromArgb(255, 120, 120, 120));
		_inputEntry.Resources["TextControlBorderBrushPointerOver"] = new SolidColorBrush(Color.FromArgb(255, 110, 110, 110));
		_inputEntry.Resources["TextControlPlaceholderForeground"] = new SolidColorBrush(Color.FromArgb(255, 140, 140, 140));
		_inputEntry.Resources["TextControlSelectionHighlightColor"] = new SolidColorBrush(Color.FromArgb(255, 64, 64, 64));

		// BeforeTextChanging rejects edits that would touch the prompt, SelectionChanged moves the
		// selection out of it, and OnKeyDown handles navigation keys, Enter and history.
		_inputEntry.KeyDown += OnKeyDown;
		_inputEntry.LostFocus += InputEntry_LostFocus;
		_inputEntry.SelectionChanged += InputEntry_SelectionChanged;
		_inputEntry.BeforeTextChanging += InputEntry_BeforeTextChanging;
		Grid.SetRow(_inputEntry, 1);

		_rootGrid.Children.Add(_inputEntry);
	}

	private void CustomizeWindow()
	{
		// Sets Window.Title here, while SetBusyState later writes AppWindow.Title.
		Title = _appName + " Console";
		
		// Set icon if provided
		if (!string.IsNullOrEmpty(_iconFile))
		{
			try
			{
				// A missing or unreadable icon file is ignored, and the window keeps its default
				// icon.
				AppWindow.SetIcon(_iconFile);
			}
			catch { }
		}

		// 自定义标题栏颜色
		if (AppWindow?.TitleBar != null)
		{
			AppWindow.TitleBar.ForegroundColor = Color.FromArgb(255, 205, 205, 205);
			AppWindow.TitleBar.BackgroundColor = Color.FromArgb(255, 35, 35, 35);
			AppWindow.TitleBar.ButtonForegroundColor = Color.FromArgb(255, 205, 205, 205);
			AppWindow.TitleBar.ButtonBackgroundColor = Color.FromArgb(255, 35, 35, 35);
			AppWindow.TitleBar.InactiveBackgroundColor = Color.FromArgb(255, 35, 35, 35);
			AppWindow.TitleBar.InactiveForegroundColor = Color.FromArgb(255, 205, 205, 205);
			AppWindow.TitleBar.ButtonInactiveForegroundColor = Color.FromArgb(255, 205, 205, 205);
			AppWindow.TitleBar.ButtonInactiveBackgroundColor = Color.FromArgb(255, 35, 35, 35);
		}
	}

	private void RegisterKeyboardAccelerators()
	{
		// 根元素的快捷键
		_rootGrid.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

		// ESC 通知控制台
		var escAccel = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Escape };
		// Esc anywhere inside the root grid goes to the console and is marked handled.
		escAccel.Invoked += (_, e) =>
		{
			_console?.NotifyEscKeyPressed();
			e.Handled = true;
		};
		_rootGrid.KeyboardAccelerators.Add(escAccel);

		// Ctrl+C
		var ctrlCAccel = new KeyboardAccelerator
		{
			Key = Windows.System.VirtualKey.C,
			Modifiers = Windows.System.VirtualKeyModifiers.Control
		};
		// Only sets Handled to false, and only when the output surface has any focus state, so
		// copying selected output text is left to the RichTextBlock.
		ctrlCAccel.Invoked += (_, e) =>
		{
			// 输出表面有焦点时交给系统处理
			if (_outputSurface.FocusState != FocusState.Unfocused)
			{
				e.Handled = false;
			}
		};
		_rootGrid.KeyboardAccelerators.Add(ctrlCAccel);
	}

	/// <summary>
	/// Only an empty, non-null Category gives the message-only layout; a null Category fails the ==
	/// 0 test and gets the full layout. In the full layout a Warning entry becomes a gray
	/// timestamp, then "[WRN] " in the warning color, then the message. Highlighted entries use the
	/// message color for the timestamp and exception text instead of the fixed gray and red.
	/// </summary>
	internal void AppendMessage(Bravitra.Logging.Shared.LogEntry entry)
	{
		var segments = new System.Collections.Generic.List<(string text, Color color)>();

		if (entry.Category?.Length == 0)
		{
			// 简单模式：只显示消息
			segments.Add((entry.Message, GetMessageColor(entry)));
		}
		else
		{
			// 完整模式：显示时间戳、级别、消息
			segments.Add(($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] ",
				entry.Highlighted ? GetMessageColor(entry) : Color.FromArgb(255, 128, 128, 128)));

			var colorForLevel = GetColorForLogLevel(entry.Level);
			segments.Add(($"[{GetLevelShortName(entry.Level)}] ", colorForLevel));

			segments.Add((entry.Message, GetMessageColor(entry)));

			if (entry.Exception != null)
			{
				segments.Add(($"\n  ⚠ {entry.Exception.GetType().Name}: {entry.Exception.Message}",
					entry.Highlighted ? GetMessageColor(entry) : Color.FromArgb(255, 255, 100, 100)));

				if (!string.IsNullOrEmpty(entry.Exception.StackTrace))
				{
					// Every newline in the trace becomes a newline plus two spaces, so each frame
					// is indented under the warning line.
					segments.Add(($"\n  {entry.Exception.StackTrace.Replace("\n", "\n  ")}",
						entry.Highlighted ? GetMessageColor(entry) : Color.FromArgb(255, 180, 180, 180)));
				}
			}
		}

		// Every segment, including exception details, goes into one paragraph, so the whole entry
		// counts once against MaxLines.
		AddNewLine(segments);
	}

	/// <summary>
	/// Builds one Paragraph from the (text, color) pairs. A null or empty list adds nothing and
	/// does not scroll. After adding, it removes blocks from index 0 until at most MaxLines remain;
	/// at 1000 blocks, one append leads to exactly one removal.
	/// </summary>
	public void AddNewLine(System.Collections.Generic.List<(string text, Color color)> segments)
	{
		if (segments is null || segments.Count == 0) return;

		var paragraph = new Paragraph
		{
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 11,
			Margin = new Thickness(0)
		};

		foreach (var seg in segments)
		{
			var text = seg.text ?? string.Empty;
			var color = seg.color;

			// If color is transparent, use default LightGray
			var brushColor = color.A == 0 ? Microsoft.UI.Colors.LightGray : color;
			paragraph.Inlines.Add(new Run
			{
				Text = text,
				Foreground = new SolidColorBrush(brushColor),
				FontFamily = new FontFamily("Cascadia Mono, Consolas"),
				FontSize = 11
			});
		}

		_outputSurface!.Blocks.Add(paragraph);

		// 限制行数
		while (_outputSurface.Blocks.Count > MaxLines)
			_outputSurface.Blocks.RemoveAt(0);

		ScrollToBottom();
	}

	/// <summary>
	/// Continues the last paragraph with a space and the message, without timestamp or level.
	/// Exception details go into a separate new paragraph, which counts as its own block against
	/// MaxLines. If there is no last paragraph, it falls back to AppendMessage.
	/// </summary>
	internal void AppendToLastParagraph(Bravitra.Logging.Shared.LogEntry entry)
	{
		if (entry is null) return;
		if (_outputSurface?.Blocks.Count == 0)
		{
			// If the document is empty, start a new message normally
			AppendMessage(entry);
			return;
		}

		// We'll reuse the last block; if it's a Paragraph we can append inline runs.
		int lastIndex = _outputSurface.Blocks.Count - 1;
		if (lastIndex < 0)
		{
			AppendMessage(entry);
			return;
		}

		if (_outputSurface.Blocks[lastIndex] is not Paragraph paragraph)
		{
			// If the last block isn't a paragraph for some reason, fall back to adding a new message
			AppendMessage(entry);
			return;
		}

		// Append a single run containing message text. Keep color consistent with AppendMessage.
		string text = " " + (entry.Message ?? string.Empty);
		var color = GetMessageColor(entry);
		paragraph.Inlines.Add(new Run
		{
			Text = text,
			Foreground = new SolidColorBrush(color),
			FontFamily = new FontFamily("Cascadia Mono, Consolas"),
			FontSize = 11
		});

		// If exception present, add its details similarly
		if (entry.Exception != null)
		{
			// Start a new paragraph for exception details to preserve formatting and avoid messing the line
			var exceptionParagraph = new Paragraph()
			{
				Margin = new Thickness(0),
				FontFamily = new FontFamily("Cascadia Mono, Consolas"),
				FontSize = 11
			};
			exceptionParagraph.Inlines.Add(new Run
			{
				Text = "\n  ⚠ " + entry.Exception.GetType().Name + ": " + entry.Exception.Message,
				Foreground = new SolidColorBrush(entry.Highlighted ? color : Color.FromArgb(255, 255, 100, 100)),
				FontFamily = new FontFamily("Cascadia Mono, Consolas"),
				FontSize = 11
			});
			if (!string.IsNullOrEmpty(entry.Exception.StackTrace))
			{
				exceptionParagraph.Inlines.Add(new Run
				{
					Text = "\n  " + entry.Exception.StackTrace.Replace("\n", "\n  "),
					Foreground = new SolidColorBrush(entry.Highlighted ? color : Color.FromArgb(255, 180, 180, 180)),
					FontFamily = new FontFamily("Cascadia Mono, Consolas"),
					FontSize = 11
				});
			}

			_outputSurface.Blocks.Add(exceptionParagraph);
		}

		// Limit lines if necessary
		while (_outputSurface.Blocks.Count > MaxLines)
			_outputSurface.Blocks.RemoveAt(0);

		ScrollToBottom();
	}

	/// <summary>
	/// Removes the whole last block, which can hold several visual lines, such as a message with
	/// its stack trace. It does nothing when the output is empty and does not scroll.
	/// </summary>
	public void ClearLastOutputLine()
	{
		if (_outputSurface!.Blocks.Count > 0)
		{
			_outputSurface.Blocks.RemoveAt(_outputSurface.Blocks.Count - 1);
		}
	}

	internal void ClearOutput() => _outputSurface!.Blocks.Clear();

	/// <summary>
	/// Called without being awaited. After 50 ms it queues ChangeView to the largest vertical
	/// offset and leaves horizontal offset and zoom unchanged. ScrollableHeight is read when the
	/// queued callback runs, not when the append happened. Several quick appends each schedule
	/// their own scroll.
	/// </summary>
	private async void ScrollToBottom()
	{
		// 延迟滚动到底部
		await Task.Delay(50);
		_dispatcher?.TryEnqueue(() =>
		{
			_scrollContainer!.ChangeView(null, _scrollContainer.ScrollableHeight, null);
		});
	}

	/// <summary>
	/// Disabling the input while busy stops new commands from being typed. Clearing the flag brings
	/// back the plain title.
	/// </summary>
	public void SetBusyState(bool isBusy)
	{
		AppWindow.Title = isBusy ? _appName + " Console <Working>" : _appName + " Console";
		_inputEntry!.IsEnabled = !isBusy;
	}

	public void SetConsole(StarConsole console) => _console = console;

	// -------------------------
	// Prompt management
	// -------------------------
	private void InitializePrompt()
	{
		// With appName "Demo" the default prompt is "Demo> ". With the default empty appName it is
		// "> ".
		PromptProvider ??= () => _appName + "> ";

		_currentPrompt = PromptProvider() ?? "> ";
		// A null or empty prompt from the provider is replaced by "> ". RefreshPrompt, by
		// contrast, keeps an empty result.
		if (string.IsNullOrEmpty(_currentPrompt)) _currentPrompt = "> ";

		_inputEntry!.Text = _currentPrompt;
		_inputEntry!.SelectionStart = _inputEntry.Text.Length;
		_inputEntry!.SelectionLength = 0;
	}

	/// <summary>
	/// The partial input is cut using the old PromptLength before _currentPrompt is replaced, so
	/// this order matters. For example, text "A&gt; ls" with a new prompt "B&gt; " becomes "B&gt;
	/// ls", and the caret goes to the end.
	/// </summary>
	public void RefreshPrompt()
	{
		// preserve any partial user input after the existing prompt
		string partial = _inputEntry!.Text?.Length > PromptLength ? _inputEntry.Text.Substring(PromptLength) : string.Empty;

		_currentPrompt = PromptProvider?.Invoke() ?? _currentPrompt ?? "> ";
		_inputEntry!.Text = _currentPrompt + partial;
		_inputEntry.SelectionStart = _inputEntry.Text.Length;
		_inputEntry.SelectionLength = 0;
	}

	/// <summary>
	/// Cancels any edit whose result would not start with the prompt, such as Delete at position 0
	/// or pasting over the whole text. Setting Text in InitializePrompt also passes through here,
	/// and it is accepted because the new text starts with the prompt.
	/// </summary>
	private void InputEntry_BeforeTextChanging(TextBox sender, TextBoxBeforeTextChangingEventArgs args)
	{
		// Prevent removing or changing the prompt - require new text to start with current prompt
		string newText = args.NewText ?? string.Empty;
		if (!newText.StartsWith(_currentPrompt, StringComparison.Ordinal))
		{
			args.Cancel = true; // disallow change that would remove prompt

			// ensure prompt still present
			if (!sender.Text.StartsWith(_currentPrompt, StringComparison.Ordinal))
						InitializePrompt();
		}
	}

	/// <summary>
	/// With prompt "&gt; " (length 2), a selection starting at 0 with length 5 becomes start 2,
	/// length 3. A caret at 1 becomes start 2, length 0. Setting the selection raises this event
	/// again, but the new start is no longer inside the prompt, so nothing more changes.
	/// </summary>
	private void InputEntry_SelectionChanged(object sender, RoutedEventArgs e)
	{
		// Prevent selection starting inside the prompt; snap selection start to end of prompt
		if (_inputEntry!.SelectionStart < PromptLength)
		{
			int end = _inputEntry.SelectionStart + _inputEntry.SelectionLength;
			_inputEntry.SelectionStart = PromptLength;
			_inputEntry.SelectionLength = Math.Max(0, end - PromptLength);
		}
	}

	/// <summary>
	/// The Ctrl state comes from the current thread's key state because KeyRoutedEventArgs carries
	/// no modifiers. With a prompt of length 2 and the caret at 2, Backspace is swallowed. A
	/// selection that starts inside the prompt is first cut back to the prompt end, and then the
	/// default Backspace deletes it.
	/// </summary>
	private async void OnKeyDown(object sender, KeyRoutedEventArgs e)
	{
		if (_console == null) return;

		bool ctrlDown = (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;

		switch (e.Key)
		{
			case VirtualKey.Back:
				// prevent deleting the prompt with Backspace
				if (_inputEntry!.SelectionLength == 0 && _inputEntry.SelectionStart <= PromptLength)
				{
					e.Handled = true;
					return;
				}
				// If selection covers the prompt, only allow deletion from prompt end
				else if (_inputEntry.SelectionLength > 0)
				{
					if (_inputEntry.SelectionStart < PromptLength)
					{
						int end = _inputEntry.SelectionStart + _inputEntry.SelectionLength;
						_inputEntry.SelectionStart = PromptLength;
						_inputEntry.SelectionLength = Math.Max(0, end - PromptLength);
					}
				}
				break;
			case VirtualKey.Left:
				// prevent moving caret into prompt region
				if (_inputEntry!.SelectionLength == 0 && _inputEntry.SelectionStart <= PromptLength)
				{
					e.Handled = true;
					return;
				}
				break;
			case VirtualKey.Home:
				// go to beginning of user input (after prompt)
				_inputEntry!.SelectionStart = PromptLength;
				_inputEntry.SelectionLength = 0;
				e.Handled = true;
				return;
			case VirtualKey.A when ctrlDown:
				// Ctrl+A: select user input only (after prompt)
				_inputEntry!.SelectionStart = PromptLength;
				// If Text were null, the length falls back to PromptLength, giving an empty
				// selection.
				_inputEntry.SelectionLength = Math.Max(0, (_inputEntry.Text?.Length ?? PromptLength) - PromptLength);
				e.Handled = true;
				return;
			case VirtualKey.Enter:
				// read raw text and strip prompt
				var raw = _inputEntry!.Text ?? string.Empty;
				// "> dir" with a prompt of length 2 gives "dir".
				var command = raw.Length > PromptLength ? raw.Substring(PromptLength) : string.Empty;

				// The box is reset before the command runs, so it is already clear while
				// ParseUserCommand is awaited. An "exit" command, matched after trimming and
				// ignoring case, leaves its text in place.
				if (!command.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
					InitializePrompt();

				// The console calls EchoInputLine to write the command into the output.
				await _console.ParseUserCommand(command, EchoInputLine);
				if (_console.ExitRequested)
				{
					_console.Display(false);
					return;
				}
				e.Handled = true;
				return;
			case VirtualKey.Up:
				ShowPreviousCommandWithPrompt();
				e.Handled = true;
				break;
			case VirtualKey.Down:
				ShowNextCommandWithPrompt();
				e.Handled = true;
				break;
		}
	}

	/// <summary>
	/// Adds the prompt in light blue and the command in LightGray as one output line. It uses
	/// whatever _currentPrompt holds when the console calls back.
	/// </summary>
	private void EchoInputLine(string command)
	{
		var echo = new System.Collections.Generic.List<(string text, Color color)>
		{
			(_currentPrompt, Color.FromArgb(255, 100, 200, 255)),
			(command, Microsoft.UI.Colors.LightGray)
		};
		AddNewLine(echo);
	}

	/// <summary>
	/// Moves one entry toward the oldest and stops at index 0. When the index is Count, past the
	/// newest entry, the first Up shows entry Count - 1.
	/// </summary>
	private void ShowPreviousCommandWithPrompt()
	{
		if (_console == null || _console.CommandHistory.Count == 0) return;

		if (_console.CommandHistoryIndex > 0)
		{
			_console.CommandHistoryIndex--;
			_inputEntry!.Text = _currentPrompt + _console.CommandHistory[_console.CommandHistoryIndex];
			_inputEntry!.SelectionStart = _inputEntry.Text.Length;
			_inputEntry.SelectionLength = 0;
		}
	}

	/// <summary>
	/// With 3 entries, index 1 goes to 2 and shows the newest. Index 2 goes to the else branch,
	/// which sets the index to 3 and clears the input back to the prompt.
	/// </summary>
	private void ShowNextCommandWithPrompt()
	{
		if (_console == null || _console.CommandHistory.Count == 0) return;

		if (_console.CommandHistoryIndex < _console.CommandHistory.Count - 1)
		{
			_console.CommandHistoryIndex++;
			_inputEntry!.Text = _currentPrompt + _console.CommandHistory[_console.CommandHistoryIndex];
			_inputEntry!.SelectionStart = _inputEntry.Text.Length;
			_inputEntry.SelectionLength = 0;
		}
		else
		{
			// At the end of history, return to blank user input (prompt remains); the index goes
			// past the newest entry so Up shows the newest one again.
			_console.CommandHistoryIndex = _console.CommandHistory.Count;
			InitializePrompt();
		}
	}

	/// <summary>
	/// Focus moves only when the output surface is unfocused, so a selection being made in the
	/// output is not disturbed when the window is activated.
	/// </summary>
	public void FocusInput()
	{
		if (_outputSurface!.FocusState == FocusState.Unfocused)
			_inputEntry?.Focus(FocusState.Programmatic);
	}

	/// <summary>
	/// Compares the Win32 foreground window handle with this window's HWND.
	/// </summary>
	private bool IsConsoleWindowForeground() => GetForegroundWindow() == WindowNative.GetWindowHandle(this);

	/// <summary>
	/// Takes focus back only while this window is in the foreground and the output is unfocused.
	/// Clicking into the output or switching to another app therefore leaves focus where it went.
	/// </summary>
	private void InputEntry_LostFocus(object sender, RoutedEventArgs e)
	{
		if (IsConsoleWindowForeground() && _outputSurface!.FocusState == FocusState.Unfocused)
			_inputEntry?.Focus(FocusState.Programmatic);
	}

	/// <summary>
	/// Any level not listed, such as LogLevel.None, is shown as "???".
	/// </summary>
	private static string GetLevelShortName(Microsoft.Extensions.Logging.LogLevel level) => level switch
	{
		Microsoft.Extensions.Logging.LogLevel.Trace => "TRC",
		Microsoft.Extensions.Logging.LogLevel.Debug => "DBG",
		Microsoft.Extensions.Logging.LogLevel.Information => "INF",
		Microsoft.Extensions.Logging.LogLevel.Warning => "WRN",
		Microsoft.Extensions.Logging.LogLevel.Error => "ERR",
		Microsoft.Extensions.Logging.LogLevel.Critical => "CRT",
		_ => "???"
	};

	/// <summary>
	/// An explicit entry color wins first. Next, a highlighted entry uses the color of its
	/// HighlightLevel, or of its Level when there is none. Everything else is LightGray.
	/// </summary>
	private static Color GetMessageColor(Bravitra.Logging.Shared.LogEntry entry)
	{
		if (entry.Color.HasValue)
		{
			return ConvertConsoleColor(entry.Color.Value);
		}

		return entry.Highlighted
			? GetColorForLogLevel(entry.HighlightLevel.HasValue ? entry.HighlightLevel.Value : entry.Level)
			: Microsoft.UI.Colors.LightGray;
	}

	private static Color GetColorForLogLevel(Microsoft.Extensions.Logging.LogLevel level) => level switch
	{
		Microsoft.Extensions.Logging.LogLevel.Trace => Color.FromArgb(255, 128, 128, 128),
		Microsoft.Extensions.Logging.LogLevel.Debug => StarConsole.DEBUG_OUTPUT_COLOR,
		Microsoft.Extensions.Logging.LogLevel.Information => StarConsole.INFO_OUTPUT_COLOR,
		Microsoft.Extensions.Logging.LogLevel.Warning => StarConsole.WARNING_OUTPUT_COLOR,
		Microsoft.Extensions.Logging.LogLevel.Error => StarConsole.ERROR_OUTPUT_COLOR,
		Microsoft.Extensions.Logging.LogLevel.Critical => StarConsole.CRITICAL_OUTPUT_COLOR,
		_ => StarConsole.DEFAULT_OUTPUT_COLOR
	};

	/// <summary>
	/// Several ConsoleColor values map to explicit ARGB colors rather than the same-named Colors
	/// entries. Values outside the enum get the default output color.
	/// </summary>
	private static Color ConvertConsoleColor(System.ConsoleColor color) => color switch
	{
		System.ConsoleColor.Black => Microsoft.UI.Colors.Black,
		System.ConsoleColor.DarkBlue => Microsoft.UI.Colors.DarkBlue,
		System.ConsoleColor.DarkGreen => Microsoft.UI.Colors.DarkGreen,
		System.ConsoleColor.DarkCyan => Microsoft.UI.Colors.DarkCyan,
		System.ConsoleColor.DarkRed => Microsoft.UI.Colors.DarkRed,
		System.ConsoleColor.DarkMagenta => Microsoft.UI.Colors.DarkMagenta,
		System.ConsoleColor.DarkYellow => Color.FromArgb(255, 255, 140, 0),
		System.ConsoleColor.Gray => Microsoft.UI.Colors.Gray,
		System.ConsoleColor.DarkGray => Microsoft.UI.Colors.DarkGray,
		System.ConsoleColor.Blue => Color.FromArgb(255, 100, 149, 237),
		System.ConsoleColor.Green => Color.FromArgb(255, 50, 205, 50),
		System.ConsoleColor.Cyan => Microsoft.UI.Colors.Cyan,
		System.ConsoleColor.Red => Color.FromArgb(255, 255, 69, 0),
		System.ConsoleColor.Magenta => Microsoft.UI.Colors.Magenta,
		System.ConsoleColor.Yellow => Microsoft.UI.Colors.Yellow,
		System.ConsoleColor.White => Microsoft.UI.Colors.White,
		_ => StarConsole.DEFAULT_OUTPUT_COLOR
	};
}
