/*
 * Builds three code-only WinUI views for the launcher: a splash screen, a "starting" screen and a
 * reusable two-line status panel. SplashView and StartAppView each resolve a required
 * LauncherDetailsManager and an optional MainAppDetailManager from the LauncherWindow, take the
 * window theme from the launcher manager, and throw when no theme is present. SplashView creates
 * its secondary text blocks at zero opacity, so callers reveal them later through the StarWindow
 * fade helpers. Its status line shares StatusView.CompactForDisplay, so the visible text stays
 * short while the tooltip keeps the full message. StatusView stacks a primary and a secondary
 * message, each with a progress bar sized by density, and shows or hides them by changing opacity
 * rather than removing elements.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Bravitra.UIFramework;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.UI;
using WinRT.Interop;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WinRect = Windows.Graphics.RectInt32;

namespace Bravitra.ApplicationLauncher.UI
{
    /// <summary>
    /// The SplashView is the startup view of the app.
    /// It contains text elements for the app name, version, copyright, description, and status, and is displayed while the launcher
    /// prepares the main app. It can show status and error messages as needed.
    /// </summary>
    public sealed class SplashView : UserControl
	{
		/// <summary>
		/// These four blocks are kept as fields because the Show, Set and Refresh methods change
		/// them after construction. The app name block needs no field, since it never changes once
		/// built.
		/// </summary>
		private TextBlock _verText;
		private TextBlock _statusText;
		private TextBlock _copyrightText;
		private TextBlock _descriptionText;

		private StarTheme _theme;
		/// <summary>
		/// Holds the status brush chosen at construction, so SetStatusText can switch back from the
		/// error colour to it.
		/// </summary>
		private readonly Brush _normalStatusForeground;


        private readonly LauncherDetailsManager _launcherManager;

        /// <summary>
        /// May be null. RefreshVersionText then reports the main app as not installed instead of
        /// failing.
        /// </summary>
        private readonly MainAppDetailManager? _mainAppManager;

		public  SplashView(LauncherWindow window)
		{
            _launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
            _mainAppManager = window.GetSoftwareService<MainAppDetailManager>();


			// Construction cannot continue without a UI theme, because every brush, font and size
			// below is read from it.
			var theme = _launcherManager._uiTheme;
            if (theme != null)
			{
                _theme = theme.windowTheme;

			}
            else
				throw new Exception($"DevModeView: UITheme service not found.");


			double _scaleFactor = _theme.ScaleFactor;

			var root = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Top,
				Padding = new Thickness(0, 30, 0, 0)
            };

            // Base size for the info lines. The status line uses this size plus 2.
            double fontSize = _theme.BaseFontSize;


			// This is the only block that starts fully visible. Missing name, colour or font fall
			// back to "App Name", opaque white and Segoe UI.
			var appName = new TextBlock
			{
				Text = _launcherManager.MainAppName ?? "App Name",
				FontSize = _theme.Header1FontSize,
                Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				Margin = new Thickness(0, 0, 0, 0),
				Opacity = 1
			};

			_verText = new TextBlock
			{
				FontSize = fontSize,
				Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				Opacity = 0,
				Margin = new Thickness(0, 10, 0, 8)
			};
			// This call must come after _verText is assigned, because it writes into that block's
			// inlines and reads its foreground.
			RefreshVersionText();

			_copyrightText = new TextBlock
			{
				Text = $"© {DateTime.Now.Year} Copyright Bravitra. All rights reserved.",
				FontSize = fontSize,
                Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                FontFamily= _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				Opacity = 0,
                Margin = new Thickness(0, 20 * _scaleFactor, 0, 8 * _scaleFactor)
            };

			_descriptionText = new TextBlock
			{
				Text = _launcherManager.MainAppNameDesc ?? "",
				FontSize = fontSize,
                Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                FontFamily= _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				Opacity = 0,
				Margin = new Thickness(0, 10 * _scaleFactor, 0, 8 * _scaleFactor),
				TextWrapping = TextWrapping.Wrap
            };

			_statusText = new TextBlock
			{
				Text = "",
				FontSize = fontSize + 2,
				Foreground = _theme.AccentColor1 ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				TextWrapping = TextWrapping.Wrap,
				Opacity = 0,
				Margin = new Thickness(0, 25 * _scaleFactor, 0, 8)
			};
			_normalStatusForeground = _statusText.Foreground;

			// There are five auto-height rows, one per text block, so each row is exactly as tall
			// as its content.
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			Grid.SetRow(appName, 0);
			Grid.SetRow(_verText, 1);
			Grid.SetRow(_copyrightText, 2);
			Grid.SetRow(_descriptionText, 3);
			Grid.SetRow(_statusText, 4);
			root.Children.Add(appName);
			root.Children.Add(_verText);
			root.Children.Add(_statusText);
			root.Children.Add(_copyrightText);
			root.Children.Add(_descriptionText);
			this.Content = root;

		}
		/// <summary>
		/// Fades the status line in with a duration argument of 600, or out with 400. The text
		/// itself is left unchanged.
		/// </summary>
		public void ShowStatusText(bool show)
		{
			if (show)
				StarWindow.FadeIn(_statusText, 600);
			else
				StarWindow.FadeOut(_statusText, 400);
		}
		/// <summary>
		/// A null or blank message gives an empty line and an empty tooltip. Passing error as false
		/// restores the brush captured at construction.
		/// </summary>
		public void SetStatusText(string text, bool error = false)
		{
			_statusText.Text = StatusView.CompactForDisplay(text);
			ToolTipService.SetToolTip(_statusText, text ?? string.Empty);
			_statusText.Foreground = error ? _theme.ErrorColor : _normalStatusForeground;
		}

		public void ShowInfo(bool show)
		{
			if (show)
			{
				StarWindow.FadeIn(_verText, 400);
				StarWindow.FadeIn(_copyrightText, 400);
				StarWindow.FadeIn(_descriptionText, 400);
			}
			else
			{
				StarWindow.FadeOut(_statusText, 400);
				StarWindow.FadeOut(_verText, 400);
				StarWindow.FadeOut(_copyrightText, 400);
				StarWindow.FadeOut(_descriptionText, 400);
			}
		}
		/// <summary>
		/// Rebuilds the version line from inlines. For example, version 2.1 in a non-PROD build
		/// becomes "Version 2.1", a space, and the build label from ModeColors. With no manager, or
		/// no current app, it shows "Not installed yet."
		/// </summary>
		public void RefreshVersionText()
		{
			var installedMainApp = _mainAppManager?.GetCurrentMainApp();
			_verText.Inlines.Clear();
			_verText.Inlines.Add(new Run { Text = installedMainApp != null ? $"Version {installedMainApp.Version}" : "Not installed yet." });
			// The build-mode label is added only for non-PROD builds, and it is given the version
			// block's foreground brush.
			if (installedMainApp is not null && installedMainApp.BuildMode != BuildMode.PROD)
			{
				_verText.Inlines.Add(new Run { Text = " " });
				_verText.Inlines.Add(ModeColors.BuildLabel(installedMainApp.BuildMode, _verText.Foreground));
			}
		}
		/// <summary>
		/// Setting Text replaces all inlines, including any build label, until RefreshVersionText
		/// runs again.
		/// </summary>
		public void UpdateVersionText(string text)
		{
			_verText.Text = text;
		}
	}


    /// <summary>
    /// The StartAppView is the main app startup view that is shown once the launcher has done its initial checks and is about to start the main app.
    /// </summary>
    public sealed class StartAppView : UserControl
	{
		private StarTheme _theme;

		private readonly LauncherDetailsManager _launcherManager;


		private readonly MainAppDetailManager? _mainAppManager;

		/// <summary>
		/// Resolves services and the theme the same way SplashView does, then shows a single
		/// heading.
		/// </summary>
		public StartAppView(LauncherWindow window)
		{
			_launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
			_mainAppManager = window.GetSoftwareService<MainAppDetailManager>();
			var theme = _launcherManager._uiTheme;
			if (theme != null)
			{
				_theme = theme.windowTheme;

			}
			else
				throw new Exception($"DevModeView: UITheme service not found.");

			var root = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
				Margin = new Thickness(40) // comfortable margins on all sides
			};

			var starting = new TextBlock
			{
				Text = "Starting " + _launcherManager.MainAppName,
				FontSize = 24,
				Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new Microsoft.UI.Xaml.Media.FontFamily("Segoe UI"),
				Margin = new Thickness(0, 60, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
			};

			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			Grid.SetRow(starting, 0);
			root.Children.Add(starting);
			this.Content = root;
		}
	}
    /// <summary>
    /// The StatusView is a reusable UI component that displays primary and secondary status messages (with optional progress bars) and can be configured via the 
    /// `ViewDensity` property to show more or less detailed information.
    /// </summary>
    public sealed class StatusView : UserControl
    {
        /// <summary>
        /// Density controls row spacing, progress bar height and font scale in the constructor.
        /// </summary>
        public enum Density
        {
            Normal,
            Compact,
            UltraCompact
        }
        /// <summary>
        /// Set once at construction. The layout is not rebuilt if it were to change.
        /// </summary>
        public Density ViewDensity { get; }
        TextBlock _primText = null!;
        TextBlock _secText = null!;
        readonly StackPanel _root;
        readonly StackPanel _primaryPanel;
        readonly StackPanel _secondaryPanel;
        readonly ProgressBar _primBar;
        readonly ProgressBar _secBar;
        readonly StarTheme _theme;
        /// <summary>
        /// Derives sizes from density. For example, with a base font of 14, Compact gives spacing
        /// 2, a bar height of 3 and a font size of 13.3. UltraCompact gives 0, 2 and 12.6.
        /// </summary>
        public StatusView(StarTheme theme, Density density = Density.Compact)
        {
            ViewDensity = density;
            _theme = theme;

            int spacingWithinRow = density switch
            {
                Density.UltraCompact => 0,
                Density.Compact => 2,
                _ => 6
            };
            // The progress bar height: 2, 3 or 6 pixels depending on
            // density.
            int progressHeight = density switch
            {
                Density.UltraCompact => 2,
                Density.Compact => 3,
                _ => 6
            };
            double fontSizeFactor = density switch
            {
                Density.Normal => 1.0,
                Density.Compact => 0.95, // intermediate
                _ => 0.9
            };

            double fontSize = theme.BaseFontSize * fontSizeFactor;
            _root = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = spacingWithinRow,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 40
            };

            _primaryPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = spacingWithinRow,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 20
            };
            _primText = new TextBlock
            {
                Text = "",
                FontSize = fontSize,
                Foreground = theme.FrontGroundColor,
                FontFamily = theme.FontFamily,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxLines = 1
            };
            _primBar = new ProgressBar
            {
                Foreground = theme.AccentColor1,
                Background = theme.FrontGroundColor,
                Height = progressHeight,
                Margin = new Thickness(0, 2 * Math.Sign(spacingWithinRow), 0, 0),
                IsIndeterminate = false
            };
            _primaryPanel.Children.Add(_primText);
            _primaryPanel.Children.Add(_primBar);

            _secondaryPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = spacingWithinRow,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = 20
            };
            _secText = new TextBlock
            {
                Text = "",
                FontSize = fontSize,
                Foreground = theme.FrontGroundColor,
                FontFamily = theme.FontFamily,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                MaxLines = 1
            };
            _secBar = new ProgressBar
            {
                Foreground = theme.AccentColor1,
                Background = theme.FrontGroundColor,
                Height = progressHeight,
                Margin = new Thickness(0, 2 * Math.Sign(spacingWithinRow), 0, 0),
                IsIndeterminate = false
            };
            _secondaryPanel.Children.Add(_secText);
            _secondaryPanel.Children.Add(_secBar);
            _root.Children.Add(_primaryPanel);
            _root.Children.Add(_secondaryPanel);

            // The whole panel starts invisible, and Show(true) reveals it.
            _root.Opacity = 0;

            Content = _root;
        } //end constructor
        /// <summary>
        /// Hiding first clears all text, tooltips, colours and bars. The opacity checks make
        /// repeated calls with the same argument do nothing.
        /// </summary>
        public void Show(bool show)
        {
            if (_root == null) return;

            if (!show)
                Clear();

            if (_root.Opacity != 0 && !show)
                _root.Opacity = 0; //allows us to call "Show(false) when empty and do nothing
            if (_root.Opacity == 0 && show) 
                _root.Opacity = 1; //allows us to call "Show(true) when already showing and do nothing
        }
        /// <summary>
        /// Resets the view to a blank running state. SetOutcome(Running) restores the normal
        /// colours, and both bars return to determinate at 0.
        /// </summary>
        public void Clear()
        {
            _primText.Text = "";
            _secText.Text = "";
            ToolTipService.SetToolTip(_primText, null);
            ToolTipService.SetToolTip(_secText, null);
            SetOutcome(ProgressOutcome.Running);
            _primBar.IsIndeterminate = false;
            _primBar.Value = 0;
            _secBar.IsIndeterminate = false;
            _secBar.Value = 0;
        }
        /// <summary>
        /// Hiding resets the bar and empties the message. The empty message sets the tooltip to an
        /// empty string rather than removing it. Showing leaves text and bar unchanged.
        /// </summary>
        public void ShowPrimary(bool show) //doesn't clear, because we'll set the message right after here
        {
            if (_primaryPanel == null) return;

            if (!show)
            {
                _primBar.IsIndeterminate = false;
                _primBar.Value = 0;
                SetPrimaryMessage("");
            }

            if (_primaryPanel.Opacity != 0 && !show) 
                _primaryPanel.Opacity = 0; 
            if (_primaryPanel.Opacity == 0 && show) 
                _primaryPanel.Opacity = 1; 
        }
        public void ShowSecondary(bool show) //doesn't clear, because we'll set the message right after here
        {
            if (_secondaryPanel == null) return;

            if (!show)
            {
                _secBar.IsIndeterminate = false;
                _secBar.Value = 0;
                SetSecondaryMessage("");
            }

            if (_secondaryPanel.Opacity != 0 && !show)
                _secondaryPanel.Opacity = 0;
            if (_secondaryPanel.Opacity == 0 && show)
                _secondaryPanel.Opacity = 1;
        }
        public void SetPrimaryMessage(string message)
        {
            // The compacted text is compared before assigning, so an identical message does not
            // reassign Text. The tooltip always gets the full original message.
            var compact = CompactForDisplay(message);
            if (_primText.Text != compact)
                _primText.Text = compact;
            ToolTipService.SetToolTip(_primText, message ?? string.Empty);
        }
        public void SetPrimaryProgress(int? progress = null)
        {
            // Null counts as 0, and values are clamped to 0 to 100. For example, 150 shows as 100
            // and -5 as 0.
            _primBar.Value = Math.Clamp(progress ?? 0, 0, 100);
        }
        public void SetPrimareIndeterminate(bool indeterminate = false)
        {
            if (indeterminate != _primBar.IsIndeterminate) _primBar.IsIndeterminate = indeterminate;
        }
        public void SetSecondaryMessage(string message)
        {
            var compact = CompactForDisplay(message);
            if (_secText.Text != compact) // set only if different
                _secText.Text = compact;
            ToolTipService.SetToolTip(_secText, message ?? string.Empty);
        }
        public void SetSecondaryProgress(int? progress = null)
        {
            _secBar.Value = Math.Clamp(progress ?? 0, 0, 100);
        }
        public void SetSecondaryIndeterminate(bool indeterminate = false)
        {
            if (indeterminate != _secBar.IsIndeterminate) _secBar.IsIndeterminate = indeterminate;
        }
        /// <summary>
        /// Runs in order: message, then value, then mode. Indeterminate requests force the value to
        /// 0 before the animation is switched on.
        /// </summary>
        public void SetPrimary(string message, int? progress = null, bool indeterminate = false)
        {
            SetPrimaryMessage(message);
            SetPrimaryProgress(indeterminate ? 0 : progress);
            SetPrimareIndeterminate(indeterminate);
        }
        public void SetSecondary(string message, int? progress = null, bool indeterminate = false)
        {
            SetSecondaryMessage(message);
            SetSecondaryProgress(indeterminate ? 0 : progress);
            SetSecondaryIndeterminate(indeterminate);
        }
        /// <summary>
        /// Only the primary text and bar are recoloured. Failed uses the error colour, and any
        /// other outcome uses the normal theme colours. Every outcome except Running stops the
        /// indeterminate animation on both bars.
        /// </summary>
        public void SetOutcome(ProgressOutcome outcome)
        {
            _primText.Foreground = outcome == ProgressOutcome.Failed ? _theme.ErrorColor : _theme.FrontGroundColor;
            _primBar.Foreground = outcome == ProgressOutcome.Failed ? _theme.ErrorColor : _theme.AccentColor1;

            if (outcome != ProgressOutcome.Running)
            {
                _primBar.IsIndeterminate = false;
                _secBar.IsIndeterminate = false;
            }
        }
        /// <summary>
        /// Shortens a message for one line. It collapses whitespace, then maps known error phrases
        /// to fixed sentences, and only then truncates. The mapping runs before the length check,
        /// so even a short matching message is replaced.
        /// </summary>
        public static string CompactForDisplay(string message, int maximumLength = 58)
        {
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;
            // Splitting on spaces, tabs and line breaks with empty entries removed turns any run
            // of whitespace into a single space and drops leading and trailing whitespace.
            string s = string.Join(" ", message.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            // The phrases are tested in this order, and the first match wins. For example,
            // "download failed: timed out" becomes "The server request timed out.", because that
            // rule comes before the download rule.
            if (Contains(s, "no valid response from server") || Contains(s, "failed to communicate with update server") || Contains(s, "could not be reached")) return "Unable to contact the update server.";
            if (Contains(s, "not connected to internet") || Contains(s, "no internet connection")) return "No internet connection.";
            if (Contains(s, "authorization failed") || Contains(s, "authorization error")) return "Update server authorization failed.";
            if (Contains(s, "timed out")) return "The server request timed out.";
            if (Contains(s, "failed to deserialize") || Contains(s, "data error")) return "Invalid response from the update server.";
            if (Contains(s, "server error occured") || Contains(s, "server error occurred")) return "The update server reported an error.";
            if (Contains(s, "general error occured") || Contains(s, "general error occurred")) return "Unable to check for updates.";
            if (Contains(s, "package validation failed")) return "Update package validation failed.";
            if (Contains(s, "download failed")) return "Update download failed.";
            if (Contains(s, "installation failed")) return "Update installation failed.";
            if (Contains(s, "cannot be installed in this user mode")) return "Update unavailable for this user mode.";
            if (s.Length <= maximumLength) return s;

            // Searches backwards from index maximumLength for a space to cut at. For example, with
            // 58 and the last space at index 40, the text is cut at 40 and ends with an ellipsis.
            int spaceIndex = s.LastIndexOf(' ', maximumLength);
            // If the space would leave under half the limit (below 29 for 58), or no space is
            // found (-1), the cut falls at exactly maximumLength.
            if (spaceIndex < maximumLength / 2) spaceIndex = maximumLength;
            // Trailing spaces and punctuation are trimmed before the ellipsis is added, so results
            // such as ",…" do not occur.
            return s[..spaceIndex].TrimEnd(new[] { ' ', '.', ',', ':', ';', '-', }) + "…";
        }
        /// <summary>
        /// The comparison is ordinal and ignores case, so "Timed Out" matches the same rule as
        /// "timed out".
        /// </summary>
        private static bool Contains(string value, string text) => value.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    internal class UIHelperClasses
    {
    }
}
