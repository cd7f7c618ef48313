using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinRT;
using WinRT.Interop;
using System;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using System.Collections.Generic;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;

namespace Bravitra.UIFramework
{
    /// <summary>
    /// Abstract base class that wires up a Microsoft.UI.Xaml.Window with layered background, content and overlay areas.
    /// Subclasses must implement RegisterViews() to add their views.
    /// </summary>
    public abstract class StarWindow : Microsoft.UI.Xaml.Window
    {
        private MicaController _micaController;
        private SystemBackdropConfiguration _backdropConfig;

        private Grid _root = null;
        private Grid _backgroundLayer = null;           // Images/Video/Lottie (fall-through)
        private Rectangle _backgroundTint = null;     // Animated tint overlay (fall-through)

        private ContentPresenter _contentHost = null;

        private Grid _overlayLayer = null;              // Lightbox/dialogs (click-through except children)
        private Grid? _modalScrim;                      // Dims UI; blocks input while modal open
        private int _modalScrimRefCount = 0;

        private bool _isClosing;

        // Single shared cache for the app
        private readonly Dictionary<string, Func<UIElement>> _viewFactories = new();
        private readonly Dictionary<string, UIElement> _viewCache = new();

        protected StarTheme Theme { get; private set; }

        // Win32 constants
        private const int WS_THICKFRAME = 0x00040000;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_SYSMENU = 0x00080000;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_FRAMECHANGED = 0x0020;

        // Subclasses implement to register all their views
        protected abstract void RegisterViews();

        /// <summary>
        /// Construction order matters: the root must exist before the theme is applied to it, and
        /// Content must be set before Activate().
        /// </summary>
        protected StarWindow(StarTheme? theme = null)
        {
            Theme = theme ?? new StarTheme();

            BuildRoot();
            ApplyTheme();
            TrySetMicaBackdrop();
            ApplyWindowPresenter();

            this.Content = _root;          // must set before Activate()
            this.Activate();

            ApplyDpiAwareFontSize();       // after Activate() so XamlRoot is live

            // _backdropConfig is null when Mica is unsupported or failed to attach, so this
            // handler then does nothing.
            this.Activated += (s, e) =>
            {
                if (_backdropConfig != null)
                    _backdropConfig.IsInputActive = (e.WindowActivationState != WindowActivationState.Deactivated);
            };

            this.Closed += (s, e) =>
            {
                _micaController?.Dispose();
                _micaController = null;
                _backdropConfig = null;
            };

            // This is called from the base constructor, so it runs before the subclass constructor
            // body. Anything that body assigns is not yet set when views are registered.
            RegisterViews();               // subclass populates the cache

            this.Closed += (_, __) => _isClosing = true;
        }

        // Convenience for subclasses
        public Button CreateButton(StarButtonKind kind, string text, bool highlightOnHover = false, Action<Button>? customize = null) => StarComponentFactory.CreateButton(Theme, kind, text, highlightOnHover, customize);

        protected void SetClosing(bool closing)
        {
            _isClosing = closing;
        }

        protected bool IsClosing() { return _isClosing; }

        /// <summary>
        /// On the UI thread the action runs inline and any exception is thrown straight to the
        /// caller. From another thread the action is queued, and its exception comes back through
        /// the returned task instead. If the dispatcher refuses the work item (it has shut down),
        /// the task is cancelled instead of hanging.
        /// </summary>
        protected Task RunOnUIAsync(Action action)
        {
            if (DispatcherQueue.HasThreadAccess)
            {
                action();
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource();
            if (!DispatcherQueue.TryEnqueue(() =>
            {
                try { action(); tcs.SetResult(); }
                catch (Exception ex) { tcs.SetException(ex); }
            })) tcs.SetCanceled();
            return tcs.Task;
        }

        public void RegisterView(string key, Func<UIElement> factory)
        {
            // A duplicate key replaces the factory, but an element already built for that key
            // stays in _viewCache and keeps being reused.
            _viewFactories[key] = factory;
        }

        public async Task SetView(string key, int fadeMs = 250)
        {
            // An unregistered key is ignored, and the current content stays as it is.
            if (!_viewFactories.TryGetValue(key, out var factory)) return;

            // Each factory runs at most once per key. Later calls reuse the same element instance,
            // so its state survives view switches.
            if (!_viewCache.TryGetValue(key, out var element))
            {
                element = factory();
                _viewCache[key] = element;
            }

            // Fade out current content
            if (_contentHost.Content is UIElement old) await FadeOut(old, fadeMs);

            // The old element is swapped out only after its fade delay has elapsed, so the two
            // views never share the host.
            _contentHost.Content = element;
            await FadeIn(element, fadeMs);
        }

        public void SetTint(Windows.UI.Color color, double opacity)
        {
            // This replaces the theme gradient set in BuildRoot with a solid colour, and moves the
            // tint above the background layer so that an opaque background cannot hide it.
            _backgroundTint.Fill = new SolidColorBrush(color);
            _backgroundTint.Opacity = opacity;
            _root.Children.Move((uint)_root.Children.IndexOf(_backgroundTint), 1);
        }

        protected void SetBackground(UIElement background)
        {
            // The background layer holds only one child at a time.
            _backgroundLayer.Children.Clear();
            _backgroundLayer.Children.Add(background);
        }

        protected Grid GetOverlayLayer() => _overlayLayer;
        protected ContentPresenter GetContentHost() => _contentHost;

        private void BuildRoot()
        {
            // Children added later draw above earlier ones. The order is: tint, then background
            // layer, then content host, then overlay. SetTint swaps tint and background layer.
            _root = new Grid {UseLayoutRounding = true };
            _root.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));

            // Tint — fall-through
            _backgroundTint = new Rectangle
            {
                Fill = MakeGradient(Theme.TintColorStart, Theme.TintColorMiddle, Theme.TintColorEnd),
                Opacity = 0.7,
                IsHitTestVisible = false
            };
            _root.Children.Add(_backgroundTint);

            // Background layer — fall-through
            _backgroundLayer = new Grid();
            _root.Children.Add(_backgroundLayer);

            // Content host — BELOW overlay, ABOVE background
            _contentHost = new ContentPresenter();
            _root.Children.Add(_contentHost);

            // Overlay layer — TOP; no background; let pointer go to children
            _overlayLayer = new Grid
            {
                IsHitTestVisible = false
            };
            // The overlay starts with hit testing off. ShowModalOverlayAsync switches it on when
            // the scrim is first created.
            _root.Children.Add(_overlayLayer);
        }

        private void ApplyDpiAwareFontSize()
        {
            // Nothing special needed for WinUI Content dialogs — but keep the hook.
        }

        private void ApplyTheme()
        {
            _root.RequestedTheme = Theme.ElementTheme;
            _root.Resources["ContentControlThemeFontFamily"] = Theme.FontFamily;
            _root.Resources["ContentControlThemeFontSize"] = Theme.BaseFontSize;
        }

        private void TrySetMicaBackdrop()
        {
            // When Mica is unsupported, both _micaController and _backdropConfig stay null.
            if (!MicaController.IsSupported())
                return;

            _backdropConfig = new SystemBackdropConfiguration
            {
                IsInputActive = true,
                Theme = Theme.BackdropTheme // keep Mica theme consistent with app theme
            };

            _micaController = new MicaController
            {
                Kind = Theme.MicaKind
            };

            try
            {
                _micaController.AddSystemBackdropTarget(this.As<ICompositionSupportsSystemBackdrop>());
                _micaController.SetSystemBackdropConfiguration(_backdropConfig);
            }
            catch
            {
                // Both fields are reset on failure so the Activated and Closed handlers treat the
                // window as having no backdrop.
                _micaController?.Dispose();
                _micaController = null;
                _backdropConfig = null;
            }
        }

        private void ApplyWindowPresenter()
        {
            try
            {
                var hwnd = WindowNative.GetWindowHandle(this);
                var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
                var appWindow = AppWindow.GetFromWindowId(windowId);
                if (appWindow is null) return;

                // AppWindow sizes are in physical pixels, so the theme's width and height are not
                // scaled for DPI here.
                appWindow.Resize(new SizeInt32(Theme.WindowWidth, Theme.WindowHeight));
                if (Theme.CenterOnLaunch)
                {
                    var da = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
                    // For example, a 1920-wide work area at X 0 with a 1280-wide window gives x =
                    // (1920 - 1280) / 2 = 320. The work area's own X and Y offsets are added, so a
                    // left or top taskbar is not covered.
                    int x = da.WorkArea.X + (da.WorkArea.Width - Theme.WindowWidth) / 2;
                    int y = da.WorkArea.Y + (da.WorkArea.Height - Theme.WindowHeight) / 2;
                    appWindow.Move(new PointInt32(x, y));
                }

                if (appWindow.Presenter is OverlappedPresenter presenter)
                {
                    presenter.IsResizable = false;
                }

                // Title bar settings have their own try block, so a failure here does not undo the
                // resize and move above.
                try
                {
                    appWindow.TitleBar.ExtendsContentIntoTitleBar = Theme.HideTitleBar;
                    appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;

                    appWindow.TitleBar.ButtonForegroundColor = Microsoft.UI.Colors.Transparent;
                    appWindow.TitleBar.BackgroundColor = Microsoft.UI.Colors.Transparent;
                    appWindow.TitleBar.InactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                    appWindow.TitleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
                    appWindow.TitleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
                }
                catch { }
            }
            catch { /* ignore */ }
        }

        protected void ForceSystemTitleBarVisible(bool resizable = true)
        {
            try
            {
                var hwnd = WindowNative.GetWindowHandle(this);
                var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
                var appWindow = AppWindow.GetFromWindowId(windowId);
                if (appWindow is null) return;

                // Let the system draw the title bar (don’t extend client content into it)
                appWindow.TitleBar.ExtendsContentIntoTitleBar = false;
                appWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;

                // Title bar icons visible regardless of app theme
                // Pick a color that stays legible on light or dark
                Windows.UI.Color icon = (Theme.ElementTheme == ElementTheme.Dark) ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;

                var tb = appWindow.TitleBar;
                // This handles caption area text/icon (back, etc.)
                tb.ForegroundColor = icon;
                tb.InactiveForegroundColor = icon;
                // These handle caption buttons (min/max/close) color states
                tb.ButtonForegroundColor = icon;
                tb.ButtonHoverForegroundColor = icon;
                tb.ButtonPressedForegroundColor = icon;

                // Optional: ensure background isn’t transparent so buttons have a surface
                tb.BackgroundColor = null;
                tb.InactiveBackgroundColor = null;
                tb.ButtonBackgroundColor = null;
                tb.ButtonInactiveBackgroundColor = null;
                tb.ButtonHoverBackgroundColor = null;
                tb.ButtonPressedBackgroundColor = null;

                // For the OverlappedPresenter path: force “normal” chrome
                var desktopPresenter = appWindow.Presenter as OverlappedPresenter;
                // Other presenter kinds, such as full screen or compact overlay, are switched back
                // to Overlapped so the border and title bar settings below can take effect.
                if (desktopPresenter is null)
                {
                    appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
                    desktopPresenter = appWindow.Presenter as OverlappedPresenter;
                }

                if (desktopPresenter is not null)
                {
                    desktopPresenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: true);
                    desktopPresenter.IsResizable = resizable;
                    desktopPresenter.IsMaximizable = true;
                    desktopPresenter.IsMinimizable = true;
                }
            }
            catch { /* no-op */ }
        }

        // Optional Win32 fallback (not used by default)
        private static void MakeWindowNonResizable(IntPtr hwnd)
        {
            try
            {
                var style = GetWindowLong(hwnd, -16); // GWL_STYLE
                style &= ~WS_THICKFRAME;
                style &= ~WS_MAXIMIZEBOX;
                style &= ~WS_MINIMIZEBOX;
                // Keep system menu? If you want no max/min buttons, remove WS_SYSMENU too:
                style &= ~WS_SYSMENU;
                SetWindowLong(hwnd, -16, style);
                // SWP_FRAMECHANGED makes the window recompute its frame after the style change.
                // The other flags keep its size, position and z-order as they are.
                SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
            }
            catch { }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        // ---- Shared helpers ----

        public static LinearGradientBrush MakeGradient(Windows.UI.Color TintColorStart, Windows.UI.Color TintColorMiddle, Windows.UI.Color TintColorEnd)
        {
            // The stops are reversed relative to the parameter names: TintColorEnd is at the top
            // (offset 0) and TintColorStart is at the bottom (offset 1).
            return new LinearGradientBrush
            {
                StartPoint = new Windows.Foundation.Point(0, 0),
                EndPoint = new Windows.Foundation.Point(0, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop { Color = TintColorEnd, Offset = 0 },
                    new GradientStop { Color = TintColorMiddle, Offset = 0.5 },
                    new GradientStop { Color = TintColorStart, Offset = 1 }
                }
            };
        }

        public static Task FadeIn(UIElement element, int ms = 300)
        {
            // Opacity is reset to 0 first, so a fade-in always starts from fully transparent, even
            // if the element was already visible.
            element.Opacity = 0;
            element.Visibility = Visibility.Visible;

            var anim = new DoubleAnimation { To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(ms)) };
            var sb = new Storyboard();
            sb.Children.Add(anim);
            Storyboard.SetTarget(anim, element);
            Storyboard.SetTargetProperty(anim, nameof(UIElement.Opacity));
            sb.Begin();
            // The returned task completes after a delay of the same length. It is not tied to the
            // storyboard's Completed event.
            return Task.Delay(ms);
        }

        public static Task FadeOut(UIElement element, int ms = 300)
        {
            // This only animates Opacity. Visibility is left as is, so the element still takes
            // layout space.
            var anim = new DoubleAnimation { To = 0, Duration = new Duration(TimeSpan.FromMilliseconds(ms)) };
            var sb = new Storyboard();
            sb.Children.Add(anim);
            Storyboard.SetTarget(anim, element);
            Storyboard.SetTargetProperty(anim, nameof(UIElement.Opacity));
            sb.Begin();
            return Task.Delay(ms);
        }

        public async Task ShowModalOverlayAsync(bool show, double opacity = 0.35, bool useBlur = true, int fadeMs = 160)
        {
            var overlayHost = GetOverlayLayer(); // your top-level overlay area

            // Lazy-create the scrim once
            if (_modalScrim == null)
            {
                _modalScrim = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    IsHitTestVisible = true // <-- BLOCK CLICKS
                };

                // placement order is up to you; both are over background.
                // If you want it BELOW dialogs, insert before overlay content.
                overlayHost.IsHitTestVisible = true;
                // opacity is expected to be between 0 and 1. For example, 0.35 gives alpha
                // (byte)(0.35 * 255) = 89.
                _modalScrim.Background = useBlur ? CreateAcrylicScrimBrush(opacity, forceSolidFallback: false) : new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(opacity * 255), 0, 0, 0));
                _modalScrim.Opacity = 0; // start transparent

                // Index 0 puts the scrim beneath any dialogs already in the overlay.
                overlayHost.Children.Insert(0, _modalScrim); // bottom of overlay stack
            }
            else
            {
                // The brush is rebuilt on every call, including calls that only change the
                // reference count.
                if (useBlur)
                {
                    _modalScrim.Background = CreateAcrylicScrimBrush(opacity, false);
                }
                else
                {
                    _modalScrim.Background = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(opacity * 255), 0, 0, 0));
                }
            }

            if (show)
            {
                // Nested modals share one scrim. Only the first show fades it in, and only the
                // last hide fades it out.
                _modalScrimRefCount++;
                if (_modalScrimRefCount == 1)
                {
                    _modalScrim.Visibility = Visibility.Visible;
                    await FadeToAsync(_modalScrim, 1, fadeMs);
                }
            }
            else
            {
                // Extra hide calls are clamped at zero, so they cannot drive the count negative.
                if (_modalScrimRefCount > 0) _modalScrimRefCount--;
                if (_modalScrimRefCount == 0)
                {
                    await FadeToAsync(_modalScrim, 0, fadeMs);
                    _modalScrim.Visibility = Visibility.Collapsed;
                }
            }
        }

        private static Brush CreateAcrylicScrimBrush(double tintOpacity, bool forceSolidFallback)
        {
            var brush = new AcrylicBrush
            {
                TintColor = Windows.UI.Color.FromArgb(255, 0, 0, 0), // scrim tint
                TintOpacity = tintOpacity,
                TintLuminosityOpacity = 0,
                FallbackColor = Windows.UI.Color.FromArgb((byte)(tintOpacity * 255), 0, 0, 0)
            };

            // If you ever want to *force* the fallback (no blur), use this:
            brush.AlwaysUseFallback = forceSolidFallback;
            return brush;
        }

        private static Brush CreateBlurScrimBrush(double tintOpacity)
        {
            // Use Acrylic with blur *in-window*; Luminosity would sample outside, Acrylic is what we want.
            var brush = new AcrylicBrush
            {
                TintColor = Windows.UI.Color.FromArgb(255, 0, 0, 0),
                TintOpacity = tintOpacity,
                TintLuminosityOpacity = 0,
                FallbackColor = Windows.UI.Color.FromArgb((byte)(tintOpacity * 255), 0, 0, 0)
            };
            return brush;
        }

        private Task FadeToAsync(UIElement element, double to, int ms)
        {
            // Use your existing FadeIn/FadeOut but generalize:
            if (to <= 0.001) return FadeOut(element, ms);
            if (to >= 0.999) return FadeIn(element, ms);

            var anim = new DoubleAnimation { To = to, Duration = new Duration(TimeSpan.FromMilliseconds(ms)) };
            var sb = new Storyboard();
            sb.Children.Add(anim);
            Storyboard.SetTarget(anim, element);
            Storyboard.SetTargetProperty(anim, nameof(UIElement.Opacity));
            sb.Begin();
            return Task.Delay(ms);
        }

        protected static UIElement MakeHairlineSeparator(double opacity = 0.28, double vMargin = 8)
        {
            return new Border
            {
                Height = 1,
                Margin = new Thickness(0, vMargin, 0, vMargin),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x40, 255, 255, 255)),
                Opacity = opacity
            };
        }

        protected async Task<DialogResult> ShowDialogInternalAsync(string title, string message, DialogButtons buttons, DialogResult defaultButton, bool isError, DialogIconOptions icon)
        {
            var _theme = Theme.CloneForDialog(640, 360);  // clone theme with new start size for dialogs
            var dlg = new StarDialogWindow(_theme, this, title, message, buttons, defaultButton, isError, false, icon, null);
            var result = await dlg.ShowAsync().ConfigureAwait(true); // stay on UI thread
            return result;
        }

        protected async Task<DialogResult> ShowDialogInternalAsync(string title, string message, DialogButtons buttons, DialogResult defaultButton, bool isError, DialogIconOptions icon, DialogContentSpec content)
        {
            var _theme = Theme.CloneForDialog(640, 360);  // clone theme with new start size for dialogs
            var dlg = new StarDialogWindow(_theme, this, title, message, buttons, defaultButton, isError, false, icon, content);
            var result = await dlg.ShowAsync().ConfigureAwait(true); // stay on UI thread
            return result;
        }
    }
}
