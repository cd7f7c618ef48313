/*
 * Builds a password-change form in a seven-row grid: a header, a hidden success line, boxes for
 * the current, new and confirm passwords, a status line and the cancel and update buttons, all
 * styled from the launcher's window theme. Each keystroke in any box runs Validate, which alone
 * turns the update button on. A click on the enabled button, or Enter in any box, raises
 * PasswordUpdateRequested with the current and new passwords. The view never changes the password
 * itself; the handler reports back through SetError, SetStatus or ShowSuccess, and ResetFields
 * brings the form back after a success.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Bravitra.UIFramework;

namespace Bravitra.ApplicationLauncher.UI
{
	public sealed class UpdatePasswordView : UserControl
	{
		private readonly LauncherDetailsManager _launcherManager;
		private readonly MainAppDetailManager _mainAppManager;
		private readonly PasswordBox _current, _newPass, _confirmPass;
		private readonly Button _updateButton, _cancelButton;
		private readonly TextBlock _statusText, _headerText, _successText;
		private readonly StarTheme _theme;

		/// <summary>
		/// Only the current and new passwords are passed; the confirmation is left out because
		/// Validate already required it to equal the new one.
		/// </summary>
		public event Action<string, string>? PasswordUpdateRequested;
		public event Action? CancelRequested;

		public UpdatePasswordView(LauncherWindow window)
		{
			_launcherManager = window.GetRequiredSoftwareService<LauncherDetailsManager>();
			_mainAppManager = window.GetSoftwareService<MainAppDetailManager>();

			if (_launcherManager._uiTheme != null)
				_theme = _launcherManager._uiTheme.windowTheme;
			else
				throw new Exception("DevModeView: UITheme service not found.");

			double scale = _theme.ScaleFactor;

			var root = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(20 * scale, 0, 20 * scale, 0)
			};
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			// The header size is the base size plus the Header1 size, for example 14 + 10 = 24.
			_headerText = new TextBlock
			{
				Text = "Update Password",
				FontSize = _theme.BaseFontSize + _theme.Header1FontSize,
				Foreground = _theme.FrontGroundColor,
				FontFamily = _theme.FontFamily,
				Margin = new Thickness(0, 40 * scale, 0, 20 * scale),
				HorizontalAlignment = HorizontalAlignment.Center
			};

			// Starts collapsed and transparent; ShowSuccess makes it visible and fades it in, and
			// ResetFields hides it again.
			_successText = new TextBlock
			{
				Text = "",
				FontSize = _theme.Header1FontSize,
				Foreground = _theme.AccentColor1,
				FontFamily = _theme.FontFamily,
				HorizontalAlignment = HorizontalAlignment.Left,
				Opacity = 0,
				Visibility = Visibility.Collapsed
			};

			_current = new PasswordBox
			{
				PlaceholderText = "Current password",
				FontSize = _theme.BaseFontSize,
				Foreground = _theme.FrontGroundColor,
				Margin = new Thickness(0, 20 * scale, 0, 0)
			};
			// This per-control resource override gives the focused box an accent-coloured border
			// in place of the default theme brush.
			_current.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
			_current.PasswordChanged += Validate;

			_newPass = new PasswordBox
			{
				PlaceholderText = "New password",
				FontSize = _theme.BaseFontSize,
				Foreground = _theme.FrontGroundColor,
				Margin = new Thickness(0, 20 * scale, 0, 0)
			};
			_newPass.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
			_newPass.PasswordChanged += Validate;

			_confirmPass = new PasswordBox
			{
				PlaceholderText = "Confirm new password",
				FontSize = _theme.BaseFontSize,
				Foreground = _theme.FrontGroundColor,
				Margin = new Thickness(0, 20 * scale, 0, 0)
			};
			_confirmPass.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
			_confirmPass.PasswordChanged += Validate;

			_statusText = new TextBlock
			{
				Margin = new Thickness(0, 16 * scale, 0, 8 * scale),
				FontSize = _theme.BaseFontSize,
				FontStretch = FontStretch.SemiCondensed,
				HorizontalAlignment = HorizontalAlignment.Right,
				Foreground = _theme.ErrorColor
			};

			_updateButton = StarComponentFactory.CreateButton(_theme, StarButtonKind.Text, "Update Password", highlightOnHover: true);
			// Starts disabled because all three boxes are empty, and only a full pass through
			// Validate enables it.
			_updateButton.IsEnabled = false;
			_updateButton.HorizontalAlignment = HorizontalAlignment.Right;
			_updateButton.Click += (s,e) =>
			{
				if (_updateButton.IsEnabled)
					PasswordUpdateRequested?.Invoke(_current.Password, _newPass.Password);
			};

			_cancelButton = StarComponentFactory.CreateButton(_theme, StarButtonKind.Text, "Cancel", highlightOnHover: true);
			_cancelButton.HorizontalAlignment = HorizontalAlignment.Left;
			_cancelButton.Click += (s, e) => CancelRequested?.Invoke();

			var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Stretch };
			buttonPanel.Children.Add(_cancelButton);
			buttonPanel.Children.Add(_updateButton);

			// Enter in any box either submits or moves the focus on, as OnKeyDown_Enter decides.
			_current.KeyDown += OnKeyDown_Enter;
			_newPass.KeyDown += OnKeyDown_Enter;
			_confirmPass.KeyDown += OnKeyDown_Enter;

			Grid.SetRow(_headerText, 0);
			Grid.SetRow(_successText, 1);
			Grid.SetRow(_current, 2);
			Grid.SetRow(_newPass, 3);
			Grid.SetRow(_confirmPass, 4);
			Grid.SetRow(_statusText, 5);
			Grid.SetRow(buttonPanel, 6);

			root.Children.Add(_headerText);
			root.Children.Add(_successText);
			root.Children.Add(_current);
			root.Children.Add(_newPass);
			root.Children.Add(_confirmPass);
			root.Children.Add(_statusText);
			root.Children.Add(buttonPanel);

			Content = root;
		}

		private void OnKeyDown_Enter(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key == Windows.System.VirtualKey.Enter)
			{
				// When the form is not valid, Enter moves the focus from current to new and from
				// new to confirm; in the confirm box it moves nowhere. The key is marked handled
				// in both cases.
				if (_updateButton.IsEnabled)
				{
					PasswordUpdateRequested?.Invoke(_current.Password, _newPass.Password);
				}
				else
				{
					if (sender == _current) _newPass.Focus(FocusState.Programmatic);
					else if (sender == _newPass) _confirmPass.Focus(FocusState.Programmatic);
				}
				e.Handled = true;
			}
		}

		/// <summary>
		/// Clears the status and resets the error colour on every change, so only the latest
		/// check's message shows. The rules run in order and the first failure wins: with current
		/// "abc" and new "abc", the length message shows, not the "cannot match" one.
		/// </summary>
		private void Validate(object sender, RoutedEventArgs e)
		{
			_statusText.Text = "";
			_statusText.Foreground = _theme.ErrorColor;
			// Shown again, as SetError leaves the status faded out.
			_ = StarWindow.FadeIn(_statusText, 0);

			string current = _current.Password;
			string newPass = _newPass.Password;
			string confirm = _confirmPass.Password;

			// A blank or whitespace-only box disables the button without a message, so no error
			// appears while the user is still filling in the form.
			if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(newPass) || string.IsNullOrWhiteSpace(confirm))
			{
				_updateButton.IsEnabled = false;
				return;
			}
			if (newPass.Length < 8) 
			{ 
				_statusText.Text = "New password must be at least 8 characters."; 
				_updateButton.IsEnabled = false; 
				return; 
			}
			// The string == comparison is ordinal, so a new password that differs from the current
			// one only in letter case passes.
			if (newPass == current) 
			{ 
				_statusText.Text = "New password cannot match current password."; 
				_updateButton.IsEnabled = false; 
				return; 
			}
			if (newPass != confirm) 
			{ 
				_statusText.Text = "Passwords do not match."; 
				_updateButton.IsEnabled = false; 
				return; 
			}

			_updateButton.IsEnabled = true;
		}

		/// <summary>
		/// The error flag defaults to false here, so SetError(msg) alone shows the text in the
		/// normal foreground colour. The text fades in over 300 ms, stays for 750 ms, then fades
		/// out over 3550 ms, about 4.6 s in all; it stays set but invisible until Validate or
		/// SetStatus fades it back in.
		/// </summary>
		public async Task SetError(string message, bool error = false)
		{
			_statusText.Text = message;
			_statusText.Foreground = error ? _theme.ErrorColor : _theme.FrontGroundColor;
			await StarWindow.FadeIn(_statusText, 300); // fade in error message
			await Task.Delay(750); // wait
			await StarWindow.FadeOut(_statusText, 3550); // fade out error message
		}
		/// <summary>
		/// Unlike SetError, the flag defaults to true, and the message appears at once, with a
		/// zero-length fade, and stays visible.
		/// </summary>
		public void SetStatus(string message, bool error = true)
		{
			_statusText.Text = message;
			_statusText.Foreground = error ? _theme.ErrorColor : _theme.FrontGroundColor;
			_ = StarWindow.FadeIn(_statusText, 0);
		}

		/// <summary>
		/// Hides the form by opacity only, so the boxes and buttons still take up layout space. The
		/// update button is disabled, so neither Enter nor a click raises the request again.
		/// </summary>
		public void ShowSuccess(string message = "Password updated successfully.")
		{
			_updateButton.IsEnabled = false;
			_current.Opacity = 0;
			_newPass.Opacity = 0;
			_confirmPass.Opacity = 0;
			_updateButton.Opacity = 0;
			_cancelButton.Opacity = 0;
			_statusText.Opacity = 0;
			_headerText.Opacity = 0;

			_successText.Visibility = Visibility.Visible;
			_successText.Text = message;

			_ = StarWindow.FadeIn(_successText, 600);
		}

		/// <summary>
		/// Undoes ShowSuccess by restoring every opacity it set to zero, empties the boxes and the
		/// status line, and hides the success line.
		/// </summary>
		public void ResetFields()
		{
			_current.Password = "";
			_newPass.Password = "";
			_confirmPass.Password = "";
			_statusText.Text = "";
			_statusText.Opacity = 1;

			_headerText.Opacity = 1;
			_current.Opacity = 1;
			_newPass.Opacity = 1;
			_confirmPass.Opacity = 1;
			_updateButton.Opacity = 1;
			_cancelButton.Opacity = 1;

			_successText.Text = "";
			_successText.Opacity = 0;
			_successText.Visibility = Visibility.Collapsed;

			// The button is turned off explicitly because the boxes are now empty, so the user
			// must pass Validate again before submitting.
			_updateButton.IsEnabled = false;
			_current.Focus(FocusState.Programmatic);
		}
	}
}
