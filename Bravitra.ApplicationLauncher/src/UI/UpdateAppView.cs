/*
 * Builds a two-row view that shows the main application's name as a header with a status line
 * beneath it, styled from the launcher's window theme. Colours and font fall back to opaque white
 * and Segoe UI wherever the theme leaves them null. After construction, the caller changes only
 * the status line, through SetStatus.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bravitra.UIFramework;

namespace Bravitra.ApplicationLauncher.UI
{
	public sealed class UpdateAppView : UserControl
	{
		private readonly LauncherDetailsManager _launcherManager;
		private readonly MainAppDetailManager _mainAppManager;
		private StarTheme _theme;
		private readonly TextBlock _status = new();

		public UpdateAppView(LauncherWindow window)
		{
			_launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
			_mainAppManager = window.GetSoftwareService<MainAppDetailManager>();

			// Construction fails with an exception when the launcher manager has no UI theme,
			// because every brush, font and the scale factor below are read from it.
			if (_launcherManager._uiTheme != null)
				_theme = _launcherManager._uiTheme.windowTheme;
			else
				throw new Exception("DevModeView: UITheme service not found.");

			double scale = _theme.ScaleFactor;

			var root = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Margin = new Thickness(40) };

			// The header falls back to the text "Application" when MainAppName is null, so the top
			// row never renders empty.
			var header = new TextBlock
			{
				Text = _launcherManager.MainAppName ?? "Application",
				FontSize = 24,
				Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new FontFamily("Segoe UI"),
				Margin = new Thickness(0, 60, 0, 10)
			};

			_status.Text = "";
			_status.FontSize = 14;
			_status.Foreground = _theme.AccentColor1 ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255,255,255,255));
			_status.FontFamily = _theme.FontFamily ?? new FontFamily("Segoe UI");
			_status.Margin = new Thickness(0, 6, 0, 0);

			// Two rows: the header on top, the status line below it.
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.Children.Add(header);
			// The status goes in row 1, below the header; the header sets no row, so it stays in
			// the default row 0.
			Grid.SetRow(_status, 1);
			root.Children.Add(_status);

			Content = root;
		}

		/// <summary>
		/// Replaces only the text; the font, colour and margin set in the constructor stay as they
		/// are.
		/// </summary>
		public void SetStatus(string message) => _status.Text = message;
	}
}
