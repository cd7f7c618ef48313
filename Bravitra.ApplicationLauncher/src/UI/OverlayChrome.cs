/*
 * Draws a transparent, full-size overlay with a round exit button at the top right and a version
 * label at the bottom right. Clicking the button only raises ExitRequested; the host decides what
 * exit means. The label starts empty, and Refresh rebuilds it from the launcher version, build
 * mode, commit hash and user mode. ShowExit shows or hides the button.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Bravitra.LauncherManager;
using System;

namespace Bravitra.ApplicationLauncher.UI
{
	/// <summary>
	/// Overlay drawn on top of all content, with an exit button and a version label.
	/// </summary>
	public sealed class OverlayChrome : Grid
	{
		public event Action? ExitRequested;
		private readonly LauncherDetailsManager _launcherManager;
		private readonly MainAppDetailManager _mainAppManager;
		private readonly Bravitra.UIFramework.StarTheme theme;
		private readonly UserManager _user;
		private readonly Button _exit;
		private readonly TextBlock _version;

		public OverlayChrome(LauncherWindow window)
		{
			_launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
			_mainAppManager = window.GetSoftwareService<MainAppDetailManager>();
			_user = window.GetRequiredSoftwareService<UserManager>();
			UITheme? baseTheme = _launcherManager._uiTheme;
			if (baseTheme != null)
			{
				theme = baseTheme.windowTheme;
			}
			else
				throw new Exception("DevModeView: UITheme service not found.");
			HorizontalAlignment = HorizontalAlignment.Stretch;
			VerticalAlignment = VerticalAlignment.Stretch;
			// With a null Background, empty areas of the overlay are not hit-testable. Clicks
			// there reach the content underneath, while the exit button still receives its own.
			Background = null;
			IsHitTestVisible = true;

			var bar = new Grid 
			{ 
				HorizontalAlignment = HorizontalAlignment.Stretch, 
				VerticalAlignment = VerticalAlignment.Top, 
				Margin = new Thickness(12d, 20, 20d, 0) 
			};
			bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

			_exit = new Button
			{
				Content = "✕",
				Width = 34d,
				Height = 34d,
				Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x50, 0, 0, 0)),
				Foreground = theme.FrontGroundColor,
				CornerRadius = new CornerRadius(17),
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top
			};
			_exit.Click += (s, e) => { ExitRequested?.Invoke(); };
			Grid.SetColumn(_exit, 1);
			bar.Children.Add(_exit);


			var versionPanel = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Bottom,
				Margin = new Thickness(0, 0, 16, 12),
				IsHitTestVisible = false
			};
			_version = new TextBlock
			{
				Text = "",
				Foreground = theme.FrontGroundColor,
				FontFamily = theme.FontFamily,
				FontSize = theme.BaseFontSize - 4d * theme.ScaleFactor,
				Opacity = 0.8
			};
			versionPanel.Children.Add(_version);
			Children.Add(bar);
			Children.Add(versionPanel);
		}

		public void Refresh()
		{
			const int BRAVITRA_NOT_PUBLIC = 1;
			var userMode = _user._userMode;
			// User modes whose integer value is at most 1 get the extended label. Every other user
			// sees only the launcher version.
			bool isBravitraUser = (int)userMode <= BRAVITRA_NOT_PUBLIC;
			var versionLabel = $"Launcher v.{_launcherManager.version}";
			// Clearing first lets Refresh be called repeatedly without stacking runs.
			_version.Inlines.Clear();
			_version.Inlines.Add(new Run { Text = versionLabel });

			// The build mode is appended only for these users, and only when the build is not
			// PROD.
			if (isBravitraUser && _launcherManager.buildMode != BuildMode.PROD)
			{
				_version.Inlines.Add(new Run { Text = " " });
				_version.Inlines.Add(ModeColors.BuildLabel(_launcherManager.buildMode, theme.FrontGroundColor));
			}

			if (!isBravitraUser) return;

			string gitHash = _launcherManager.GitCommitHash;
			// Blank hashes show as "unknown". Others are cut to at most 7 characters, so
			// "a1b2c3d4e5" shows as "a1b2c3d" and shorter hashes stay whole.
			string hashText = string.IsNullOrWhiteSpace(gitHash) ? "unknown" : gitHash.Substring(0, Math.Min(7, gitHash.Length));
			_version.Inlines.Add(new Run { Text = " | Commit SHA: " + hashText + " | User mode: " });
			_version.Inlines.Add(ModeColors.UserLabel(userMode, theme.FrontGroundColor));
		}
		public void SetLogo(ImageSource? source) { }
		/// <summary>
		/// Collapsed takes the button out of layout rather than only hiding it.
		/// </summary>
		public void ShowExit(bool show) => _exit.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
	}
}
