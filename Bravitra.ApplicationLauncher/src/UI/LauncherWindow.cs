using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bravitra.UIFramework;
using Bravitra.Console.WinUI;
using Bravitra.Utilities.SoftwareService;
using Windows.UI;

namespace Bravitra.ApplicationLauncher.UI
{
    public class LauncherWindow : StarWindow
    {
        private LauncherDetailsManager _launcherManager;
        private MainAppDetailManager _versionManager;
        private UserManager user;        
        private readonly SoftwareService _softwareService;
        private Bravitra.Logging.StarLoggingManager _loggingManager; 

        public enum LauncherView
        {
            Developer,
            Splash,
            Login,
            UpdatePassword,
            UpdateApp,
            StartApp
        }

        private StarConsole? _console = null;
        private Border? _developerBackgroundShade = null;

        // Callbacks supplied by the launcher logic.
        private Func<string, string, Task>? _onLoginAttempt;
        private Func<string, string, Task>? _onUserExit;
        private Func<string, string, Task>? _onPasswordUpdate;
        private Func<Task>? _onDeveloperContinue;
        private Action? _onDevAbort;
        private Action? _onPasswordUpdateCancel;
        private Action? _onDevHotkey;

        // One-shot close request: a user initiated close runs the OnUserExit
        // cleanup exactly once and then closes the window programmatically.
        private readonly WindowCloseGuard _closeGuard = new WindowCloseGuard();

        private StatusView? _statusView = null;

        // Phase and percent are gated by separate risks: a silent
        // re-announcement fires phase transitions but no percent; the draw
        // hop can lose the newest numbers while a phase is updated.
        private readonly ProgressPresentation _progressPresentation = new ProgressPresentation();

        // Splash and login phase noise is logged only until the next
        // non-noise message escapes.
        private readonly StatusMessageFilter _splashStatusMessages = new StatusMessageFilter();

        // The application launcher UI uses a two-zone
        // composition: a 20% area owned by the host window holding a
        // StatusView, and an 80% host area owned by the LauncherWindow
        // which holds the chrome overlay and an optional content child.
        // The host surface is the equivalent of the application UI's
        // created window surface.
        private Thickness ContentMargin = new Thickness(40, 10, 40, 10);
        private Grid? _leftShell = null;
        private Grid? _leftRail = null;
        private ContentPresenter? _leftContentHost = null;

        // Registered views and lazy initializers for the
        // 80% host area owned by the LauncherWindow. The host surface
        // lazy-initializes its content lazily so heavy views (login
        // form, dev mode tree, etc.) do not pay startup cost.
        private readonly Dictionary<LauncherView, Func<UIElement>> _viewFactories = new Dictionary<LauncherView, Func<UIElement>>();
        private readonly Dictionary<LauncherView, UIElement> _viewCache = new Dictionary<LauncherView, UIElement>();

        private OverlayChrome? _chrome;
        private UpdateAppView? _updateAppView;
        private LoginView? _loginView;
        private SplashView? _splashView;
        private StartAppView? _startAppView;
        private UpdatePasswordView? _updatePasswordView;
        private DevModeView? _devModeView = null;

        public LauncherWindow(LauncherEngine appLauncher,UITheme theme) : base(theme.windowTheme)
        {
            // Required services throw if they are missing, so construction fails early. The
            // console is optional and may be null.
            _softwareService = appLauncher.GetRequiredSoftwareService<SoftwareService>();
            _launcherManager = appLauncher.GetRequiredSoftwareService<LauncherDetailsManager>();
            _console = appLauncher.GetSoftwareService<StarConsole>();
            _versionManager = appLauncher.GetRequiredSoftwareService<MainAppDetailManager>();
            user = appLauncher.GetRequiredSoftwareService<UserManager>();
            _loggingManager = appLauncher.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>();

            Title = _launcherManager.MainAppName;
            // The LauncherWindow's visual character comes
            // from the picture backdrop, not from the developer overlay
            // chrome. The window chrome is the 20% rail (StatusView +
            // chrome) and the 80% host (StarWindow backdrop layers).

            try
            {
                // Icons are set only when the file exists; a bad icon is ignored rather than
                // stopping the window.
                if (File.Exists(AppConstants.Files.IconPath))
                {
                    AppWindow.SetTitleBarIcon(AppConstants.Files.IconPath);
                    AppWindow.SetTaskbarIcon(AppConstants.Files.IconPath);
                    AppWindow.SetIcon(AppConstants.Files.IconPath);
                }
            }
            catch { /* invalid icon/path; ignore */ }            

            // Compose the writable spots of the window-level StarWindow
            // chrome surface. Inside WinUI 3 application, the user interface elements
            // are arranged within each surface defined by the chrome.
            // i.e. the background residing behind the viewable area.
            SetBackground(CreateHeroBackground());
          
            // Build the left-rail two-zone composition. The
            // 20% status zone owns progress indicators; the 80% host zone
            // owns the chrome overlay and the optional content child.
            BuildLeftPaneShell();

            // Register and lazy-initialize host-area content.
            RegisterContentViews();

            // Chrome lives on the host area's overlay layer.
            // AddChromeOverlay now targets the host's overlay layer.
            AddChromeOverlay();

            // Runs when the user initiates a window close. Both the title bar
            // X button and the chrome overlay X button route here. A
            // programmatic CloseWindow sets the guard and proceeds without
            // re entering the exit cleanup.
            try
            {
                // The handler is async, so the close must be cancelled before the first await and
                // reissued afterwards. Only the first user close gets here; later ones are
                // cancelled until CloseWindow has issued its own close, which is then allowed
                // through.
                AppWindow.Closing += async (_, e) =>
                {
                    // A failed request means a close is already in progress. The guard's
                    // CloseIssued flag tells a user repeat (cancel it) from the programmatic
                    // Close() sent by CloseWindow (let it proceed).
                    if (!_closeGuard.TryRequestClose())
                    {
                        e.Cancel = !_closeGuard.CloseIssued;
                        return;
                    }

                    // Cancel now: once the handler awaits, WinUI has already read e.Cancel, so
                    // setting it later would have no effect.
                    e.Cancel = true;
                    SetClosing(true);

                    try
                    {
                        // Exit cleanup runs before the window goes away. Any failure is swallowed
                        // so the finally block always reaches CloseWindow.
                        await RunUserExitAsync("TitleBar");
                    }
                    catch { /* cleanup failed; close regardless */ }
                    finally
                    {
                        // CloseWindow issues the real close, which comes back through this handler
                        // and is let through by the CloseIssued check.
                        CloseWindow();
                    }
                };
            }
            catch { /* older runtime or no AppWindow; safe to ignore */ }    
       
            //Focusable so clicking other surface content can return keyboard focus.
            _leftShell.IsTabStop = true;            
            
            //F5 raises the dev mode hotkey when the shell has keyboard focus.
            _leftShell.KeyDown += (s, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.F5) { _onDevHotkey?.Invoke(); e.Handled = true; }
            };

            // The accelerator path is still required to catch F5 regardless
            // of which child holds focus. PreviewKeyDown does not fire for keys the
            // focused child marks handled. Capturing at the window level via KeyboardAccelerator
            // is the supported path for application shortcuts.
            _leftShell.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
            var f5 = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.F5 };
            // Marking it handled keeps F5 from also reaching the focused child.
            f5.Invoked += (_, args) => { _onDevHotkey?.Invoke(); args.Handled = true; };
            _leftShell.KeyboardAccelerators.Add(f5);

        }

        // Exposes the software service to the views hosted by this window.
        public T? GetSoftwareService<T>() where T : class => _softwareService?.GetService<T>();

        public T GetRequiredSoftwareService<T>() where T : class
        {
            var service = GetSoftwareService<T>();
            if (service is null) { throw new InvalidOperationException($"Required service '{typeof(T).Name}' is not registered."); }
            return service;
        }
       
        public Task ShowInfoAsync(string title, string message)
        {
            // NO OPERATION
            return Task.CompletedTask;
        }

        public Task ShowErrorAsync(string title, string message)
        {
            if (IsClosing()) return Task.CompletedTask;

            return RunOnUIAsync(() =>
            {            
            });
        }


        public async Task<bool> ChooseBetaPreferenceAsync(UserManager user, bool enabled, CancellationToken cancellationToken)
        {
            // Cancellation is checked before the view switch, so a cancelled request leaves the
            // screen unchanged.
            cancellationToken.ThrowIfCancellationRequested();
            await SetContentAsync(LauncherView.Login);  // same page as password login
            return await _loginView!.ChooseBetaPreferenceAsync(user, enabled, cancellationToken);
        }


        public Task<DialogResult> UpdateApplicationUserInputDialog(RemoteSoftwareUpdateFetchValidation release, bool isOptional = false)
        {
            return CreateInstallDialogShowAsync();

            // Helper function
            async Task<DialogResult> CreateInstallDialogShowAsync()
            {
                // While closing, no dialog is shown and the answer is No.
                if (IsClosing())
                {
                    return DialogResult.No;
                }
                //Create the dialog
                var dlg = InstallationDialogs.CreateInstallDialog(
                  _leftShell!, // container element (for XamlRoot)
                  _launcherManager != null ? _launcherManager.MainAppName : "Application",
                  SoftwareType.MEDICAL_DEVICE,
                  release,
                  _versionManager != null? _versionManager.isMainAppInstalled() :false,
                  isOptional,
                  false
                    );

                //Get user selected update button
                var result = await dlg.ShowAsync();
                // Only the primary button counts as Yes. Secondary, close or dismissal all map to
                // No.
                return result == ContentDialogResult.Primary
                   ? DialogResult.Yes
                   : DialogResult.No;
            }
        }

        public Task<DialogResult> ShowEulaDialog(string Title, IList<string>subtitle, IList<string> eulaText, bool useYesNo = true, DialogResult defaultButton = DialogResult.Yes)
        {

            // Icon leading the EULA dialog.
            var icon = new DialogIconOptions { Glyph = "\uE8D7", GlyphFont = new FontFamily("Segoe MDL2 Assets"), GlyphSize = _launcherManager._uiTheme.windowTheme.BaseFontSize + 8, Foreground = Theme.FrontGroundColor };
            
            // The EULA note shown above the agreement text.
            string message = Title;
            string summary = $"Please read through the Summary and the EULA below and accept the terms and conditions in order to use {_launcherManager.MainAppName}";
            // Extra subtitle lines are added below the fixed summary after a blank line; with
            // none, only the summary shows.
            if (subtitle.Count > 0)
                summary += "\n\n" + string.Join("\n", subtitle);


            // Button captions: Yes reads as Accept, No as Decline.
            var eulaButtons = new DialogButtonTextOptions { Yes = "Accept", No = "Decline" };
            var eulaContent = new DialogContentSpec { Kind = DialogKind.Readable, Subtitle = summary, Bullets = eulaText, ListStyle = ListKind.Plain, ReadAreaBackground = new SolidColorBrush(Color.FromArgb(120, 135, 135, 135)), ReadAreaForeground = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)), ButtonsTopMarginDip = 20, FlattenBackdrop = false,ButtonText = eulaButtons, RequireConfirmation = true, ConfirmationText = "I have read and accept the End User License Agreement." };
            // The caption is passed as the title, and the body text travels in the content spec.
            return ShowDialogInternalAsync(message, string.Empty, useYesNo? DialogButtons.YesNo : DialogButtons.YesOnly, defaultButton, false, icon, eulaContent);
        }

        public Task<DialogResult> ShowEulaErrorDialog(string message)
        {
            // Yes means Retry and No means Exit.
            return ShowDialogInternalAsync("EULA verification could not be completed",message,DialogButtons.YesNo,DialogResult.Yes, true, new DialogIconOptions { Glyph = "\uE7BA", GlyphFont = new FontFamily("Segoe MDL2 Assets"), GlyphSize = _launcherManager._uiTheme.windowTheme.BaseFontSize + 8, Foreground = Theme.FrontGroundColor }, new DialogContentSpec { Kind =DialogKind.Choice, Subtitle = message, ButtonText = new DialogButtonTextOptions { Yes="Retry", No="Exit" } });

        }


        public Task<DialogResult> UpdateLauncherUserInputDialog(RemoteSoftwareUpdateFetchValidation release)
        {
            return CreateInstallDialogShowAsync();

            // Helper function
            async Task<DialogResult> CreateInstallDialogShowAsync()
            {
                if (IsClosing())
                {
                    return DialogResult.No;
                }
                //Create the dialog
                var dlg = InstallationDialogs.CreateInstallDialog(
                  _leftShell!, // container element (for XamlRoot)
                  _launcherManager!.MainAppName != null ? _launcherManager.MainAppName : "Application",
                  SoftwareType.LAUNCHER,
                  release,
                  true,
                  false,
                  false
                    );

                //Get user selected update button
                var result = await dlg.ShowAsync();
                return result == ContentDialogResult.Primary
                   ? DialogResult.Yes
                   : DialogResult.No; 
            }
        }

        // Enables a one time dev window chrome for the F5 mode.
        private bool _devWindowChromeEnabled;
        // 80% surface remains standard chrome. The window
        // surface keeps its chrome when the application enters developer
        // mode.
        private void EnableDevWindowChromeOnce()
        {

            // The flag is set before any work, so if applying the chrome fails it is not retried.
            // The Activated handler below is also attached only once.
            if (_devWindowChromeEnabled) return;
            _devWindowChromeEnabled = true;
            try
            {
                var aw = AppWindow;
                if (aw is null) return;

                // 1) Make sure we can turn chrome on/off
                var pres = aw.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
                // Border and title bar settings exist only on the overlapped presenter, so any
                // other presenter is swapped out first.
                if (pres is null)
                {
                    aw.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
                    pres = aw.Presenter as Microsoft.UI.Windowing.OverlappedPresenter;
                }

                if (pres is not null)
                {
                    // Standard frame + button
                    pres.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: true);
                    pres.IsResizable = true;
                    pres.IsMaximizable = true;
                    pres.IsMinimizable = true;
                }

                // 2) Turn off extend-into-title-bar so you get the normal strip
                aw.TitleBar.ExtendsContentIntoTitleBar = false;
                aw.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Standard;

                // 3) Reset the caption background colors to the system defaults.
                var titleBar = aw.TitleBar;

                // Clear potential preferred color flags/colors (so nothing falls back to white)
                titleBar.BackgroundColor = null;
                titleBar.InactiveBackgroundColor = null;
                titleBar.ButtonBackgroundColor = null;
                titleBar.ButtonInactiveBackgroundColor = null;
                titleBar.ButtonHoverBackgroundColor = null;
                titleBar.ButtonPressedBackgroundColor = null;

                // Text color follows the dark/light theme
                var isDarkTheme = Theme.ElementTheme == ElementTheme.Dark;
                var fg = isDarkTheme ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
                titleBar.ForegroundColor = fg;
                titleBar.InactiveForegroundColor = fg;
                titleBar.ButtonForegroundColor = fg;
                titleBar.ButtonHoverForegroundColor = fg;
                titleBar.ButtonPressedForegroundColor = fg;

                // 4) Hide our overlay X so only the native one shows
                try
                {
                    _chrome?.ShowExit(false);
                    // With the native X visible, the overlay stops taking clicks so it does not
                    // block the window content or the caption buttons.
                    GetOverlayLayer().IsHitTestVisible = false;
                }
#pragma warning disable CA1031 // By design
                catch { }
#pragma warning restore CA1031

                // Re-apply title text colors whenever the window is activated.
                this.Activated += (_, __) =>
                {
                    if (!_devWindowChromeEnabled) return;
                    var tb = AppWindow?.TitleBar;
                    if (tb is null) return;
                    tb.ButtonForegroundColor = fg;
                    tb.ForegroundColor = fg;
                    tb.ButtonHoverForegroundColor = fg;
                    tb.ButtonPressedForegroundColor = fg;
                };
            }
            #pragma warning disable CA1031 // By design
            catch { /* theming/presenter support varies by version; safe to ignore */ }
            #pragma warning restore CA1031
        }

        [MemberNotNull(nameof(_chrome))]
        // Chrome lives on the host area's overlay layer.
        // The 80% window surface keeps default chrome - the LauncherWindow is
        // still a standard application window for lifecycle and the surface is still
        // standard chrome for title and borders.
        private void AddChromeOverlay()
        {

            _chrome = new OverlayChrome(this);
            _chrome.ExitRequested += async () => {
                // This shares the guard with the title bar path, so pressing both X buttons still
                // runs the exit cleanup only once.
                if (!_closeGuard.TryRequestClose()) return;
                SetClosing(true);

                try
                {
                    await RunUserExitAsync("");
                }
                catch { /* cleanup failed; close regardless */ }
                finally
                {
                    CloseWindow();
                }
            };
                     
            var heroSrc = _launcherManager?._uiTheme?.HeroImage?.Source;
            if (heroSrc != null) _chrome.SetLogo(heroSrc);
            _chrome!.Refresh();

            // The chrome is added to the overlay layer of the
            // host surface.
            GetOverlayLayer().IsHitTestVisible = true;
            GetOverlayLayer().Children.Add(_chrome);
        }



        // Build the 20/80 left-rail composition. The host owns
        // the entire LEFT side; the right side remains host-owned
        // backdrop (already belongs).
        //
        // Layout:
        //   _leftShell: Grid filling host (stretch)
        //   _leftRail: Grid with two rows:
        //     row 0 (Star 1): _leftContentHost (80% content child)
        //     row 1 (Auto): _statusView (20% StatusView)
        private void BuildLeftPaneShell()
        {
            _leftShell = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            _leftRail = new Grid { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Stretch, Margin = ContentMargin };

            // The rail width depends on the shell width, so every resize recomputes it.
            _leftShell.SizeChanged += (s, e) =>
            {
                UpdateContentWidth();
            };
                        
            // Content takes all remaining height; the status row below takes only what the
            // StatusView measures.
            _leftRail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // host 80%
            _leftRail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // status 20%            

            _leftContentHost = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetRow(_leftContentHost, 0);

            // Status - Auto row sizes to the StatusView's measured content.
            _statusView = new StatusView(_launcherManager._uiTheme.windowTheme, StatusView.Density.Compact);
            Grid.SetRow(_statusView, 1);

            // Rail hosts the content presenter and the status surface.
            _leftRail.Children.Add(_leftContentHost);
            _leftRail.Children.Add(_statusView);

            // Shell hosts the left rail.
            _leftShell.Children.Add(_leftRail);

            // Set the host's content to the left-pane composition.
            GetContentHost().Content = _leftShell;
        }


        // Registers view factories on the 80% host surface. The host owns
        // the lazy-init cache; this method only describes how each View
        // is constructed. The host calls the factory on first SetContentAsync
        // for that key, caches the result, and re-uses it on subsequent
        // transitions.
        protected override void RegisterViews()
        {
            // The base StarWindow's RegisterViews is a no-op; ours
            // populates the view dictionary for the 80% surface.
        }
        private void RegisterContentViews()
        {
            _viewFactories[LauncherView.Splash] = () => _splashView ?? (_splashView = new SplashView(this));
            _viewFactories[LauncherView.Login] = () => _loginView ?? (_loginView = new LoginView(this));
            _viewFactories[LauncherView.UpdatePassword] = () => _updatePasswordView ?? (_updatePasswordView = new UpdatePasswordView(this));
            _viewFactories[LauncherView.UpdateApp] = () => _updateAppView ?? (_updateAppView = new UpdateAppView(this));
            _viewFactories[LauncherView.StartApp] = () => _startAppView ?? (_startAppView = new StartAppView(this));
            _viewFactories[LauncherView.Developer] = () => _devModeView ?? (_devModeView = new DevModeView(this));

        }

        // Swap content inside the 80% host. Caches the view per key
        // (lazy-loaded on first request via the factory), runs fade-out
        // on the previous view, then runs fade-in on the new one. The host
        // owns the overlay layer (chrome) and the background backdrop behind
        // this surface, so the swap does not disturb either.
        private async Task SetContentAsync(LauncherView key, int fadeMs = 250)
        {
            // Keys without a registered factory are ignored, so the view stays as it was.
            if (!_viewFactories.TryGetValue(key,out var factory)) return;

            // The layout flag must be set before the width update so the developer tree gets full
            // width before it fades in.
            _developerLayout = key == LauncherView.Developer;
            UpdateContentWidth();

            // Views are created once and then reused. Event wiring therefore also happens only on
            // first creation; wiring on every switch would add duplicate handlers.
            if (!_viewCache.TryGetValue(key,out var element))
            {
                element = factory();
                _viewCache[key] = element;

                // Wire custom callback setters and user interactions on login view the first time it's shown.
                if (element is LoginView lv)
                {
                    // The handler reads _onLoginAttempt when the event fires, not when it is
                    // wired, so a callback set later is still used.
                    lv.LoginRequested += async (u, p) => { if (_onLoginAttempt != null) await _onLoginAttempt(u, p); };
                }
                else if (element is UpdatePasswordView upv)
                {
                    upv.PasswordUpdateRequested += async (cur, np) =>
                    {
                        if (_onPasswordUpdate != null) await _onPasswordUpdate(cur, np);
                    };
                    upv.CancelRequested += () =>
                    {
                        // Cancel ends the engine's password update and returns to the login page
                        // without awaiting the transition (fire and forget).
                        _onPasswordUpdateCancel?.Invoke();
                        _ = SetContentAsync(LauncherView.Login);
                    };
                }
                else if (element is DevModeView dv)
                {
                    dv.ContinueRequested += async () =>
                    {
                        if (_onDeveloperContinue != null) await _onDeveloperContinue();
                    };
                    dv.AbortRequested += () => _onDevAbort?.Invoke();
                }
            }

            var old = _leftContentHost!.Content as UIElement;
            // Fade out the outgoing view fully before swapping, so the two views never overlap on
            // screen.
            if (old != null) await FadeOut(old, fadeMs);

            // Cached splash views keep old text, so the version line is refreshed on every show
            // rather than only at creation.
            if (element is SplashView splash)
                splash.RefreshVersionText();

            // The shade changes before the new content arrives, so the developer backdrop is in
            // place as the tree fades in.
            _developerBackgroundShade!.Visibility = key == LauncherView.Developer ? Visibility.Visible : Visibility.Collapsed;
            _leftContentHost.Content = element;
            await FadeIn(element, fadeMs);
        }

        // Default backdrop for the outer window surface.
         
        private UIElement CreateHeroBackground()
        {
            var grid = new Microsoft.UI.Xaml.Controls.Grid();
            var img = _launcherManager._uiTheme?.HeroImage;
            if (img != null && img.Source != null)
            {

                // Treatment: "Fill + Center (cover + opaque letterbox)". Uniform to cover the viewport, no distortion;
                // the dark panel behind carries any aspect/monitor mismatch(letterbox)
                img.Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill; // fills, no distortion
                img.HorizontalAlignment = HorizontalAlignment.Stretch;
                img.VerticalAlignment = VerticalAlignment.Stretch;
                grid.Children.Add(img);
            }

            // The developer mode surface shade remains
            // a window-level overlay.
            _developerBackgroundShade = new Border
            {
                Background = Theme.BackGroundColor,
                Opacity = 0.90,
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false
            };
            grid.Children.Add(_developerBackgroundShade);
            return grid;
        }


        
        public Task ShowPasswordUpdateAsync() => SetContentAsync(LauncherView.UpdatePassword);
        public void SetOnPasswordUpdate(Func<string, string, Task> callback) => _onPasswordUpdate = callback;
        public void SetOnPasswordUpdateCancel(Action? callback) => _onPasswordUpdateCancel = callback;

        public async Task SetExecutionState(CurrentExecutionState state) 
        { 
            await ShowWindow(state);
        }

        public async Task ShowWindow(CurrentExecutionState state)
        {
            // Every state change starts from a clean progress state with the status area hidden.
            // Phase and percent from the previous state cannot carry over.
            await RunOnUIAsync(() =>
            {
                _progressPresentation.Reset();
                _statusView?.Show(show: false);
            });

            switch (state)
            {
                case CurrentExecutionState.INITIALIZATION:

                    //Swap to splash view content
                    await SetContentAsync(LauncherView.Splash);

                    //Show startup version/targets inside the splash plate.
                    _splashView?.ShowInfo(true);

                    // Holds the splash for at least one second before the caller moves on.
                    await Task.Delay(1000);
                    return;

                case CurrentExecutionState.SPLASH:

                    // Switches to the splash unless it is already on screen (e.g. after developer settings).
                    if (_leftContentHost!.Content is not SplashView) await SetContentAsync(LauncherView.Splash);

                    _splashView?.ShowStatusText(true);
                    await Task.Delay(1000);
                    return;

                case CurrentExecutionState.DEVELOPER_SETTINGS:

                    // Title moved to StarWindow chrome.
                    Title = $"{_launcherManager.MainAppName} Launcher - Developer Mode";
                    // Bounds are recorded before the developer view takes the window over, so
                    // RestoreDeveloperWindowSize can put them back.
                    CaptureDeveloperWindowBounds();
                    await SetContentAsync(LauncherView.Developer);

                    //Turn the developer WINDOW on chrome surface 
                    // once (native frame + title bar)
                    EnableDevWindowChromeOnce();

                    //Push key pressing into the developer panel.
                    _devModeView?.Focus(FocusState.Programmatic);

                    return;
                case CurrentExecutionState.UPDATE_LAUNCHER:
                    if (_leftContentHost!.Content is not SplashView) await SetContentAsync(LauncherView.Splash);
                    return;

                case CurrentExecutionState.UPDATE_APPLICATION:
                    await SetContentAsync(LauncherView.UpdateApp);
                    return;

                case CurrentExecutionState.LOGIN:
                    await SetContentAsync(LauncherView.Login);
                    // Reset after the switch, so a cached login view does not show the previous
                    // attempt's state.
                    _loginView?.ResetForLogin();
                    return;

                case CurrentExecutionState.ENSURE_EULA_ACCEPT:
                    // A slower 500 ms fade for the licence step.
                    await SetContentAsync(LauncherView.Splash, 500);
                    return;

                case CurrentExecutionState.FINALIZING:
                    await SetContentAsync(LauncherView.StartApp);
                    // The start page hides the status area even if a progress update had shown it
                    // again after the reset.
                    if (_statusView != null) _statusView!.Show(false);
                    return;

                default:
                    return;
            }
        }
        /// <summary>
        /// Hops to the UI thread and pushes the progress update into the StatusView,
        /// logging the primary status when the presentation filter allows it.
        /// </summary>
        public void UpdateStatusFields(ProgressUpdate? u)
        {
            if (u == null || IsClosing()) return;

            // Build the view model here, on the caller's thread, after the
            // filter has merged the spinner flag. Everything the hop needs is
            // then a plain value, nothing reaches back into the filter from
            // UI thread code.
            var snapshot = u.Snapshot();

            _ = RunOnUIAsync(() =>
            {
                // Checked again on the UI thread, because the window may have begun closing
                // between queueing and running.
                if (IsClosing() || _statusView == null) return;

                // The filter may reject a percent carrying update whose phase
                // is not current. Logging below still respects the merged
                // spinner flag which mirrors the user visible text.
                if (!_progressPresentation.TryAccept(snapshot)) return;

                if (snapshot.Outcome == ProgressOutcome.Completed)
                    _splashView?.RefreshVersionText();

                _statusView.Show(snapshot.Show);
                _statusView.ShowPrimary(snapshot.ShowPrimary);
                if (snapshot.ShowPrimary)
                    _statusView.SetPrimary(snapshot.PrimaryStatus, snapshot.PrimaryProgress, snapshot.PrimaryIndeterminate);

                _statusView.ShowSecondary(snapshot.ShowSecondary);
                if (snapshot.ShowSecondary)
                    _statusView.SetSecondary(snapshot.SecondaryStatus, snapshot.SecondaryProgress, snapshot.SecondaryIndeterminate);

                _statusView.SetOutcome(snapshot.Outcome);

                // Logging is keyed to the filter rather than to every draw. Repeated percent
                // updates with the same text therefore write one log line, not one per tick.
                if (_progressPresentation.LogPrimary) // Use log filtering state to prevent duplicate log messages due to progress bar state changes.
                {
                    // The log level follows the outcome: Failed is an error, Canceled is a
                    // warning, anything else is info.
                    if (snapshot.Outcome == ProgressOutcome.Failed) _loggingManager.Error(snapshot.PrimaryStatus);
                    else if (snapshot.Outcome == ProgressOutcome.Canceled) _loggingManager.Warning(snapshot.PrimaryStatus);
                    else _loggingManager.Info(snapshot.PrimaryStatus);
                }

            });
        }

        public void CloseWindow()
        {
            // Single close. Safe to call from the user guarded close, the
            // exit fallback, or an agent. Only the first call between
            // constructions sends a close which means the window closes
            // exactly once no matter how many exit paths fire.
            if (!_closeGuard.TryIssueClose()) return;
            // Marks closing before Close() so queued UI hops (status, splash text, dialogs) bail
            // out instead of touching a closing window.
            SetClosing(true);
            Close();             //close cleanly
        }

        public async Task<(string username, string password)> GetLoginInfoAsync()
        {
            // The handler removes itself after the first login, so this task completes once and
            // later logins do not touch a finished source.
            TaskCompletionSource<(string, string)> tcs = new();
            if (_loginView != null)
            {
                _loginView.LoginRequested += OnLoginRequested;
            }
            return await tcs.Task;
            void OnLoginRequested(string u, string p)
            {
                _loginView!.LoginRequested -= OnLoginRequested;
                tcs.TrySetResult((u, p));
            }
        }

        public Task ShowErrorAsync(string message)
        {
            // The error shows on the status view's secondary line.
            _statusView!.Show(true);
            _statusView.ShowSecondary(true);
            _statusView.SetSecondaryMessage(message);
            return Task.CompletedTask;
        }

        public void UpdateSplashStatusText(string message,  bool error=false)
        {
            _ = RunOnUIAsync(() =>
            {
                if (IsClosing()) return;

                // Splash noise is logged only while the filter allows it; the text on screen is
                // always updated.
                if (_splashStatusMessages.ShouldLog(message, error))
                {
                    if (error) _loggingManager.Error($"UI Status: {message}");
                    else _loggingManager.Info($"UI Status: {message}");
                }

                _splashView?.SetStatusText(message, error);
                _updateAppView?.SetStatus(message);
            });
        }     

        public void SetOnLoginAttempt(Func<string, string, Task> AttemptCallback)
        {
            // Callbacks are combined with any earlier ones, not replaced.
            _onLoginAttempt+=AttemptCallback;
        }

        public void SetOnDeveloperContinue(Func<Task> callback)
        {
            _onDeveloperContinue += callback;
        }

        public void SetOnDevAbort(Action? onAbort) => _onDevAbort = onAbort;

        // Handler fired when the user closes the window from the title bar or the overlay close button.
        // The launcher logic subscribes here to run its exit cleanup before the window closes.
        public void SetOnUserExit(Func<string, string, Task> AttemptCallback)
        {
            // The exit callback is combined with any earlier ones. Both close paths await every
            // one of them before the window closes.
            _onUserExit += AttemptCallback;
        }

        private Task RunUserExitAsync(string source) => _onUserExit == null ? Task.CompletedTask :
            Task.WhenAll(Array.ConvertAll(_onUserExit.GetInvocationList(), exit => ((Func<string, string, Task>)exit)("User clicked close", source)));

        public Task UponStartingMainApplication()
        {
            // With no start view created yet, this completes at once without fading anything.
            return _startAppView != null ? FadeOut(_startAppView, 500) : Task.CompletedTask;
        }

        public void RefreshDeveloperInstallations()
        {
            _devModeView?.RequestInstallationsRefresh();
        }

        public void SetDeveloperConsoleActive(bool active)
        {
            _devModeView?.SetConsoleActive(active);
        }

        public void UpdateOverlaychrome()
        {
            _chrome!.Refresh();
            _splashView?.RefreshVersionText();
        }

        public Task SetLoginStatusMessage(string message, bool error = false)
        {
            return _loginView?.SetError(message, error) ?? Task.CompletedTask;
        }

        public void SetSuccessfulLoginScreen(UserManager user)
        {
            _loginView?.UponSuccessfulLogin(user);
        }

        public Task SetUpdatePasswordStatusMessage(string message, bool error = false)
        {
            return _updatePasswordView?.SetError(message, error) ?? Task.CompletedTask;
        }

        public void SetSuccessfullUpdatePasswordStatusMessage()
        {
            _updatePasswordView?.ShowSuccess("Password updated successfully.");
        }

        // Window bounds captured before developer mode takes the window tall;
        // restored when developer mode is left.
        private Windows.Graphics.RectInt32? _preDeveloperBounds;
        private bool _developerLayout;
        // 40/60 split for the non developer pages. The developer tree gets the whole width instead.
        private const double ContentFraction = 0.40;

        // 40% of the host stops widening here, so on a wide window the card holds
        // its designed size instead of stretching to fill it.
        private const double MaxRailWidth = 680.0;
        private const double StatusShare = 0.20;
        private const double ContentShare = 0.80;

        /// <summary>
        /// Remembers the window bounds the moment developer mode takes the window tall.
        /// Captured once, cheap, runs on the UI thread.
        /// </summary>
        private void CaptureDeveloperWindowBounds()
        {
            // Captured only once per developer session; RestoreDeveloperWindowSize clears it so
            // the next entry captures again.
            if (_preDeveloperBounds != null) return;
            var p = AppWindow.Position;
            var s = AppWindow.Size;
            _preDeveloperBounds = new Windows.Graphics.RectInt32(p.X, p.Y, s.Width, s.Height);
        }

        public void RestoreDeveloperWindowSize()
        {
            // Gives the width back to the 40 percent rail.
            _developerLayout = false;

            // Restores and clears the bounds together, so a second restore does not move the
            // window again.
            if (_preDeveloperBounds is { } b)
            {
                _preDeveloperBounds = null;
                AppWindow.MoveAndResize(b);
            }

            // Recomputed after the resize so the rail goes back to its 40% width straight away,
            // even if no SizeChanged arrives.
            UpdateContentWidth();

            // Title moved to StarWindow chrome.
            Title = _launcherManager.MainAppName;
        }

        /// <summary>
        /// Gives the page column its width: the developer tree takes the whole shell
        /// width up to its maximum, the other pages take 40% of the shell, capped.
        /// </summary>
        private void UpdateContentWidth()
        {
            // The tree wants every borrowed pixel, the card pages are sized to a rail.
            _leftRail!.Width = _developerLayout
                ? Math.Max(0, Math.Min(1120.0, _leftShell!.ActualWidth - ContentMargin.Left - ContentMargin.Right))
                : Math.Min(MaxRailWidth, Math.Round(_leftShell!.ActualWidth * ContentFraction));
      
        }

        /// <summary>
        /// Developer only. Sets the handler raised by the F5 hotkey.
        /// </summary>
        public void SetOnDevHotkey(Action handler) => _onDevHotkey = handler;
    }
}
