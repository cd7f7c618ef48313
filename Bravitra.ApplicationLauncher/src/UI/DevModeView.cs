/*
 * Builds and drives a developer panel for the launcher entirely in code. It holds a sign-in form,
 * user-mode and service-environment pickers, an installed-version picker with start and uninstall
 * buttons, remote release lists with install buttons, and a collapsible system-status section.
 * Most state changes go through RefreshAuthorizationUi, which re-reads the user's mode
 * authorization and then calls RefreshDeveloperTools, RefreshDeveloperAccess and SetUiEnabled to
 * show, hide and enable controls. Long operations (refresh, sign-in, install, uninstall) are
 * bracketed by SetRemoteBusy(true) and SetRemoteBusy(false), which maintain the shared _busy flag
 * and the engine's DeveloperOperationInProgress. Async results are dropped when the release
 * context, the status expansion generation or the cancellation source changed while they ran.
 * ContinueRequested and AbortRequested are raised for the hosting window to act on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Bravitra.UIFramework;
using Windows.Storage;
using Windows.System;
using Window = Microsoft.UI.Xaml.Window;

namespace Bravitra.ApplicationLauncher.UI;

/// <summary>
/// The debug (F5) developer console.
/// </summary>
public sealed class DevModeView : UserControl
{
    /// <summary>
    /// Used only to ask the window to update its overlay chrome after a mode refresh.
    /// </summary>
    private readonly LauncherWindow                   _window;
    /// <summary>
    /// Source of every service this view resolves; it also carries the DeveloperToolsReady flag
    /// read before most actions and the DeveloperOperationInProgress flag written by SetRemoteBusy.
    /// </summary>
    private          LauncherEngine                   _engine;
    private readonly StarTheme                        _theme;
    private readonly LauncherDetailsManager           _launcherManager;
    /// <summary>
    /// The next three services are optional; every use below goes through a null check or a
    /// null-conditional call.
    /// </summary>
    private readonly MainAppDetailManager?            _mainAppManager;
    private readonly BackEndServiceManager?           _backendManager;
    private readonly Bravitra.Console.WinUI.StarConsole? _console;
    private readonly UserManager                      _user;
    /// <summary>
    /// True while the console is shown; SetUiEnabled receives its negation, so most controls stay
    /// disabled until the console is dismissed.
    /// </summary>
    private          bool                             _consoleActive;

    /// <summary>
    /// Re-entrancy guard for RefreshAuthorizationUi. The combo SelectionChanged handlers also read
    /// it, so they ignore selections the refresh makes itself (list rebuilds, SelectedIndex sync).
    /// </summary>
    private bool             _refreshingModes;
    /// <summary>
    /// The mode and maximum mode last rendered by RefreshAuthorizationUi, used to skip rebuilding
    /// the mode list when nothing changed; both are reset to null while logged out, so the next
    /// login always rebuilds.
    /// </summary>
    private USERMODE?        _displayedMode;
    private USERMODE?        _displayedMaximum;
    /// <summary>
    /// Single-shot timer armed by ScheduleSessionExpiry to refresh the UI when the session token
    /// expires.
    /// </summary>
    private readonly DispatcherTimer _sessionExpiryTimer = new DispatcherTimer();

    private Button?   _startVersionButton;
    private Button?   _uninstallVersionButton;
    private ComboBox? _environmentCombo;
    private ComboBox? _deviceVersionCombo;
    private ComboBox? _userModeCombo;
    private Button?   _consoleButton;
    private Button?   _continueButton;
    private TextBlock? _statusText;

    /// <summary>
    /// Pending request to run RefreshInstallationsAsync once access, loading, readiness and idle
    /// conditions all hold; RefreshInstallationsAsync clears it only when it actually starts.
    /// </summary>
    private bool      _refreshOnOpen;
    /// <summary>
    /// True during a remote operation; SetUiEnabled folds it into every enable decision and Escape
    /// is swallowed while it is set.
    /// </summary>
    private bool      _busy;
    /// <summary>
    /// Set after a successful sign-in so SetRemoteBusy can move keyboard focus to Continue once any
    /// follow-up refresh has finished.
    /// </summary>
    private bool      _focusContinueAfterLogin;
    /// <summary>
    /// True between Loaded and Unloaded; async continuations check it before writing to controls.
    /// </summary>
    private bool      _viewLoaded;

    /// <summary>
    /// Token, user mode and environment that the release lists were loaded for. Install buttons are
    /// enabled only while it still equals CurrentReleaseContext(), so a list fetched for another
    /// account or cluster cannot be installed from.
    /// </summary>
    private (string Token, USERMODE UserMode, ServiceEnvironment? Environment)? _releaseContext;
    /// <summary>
    /// Access result from the previous RefreshDeveloperAccess call, used to detect the moments
    /// access is gained or lost.
    /// </summary>
    private bool _hadDeveloperAccess;
    private readonly List<ReleaseControls> _releaseControls = new List<ReleaseControls>();
    private TextBox?      _username;
    private PasswordBox?  _password;
    private Button?       _loginButton;
    private Button?       _logoutButton;
    private Button?       _refreshInstallationsButton;
    private FrameworkElement? _installationsHeader;
    private FrameworkElement? _refreshPanel;
    private TextBlock?    _accountStatus;
    private ProgressRing? _remoteProgress;
    /// <summary>
    /// Starts true so install buttons stay disabled until a CheckReleasesAsync run completes
    /// without failures.
    /// </summary>
    private bool          _refreshRequired = true;
    private FrameworkElement? _settingsPanel;
    private FrameworkElement? _userModePanel;
    private FrameworkElement? _environmentPanel;
    private FrameworkElement? _releasesPanel;
    private FrameworkElement? _developerStatusPanel;
    private DeveloperStatusMarker? _userMarker;
    private DeveloperStatusMarker? _launcherMarker;
    private DeveloperStatusMarker? _mainAppMarker;
    private DeveloperStatusMarker? _internetMarker;
    private DeveloperStatusMarker? _backendMarker;
    private StackPanel?             _endpointMarkers;
    private ToggleButton?           _statusToggle;
    private FontIcon?               _statusChevron;
    private StackPanel?             _statusSummary;
    private Grid?                   _statusContent;
    private StackPanel?             _launcherDetails;
    private StackPanel?             _mainAppDetails;
    private StackPanel?             _userDetails;
    /// <summary>
    /// Fingerprint of the session last rendered into the user details; RefreshUserDetails rebuilds
    /// the details whenever a newly computed fingerprint differs from it.
    /// </summary>
    private string?                 _userDetailsContext = "";
    /// <summary>
    /// Cancellation source of the connection check in flight, or null. StopDeveloperStatusChecks
    /// detaches and cancels it, and each run compares against it by reference to know whether it is
    /// still current.
    /// </summary>
    private CancellationTokenSource? _statusChecksCancellation;
    private bool _statusExpanded;
    /// <summary>
    /// Incremented on every expand or collapse of the status section; installation-detail loads
    /// capture it and discard their results if it has moved on.
    /// </summary>
    private int  _statusDetailsGeneration;
    /// <summary>
    /// Height that CompactDeveloperLayout forces on text boxes, password boxes and combo boxes, and
    /// the cap it applies to buttons between this value and 40.
    /// </summary>
    private const double DeveloperInputHeight = 30;
    /// <summary>
    /// Controls for one remote software type: a combo of fetched releases, each tagged with its
    /// fetch result, and an install button for the selected one.
    /// </summary>
    private sealed class ReleaseControls
    {
        public SoftwareType SoftwareType { get; init; }
        public string Name { get; init; } = "";
        public ComboBox Releases { get; init; } = new ComboBox();
        public Button Install { get; init; } = new Button();

        /// <summary>
        /// The status message lives in the combo's placeholder text, so it shows only while nothing
        /// is selected. It is mirrored into the tooltip so it can still be read when an item is
        /// selected or the text is cut off.
        /// </summary>
        public string Status
        {
            get => Releases.PlaceholderText;
            set
            {
                Releases.PlaceholderText = value;
                ToolTipService.SetToolTip(Releases, value);
            }
        }

        /// <summary>
        /// For example, a LAUNCHER section reads "No newer Launcher version available", while a
        /// section named after the main app reads "No additional &lt;name&gt; versions available".
        /// </summary>
        public string EmptyMessage => SoftwareType == SoftwareType.LAUNCHER
            ? "No newer Launcher version available"
            : "No additional " + Name + " versions available";
    }

    /// <summary>
    /// One status line: an icon whose Foreground signals the state (summary buttons bind to it) and
    /// a wrapping text block.
    /// </summary>
    private sealed class DeveloperStatusMarker
    {
        public Grid Row { get; init; } = new Grid();
        public FontIcon Icon { get; init; } = new FontIcon();
        public TextBlock Text { get; init; } = new TextBlock();
    }

    /// <summary>
    /// Resolves services from the window and engine, builds every control, composes the workspace
    /// and hooks up Loaded and Unloaded. The theme must come from the launcher manager's UI theme;
    /// without it the constructor throws, because every control below reads fonts and brushes from
    /// _theme.
    /// </summary>
    public DevModeView(LauncherWindow window)
    {
        _window = window;
        _engine = window.GetRequiredSoftwareService<LauncherEngine>();
        _launcherManager = _engine.GetRequiredSoftwareService<LauncherDetailsManager>();
        _mainAppManager  = _engine.GetSoftwareService<MainAppDetailManager>();
        _backendManager  = _engine.GetSoftwareService<BackEndServiceManager>();
        _console         = _engine.GetSoftwareService<Bravitra.Console.WinUI.StarConsole>();
        _user            = _engine.GetRequiredSoftwareService<UserManager>();

        if (_launcherManager._uiTheme is { } theme)
        {
            _theme = theme.windowTheme;
        }
        else
        {
            throw new Exception("DevModeView: UITheme service not found.");
        }

        var mainGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Top,
            Margin              = new Thickness(0, 12, 0, 0)
        };

        // Escape pressed anywhere inside this control is routed to OnEscapeInvoked, which decides
        // between swallowing it, closing the console and aborting.
        var escapeAccelerator = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escapeAccelerator.Invoked += OnEscapeInvoked;
        KeyboardAccelerators.Add(escapeAccelerator);

        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var userModeLabel = new TextBlock
        {
            Text         = "User Mode",
            FontSize     = _theme.BaseFontSize,
            Foreground   = _theme.FrontGroundColor,
            FontFamily   = _theme.FontFamily,
            Margin       = new Thickness(0, 0, 0, 2)
        };
        _userModeCombo = new ComboBox
        {
            IsEnabled           = false,
            PlaceholderText     = "Select user mode",
            FontSize            = _theme.BaseFontSize,
            Foreground          = _theme.FrontGroundColor,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight   = 300,
            Margin              = new Thickness(0, 0, 0, 6)
        };
        // Recolors the combo text to the selected mode's color. Selections made during a refresh,
        // or without developer access, are not applied. Otherwise the mode is set on the user and
        // the authorization refresh is queued to run after this event returns rather than called
        // inline.
        _userModeCombo.SelectionChanged += ( s, e ) =>
        {
            _userModeCombo.Foreground = ( _userModeCombo.SelectedItem as ComboBoxItem )?.Foreground ?? _theme.FrontGroundColor;
            if ( _refreshingModes || ! CanAccessDeveloperControls ) return;
            if ( ( _userModeCombo.SelectedItem as ComboBoxItem )?.Tag is USERMODE parsedMode ) { _user.SetUserMode( parsedMode ); }
            _ = DispatcherQueue.TryEnqueue( RefreshAuthorizationUi );
        };
        var userModeRow = new StackPanel { Orientation = Orientation.Vertical };
        userModeRow.Children.Add( userModeLabel );
        userModeRow.Children.Add( _userModeCombo );

        var deviceVersionLabel = new TextBlock
        {
            Text = _launcherManager.MainAppName + " Version",
            FontSize = _theme.BaseFontSize,
            Foreground = _theme.FrontGroundColor,
            FontFamily = _theme.FontFamily,
            Margin = new Thickness(0, 0, 0, 2)
        };
        _deviceVersionCombo = new ComboBox
        {
            PlaceholderText = "Select installed version",
            FontSize = _theme.BaseFontSize,
            Foreground = _theme.FrontGroundColor,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 300,
            Margin = new Thickness(0, 0, 0, 6)
        };
        // Start and uninstall availability depend on the selected path, so every selection change
        // re-runs SetUiEnabled; the combo text also takes the selected build's color.
        _deviceVersionCombo.SelectionChanged += (_, _) =>
        {
            _deviceVersionCombo.Foreground = (_deviceVersionCombo.SelectedItem as ComboBoxItem)?.Foreground ?? _theme.FrontGroundColor;
            SetUiEnabled(!_consoleActive);
        };
        _startVersionButton = CreateVersionActionButton("\uE768", "Start selected version");
        _uninstallVersionButton = CreateVersionActionButton("\uE74D", "Uninstall selected version");
        // Re-checks IsEnabled and reads the path at click time because state may have changed
        // since the button was enabled. Any failure from the engine is shown in the status line
        // instead of escaping the handler.
        _startVersionButton.Click += async ( _, _ ) =>
        {
            if ( ! _startVersionButton.IsEnabled || SelectedDeviceVersionPath is not { } path ) return;
            SetStatus( "" );
            try { await _engine.TriggerDeveloperStartVersionAsync( path ); }
            catch ( Exception ex ) { SetError( ex.Message ); }
        };
        _uninstallVersionButton.Click += async ( _, _ ) => await UninstallSelectedVersionAsync();

        var deviceVersionRow = new Grid { ColumnSpacing = 6 };
        deviceVersionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        deviceVersionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        deviceVersionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        deviceVersionRow.Children.Add(_deviceVersionCombo);
        Grid.SetColumn(_startVersionButton, 1);
        Grid.SetColumn(_uninstallVersionButton, 2);
        deviceVersionRow.Children.Add(_startVersionButton);
        deviceVersionRow.Children.Add(_uninstallVersionButton);
        var deviceVersionPanel = new StackPanel { Orientation = Orientation.Vertical };
        deviceVersionPanel.Children.Add(deviceVersionLabel);
        deviceVersionPanel.Children.Add(deviceVersionRow);

        var environmentLabel = new TextBlock
        {
            Text       = "Service Environment",
            FontSize   = _theme.BaseFontSize,
            Foreground = _theme.FrontGroundColor,
            FontFamily = _theme.FontFamily,
            Margin     = new Thickness(0, 0, 0, 2)
        };
        _environmentCombo = new ComboBox
        {
            PlaceholderText     = "Select backend cluster",
            FontSize            = _theme.BaseFontSize,
            Foreground          = _theme.FrontGroundColor,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 300,
            Margin              = new Thickness(0, 0, 0, 4)
        };
        _environmentCombo.Items.Add(new ComboBoxItem { Content = "Development", Tag = "dev" });
        _environmentCombo.Items.Add(new ComboBoxItem { Content = "Production", Tag = "production" });
        // Index 0 (Development) is selected only when a backend manager exists and reports DEV; a
        // missing backend manager shows Production.
        _environmentCombo.SelectedIndex = _backendManager != null
            && _backendManager.Environment == ServiceEnvironment.DEV ? 0 : 1;
        // Programmatic changes made during a refresh are ignored. When a change is not allowed
        // right now, RefreshAuthorizationUi puts the selection back to the backend's actual
        // environment. Otherwise the "dev" tag (case-insensitive) maps to DEV and every other tag
        // to PROD.
        _environmentCombo.SelectionChanged += ( _, _ ) =>
        {
            if ( _refreshingModes )
            {
                return;
            }

            if ( _busy || _consoleActive || ! _engine.DeveloperToolsReady || ! CanChangeDeveloperEnvironment )
            {
                RefreshAuthorizationUi();
                return;
            }

            var key = SelectedEnvironmentKey;
            if ( _backendManager != null )
            {
                var environment = string.Equals(key, "dev", StringComparison.OrdinalIgnoreCase)
                    ? ServiceEnvironment.DEV
                    : ServiceEnvironment.PROD;

                try
                {
                    // An UnauthorizedAccessException from the backend is shown in the account
                    // status; the refresh after it still runs, so the combo resyncs to whatever
                    // environment is really in force. The environment is part of the release
                    // context, so a real change also invalidates the release lists.
                    _backendManager.SetEnvironment( environment );
                }
                catch ( UnauthorizedAccessException ex )
                {
                    SetAccountStatus( ex.Message, true );
                }
                RefreshAuthorizationUi();
            }
        };
        var environmentRow = new StackPanel { Orientation = Orientation.Vertical };
        environmentRow.Children.Add( environmentLabel );
        environmentRow.Children.Add( _environmentCombo );
        _environmentPanel = environmentRow;

        // Shared status line for refresh and install progress; BuildDeveloperWorkspace later moves
        // it into the refresh row beside the progress ring.
        _statusText = new TextBlock
        {
            MinHeight = 24,
            Margin = new Thickness(0, 4, 0, 4),
            FontSize = _theme.BaseFontSize,
            FontStretch = Windows.UI.Text.FontStretch.SemiCondensed,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = _theme.FrontGroundColor,
            TextWrapping = TextWrapping.Wrap,
            Text = ""
        };

        _consoleButton = new Button
        {
            Width           = 40,
            Height          = 40,
            MinWidth        = 40,
            MinHeight       = 40,
            Padding         = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background      = new SolidColorBrush(Windows.UI.Color.FromArgb(0,0,0,0)),
            BorderThickness = new Thickness(0),
            BorderBrush     = null,
            UseSystemFocusVisuals = false,
            IsTabStop       = true,
            Foreground      = _theme.FrontGroundColor,
            Content         = new FontIcon
            {
                Glyph = "\uE756",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = _theme.BaseFontSize + 10,
                    Foreground = _theme.FrontGroundColor
            }
        };
        ToolTipService.SetToolTip(_consoleButton, "Open console");
        // Showing the console disables most controls until Escape or SetConsoleActive(false)
        // reverses it.
        _consoleButton.Click += ( _, _ ) =>
        {
            _console?.Display(true);
            SetConsoleActive(true);
        };

        _continueButton = StarComponentFactory.CreateButton(_theme, StarButtonKind.Text, "Continue");
        _continueButton.Margin = new Thickness(8, 0, 0, 0);
        _continueButton.HorizontalAlignment = HorizontalAlignment.Right;
        // Guarded by IsEnabled, which SetUiEnabled keeps false while busy, in console mode or
        // before the engine's developer tools are ready.
        _continueButton.Click += ( _, _ ) =>
        {
            if ( ! _continueButton.IsEnabled ) return;
            _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>().Info("User pressed Continue in the F5 developer view.");
            ContinueRequested?.Invoke();
        };

        // This grid holds only the installed-version row; BuildDeveloperWorkspace turns it into
        // _settingsPanel, which is visible only with developer access.
        Grid.SetRow(deviceVersionPanel, 0);
        mainGrid.Children.Add(deviceVersionPanel);

        // Must follow the creation of every control above, because BuildDeveloperWorkspace reads
        // _environmentPanel, _statusText, _consoleButton, _continueButton and _deviceVersionCombo.
        Content = BuildDeveloperWorkspace(mainGrid, userModeRow);

        // The timer is only used as a one-shot: it stops itself and refreshes, and the refresh's
        // finally block re-arms it for the current session if one is still active.
        _sessionExpiryTimer.Tick += ( _, _ ) =>
        {
            _sessionExpiryTimer.Stop();
            RefreshAuthorizationUi();
        };
        // Each load marks a refresh as pending, so the RefreshAuthorizationUi call below can start
        // RefreshInstallationsAsync through RefreshDeveloperTools once access is available. The
        // user-state subscription exists only while loaded and is removed on Unloaded.
        Loaded += ( _, _ ) =>
        {
            _viewLoaded = true;
            _refreshRequired = true;
            _refreshOnOpen = true;
            SetStatus("Waiting to refresh…");
            _user.StateChanged += OnUserStateChanged;
            RefreshAuthorizationUi();
        };
        // Cancels connection checks, clears any typed password so it does not survive the view,
        // and detaches from user events and the expiry timer.
        Unloaded += ( _, _ ) =>
        {
            _viewLoaded = false;
            StopDeveloperStatusChecks();
            _password.Password = "";
            _user.StateChanged -= OnUserStateChanged;
            _sessionExpiryTimer.Stop();
        };
        // First pass before the view is loaded: controls are shown, hidden and enabled, but with
        // _viewLoaded still false no installations refresh starts and no expiry timer is armed.
        RefreshAuthorizationUi();
    }

    /// <summary>
    /// Builds a 32-pixel icon button whose tooltip and automation name share the same label, so
    /// screen readers announce what the tooltip shows.
    /// </summary>
    private Button CreateVersionActionButton(string glyph, string label)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18 },
            Width = 32, Height = 32, MinWidth = 32, MinHeight = 32,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            Foreground = _theme.FrontGroundColor,
            VerticalAlignment = VerticalAlignment.Bottom,
            UseSystemFocusVisuals = true
        };
        ToolTipService.SetToolTip(button, label);
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// User state changes are queued on this view's dispatcher queue rather than handled inline.
    /// </summary>
    private void OnUserStateChanged( object? sender, EventArgs e ) => DispatcherQueue.TryEnqueue( RefreshAuthorizationUi );

    /// <summary>
    /// Arms the timer for the remaining session time. For example, ExpiresAt 90 seconds from now
    /// gives a 90-second interval; an already-passed expiry gives 1 ms, so the tick fires almost at
    /// once. Nothing is armed unless the view is loaded and a user is signed in.
    /// </summary>
    private void ScheduleSessionExpiry()
    {
        _sessionExpiryTimer.Stop();
        if ( ! _viewLoaded || ! _user.IsLoggedIn() ) return;
        var delay = _user.ExpiresAt - DateTimeOffset.UtcNow;
        _sessionExpiryTimer.Interval = delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds( 1 );
        _sessionExpiryTimer.Start();
    }

    /// <summary>
    /// Main refresh path: re-reads mode authorization, updates access and enablement, syncs the
    /// environment combo, rebuilds the mode list when the maximum changes, selects the current
    /// mode, reloads installed versions and updates the window chrome.
    /// </summary>
    private void RefreshAuthorizationUi()
    {
        // Selection assignments below raise SelectionChanged, whose handlers can call back into
        // this method; the flag makes those nested calls return immediately.
        if ( _refreshingModes ) return;
        _refreshingModes = true;
        try
        {
            _user.RefreshModeAuthorization();
            var displayedMode = _user._userMode;
            var maximum = _user.MaximumAllowedMode;
            // Runs before the logged-in check, so after a logout the access-dependent panels are
            // still hidden and the controls disabled.
            RefreshDeveloperTools();
            _userModeCombo.IsEnabled = CanAccessDeveloperControls && !_consoleActive && !_busy && _engine.DeveloperToolsReady && _user.CanChangeMode;
            // Forces the environment combo back to the backend's actual environment; the
            // _refreshingModes flag keeps its handler from treating this as a user choice.
            _environmentCombo.SelectedIndex = _backendManager?.Environment == ServiceEnvironment.DEV ? 0 : 1;
            if ( ! _user.IsLoggedIn() )
            {
                _displayedMode = null;
                _displayedMaximum = null;
                return;
            }
            var selected = (_userModeCombo.SelectedItem as ComboBoxItem)?.Tag as USERMODE?;
            // Nothing to redraw when mode, maximum and combo selection all match what was last
            // rendered; the finally block still re-arms the expiry timer.
            if ( _displayedMode is { } previousMode && _displayedMaximum is { } previousMaximum && previousMode == displayedMode && previousMaximum == maximum && selected == displayedMode ) return;
            RefreshDeveloperStatus();
            // The current list is kept when the maximum mode is unchanged and the list is not
            // empty. Otherwise the dropdown is closed and the list rebuilt with only the modes
            // UserModePolicy allows, in Standard, Beta, Developer order.
            if ( _displayedMaximum is { } previousAccess && previousAccess == maximum && _userModeCombo.Items.Count != 0 ) { }
            else
            {
                _userModeCombo.IsDropDownOpen = false;
                _userModeCombo.Items.Clear();
                foreach ( var mode in new[] { USERMODE.Standard, USERMODE.Beta, USERMODE.Developer } )
                {
                    if ( ! UserModePolicy.CanSelectMode( mode, maximum, _user.IsLoggedIn() ) ) continue;
                    _userModeCombo.Items.Add( new ComboBoxItem { Content = mode.ToString(), Tag = mode, Foreground = ModeColors.ForUser( mode, _theme.FrontGroundColor ) } );
                }
            }
            // Selects the item for the current mode, assigning only when it differs to avoid a
            // redundant SelectionChanged. If no item matches, the previous selection is left as it
            // is.
            foreach ( ComboBoxItem item in _userModeCombo.Items )
            {
                if ( item.Tag is USERMODE itemMode && itemMode == displayedMode )
                {
                    if ( !ReferenceEquals( _userModeCombo.SelectedItem, item ) )
                    {
                        _userModeCombo.SelectedItem = item;
                    }
                    break;
                }
            }
            if ( _mainAppManager != null ) SetAvailableDeviceVersions( _mainAppManager.GetAvailableVersionOptions() );
            _window.UpdateOverlaychrome();
            // Recorded only after a full render, so an exception above leaves the old values and
            // the next call redraws.
            _displayedMode = displayedMode;
            _displayedMaximum = maximum;
        }
        finally
        {
            // Always clears the guard and reschedules expiry, including after the early returns
            // above.
            _refreshingModes = false;
            ScheduleSessionExpiry();
        }
    }

    /// <summary>
    /// Rebuilds the installed-version list from label/path pairs. Entries with a blank label or
    /// path are skipped, and a path already in the list (exact match) is skipped too. Each item is
    /// colored by the build mode of the available version whose executable path matches
    /// case-insensitively. The preferred path, or else the current selection, is reselected;
    /// failing that, the first item. For example, options (A,p1), (B,p1), (C,p2) with p2 selected
    /// give items A and C, with C selected.
    /// </summary>
    public void SetAvailableDeviceVersions(IEnumerable<(string Label, string Path)> options, string? preferredPath = null)
    {
        // Captured before the clear because clearing the items drops the current selection.
        var selectedPath = preferredPath ?? SelectedDeviceVersionPath;
        _deviceVersionCombo.Items.Clear();

        foreach (var option in options)
        {
            var label = option.Label;
            var path = option.Path;

            if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var alreadyAdded = false;
            foreach (var itemObj in _deviceVersionCombo.Items)
            {
                if (itemObj is ComboBoxItem existingItem && existingItem.Tag as string == path)
                {
                    alreadyAdded = true;
                    break;
                }
            }

            if (alreadyAdded)
            {
                continue;
            }

            var item = new ComboBoxItem
            {
                Content = label,
                Tag = path,
                Foreground = ModeColors.ForBuild(_mainAppManager?.availableVersions.FirstOrDefault(version => string.Equals(version.executablePath, path, StringComparison.OrdinalIgnoreCase))?.BuildMode ?? BuildMode.NA, _theme.FrontGroundColor)
            };
            _deviceVersionCombo.Items.Add(item);

            if (path == selectedPath)
            {
                _deviceVersionCombo.SelectedItem = item;
            }
        }

        // Falls back to the first item so a non-empty list always has a selection after a rebuild.
        if (_deviceVersionCombo.Items.Count > 0 && _deviceVersionCombo.SelectedIndex < 0)
        {
            _deviceVersionCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// SetStatus and SetError differ only in the brush: the theme foreground or the theme error
    /// color.
    /// </summary>
    public void SetStatus(string message)
    {
        _statusText.Text = message ?? "";
        _statusText.Foreground = _theme.FrontGroundColor;
        _statusText.Visibility = Visibility.Visible;
    }

    public void SetError(string message)
    {
        _statusText.Text = message ?? "";
        _statusText.Foreground = _theme.ErrorColor;
        _statusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Central enable logic. The caller's flag is further ANDed with not-busy and
    /// DeveloperToolsReady, then each control adds its own access and policy checks.
    /// </summary>
    private void SetUiEnabled(bool enabled)
    {
        enabled = enabled && !_busy && _engine.DeveloperToolsReady;
        try
        {
            _environmentCombo.IsEnabled = enabled && CanChangeDeveloperEnvironment;
            _deviceVersionCombo.IsEnabled = enabled && CanAccessDeveloperControls;
            var path = SelectedDeviceVersionPath;
            // Start requires a file at the tagged path with ".exe" appended, so the tag holds the
            // executable path without its extension; a tag X checks X.exe. ReleaseChannelPolicy
            // must also allow starting that build's mode for the user's maximum mode.
            _startVersionButton.IsEnabled = enabled && CanAccessDeveloperControls
                && path is not null
                && File.Exists(path + ".exe")
                && ReleaseChannelPolicy.CanStartExplicitBuild(_user.MaximumAllowedMode, _user.IsLoggedIn(), _mainAppManager?.availableVersions.FirstOrDefault(v => string.Equals(v.executablePath, path, StringComparison.OrdinalIgnoreCase))?.BuildMode ?? BuildMode.NA);
            // Uninstall stays visible whenever a version is selected but is enabled only when the
            // main-app manager accepts the path; the tooltip then explains why it is disabled.
            _uninstallVersionButton.Visibility = path is null ? Visibility.Collapsed : Visibility.Visible;
            _uninstallVersionButton.IsEnabled = enabled && CanAccessDeveloperControls && path is not null
                && _mainAppManager?.CanUninstallVersion(path) == true;
            ToolTipService.SetToolTip(_uninstallVersionButton, path is null || _mainAppManager?.CanUninstallVersion(path) == true
                ? "Delete only the selected installation folder"
                : "Legacy channel-root installations cannot be deleted as a version folder.");
            _userModeCombo.IsEnabled = enabled && CanAccessDeveloperControls && _user.CanChangeMode;
            _continueButton.IsEnabled   = enabled;
            if (_consoleButton != null)
            {
                // Depends only on whether a console service exists, not on the enabled flag.
                _consoleButton.IsEnabled = _console != null;
            }
            SetRemoteControlsEnabled(enabled);
        }
        catch
        {
        }
    }

    /*──────────────────────── Console active state ────────────────────────*/
    public void SetConsoleActive(bool active)
    {
        // Public so the host can report when the console is opened or closed; closing it also
        // re-runs the authorization refresh.
        _consoleActive = active;
        SetUiEnabled(!active);
        if ( ! active ) RefreshAuthorizationUi();
    }

    /*──────────────────────── Escape key from console ────────────────────*/
    private void OnEscapeInvoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Order matters: while busy, Escape is swallowed so an operation cannot be abandoned
        // midway; with the console shown, it hides the console and re-enables controls without
        // running RefreshAuthorizationUi; otherwise it raises AbortRequested.
        if ( _busy )
        {
            args.Handled = true;
        }
        else if ( _consoleActive )
        {
            _console?.Display(false);
            _consoleActive = false;
            SetUiEnabled(true);
            args.Handled = true;
        }
        else
        {
            AbortRequested?.Invoke();
            args.Handled = true;
        }
    }

    /// <summary>
    /// Both checks go back to UserModePolicy on every read, so each caller sees the current login
    /// and maximum mode rather than a cached answer.
    /// </summary>
    private bool CanAccessDeveloperControls => UserModePolicy.CanAccessDeveloperTools(_user.MaximumAllowedMode, _user.IsLoggedIn());
    private bool CanChangeDeveloperEnvironment => UserModePolicy.CanChangeServiceEnvironment(_user.MaximumAllowedMode, _user.IsLoggedIn());

    /// <summary>
    /// Returns the tag "dev" or "production", or null when nothing is selected.
    /// </summary>
    public string? SelectedEnvironmentKey => (_environmentCombo?.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// Tag of the selected installed-version item: the executable path without ".exe".
    /// </summary>
    public string? SelectedDeviceVersionPath => (_deviceVersionCombo?.SelectedItem as ComboBoxItem)?.Tag as string;

    public event Action? ContinueRequested;
    public event Action? AbortRequested;

    /// <summary>
    /// Snapshot used to tell whether async results still belong to the current session; tuples
    /// compare field by field with ==.
    /// </summary>
    private (string Token, USERMODE UserMode, ServiceEnvironment? Environment) CurrentReleaseContext() =>
        (_user.AccessToken, _user._userMode, _backendManager?.Environment);

    private TextBlock CreateDeveloperText(string text) => new TextBlock
    {
        Text = text, FontSize = DeveloperFontSize, FontFamily = _theme.FontFamily,
        Foreground = _theme.FrontGroundColor, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Lays out the view. The left column holds the account panel: environment, credentials, user
    /// mode, login, a toolbar row, the refresh/status row and the account status. The right column
    /// holds installed versions and remote releases. A bordered status panel spans both columns in
    /// the third row. It returns a vertically scrolling viewer around the grid.
    /// </summary>
    private UIElement BuildDeveloperWorkspace(Grid settings, FrameworkElement userModePanel)
    {
        _userModePanel = userModePanel;
        _userModePanel.Visibility = Visibility.Collapsed;
        var accountPanel = new StackPanel { Spacing = 10 };
        accountPanel.Children.Add(_environmentPanel);
        _username = new TextBox { Header = "Username", PlaceholderText = "Username", FontSize = _theme.BaseFontSize, Foreground = _theme.FrontGroundColor };
        _password = new PasswordBox { Header = "Password", PlaceholderText = "Password", FontSize = _theme.BaseFontSize, Foreground = _theme.FrontGroundColor };
        // Overrides the focused-border brush resource so focused credential fields use the theme
        // accent.
        _username.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
        _password.Resources["TextControlBorderBrushFocused"] = _theme.AccentColor1;
        _loginButton = StarComponentFactory.CreateButton(_theme, StarButtonKind.Text, "Login");
        _loginButton.HorizontalAlignment = HorizontalAlignment.Right;
        _loginButton.Click += async ( _, _ ) => await LoginDeveloperAsync();
        // Credential edits re-evaluate the login button, which needs both fields non-blank.
        _username.TextChanged += ( _, _ ) => SetRemoteControlsEnabled(!_consoleActive && !_busy && _engine.DeveloperToolsReady);
        _password.PasswordChanged += ( _, _ ) => SetRemoteControlsEnabled(!_consoleActive && !_busy && _engine.DeveloperToolsReady);
        _username.KeyDown += OnDeveloperLoginKeyDown;
        _password.KeyDown += OnDeveloperLoginKeyDown;
        _accountStatus = CreateDeveloperText("");
        _accountStatus.Visibility = Visibility.Collapsed;
        accountPanel.Children.Add(_username);
        accountPanel.Children.Add(_password);
        accountPanel.Children.Add(_userModePanel);
        accountPanel.Children.Add(_loginButton);
        accountPanel.Children.Add(_accountStatus);
        var releasesPanel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        _releasesPanel = releasesPanel;
        // The ring is shown and hidden through Opacity rather than Visibility, so it keeps its
        // space and the status text does not shift when it appears.
        _remoteProgress = new ProgressRing { Width = 20, Height = 20, IsActive = false, Opacity = 0, HorizontalAlignment = HorizontalAlignment.Right };
        // Section order decides the order CheckReleasesAsync queries: the launcher first, then the
        // main app.
        AddReleaseSection(releasesPanel, SoftwareType.LAUNCHER, "Launcher");
        AddReleaseSection(releasesPanel, SoftwareType.MEDICAL_DEVICE, _launcherManager.MainAppName);

        var left = new StackPanel { Spacing = 10, Margin = new Thickness(20, 4, 20, 0) };
        left.Children.Add(accountPanel);

        _settingsPanel = settings;
        _settingsPanel.Visibility = Visibility.Collapsed;
        settings.Margin = new Thickness(0);
        _deviceVersionCombo.Margin = new Thickness(0);

        _developerStatusPanel = new Border
        {
            BorderBrush = _theme.FrontGroundColor, BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(20, 0, 20, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = BuildDeveloperStatusPanel()
        };
        _developerStatusPanel.Visibility = Visibility.Collapsed;

        var right = new StackPanel { Spacing = 2, Margin = new Thickness(20, 4, 20, 0) };
        var installationsHeader = new StackPanel { Spacing = 0, Visibility = Visibility.Collapsed };
        _installationsHeader = installationsHeader;
        var installationsHeading = CreateDeveloperText("Installed Versions:");
        installationsHeading.FontSize = 18;
        installationsHeader.Children.Add(installationsHeading);
        var refreshPanel = new StackPanel { Spacing = 2, Visibility = Visibility.Collapsed };
        _refreshPanel = refreshPanel;
        var refreshRow = new Grid { ColumnSpacing = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
        refreshRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        refreshRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _refreshInstallationsButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE72C", FontSize = 16 },
            Width = 32, Height = 32, MinWidth = 32, MinHeight = 32,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = _consoleButton.Background,
            Foreground = _theme.FrontGroundColor
        };
        ToolTipService.SetToolTip(_refreshInstallationsButton, "Refresh installations and system status (F5)");
        AutomationProperties.SetName(_refreshInstallationsButton, "Refresh installations and system status");
        _refreshInstallationsButton.Click += async ( _, _ ) => await RefreshInstallationsAsync();

        var availableVersionsHeading = CreateDeveloperText("Available Versions:");
        availableVersionsHeading.FontSize = 18;
        availableVersionsHeading.VerticalAlignment = VerticalAlignment.Center;
        // Inserted at index 0 so the heading sits above both release rows added earlier.
        releasesPanel.Children.Insert(0, availableVersionsHeading);

        // Moves the status text into column 0 of the refresh row, beside the progress ring in
        // column 1.
        Grid.SetColumn(_statusText, 0);
        Grid.SetColumn(_remoteProgress, 1);
        _remoteProgress.HorizontalAlignment = HorizontalAlignment.Right;
        refreshRow.Children.Add(_remoteProgress);
        _statusText.TextAlignment = TextAlignment.Left;
        _statusText.Margin = new Thickness(0);
        refreshRow.Children.Add(_statusText);
        refreshPanel.Children.Add(refreshRow);
        right.Children.Add(installationsHeader);
        right.Children.Add(settings);
        right.Children.Add(releasesPanel);

        var workspace = new Grid { VerticalAlignment = VerticalAlignment.Top };
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        workspace.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(right, 1);
        Grid.SetRow(_developerStatusPanel, 2);
        Grid.SetColumnSpan(_developerStatusPanel, 2);
        workspace.Children.Add(left);
        workspace.Children.Add(right);
        workspace.Children.Add(_developerStatusPanel);
        // Below 720 pixels the second column collapses to zero width and the right stack moves
        // under the left one. For example, at 700 pixels it sits in column 0, row 1; at 800 pixels
        // it returns to column 1, row 0.
        workspace.SizeChanged += ( _, e ) =>
        {
            var singleColumn = e.NewSize.Width < 720;
            workspace.ColumnDefinitions[1].Width = singleColumn
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(right, singleColumn ? 0 : 1);
            Grid.SetRow(right, singleColumn ? 1 : 0);
        };

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 6
        };
        _consoleButton.VerticalAlignment = VerticalAlignment.Center;
        _continueButton.Margin = new Thickness(0);
        var folderButton = new Button
        {
            Width = 40, Height = 40, MinWidth = 40, MinHeight = 40,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = _consoleButton.Background,
            Foreground = _theme.FrontGroundColor,
            VerticalAlignment = VerticalAlignment.Center,
            UseSystemFocusVisuals = true,
            Content = new FontIcon
            {
                Glyph = "\uE838",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = _theme.BaseFontSize + 10,
                Foreground = _theme.FrontGroundColor
            }
        };
        ToolTipService.SetToolTip(folderButton, "Open shared application folder (bin, Updates, Configs, Logs)");
        AutomationProperties.SetName(folderButton, "Open working folder");
        // Opens the folder FileSystemManager reports for "APPDATA". The button is disabled while
        // the launch runs, and a false result from the launcher is treated as a failure. Errors
        // are logged and shown in the account status, and the finally block always re-enables the
        // button.
        folderButton.Click += async (_, _) =>
        {
            var logging = _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>();
            folderButton.IsEnabled = false;
            try
            {
                var appData = _engine.GetRequiredSoftwareService<FileSystemManager>().GetFolderPath("APPDATA");
                var folder = await StorageFolder.GetFolderFromPathAsync(appData);
                var launched = await Launcher.LaunchFolderAsync(folder);
                if (!launched) throw new InvalidOperationException("Windows could not open the working folder.");
                logging.Info($"Opened working folder from the F5 developer view: {appData}");
            }
            catch (Exception ex)
            {
                logging.Error("Unable to open the working folder from the F5 developer view.", ex);
                SetAccountStatus("Unable to open the working folder. Check the log for details.", true);
            }
            finally { folderButton.IsEnabled = true; }
        };
        tools.Children.Add(_consoleButton);
        tools.Children.Add(folderButton);

        _refreshInstallationsButton.VerticalAlignment = VerticalAlignment.Center;
        _logoutButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE8AC", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18 },
            Width = 32, Height = 32, MinWidth = 32, MinHeight = 32,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = _consoleButton.Background,
            Foreground = _theme.FrontGroundColor,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            UseSystemFocusVisuals = true
        };
        ToolTipService.SetToolTip(_logoutButton, "Log out");
        AutomationProperties.SetName(_logoutButton, "Log out");
        // Reuses LoginDeveloperAsync, which logs out whenever a user is already signed in.
        _logoutButton.Click += async ( _, _ ) => await LoginDeveloperAsync();
        tools.Children.Add(_logoutButton);

        tools.Children.Add(_continueButton);

        // Toolbar row: refresh button on the left, console, folder, logout and Continue on the
        // right.
        var contentColumns = new Grid { ColumnSpacing = 6 };
        contentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contentColumns.Children.Add(_refreshInstallationsButton);
        Grid.SetColumn(tools, 2);
        contentColumns.Children.Add(tools);

        // Places the toolbar directly after the login button and the refresh row after the
        // toolbar, so the account status ends up last in the panel.
        accountPanel.Children.Insert(accountPanel.Children.IndexOf(_loginButton) + 1, contentColumns);
        accountPanel.Children.Insert(accountPanel.Children.IndexOf(contentColumns) + 1, refreshPanel);
        // Compaction clamps top and bottom margins to 4, so the three margins below are set
        // afterwards to keep their larger top gaps.
        CompactDeveloperLayout(workspace);
        releasesPanel.Margin = new Thickness(0, 12, 0, 0);
        refreshPanel.Margin = new Thickness(0, 8, 0, 0);
        _developerStatusPanel.Margin = new Thickness(20, 12, 20, 0);

        var scrollViewer = new ScrollViewer
        {
            Content = workspace,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top
        };

        return scrollViewer;
    }

    /// <summary>
    /// Shows or hides every access-dependent panel. The user-mode picker needs only a signed-in
    /// user, and the environment picker is always shown. On losing access the status section is
    /// collapsed and its checks cancelled; on gaining access a stale account message is cleared.
    /// Both messages are suppressed while busy so an in-flight operation's message is kept.
    /// </summary>
    private void RefreshDeveloperAccess()
    {
        var allowed = CanAccessDeveloperControls;
        var visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        _settingsPanel.Visibility = visibility;
        _installationsHeader.Visibility = visibility;
        _releasesPanel.Visibility = visibility;
        _refreshPanel.Visibility = visibility;
        _refreshInstallationsButton.Visibility = visibility;
        _developerStatusPanel.Visibility = visibility;
        _userModePanel.Visibility = _user.IsLoggedIn() ? Visibility.Visible : Visibility.Collapsed;
        _environmentPanel.Visibility = Visibility.Visible;
        if (!allowed && _hadDeveloperAccess)
        {
            SetDeveloperStatusExpanded(false);
            StopDeveloperStatusChecks();

            if (!_busy)
            {
                SetAccountStatus("F5 access ended. Sign in with a Beta or Developer account to unlock the controls.");
            }
        }
        if (allowed && !_hadDeveloperAccess && !_busy)
        {
            SetAccountStatus("");
        }
        _hadDeveloperAccess = allowed;
    }

    /// <summary>
    /// A blank or whitespace message hides the account status line entirely.
    /// </summary>
    private void SetAccountStatus( string message, bool error = false )
    {
        _accountStatus.Text = message;
        _accountStatus.Foreground = error ? _theme.ErrorColor : _theme.FrontGroundColor;
        _accountStatus.Visibility = string.IsNullOrWhiteSpace( message ) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Creates one release row and registers it in _releaseControls. Releases is set before Status
    /// in the initializer because Status writes into Releases; initializers run in order, so the
    /// reverse order would write to the default ComboBox that is then replaced. Install starts
    /// disabled until a release check succeeds.
    /// </summary>
    private void AddReleaseSection( Panel parent, SoftwareType type, string name )
    {
        var controls = new ReleaseControls { SoftwareType = type, Name = name, Releases = new ComboBox
        {
            Header = name, PlaceholderText = "No release selected",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = _theme.BaseFontSize, Foreground = _theme.FrontGroundColor
        }, Status = "Refresh to check available versions", Install = new Button
        {
            Content = new FontIcon { Glyph = "\uE896", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18 },
            Width = 32, Height = 32, MinWidth = 32, MinHeight = 32,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = _consoleButton.Background,
            Foreground = _theme.FrontGroundColor,
            UseSystemFocusVisuals = true
        } };
        var installLabel = $"Download and install selected {name} version";
        ToolTipService.SetToolTip(controls.Install, installLabel);
        AutomationProperties.SetName(controls.Install, installLabel);
        controls.Install.HorizontalAlignment = HorizontalAlignment.Right;
        controls.Install.VerticalAlignment = VerticalAlignment.Bottom;
        controls.Install.Margin = new Thickness(0);
        controls.Install.IsEnabled = false;
        controls.Install.Click += async (_, _) => await InstallReleaseAsync(controls);
        // The chosen release's version and build mode go into the status tooltip and placeholder,
        // and the install button is re-evaluated for the new selection.
        controls.Releases.SelectionChanged += (_, _) =>
        {
            controls.Releases.Foreground = (controls.Releases.SelectedItem as ComboBoxItem)?.Foreground ?? _theme.FrontGroundColor;
            var fetch = (controls.Releases.SelectedItem as ComboBoxItem)?.Tag as RemoteSoftwareUpdateFetchValidation;
        if (fetch != null) { controls.Status = $"{fetch.LatestVersion} {fetch.LatestBuildMode}"; }
            SetRemoteControlsEnabled(!_consoleActive && !_busy && _engine.DeveloperToolsReady);
        };
        _releaseControls.Add(controls);

        var row = new Grid { ColumnSpacing = 4 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(controls.Install, 1);
        row.Children.Add(controls.Releases);
        row.Children.Add(controls.Install);
        parent.Children.Add(row);
    }

    /// <summary>
    /// Returns when called before the login button exists. Login is offered only while signed out
    /// and the logout button only while signed in.
    /// </summary>
    private void SetRemoteControlsEnabled(bool enabled)
    {
        if (_loginButton == null) return;
        var loggedIn = _user.IsLoggedIn();
        _username.IsEnabled = enabled && !loggedIn;
        _password.IsEnabled = enabled && !loggedIn;
        _loginButton.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
        _loginButton.IsEnabled = enabled && !loggedIn
            && !string.IsNullOrWhiteSpace(_username.Text)
            && !string.IsNullOrWhiteSpace(_password.Password);
        if ( _logoutButton != null )
        {
            _logoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            _logoutButton.IsEnabled = enabled && loggedIn;
        }
        var canAccessDeveloperControls = enabled && CanAccessDeveloperControls;
        _refreshInstallationsButton.IsEnabled = canAccessDeveloperControls;
        foreach (var controls in _releaseControls)
        {
            controls.Releases.IsEnabled = canAccessDeveloperControls && controls.Releases.Items.Count > 0;
            // Install needs developer access, a completed release check, an unchanged release
            // context and a selected release item.
            controls.Install.IsEnabled = canAccessDeveloperControls && !_refreshRequired
                && _releaseContext is { } releaseContext && releaseContext == CurrentReleaseContext()
                && controls.Releases.SelectedItem is ComboBoxItem;
        }
    }

    /// <summary>
    /// Besides the flags and the progress ring, clearing busy may focus Continue after a sign-in.
    /// Focus waits while an installations refresh is still pending with access, so it lands after
    /// that refresh's own SetRemoteBusy(false). When a refresh is pending, another authorization
    /// pass is queued so RefreshDeveloperTools can start it.
    /// </summary>
    private void SetRemoteBusy(bool busy)
    {
        _busy = busy;
        _engine.DeveloperOperationInProgress = busy;
        _remoteProgress.IsActive = busy;
        _remoteProgress.Opacity = busy ? 1 : 0;
        SetUiEnabled(!_consoleActive);
        if (!busy
            && _focusContinueAfterLogin
            && (!_refreshOnOpen || !CanAccessDeveloperControls))
        {
            _focusContinueAfterLogin = false;
            if (_viewLoaded
                && _user.IsLoggedIn()
                && !_consoleActive
                && _continueButton.IsEnabled)
            {
                _continueButton.Focus(FocusState.Keyboard);
            }
        }

        if (!busy && _refreshOnOpen && _viewLoaded)
        {
            _ = DispatcherQueue.TryEnqueue(RefreshAuthorizationUi);
        }
    }

    /// <summary>
    /// When the release context changed (other token, mode or environment), the release lists are
    /// emptied, marked as needing a refresh and running checks cancelled. Then enablement is
    /// updated and a pending refresh is started if all its conditions hold.
    /// </summary>
    private void RefreshDeveloperTools()
    {
        if (_loginButton == null) return;
        RefreshDeveloperAccess();
        var context = CurrentReleaseContext();
        if (_releaseContext is not { } releaseContext
            || releaseContext.Token != context.Token
            || releaseContext.UserMode != context.UserMode
            || releaseContext.Environment != context.Environment)
        {
            _releaseContext = context;
            _refreshRequired = true;
            foreach (var controls in _releaseControls)
            {
                controls.Releases.Items.Clear();
                controls.Status = "Refresh to check available versions";
            }
            StopDeveloperStatusChecks();
            SetStatus("Refresh to check installations and status.");
        }
        SetUiEnabled(!_consoleActive);
        if (CanAccessDeveloperControls && _viewLoaded && _engine.DeveloperToolsReady && !_busy && !_consoleActive && _refreshOnOpen)
            _ = RefreshInstallationsAsync();
    }

    /// <summary>
    /// Lets the host ask for a refresh; it runs now if conditions allow, or later when they do.
    /// </summary>
    public void RequestInstallationsRefresh()
    {
        _refreshOnOpen = true;
        RefreshAuthorizationUi();
    }

    /// <summary>
    /// Reloads installed versions, then runs connection checks, release checks and, when the status
    /// section is open, installation details in parallel. The context captured at the start decides
    /// at the end whether the result is still worth reporting.
    /// </summary>
    private async Task RefreshInstallationsAsync()
    {
        if (!CanAccessDeveloperControls || _busy || _consoleActive || !_viewLoaded || !_engine.DeveloperToolsReady)
        {
            return;
        }
        // Cleared before any await, so re-entry from the busy transitions cannot start a second
        // refresh.
        _refreshOnOpen = false;
        var context = CurrentReleaseContext();
        SetRemoteBusy(true);
        SetStatus("Refreshing installations and status…");
        try
        {
            if ( _mainAppManager != null ) SetAvailableDeviceVersions( _mainAppManager.GetAvailableVersionOptions() );
            RefreshDeveloperStatus();
            var connections = CheckDeveloperConnectionsAsync();
            var releases = CheckReleasesAsync();
            var details = _statusExpanded ? LoadExpandedStatusDetailsAsync() : Task.CompletedTask;
            await Task.WhenAll(connections, releases, details);
            // Reports nothing when the view closed, access was lost or the session or environment
            // changed while the checks ran.
            if (!_viewLoaded || !CanAccessDeveloperControls || context != CurrentReleaseContext()) return;
            // The timestamp is local time, written in invariant yyyy-MM-dd HH:mm:ss form
            // regardless of the user's culture.
            var refreshed = "Refreshed " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The release task has already completed after WhenAll; this only reads whether every
            // release check succeeded.
            if (await releases) SetStatus(refreshed);
            else SetError(refreshed + " — some releases could not be checked.");
        }
        catch (Exception ex)
        {
            // Any failure leaves install buttons disabled until a later successful check.
            _refreshRequired = true;
            _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>()
                .Error("Unable to refresh F5 installations.", ex, caller: nameof(RefreshInstallationsAsync));
            if (_viewLoaded) SetError("Refresh failed. Press refresh to retry.");
        }
        finally
        {
            SetRemoteBusy(false);
        }
    }

    /// <summary>
    /// Enter submits when the login button is enabled; from the username box with login not yet
    /// possible, it moves focus to the password box instead. The key is marked handled in both
    /// cases.
    /// </summary>
    private async void OnDeveloperLoginKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        if (_loginButton.IsEnabled)
        {
            await LoginDeveloperAsync();
        }
        else if (sender == _username)
        {
            _password.Focus(FocusState.Keyboard);
        }
    }

    /// <summary>
    /// Acts as a toggle. With a user signed in it logs out, provided the logout button is enabled;
    /// otherwise it signs in with the trimmed username and the untrimmed password. The guard uses
    /// button enablement so keyboard and click paths obey the same rules.
    /// </summary>
    private async Task LoginDeveloperAsync()
    {
        if (_busy || (_user.IsLoggedIn() ? !_logoutButton.IsEnabled : !_loginButton.IsEnabled)) return;
        var logging = _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>();
        // Logout does not enter the busy state; it clears the password, refreshes the UI and
        // leaves a hint in the account status.
        if (_user.IsLoggedIn())
        {
            var loggedOutUser = _user.UserName;
            _engine._loginManager.Logout();
            _password.Password = "";
            logging.Info($"User '{loggedOutUser}' logged out via the F5 developer view.");
            RefreshAuthorizationUi();
            SetAccountStatus("Logged out. Sign in with a Beta or Developer account to unlock the F5 controls.");
            return;
        }

        var username = _username.Text.Trim();
        SetRemoteBusy(true);
        SetAccountStatus("Signing in…");
        try
        {
            logging.Info($"F5 login started for user '{username}' in the {_backendManager?.Environment} service environment.");
            var result = await _engine._loginManager.SignInAsync(username, _password.Password);
            if (result.Status == LoginFlowStatus.Success)
            {
                // Consumed by SetRemoteBusy, which focuses Continue once any refresh triggered by
                // the new access has finished.
                _focusContinueAfterLogin = true;
                logging.Info("User logged in via the F5 developer view.");
            }
            else
            {
                logging.Error($"User '{username}' login failed: {result.ErrorMessage}");
            }
            // A successful sign-in with developer access clears the account status. A successful
            // sign-in without it gets a notice that is not styled as an error, because the error
            // flag is set only when the status is not Success. A required password update points
            // the user to the normal login flow.
            var message = result.Status switch
            {
                LoginFlowStatus.Success when CanAccessDeveloperControls => "",
                LoginFlowStatus.Success => "A Beta or Developer account is required to unlock F5 controls.",
                LoginFlowStatus.RequiresPasswordUpdate => "Password setup is required. Press Continue to use the normal login flow and set your password.",
                _ => result.ErrorMessage ?? "Login failed. Try again."
            };
            SetAccountStatus(message, result.Status != LoginFlowStatus.Success);
        }
        catch (Exception ex)
        {
            logging.Error("Unexpected error during F5 login.", ex, caller: nameof(LoginDeveloperAsync));
            SetAccountStatus("Unable to sign in. Check your connection and try again.", true);
        }
        finally
        {
            // The password is cleared on every outcome, and the UI is refreshed so login-dependent
            // controls follow the new state.
            _password.Password = "";
            SetRemoteBusy(false);
            RefreshAuthorizationUi();
        }
    }
    /// <summary>
    /// Queries each release section in turn and returns true only when every section was checked
    /// without failure. The context is recorded first so SetRemoteControlsEnabled can match it
    /// later.
    /// </summary>
    private async Task<bool> CheckReleasesAsync()
    {
        var context = CurrentReleaseContext();
        _releaseContext = context;
        var complete = true;

        foreach (var controls in _releaseControls)
        {
            // Remembers the selected release so the same version and build mode can be reselected
            // after the list is rebuilt.
            var previousRelease = (controls.Releases.SelectedItem as ComboBoxItem)?.Tag as RemoteSoftwareUpdateFetchValidation;
            ComboBoxItem? preferred = null;
            controls.Status = "Checking " + controls.Name + "…";
            try
            {
                var fetches = await _engine._updateManager.GetAvailableSoftwareReleasesAsync(controls.SoftwareType);
                // Stops when access, loading or the context changed during the fetch.
                // _refreshRequired is set here because this return skips the assignment at the end
                // of the method.
                if (!CanAccessDeveloperControls || !_viewLoaded || context != CurrentReleaseContext())
                {
                    _refreshRequired = true;
                    return false;
                }
                // Old items stay visible during the fetch and are cleared only once fresh results
                // arrive.
                controls.Releases.Items.Clear();
                controls.Status = controls.EmptyMessage;
                foreach (var fetch in fetches)
                {
                    // Only fetches whose status is UpdateDownloadReady become selectable items.
                    // Invalid fetches mark the check incomplete and may replace the status with
                    // their message; valid fetches in any other state are left out silently.
                    if (fetch.Status == SoftwareUpdateInfo.UpdateDownloadReady)
                    {
                        var item = new ComboBoxItem
                        {
                            Content = $"{fetch.LatestVersion} {fetch.LatestBuildMode}",
                            Tag = fetch,
                            Foreground = ModeColors.ForBuild(fetch.LatestBuildMode, _theme.FrontGroundColor)
                        };
                        controls.Releases.Items.Add(item);
                        if (previousRelease != null && fetch.LatestVersion == previousRelease.LatestVersion && fetch.LatestBuildMode == previousRelease.LatestBuildMode)
                            preferred = item;
                    }
                    else if (!fetch.IsValid())
                    {
                        complete = false;
                        if (!string.IsNullOrWhiteSpace(fetch.Message)) controls.Status = fetch.Message;
                    }
                }
                // Prefers the previously selected release when it is still offered, otherwise the
                // first item.
                if (controls.Releases.Items.Count > 0)
                    controls.Releases.SelectedItem = preferred ?? controls.Releases.Items[0];
            }
            catch (Exception)
            {
                // A failing section does not stop the remaining sections from being checked.
                complete = false;
                controls.Status = "Check failed. Press refresh to retry.";
            }
        }
        _refreshRequired = !complete;
        return complete;
    }

    /// <summary>
    /// Installs the selected remote release after confirmation. State is re-checked after the
    /// dialog because the session, access or environment may have changed while it was open.
    /// </summary>
    private async Task InstallReleaseAsync(ReleaseControls controls)
    {
        var context = CurrentReleaseContext();
        if (!CanAccessDeveloperControls || _busy || !controls.Install.IsEnabled || _releaseContext != context
            || controls.Releases.SelectedItem is not ComboBoxItem item || item.Tag is not RemoteSoftwareUpdateFetchValidation fetch)
            return;
        SetRemoteBusy(true);
        try
        {
            var dialog = InstallationDialogs.CreateInstallDialog(
                this,
                _launcherManager.MainAppName,
                controls.SoftwareType,
                fetch,
                _mainAppManager?.isMainAppInstalled() ?? false,
                developerMode: true);
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary || !_viewLoaded || !CanAccessDeveloperControls || !_engine.DeveloperToolsReady || context != CurrentReleaseContext()) return;
            controls.Status = controls.SoftwareType == SoftwareType.LAUNCHER
                ? "Downloading and validating launcher… The launcher will restart to install."
                : "Downloading, validating and installing…";
            SetStatus(controls.Status);
            var update = await _engine.InstallDeveloperReleaseAsync(controls.SoftwareType, fetch);
            // On error, the engine's message is used when present. On a real install, the new
            // version and build mode are shown. Otherwise the engine's message or a generic
            // completion note is shown.
            controls.Status = update.ErrorOccured
                ? update.Message ?? "Installation failed. Check releases and retry."
                : update.UpdateHasBeenInstalled ? $"Installed {controls.Name} {update.NewVersion} {update.buildMode}." : update.Message ?? "Installation complete.";
            if (update.ErrorOccured) SetError(controls.Status);
            else SetStatus(controls.Status);
            // The installed release leaves the list and a neighbor is selected. For example, index
            // 2 of 3 items leaves 2 items, and Min(Max(0,2),1) selects index 1. An index of -1
            // clamps to 0.
            if (update.UpdateHasBeenInstalled)
            {
                var previousIndex = controls.Releases.SelectedIndex;
                controls.Releases.Items.Remove(item);
                if (controls.Releases.Items.Count > 0)
                    controls.Releases.SelectedIndex = Math.Min(Math.Max(0, previousIndex), controls.Releases.Items.Count - 1);
                else controls.Status = controls.EmptyMessage;
            }
            // Reloads installed versions, preferring the manager's currently selected executable
            // so the list reflects the new install.
            if ( _mainAppManager != null ) SetAvailableDeviceVersions( _mainAppManager.GetAvailableVersionOptions(), _mainAppManager.GetSelectedVersionExecutablePath() );
            RefreshDeveloperStatus();
        }
        catch (Exception)
        {
            controls.Status = "Installation could not be completed. Check releases and retry.";
            SetError(controls.Status);
        }
        finally
        {
            SetRemoteBusy(false);
        }
    }
    /// <summary>
    /// Removes the selected installed main-app version after confirmation. It requires an enabled
    /// button, a main-app manager and an available version whose executable path matches the
    /// selection case-insensitively.
    /// </summary>
    private async Task UninstallSelectedVersionAsync()
    {
        if (!_uninstallVersionButton.IsEnabled || _mainAppManager is not { } manager || SelectedDeviceVersionPath is not { } path
            || manager.availableVersions.FirstOrDefault(version => string.Equals(version.executablePath, path, StringComparison.OrdinalIgnoreCase)) is not { } selected) return;
        SetRemoteBusy(true);
        try
        {
            var dialog = InstallationDialogs.CreateUninstallDialog(
                this,
                _launcherManager.MainAppName,
                selected.Version,
                selected.BuildMode,
                selected.InstallationFolder);
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            SetStatus($"Uninstalling {selected.Version} {selected.BuildMode}…");
            // Runs synchronously; any exception is logged and its message shown in the status
            // line.
            _engine.UninstallDeveloperVersion(path);
            SetStatus($"Uninstalled {_launcherManager.MainAppName} {selected.Version} {selected.BuildMode}.");
        }
        catch (Exception ex)
        {
            _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>()
                .Error("Unable to uninstall the selected Main App version.", ex, caller: nameof(UninstallSelectedVersionAsync));
            SetError(ex.Message);
        }
        finally
        {
            // Runs even when the dialog is cancelled. With no preferred path the current selection
            // is kept if it still exists, otherwise the first remaining version is selected.
            SetAvailableDeviceVersions(manager.GetAvailableVersionOptions(), null);
            RefreshDeveloperStatus();
            SetRemoteBusy(false);
        }
    }
    /// <summary>
    /// Builds a two-column status row: a fixed 24-pixel icon column and a star column for the
    /// wrapping text.
    /// </summary>
    private DeveloperStatusMarker CreateStatusMarker(string glyph, string text)
    {
        var marker = new DeveloperStatusMarker
        {
            Row = new Grid { ColumnSpacing = 10 },
            Icon = new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = _theme.BaseFontSize + 2,
                Foreground = _theme.FrontGroundColor, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) },
            Text = CreateDeveloperText(text)
        };
        marker.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        marker.Row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(marker.Text, 1);
        marker.Row.Children.Add(marker.Icon);
        marker.Row.Children.Add(marker.Text);
        return marker;
    }

    /// <summary>
    /// Builds the status section: a header with an expand toggle, a row of summary icons shown
    /// while collapsed, and a two-column detail grid shown while expanded. The grid has user and
    /// app details on one side and internet, backend and endpoint checks on the other.
    /// </summary>
    private FrameworkElement BuildDeveloperStatusPanel()
    {
        var panel = new StackPanel { Spacing = 4 };
        var heading = CreateDeveloperText("System status");
        heading.FontSize = 18;
        heading.VerticalAlignment = VerticalAlignment.Center;
        var headerRow = new Grid { ColumnSpacing = 8 };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _statusChevron = new FontIcon { Glyph = "\uE70D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
        _statusToggle = new ToggleButton
        {
            Content = _statusChevron, Width = 28, Height = 28, MinWidth = 28, MinHeight = 28,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), Foreground = _theme.FrontGroundColor,
            UseSystemFocusVisuals = true
        };
        ToolTipService.SetToolTip(_statusToggle, "Expand system status");
        AutomationProperties.SetName(_statusToggle, "Expand system status");
        // Expansion can be refused (no access or tools not ready), so details load only when
        // _statusExpanded actually became true.
        _statusToggle.Click += async ( _, _ ) =>
        {
            SetDeveloperStatusExpanded(_statusToggle.IsChecked == true);
            if (_statusExpanded)
            {
                await LoadExpandedStatusDetailsAsync();
            }
        };
        headerRow.Children.Add(heading);
        Grid.SetColumn(_statusToggle, 1);
        headerRow.Children.Add(_statusToggle);
        panel.Children.Add(headerRow);

        // The marker texts here are placeholders until RefreshDeveloperStatus and
        // CheckDeveloperConnectionsAsync fill them in.
        _userMarker = CreateStatusMarker("\uE77B", "User: Not logged in");
        _launcherMarker = CreateStatusMarker("\uE8A5", "Launcher: Loading…");
        _mainAppMarker = CreateStatusMarker("\uE7C3", "Main app: Loading…");
        _internetMarker = CreateStatusMarker("\uE774", "Internet: Waiting to check…");
        _backendMarker = CreateStatusMarker("\uE753", "Backend: Waiting for initialization…");

        _statusSummary = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // One summary icon per marker, in user, launcher, main app, internet, backend order.
        foreach ( var marker in new[] { _userMarker, _launcherMarker, _mainAppMarker, _internetMarker, _backendMarker } )
            _statusSummary.Children.Add( CreateStatusSummaryIcon( marker ) );
        panel.Children.Add(_statusSummary);

        var userAndAppStatus = new StackPanel { Spacing = 10 };
        userAndAppStatus.Children.Add(_userMarker.Row);
        // Each details panel sits directly under its marker row: user details under the user row,
        // launcher installs under the launcher row, main-app installs under the main-app row.
        AddUserDetails( userAndAppStatus );
        userAndAppStatus.Children.Add(_launcherMarker.Row);
        AddInstalledAppDetails( userAndAppStatus, true );
        userAndAppStatus.Children.Add(_mainAppMarker.Row);
        AddInstalledAppDetails( userAndAppStatus, false );

        var serviceStatus = new StackPanel { Spacing = 10 };
        serviceStatus.Children.Add(_internetMarker.Row);
        serviceStatus.Children.Add(_backendMarker.Row);
        _endpointMarkers = new StackPanel { Spacing = 8, Margin = new Thickness(12, 0, 0, 0) };
        var endpointSection = new StackPanel { Spacing = 10 };
        endpointSection.Children.Add(_endpointMarkers);
        var testScopeNote = CreateDeveloperText(
            "Reachability checks only. Restricted responses do not verify sign-in or API functionality. " +
            "Downloads checks the diagnostic file, not a release package.");
        testScopeNote.Opacity = 0.8;
        endpointSection.Children.Add(testScopeNote);
        serviceStatus.Children.Add(endpointSection);

        var statusColumns = new Grid { ColumnSpacing = 40, RowSpacing = 16, Visibility = Visibility.Collapsed };
        _statusContent = statusColumns;
        statusColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusColumns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusColumns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        statusColumns.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(serviceStatus, 1);
        statusColumns.Children.Add(userAndAppStatus);
        statusColumns.Children.Add(serviceStatus);
        // Below 680 pixels the service column moves under the user and app column and the column
        // gap is dropped.
        statusColumns.SizeChanged += ( _, e ) =>
        {
            var singleColumn = e.NewSize.Width < 680;
            statusColumns.ColumnSpacing = singleColumn ? 0 : 40;
            statusColumns.ColumnDefinitions[1].Width = singleColumn
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(serviceStatus, singleColumn ? 0 : 1);
            Grid.SetRow(serviceStatus, singleColumn ? 1 : 0);
        };
        panel.Children.Add(statusColumns);
        // Collapsing on unload also bumps the generation, so in-flight detail loads discard their
        // results.
        Unloaded += ( _, _ ) => SetDeveloperStatusExpanded( false );
        return panel;
    }

    /// <summary>
    /// Creates an indented, initially empty panel and stores it as the launcher or main-app details
    /// target for LoadInstalledAppDetailsAsync.
    /// </summary>
    private void AddInstalledAppDetails( Panel parent, bool launcher )
    {
        var details = new StackPanel { Spacing = 8, Margin = new Thickness(34, 0, 0, 0) };
        if ( launcher ) _launcherDetails = details; else _mainAppDetails = details;
        parent.Children.Add( details );
    }

    /// <summary>
    /// The icon color is bound one-way to the marker icon's Foreground, so color changes show up in
    /// the summary without rebuilding. Tooltip and automation name are read again from the marker
    /// text on open and on focus, because that text changes after the button is created.
    /// </summary>
    private Button CreateStatusSummaryIcon( DeveloperStatusMarker marker )
    {
        var icon = new FontIcon { Glyph = marker.Icon.Glyph, FontFamily = marker.Icon.FontFamily, FontSize = 18 };
        icon.SetBinding( IconElement.ForegroundProperty, new Microsoft.UI.Xaml.Data.Binding { Source = marker.Icon, Path = new PropertyPath( nameof( FontIcon.Foreground ) ), Mode = Microsoft.UI.Xaml.Data.BindingMode.OneWay } );
        var button = new Button
        {
            Content = icon,
            Width = 32, Height = 32, MinWidth = 32, MinHeight = 32,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent),
            UseSystemFocusVisuals = true
        };
        var tooltip = new ToolTip { Content = marker.Text.Text };
        tooltip.Opened += (_, _) => tooltip.Content = marker.Text.Text;
        ToolTipService.SetToolTip(button, tooltip);
        AutomationProperties.SetName(button, marker.Text.Text);
        button.GotFocus += (_, _) => AutomationProperties.SetName(button, marker.Text.Text);
        // Clicking a summary icon opens the full section, moves focus to the toggle and loads
        // installation details.
        button.Click += async (_, _) =>
        {
            SetDeveloperStatusExpanded(true);
            if (_statusExpanded) { _statusToggle.Focus(FocusState.Keyboard); await LoadExpandedStatusDetailsAsync(); }
        };
        return button;
    }

    /// <summary>
    /// Expansion is granted only with developer access and ready tools. Every call increments the
    /// generation so pending detail loads become stale. User details are rebuilt on expand, and
    /// install details are cleared on collapse.
    /// </summary>
    private void SetDeveloperStatusExpanded(bool expanded)
    {
        _statusExpanded = expanded && CanAccessDeveloperControls && _engine.DeveloperToolsReady;
        _statusDetailsGeneration++;
        _statusToggle.IsChecked = _statusExpanded;
        _statusChevron.Glyph = _statusExpanded ? "\uE70E" : "\uE70D";
        _statusSummary.Visibility = _statusExpanded ? Visibility.Collapsed : Visibility.Visible;
        _statusContent.Visibility = _statusExpanded ? Visibility.Visible : Visibility.Collapsed;
        var state = _statusExpanded ? "Collapse system status" : "Expand system status";
        ToolTipService.SetToolTip(_statusToggle, state);
        AutomationProperties.SetName(_statusToggle, state);
        ResetUserDetails();
        if ( _statusExpanded )
        {
            RefreshUserDetails();
            // PopulateUserDetails clears the panel first, so running it after RefreshUserDetails
            // may have already populated it does not duplicate rows.
            PopulateUserDetails();
            _userDetails.Visibility = Visibility.Visible;
        }
        else
        {
            _launcherDetails.Children.Clear();
            _mainAppDetails.Children.Clear();
        }
    }

    /// <summary>
    /// Loads launcher and main-app installation details concurrently.
    /// </summary>
    private Task LoadExpandedStatusDetailsAsync() =>
        Task.WhenAll(LoadInstalledAppDetailsAsync(_launcherDetails, true), LoadInstalledAppDetailsAsync(_mainAppDetails, false));

    /// <summary>
    /// A load may write to the UI only if the view is still loaded and expanded, access remains, no
    /// expand or collapse happened since it started, and the same access token is in use.
    /// </summary>
    private bool CanShowInstallationDetails( int generation, string token ) =>
        _viewLoaded && _statusExpanded && CanAccessDeveloperControls && generation == _statusDetailsGeneration && token == _user.AccessToken;

    /// <summary>
    /// Shows a loading line, then replaces it with installations sorted newest first. The launcher
    /// list is its recorded install history, which can include versions no longer present. The
    /// main-app list is the set of currently available versions, each dated from a matching history
    /// entry when one exists.
    /// </summary>
    private async Task LoadInstalledAppDetailsAsync( StackPanel details, bool launcher )
    {
        var generation = _statusDetailsGeneration;
        var token = _user.AccessToken;
        details.Children.Clear();
        details.Children.Add( CreateDeveloperText( "Loading installations…" ) );
        try
        {
            if ( ! launcher && _mainAppManager == null )
            {
                details.Children.Clear();
                details.Children.Add( CreateDeveloperText( "Main-app installation information is unavailable." ) );
                return;
            }
            // Rescans installed versions before building the list, so it reflects the disk rather
            // than an older snapshot.
            if ( ! launcher ) _mainAppManager.RefreshVersions();
            var history = launcher ? await _launcherManager.GetInstallHistoryAsync() : await _mainAppManager.GetInstallHistoryAsync();
            if ( ! CanShowInstallationDetails( generation, token ) ) return;
            List<(Version Version, string Mode, DateTime InstalledUtc)> installations = launcher
                ? history
                : _mainAppManager.availableVersions.Select( app =>
                {
                    // Matches history entries by version and case-insensitive build-mode name.
                    // FirstOrDefault yields a default tuple when nothing matches, so the version's
                    // own install time is used whenever the recorded time is the default value.
                    var recorded = history.FirstOrDefault( entry => entry.Version == app.Version && string.Equals( entry.BuildMode, app.BuildMode.ToString(), StringComparison.OrdinalIgnoreCase ) );
                    return (app.Version, app.BuildMode.ToString(), recorded.InstalledUtc != default ? recorded.InstalledUtc : app.InstalledUtc);
                } ).ToList();
            details.Children.Clear();
            if ( installations.Count == 0 )
            {
                details.Children.Add( CreateDeveloperText( launcher ? "No launcher installation history is available." : "No main-app installations found." ) );
                return;
            }
            if ( launcher ) details.Children.Add( CreateDeveloperText( "Recorded installations (older versions may no longer be installed):" ) );
            // Sorts by install time, newest first; entries with the same time are sorted by higher
            // version first.
            foreach ( var installation in installations.OrderByDescending( entry => entry.InstalledUtc ).ThenByDescending( entry => entry.Version ) )
            {
                var row = CreateDeveloperText("");
                row.FontSize = Math.Min(_theme.BaseFontSize, 12);
                row.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = $"{installation.Version} — " });
                // Enum.TryParse also accepts numeric strings such as "42", so IsDefined is checked
                // too before using the colored label; anything else is shown as raw text.
                if ( Enum.TryParse<BuildMode>( installation.Mode, true, out var mode ) && Enum.IsDefined( mode ) )
                    row.Inlines.Add( ModeColors.BuildLabel( mode, _theme.FrontGroundColor ) );
                else row.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = installation.Mode } );
                // A default time shows as "Unknown"; otherwise UTC is converted to local time and
                // formatted with the current culture's short date and time pattern.
                var installed = installation.InstalledUtc == default ? "Unknown" : installation.InstalledUtc.ToLocalTime().ToString("g") + " (local)";
                row.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = $" · Installed: {installed}" } );
                details.Children.Add( row );
            }
        }
        catch ( Exception ex )
        {
            // Failures are always logged; the message is shown only when the load is still
            // current.
            _engine.GetRequiredSoftwareService<Bravitra.Logging.StarLoggingManager>().Error("Unable to load F5 installation details.", ex, caller: nameof(LoadInstalledAppDetailsAsync));
            if ( ! CanShowInstallationDetails( generation, token ) ) return;
            details.Children.Clear();
            details.Children.Add( CreateDeveloperText( "Could not load installations. Collapse and expand System status to retry." ) );
        }
    }

    /// <summary>
    /// Updates the user, launcher and main-app markers. The user icon color changes even without
    /// access, but marker text is rewritten only with access; without it, connection checks are
    /// cancelled and the old text stays.
    /// </summary>
    private void RefreshDeveloperStatus()
    {
        if ( _userMarker == null ) return;
        RefreshUserDetails();
        var loggedIn = _user.IsLoggedIn();
        _userMarker.Icon.Foreground = loggedIn ? ModeColors.SignedIn : _theme.FrontGroundColor;
        if ( ! CanAccessDeveloperControls )
        {
            if ( _statusChecksCancellation != null ) StopDeveloperStatusChecks();
            return;
        }
        _userMarker.Text.Inlines.Clear();
        if ( loggedIn )
        {
            _userMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = "User: " + _user.UserName + " — " } );
            _userMarker.Text.Inlines.Add( ModeColors.UserLabel( _user._userMode, _theme.FrontGroundColor ) );
            _userMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = " mode" } );
        }
        else _userMarker.Text.Text = "User: Not logged in";

        _launcherMarker.Text.Inlines.Clear();
        _launcherMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = $"Launcher: {_launcherManager.version} — " } );
        _launcherMarker.Text.Inlines.Add( ModeColors.BuildLabel( _launcherManager.buildMode, _theme.FrontGroundColor ) );
        _launcherMarker.Icon.Foreground = ModeColors.ForBuild( _launcherManager.buildMode, _theme.FrontGroundColor );

        // Main-app details need the engine's tools to be ready. The text names the version the
        // launcher would start automatically and adds a second line when the version picked in the
        // combo is a different one.
        if ( _engine.DeveloperToolsReady )
        {
            var mainApp = _mainAppManager?.GetCurrentMainApp();
            _mainAppMarker.Icon.Foreground = ModeColors.ForBuild(mainApp?.BuildMode ?? BuildMode.NA, _theme.FrontGroundColor);
            _mainAppMarker.Text.Inlines.Clear();
            if ( mainApp == null ) _mainAppMarker.Text.Text = _launcherManager.MainAppName + ": No installed version for the current mode";
            else
            {
                _mainAppMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = $"{_launcherManager.MainAppName}: {mainApp.Version} — " } );
                _mainAppMarker.Text.Inlines.Add( ModeColors.BuildLabel( mainApp.BuildMode, _theme.FrontGroundColor ) );
                _mainAppMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = " (automatic launch)" } );
            }
            var explicitVersion = _mainAppManager?.availableVersions.FirstOrDefault( version => string.Equals( version.executablePath, SelectedDeviceVersionPath, StringComparison.OrdinalIgnoreCase ) );
            if ( explicitVersion is not null && ! string.Equals( explicitVersion.executablePath, mainApp?.executablePath, StringComparison.OrdinalIgnoreCase ) )
            {
                _mainAppMarker.Text.Inlines.Add( new Microsoft.UI.Xaml.Documents.Run { Text = $"\nSelected installed version: {explicitVersion.Version} — " } );
                _mainAppMarker.Text.Inlines.Add( ModeColors.BuildLabel( explicitVersion.BuildMode, _theme.FrontGroundColor ) );
            }
        }
    }

    /// <summary>
    /// Clears the field before cancelling, so the cancelled run's reference checks fail and it
    /// neither reports results nor nulls a newer source.
    /// </summary>
    private void StopDeveloperStatusChecks()
    {
        var source = _statusChecksCancellation;
        _statusChecksCancellation = null;
        source?.Cancel();
    }

    /// <summary>
    /// Checks internet reachability and backend endpoint health for the current environment, with a
    /// fresh cancellation source that replaces any earlier run. Results are applied only while
    /// access, loading, this source and the captured environment are all still current.
    /// </summary>
    private async Task CheckDeveloperConnectionsAsync()
    {
        if ( ! CanAccessDeveloperControls || ! _viewLoaded || ! _engine.DeveloperToolsReady || _backendManager == null ) return;
        StopDeveloperStatusChecks();
        var cancellation = new CancellationTokenSource();
        _statusChecksCancellation = cancellation;
        var environment = _backendManager.Environment;
        var environmentName = environment == ServiceEnvironment.DEV ? "Development" : "Production";

        _internetMarker.Text.Text = "Internet: Checking…";
        _internetMarker.Icon.Foreground = _theme.FrontGroundColor;
        _backendMarker.Text.Text = "Backend — " + environmentName + ": Checking all endpoints…";
        _backendMarker.Icon.Foreground = _theme.FrontGroundColor;
        _endpointMarkers.Children.Clear();

        try
        {
            var internetCheck = _backendManager.IsInternetAvailableAsync(
                ct: cancellation.Token);
            var endpointCheck = _backendManager.CheckEndpointHealthAsync(environment, cancellation.Token);
            await Task.WhenAll(internetCheck, endpointCheck);

            if (!CanAccessDeveloperControls || cancellation.IsCancellationRequested
                || !_viewLoaded || !ReferenceEquals(_statusChecksCancellation, cancellation)
                || _backendManager.Environment != environment)
            {
                return;
            }

            var internetAvailable = await internetCheck;
            _internetMarker.Text.Text = internetAvailable
                ? "Internet: Connected"
                : "Internet: Not confirmed — offline or connectivity probe blocked";
            _internetMarker.Icon.Foreground = internetAvailable ? ModeColors.SignedIn : _theme.ErrorColor;

            var endpoints = await endpointCheck;
            // Backend icon color: no responders is an error, all responding is the accent color,
            // and a partial result is goldenrod. For example, 3/5 is goldenrod, and 0/0 is an
            // error because zero responders is tested first.
            var reachable = endpoints.Count(endpoint => endpoint.Reachable);
            _backendMarker.Text.Text = $"Backend — {environmentName}: {reachable}/{endpoints.Count} responding · {DateTime.Now:HH:mm:ss}";
            _backendMarker.Icon.Foreground = reachable == 0 ? _theme.ErrorColor : reachable == endpoints.Count ? _theme.AccentColor1 : new SolidColorBrush(Microsoft.UI.Colors.Goldenrod);

            foreach (var endpoint in endpoints)
            {
                // Each endpoint gets its own row with a success, restricted or failed icon and
                // color; the tooltip holds its URL.
                var marker = CreateStatusMarker(endpoint.SuccessfulResponse ? "\uE73E" : endpoint.RestrictedResponse ? "\uE946" : "\uE7BA", endpoint.Name + ": " + endpoint.Summary);
                marker.Icon.Foreground = endpoint.SuccessfulResponse ? _theme.AccentColor1 : endpoint.RestrictedResponse ? new SolidColorBrush(Microsoft.UI.Colors.Goldenrod) : _theme.ErrorColor;
                ToolTipService.SetToolTip(marker.Row, endpoint.Url);
                _endpointMarkers.Children.Add(marker.Row);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer refresh replaced this status check.
        }
        catch (Exception)
        {
            // Other failures are reported only when this run is still the current one for the same
            // environment.
            if (CanAccessDeveloperControls && _viewLoaded
                && ReferenceEquals(_statusChecksCancellation, cancellation)
                && _backendManager.Environment == environment)
            {
                _internetMarker.Text.Text = "Internet: Check could not be completed";
                _internetMarker.Icon.Foreground = _theme.ErrorColor;
                _backendMarker.Text.Text = "Backend — " + environmentName + ": Checks could not be completed. Press refresh to retry.";
                _backendMarker.Icon.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Goldenrod);
            }
        }
        finally
        {
            // Clears the field only when no newer run has replaced it; this run's own source is
            // always disposed.
            if (ReferenceEquals(_statusChecksCancellation, cancellation))
            {
                _statusChecksCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Creates the collapsed user-details panel under the user marker and wipes it on unload.
    /// </summary>
    private void AddUserDetails( Panel parent )
    {
        _userDetails = new StackPanel { Spacing = 4, Margin = new Thickness(34, 0, 0, 0), Visibility = Visibility.Collapsed };
        ResetUserDetails();
        parent.Children.Add( _userDetails );
        Unloaded += ( _, _ ) => ResetUserDetails();
    }

    private void ResetUserDetails()
    {
        if ( _userDetails == null ) return;
        _userDetails.Children.Clear();
        _userDetails.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds a fingerprint from subject, token id, session id, expiry in round-trip form,
    /// environment, current mode and maximum mode. A change, or lost access, wipes the details,
    /// which are repopulated only if the section is expanded. A logged-out user gets an empty
    /// fingerprint.
    /// </summary>
    private void RefreshUserDetails()
    {
        var context = _user.IsLoggedIn() ? $"{_user.Subject}|{_user.JwtId}|{_user.SessionId}|{_user.ExpiresAt:o}|{_backendManager?.Environment}|{_user._userMode}|{_user.MaximumAllowedMode}" : "";
        if ( ! CanAccessDeveloperControls || context != _userDetailsContext )
        {
            ResetUserDetails();
            _userDetailsContext = context;
            if ( CanAccessDeveloperControls && _statusExpanded )
            {
                PopulateUserDetails();
                _userDetails.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Blank or whitespace values read "Not available"; the text is selectable so values can be
    /// copied.
    /// </summary>
    private TextBlock CreateUserDetail( string name, string value ) => new TextBlock
    {
        Text = name + ": " + (string.IsNullOrWhiteSpace(value) ? "Not available" : value),
        FontSize = Math.Min(_theme.BaseFontSize, 12), FontFamily = _theme.FontFamily, Foreground = _theme.FrontGroundColor,
        TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true
    };

    /// <summary>
    /// Lists the user's claims and roles but skips the AccessToken and RefreshToken entries. Tokens
    /// and the raw response appear only through the reveal toggle below.
    /// </summary>
    private void PopulateUserDetails()
    {
        _userDetails.Children.Clear();
        foreach (var (name, value) in _user.GetUserDetails())
        {
            if (name is "AccessToken" or "RefreshToken") continue;
            _userDetails.Children.Add(CreateUserDetail(name, value));
        }
        _userDetails.Children.Add(CreateUserDetail("First name", _user.FirstName));
        _userDetails.Children.Add(CreateUserDetail("Last name", _user.LastName));
        _userDetails.Children.Add(CreateUserDetail("Email verified", _user.EmailVerified.ToString()));
        _userDetails.Children.Add(CreateUserDetail("Current mode", _user._userMode.ToString()));
        _userDetails.Children.Add(CreateUserDetail("Maximum mode", _user.MaximumAllowedMode.ToString()));
        _userDetails.Children.Add(CreateUserDetail("Can change mode", _user.CanChangeMode.ToString()));
        _userDetails.Children.Add(CreateUserDetail("Service environment", _backendManager?.Environment.ToString() ?? ""));
        _userDetails.Children.Add(CreateUserDetail("Scopes", string.Join(", ", _user.Scopes)));
        _userDetails.Children.Add(CreateUserDetail("Realm roles", string.Join(", ", _user.RealmRoles)));
        _userDetails.Children.Add(CreateUserDetail("Client roles", string.Join("; ", _user.ClientRoles.Select(role => role.Key + ": " + string.Join(", ", role.Value)))));
        _userDetails.Children.Add(CreateUserDetail("Sensitive data", "Tokens grant account access. Reveal only in a private session."));

        var secrets = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed };
        var reveal = new Button
        {
            Content = "Reveal tokens and raw response", FontSize = 12,
            Padding = new Thickness(6, 3, 6, 3), HorizontalAlignment = HorizontalAlignment.Left
        };
        // Access is re-checked at click time; without it the whole details panel is wiped. Secret
        // rows are created each time they are shown and removed when hidden, so their text is not
        // kept in the tree while collapsed.
        reveal.Click += (_, _) =>
        {
            if (!CanAccessDeveloperControls) { ResetUserDetails(); return; }
            var showing = secrets.Visibility == Visibility.Visible;
            secrets.Children.Clear();
            if (!showing)
            {
                secrets.Children.Add(CreateUserDetail("Access token", _user.AccessToken));
                secrets.Children.Add(CreateUserDetail("Refresh token", _user.RefreshToken));
                secrets.Children.Add(CreateUserDetail("Raw authentication response", _user.ResponsePayload));
            }
            secrets.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
            reveal.Content = showing ? "Reveal tokens and raw response" : "Hide tokens and raw response";
        };
        _userDetails.Children.Add(reveal);
        _userDetails.Children.Add(secrets);
    }

    /// <summary>
    /// Caps developer text at 13; for example, a base size of 15 gives 13, and a base size of 11
    /// stays 11.
    /// </summary>
    private double DeveloperFontSize => Math.Min(_theme.BaseFontSize, 13);

    /// <summary>
    /// Recursively tightens a layout tree: top and bottom margins capped at 4, text at
    /// DeveloperFontSize, icons at 18, control min height at 28 and vertical padding at 3. Button
    /// heights above 30 and up to 40 become 30: 40 or 32 become 30, while 28 and 48 are left alone.
    /// An unset height is NaN, so both comparisons fail and it is untouched.
    /// </summary>
    private void CompactDeveloperLayout(UIElement element)
    {
        if (element is FrameworkElement framework)
        {
            var margin = framework.Margin;
            framework.Margin = new Thickness(margin.Left, Math.Min(margin.Top, 4), margin.Right, Math.Min(margin.Bottom, 4));
        }

        if (element is TextBlock text)
        {
            text.FontSize = Math.Min(text.FontSize, DeveloperFontSize);
        }
        if (element is FontIcon icon) icon.FontSize = Math.Min(icon.FontSize, 18);
        if (element is Control control)
        {
            control.FontSize = Math.Min(control.FontSize, DeveloperFontSize);
            control.MinHeight = Math.Min(control.MinHeight, 28);
            if (control.Height > DeveloperInputHeight && control.Height <= 40) control.Height = DeveloperInputHeight;
            var padding = control.Padding;
            control.Padding = new Thickness(padding.Left, Math.Min(padding.Top, 3), padding.Right, Math.Min(padding.Bottom, 3));
            // Text inputs and combos get a fixed minimum height and 3-pixel vertical padding based
            // on their original padding, and the theme minimum-height resources are overridden so
            // the control templates honor it.
            if (control is TextBox or PasswordBox or ComboBox)
            {
                control.MinHeight = DeveloperInputHeight;
                control.Padding = new Thickness(padding.Left, 3, padding.Right, 3);
                control.Resources["TextControlThemeMinHeight"] = DeveloperInputHeight;
                control.Resources["ComboBoxThemeMinHeight"] = DeveloperInputHeight;
            }
        }
        // Combo headers are compacted only when they are elements; plain string headers are
        // skipped.
        if (element is ComboBox comboBox && comboBox.Header is UIElement header) CompactDeveloperLayout(header);
        if (element is StackPanel stackPanel) stackPanel.Spacing = Math.Min(stackPanel.Spacing, 6);
        // Panels recurse into their children; otherwise a border's child or a content control's
        // element content is compacted.
        if (element is Panel panel)
            foreach (var child in panel.Children) CompactDeveloperLayout(child);
        else if (element is Border border && border.Child != null) CompactDeveloperLayout(border.Child);
        else if (element is ContentControl content && content.Content is UIElement inner) CompactDeveloperLayout(inner);
    }
}
