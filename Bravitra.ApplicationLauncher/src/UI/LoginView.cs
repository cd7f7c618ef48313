/*
 * Builds a themed login form in code and moves it through two phases: entering credentials, then
 * an optional choice of beta channel. Typing in either field runs Validate, which enables the
 * button only when both fields hold non-blank text. Enter or a click runs Submit, which locks the
 * fields and raises LoginRequested with the username and password. The host then calls SetError to
 * unlock the form and show a fading message, or UponSuccessfulLogin to swap the form for a welcome
 * line. While ChooseBetaPreferenceAsync waits on _betaChoice, the same button reads "Continue" and
 * Submit completes that wait instead of raising LoginRequested.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Bravitra.UIFramework;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using Windows.UI.Text;

namespace Bravitra.ApplicationLauncher.UI
{
    public sealed class LoginView : UserControl
    {
		private readonly LauncherDetailsManager _launcherManager;
		private readonly MainAppDetailManager _mainAppManager;

		private TextBox _user;
		private PasswordBox _pass;
		private Button _login;
		private readonly CheckBox _useBeta;
		/// <summary>
		/// Non-null only while ChooseBetaPreferenceAsync is waiting. Submit and Validate test it to
		/// tell the beta-choice phase from the login phase.
		/// </summary>
		private TaskCompletionSource<bool> _betaChoice;
		private TextBlock _loginStatusText;
		private TextBlock _LoginHeader;
		TextBlock _WelcomeText;
		StarTheme _theme;
		public event Action<string, string> LoginRequested;

        public LoginView(LauncherWindow window)
        {
			_launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
			_mainAppManager = window.GetSoftwareService<MainAppDetailManager>();
			// The constructor throws when the launcher manager has no UI theme, so _theme is set
			// for the whole life of the view.
			UITheme? baseTheme = _launcherManager._uiTheme;
			if (baseTheme != null)
			{
				_theme = baseTheme.windowTheme;
			}
			else
				throw new Exception("DevModeView: UITheme service not found.");
			// Only the grid's side margins use scale. With a ScaleFactor of 1.5, each side gets
			// 30.
			double scale = _theme.ScaleFactor;


			var grid = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(20 * scale, 0, 20 * scale, 0),
			};

			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 0: Welcome
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 1: WelcomeBack
			// Rows 2 and 3 get no children, so as Auto rows they take no height.
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 4: User
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 5: Pass
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 6: Error
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });     // 7: Actions


			// 1. Heading
			_LoginHeader = new TextBlock
			{
				Text = "Login",
				FontSize = _theme.BaseFontSize + _theme.Header1FontSize,
				Foreground = _theme.FrontGroundColor??new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new FontFamily("Segoe UI"),
				Margin = new Thickness(0, 40, 0, 20),
				HorizontalAlignment = HorizontalAlignment.Center
			};

			_WelcomeText = new TextBlock
			{
				Text = "",
				FontSize = _theme.Header1FontSize,
				Foreground = _theme.AccentColor1 ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
				FontFamily = _theme.FontFamily ?? new FontFamily("Segoe UI"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Opacity = 0,
				Visibility = Visibility.Collapsed
			};

			_user = new TextBox
			{
				
				PlaceholderText = "Username",
				FontSize = _theme.BaseFontSize,
				Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Microsoft.UI.Colors.Black),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 10, 0, 10),
			};
			// A local resource override makes the focused border use the theme accent instead of
			// the default brush.
			_user.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
			// Both boxes share Validate, so each edit in either field clears the status text and
			// recomputes whether Login is enabled.
			_user.TextChanged += Validate;

			_pass = new PasswordBox
			{
				PlaceholderText = "Password",
				FontSize = _theme.BaseFontSize,
				Foreground = _theme.FrontGroundColor ?? new SolidColorBrush(Microsoft.UI.Colors.Black),
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 10, 0, 10)
			};
			_pass.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
			_pass.PasswordChanged += Validate;

			_useBeta = new CheckBox
			{
				Content = "Use beta versions",
				Visibility = Visibility.Collapsed,
				Foreground = _theme.FrontGroundColor,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 4, 0, 4)
			};
			ToolTipService.SetToolTip(_useBeta, "Allow Beta versions for this account on this device. Leave unchecked to use Production only.");

			_loginStatusText = new TextBlock
			{
				Margin = new Thickness(0, 8, 0, 8),
				FontSize = _theme.BaseFontSize,
				FontStretch = FontStretch.SemiCondensed,
				TextWrapping = TextWrapping.Wrap,
				TextTrimming = TextTrimming.None,
				TextAlignment = TextAlignment.Left,
				HorizontalAlignment = HorizontalAlignment.Stretch,
				Foreground = _theme.ErrorColor
			};

			_login = StarComponentFactory.CreateButton(_theme, StarButtonKind.Text, "Login");
			// The button stays disabled until Validate sees both fields filled.
			_login.IsEnabled = false;
			_login.HorizontalAlignment = HorizontalAlignment.Right;
			_login.Click += (s, e) => Submit();

			// === Assign rows ===
			Grid.SetRow(_LoginHeader, 0);
			Grid.SetRow(_WelcomeText, 1);
			Grid.SetRow(_user, 4);
			Grid.SetRow(_pass, 5);
			Grid.SetRow(_loginStatusText, 6);

			grid.Children.Add(_LoginHeader);
			grid.Children.Add(_WelcomeText);
			grid.Children.Add(_user);
			grid.Children.Add(_pass);
			grid.Children.Add(_loginStatusText);

			// All three controls share one Enter handler, so Enter works from whichever one has
			// focus.
			_pass.KeyDown += OnKeyDown_EnterToLogin;
			_user.KeyDown += OnKeyDown_EnterToLogin;
			_useBeta.KeyDown += OnKeyDown_EnterToLogin;

			var actionsPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				HorizontalAlignment = HorizontalAlignment.Right,
			};
			_login.Margin = new Thickness(8, 0, 0, 0);
			// The checkbox sits left of the button in the actions row. It stays collapsed until
			// the beta-choice phase.
			actionsPanel.Children.Add(_useBeta);
			actionsPanel.Children.Add(_login);
			Grid.SetRow(actionsPanel, 7);
			grid.Children.Add(actionsPanel);
			Content = grid;

		}

		/// <summary>
		/// If Login is enabled, Enter submits. Otherwise Enter in the username box moves focus to
		/// the password box.
		/// </summary>
		private void OnKeyDown_EnterToLogin(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
		{
			if (e.Key == Windows.System.VirtualKey.Enter)
			{
				if (_login.IsEnabled)
				{
					Submit();
				}
				else
				{
					if (sender == _user) _pass.Focus(FocusState.Programmatic);
				}
				// Enter is marked handled even when nothing was submitted, which stops it from
				// routing further.
				e.Handled = true;
			}
		}

		private void Submit()
		{
			// Disabling the button right away means a repeated click or Enter returns at this
			// guard. So each enabled state yields at most one submission.
			if (!_login.IsEnabled) return;
			_login.IsEnabled = false;
			if (_betaChoice != null)
			{
				// In the beta phase, the pending choice is completed with the checkbox state,
				// where an indeterminate null counts as false. The fields are left untouched and
				// no login is raised.
				_betaChoice.TrySetResult(_useBeta.IsChecked == true);
				return;
			}
			// The fields stay locked until SetError or ResetForLogin enables them again. Validate
			// also requires them enabled.
			_user.IsEnabled = false;
			_pass.IsEnabled = false;
			LoginRequested?.Invoke(_user.Text, _pass.Password);
		}

		private void Validate(object sender, RoutedEventArgs e)
		{
			_loginStatusText.Text = "";
			// During the beta phase the button stays enabled whatever the fields contain.
			_login.IsEnabled = _betaChoice != null ||
				(_user.IsEnabled && _pass.IsEnabled && !string.IsNullOrWhiteSpace(_user.Text) && !string.IsNullOrWhiteSpace(_pass.Password));
		}
		/// <summary>
		/// Unlocks the form after a request, enabling Login only if both fields still hold
		/// non-blank text. It then shows the message in the error colour when error is true, or the
		/// foreground colour otherwise. The message fades in, holds for 750 ms, and fades out; the
		/// task ends once the fade-out finishes.
		/// </summary>
		public async Task SetError(string message, bool error = false)
		{
			_user.IsEnabled = true;
			_pass.IsEnabled = true;
			_login.IsEnabled = !string.IsNullOrWhiteSpace(_user.Text) && !string.IsNullOrWhiteSpace(_pass.Password);
			_loginStatusText.Text = message;
			_loginStatusText.Foreground = error ? _theme.ErrorColor : _theme.FrontGroundColor;
			await StarWindow.FadeIn(_loginStatusText, 300);
			await Task.Delay(750);
			await StarWindow.FadeOut(_loginStatusText, 3550);
		}
		/// <summary>
		/// Returns to the credential phase. The username text is kept but the password is cleared,
		/// so Login stays disabled until the password is typed again.
		/// </summary>
		public void ResetForLogin()
		{
			_useBeta.Visibility = Visibility.Collapsed;
			_useBeta.IsChecked = false;
			_WelcomeText.Visibility = Visibility.Collapsed;
			_user.Visibility = _pass.Visibility = _login.Visibility = _LoginHeader.Visibility = Visibility.Visible;
			_user.Opacity = _pass.Opacity = _login.Opacity = _LoginHeader.Opacity = 1.0;
			_user.IsEnabled = _pass.IsEnabled = true;
			_pass.Password = "";
			_login.Content = "Login";
			_login.IsEnabled = false;
			_loginStatusText.Text = "";
		}
		/// <summary>
		/// When the policy disallows beta, this returns false at once and leaves the view
		/// unchanged. Otherwise it shows the welcome line, presets the checkbox to enabled and
		/// waits for Submit to report the checkbox state.
		/// </summary>
		public async Task<bool> ChooseBetaPreferenceAsync(UserManager user, bool enabled, CancellationToken cancellationToken)
		{
			if (!ReleaseChannelPolicy.CanUseNormalBeta(user.MaximumAllowedMode, user.IsLoggedIn()))
				return false;
			// Continuations run asynchronously, so the TrySetResult call inside the click handler
			// does not resume the awaiting caller inline within that handler.
			var choice = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_betaChoice = choice;
			// UponSuccessfulLogin collapses the button, so the lines below show it again as
			// "Continue".
			UponSuccessfulLogin(user);
			_pass.Password = "";
			_useBeta.IsChecked = enabled;
			_useBeta.Visibility = Visibility.Visible;
			_login.Content = "Continue";
			_login.Visibility = Visibility.Visible;
			_login.Opacity = 1;
			_login.IsEnabled = true;
			_useBeta.Focus(FocusState.Programmatic);
			try
			{
				// If the token is cancelled, WaitAsync throws OperationCanceledException. On
				// either outcome the finally block clears _betaChoice and hides the checkbox and
				// button.
				return await choice.Task.WaitAsync(cancellationToken);
			}
			finally
			{
				_betaChoice = null;
				_useBeta.Visibility = Visibility.Collapsed;
				_login.Visibility = Visibility.Collapsed;
				_login.IsEnabled = false;
			}
		}

		/// <summary>
		/// Hides the entry controls and header, and makes the status text transparent. It then
		/// shows "Welcome" with the user's first name, faded in without awaiting.
		/// </summary>
		public void UponSuccessfulLogin(UserManager user)
        {
            _user.Visibility = _pass.Visibility = _login.Visibility = _LoginHeader.Visibility = Visibility.Collapsed;
			_useBeta.Visibility = Visibility.Collapsed;
			_loginStatusText.Opacity = 0.0;
			_LoginHeader.Opacity = 0.0;
			_WelcomeText.Visibility = Visibility.Visible;

			const int MAX_NAME_PLUS3 = 25;
			// First names longer than 25 characters are cut to 25 and get "..." added. A
			// 30-character name therefore shows as 28 characters.
			var displayName = user.FirstName.Length > MAX_NAME_PLUS3 ? user.FirstName.Substring(0, MAX_NAME_PLUS3) + "..." : user.FirstName;
			_WelcomeText.Text = "Welcome " + displayName;
			_ = StarWindow.FadeIn(_WelcomeText, 600);
		}
    }

	/// <summary>
	/// Colours for mode labels: DEV and Developer are yellow, BETA and Beta are blue, and any other
	/// value uses the given fallback brush.
	/// </summary>
	internal static class ModeColors
	{
		public static Brush ForBuild(BuildMode mode, Brush fallback) => mode switch
		{
			BuildMode.DEV => new SolidColorBrush(Colors.Yellow),
			BuildMode.BETA => new SolidColorBrush(Colors.DodgerBlue),
			_ => fallback
		};
		public static Brush ForUser(Bravitra.LauncherManager.USERMODE mode, Brush fallback) => mode switch
		{
			Bravitra.LauncherManager.USERMODE.Developer => new SolidColorBrush(Colors.Yellow),
			Bravitra.LauncherManager.USERMODE.Beta => new SolidColorBrush(Colors.DodgerBlue),
			_ => fallback
		};
		/// <summary>
		/// The label text is the enum member's name.
		/// </summary>
		public static Run BuildLabel(BuildMode mode, Brush fallback) => new()
		{
			Text = mode.ToString(),
			Foreground = ForBuild(mode, fallback)
		};
		public static Run UserLabel(Bravitra.LauncherManager.USERMODE mode, Brush fallback) => new()
		{
			Text = mode.ToString(),
			Foreground = ForUser(mode, fallback)
		};
		/// <summary>
		/// Each read returns a new brush instance.
		/// </summary>
		public static Brush SignedIn => new SolidColorBrush(Colors.LimeGreen);
	}

}
