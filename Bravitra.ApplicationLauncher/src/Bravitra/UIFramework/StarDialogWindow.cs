/*
 * Builds and runs a borderless message dialog window. The constructor assembles a card with a
 * title, a message, an optional scrolling body and a button row, wires the keyboard and close
 * handling, and makes the window owned by its owner window, disabling that owner in modal use.
 * Buttons, Enter, Escape or the owner closing write the choice into _result. The Closed handler
 * turns that into the result of the task ShowAsync returns, using a fallback derived from the
 * button set when nothing was chosen. Sizing happens once, on the root grid's first Loaded event:
 * the card is measured, clamped, converted to pixels and centered over the owner or a display.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Bravitra.Console.WinUI;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace Bravitra.UIFramework
{
    /// <summary>
    /// Dialog window whose answer is read through ShowAsync; all of its layout is built in the
    /// constructor, and nothing goes through RegisterViews.
    /// </summary>
    public sealed class StarDialogWindow : StarWindow
    {
        /// <summary>
        /// Index for SetWindowLongPtr that, in Win32, replaces a top-level window's owner;
        /// ConfigureDialogWindowChrome uses it to make the dialog an owned window of its StarWindow
        /// owner.
        /// </summary>
        private const int GWLP_HWNDPARENT = -8;

        /// <summary>
        /// Turns mouse and keyboard input to a native window off or on; it blocks the owner while a
        /// modal dialog is open, and a Closed handler restores it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnableWindow", ExactSpelling = true, SetLastError = true)]
        private static extern bool EnableWindow(IntPtr hWnd, bool bEnable);

        /// <summary>
        /// Writes a pointer-sized window attribute; in this class it is called only with
        /// GWLP_HWNDPARENT.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);


        /// <summary>
        /// Set by BuildButtons for whichever buttons the chosen DialogButtons value creates, and
        /// left null for the rest; the confirmation gating and the Enter handler look buttons up
        /// here.
        /// </summary>
        private Button _ok = null, _cancel = null, _yes = null, _no = null;
        private Grid? _card;
        /// <summary>
        /// Kept so BuildButtons can read label overrides and ResizeWindowToContent can pick the
        /// readable size limits.
        /// </summary>
        private readonly DialogContentSpec? _contentSpec;
        private ContentPresenter? _bodyHost;               // holds readable/custom content
        /// <summary>
        /// Completed once from the Closed handler; TrySetResult keeps a second completion attempt
        /// from throwing.
        /// </summary>
        private readonly TaskCompletionSource<DialogResult> _tcs = new();
        private readonly Grid _rootGrid;
        /// <summary>
        /// Stays None until a button click, Enter, Escape or the owner closing sets it; the Closed
        /// handler replaces None with a fallback from the button set.
        /// </summary>
        private DialogResult _result = DialogResult.None;
        private StarWindow? _owner;
        private StarTheme _theme;
        /// <summary>
        /// Modeless dialogs skip the owner overlay, leave the owner enabled and are not
        /// always-on-top.
        /// </summary>
        private readonly bool _modeless;

        public StarDialogWindow(
            StarTheme dialogTheme,
            StarWindow owner,                     // not null for modal parenting
            string title,
            string message,
            DialogButtons buttons,
            DialogResult defaultButton,
            bool isError,
            bool modeless = false,
            DialogIconOptions? icon = null,
            DialogContentSpec? content = null) : base(dialogTheme)

        {
            _theme = dialogTheme;
            // ScaleFactor multiplies most DIP sizes below (corner radius, padding, spacing, the
            // buttons' top margin), while some margins, such as the message's 14/20 and the
            // buttons' 24 bottom, stay unscaled.
            double scale = _theme.ScaleFactor;
            _modeless = modeless;
            // Stored for OnFirstLoaded, which centers the resized window over this owner.
            _owner = owner;

            // window background = full-screen overlay layer
            _rootGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            // Hooked before BuildButtons, so the default button's focus comes after the root's.
            _rootGrid.Loaded += OnFirstLoaded;

            // “card” holding the dialog rows
            _card = new Grid
            {
                Background = null,
                CornerRadius = new CornerRadius(12 * scale),
                Padding = new Thickness(20 * scale),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            // Assigned before any BuildButtons call, because BuildButtons reads ButtonText from
            // it.
            _contentSpec = content;

            // Only an explicit true tints the window; the tint uses the theme's first accent
            // colour when that is a solid brush, otherwise white, at 0.25 either way.
            if (content?.FlattenBackdrop == true)
            {
                if (Theme.AccentColor1 is SolidColorBrush solid1)
                    SetTint(solid1.Color, 0.25);
                else
                    SetTint(Colors.White, 0.25);
            }

            // Row 2 is the only star row, so when the window is taller than the content, the body
            // takes the extra height and the button rows stay at the bottom.
            _card.RowDefinitions.Clear();
            _card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // icon + title
            _card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // message (wraps)
            _card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });    // middle body
            _card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons (or confirmation checkbox)
            _card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // buttons when a confirmation checkbox is shown

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 * _theme.ScaleFactor, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20 * _theme.ScaleFactor) };

            // The icon sits left of the title in the centred header row and is added only when the
            // helper yields an element.
            if (BuildHeaderIcon(icon, isError) is UIElement iconElem)
                titleRow.Children.Add(iconElem);

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = _theme.Header1FontSize,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };
            titleRow.Children.Add(titleText);
            Grid.SetRow(titleRow, 0);
            _card.Children.Add(titleRow);

            // The subtitle replaces the message only for Readable content; for any other kind, a
            // Subtitle is ignored and the message is shown.
            var messageText = new TextBlock
            {
                // If content exists and has a Subtitle, use it; otherwise keep `message`.
                Text = (content?.Kind == DialogKind.Readable && !string.IsNullOrWhiteSpace(content.Subtitle))
                        ? content.Subtitle!
                        : message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 20), //margin between title message
                FontSize = _theme.BaseFontSize,
                FontFamily = _theme.FontFamily,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(messageText, 1);
            _card.Children.Add(messageText);
            // middle content row host (custom or readable or nothing)
            _bodyHost = new ContentPresenter { Visibility = Visibility.Collapsed };


            // The body host sits in row 2 even when empty; while Collapsed it takes no space,
            // which is the case when no spec is given or BuildBody returns null.
            Grid.SetRow(_bodyHost, 2);
            _card.Children.Add(_bodyHost);

            // Build readable/custom body up-front
            if (content != null)
            {
                // BuildBody returns null when there is nothing to show, which leaves the host
                // collapsed.
                var body = BuildBody(content);
                if (body != null)
                {
                    _bodyHost.Content = body;
                    _bodyHost.Visibility = Visibility.Visible;
                }
            }

            // With a confirmation checkbox, the checkbox takes row 3 and the buttons move to row
            // 4; the action button starts disabled and follows the checkbox's checked state.
            if (content is { RequireConfirmation: true })
            {
                // -- CheckBox + explicit right alignment
                var checkBox = new CheckBox
                {
                    // don’t stretch the checkbox; right-align via panel + element
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                checkBox.Content = content.ConfirmationText;
                checkBox.Margin = new Thickness(0, 14, 0, 14);  //this is the margin around the checkbox

                Grid.SetRow(checkBox, 3);
                _card.Children.Add(checkBox);

                // Buttons must be built before the target lookup, since BuildButtons is what fills
                // _yes and _ok.
                var btns = BuildButtons(buttons, defaultButton);

                // For YesNoCancel, Yes is gated while No and Cancel stay usable; for OKCancel, OK
                // is gated and Cancel stays usable.
                Button? target = null;
                if (_yes != null)       // when Yes is present, it IS the real action – not OK
                    target = _yes;
                else if (_ok != null)   // fallback for OK-only uses
                    target = _ok;

                // Reached when the button set creates neither Yes nor OK, for example a
                // DialogButtons value that BuildButtons has no case for, which yields an empty
                // row.
                if (target == null)
                    throw new InvalidOperationException("No button found to be the YES or OK functionality.");

                // When the gated button is also the default button, Enter does nothing until the
                // box is ticked, because the key handler checks IsEnabled.
                target.IsEnabled = false;

                // ButtonsTopMarginDip is not consulted on this path; the gap above the buttons is
                // always 24 scaled DIP.
                btns.Margin = new Thickness(0, 24 * scale, 0, 24);  //band of background color above buttons
                Grid.SetRow(btns, 4);
                _card.Children.Add(btns);

                checkBox.Checked += (s, e) => target.IsEnabled = true;
                checkBox.Unchecked += (s, e) => target.IsEnabled = false;
            }
            else
            {
                // A non-negative ButtonsTopMarginDip replaces the default 24 DIP top gap and is
                // multiplied by the theme scale, so 10 at scale 1.5 gives 15 DIP; a null or
                // negative value falls through to the default.
                var topMargin = content?.ButtonsTopMarginDip;
                if (topMargin.HasValue && topMargin.Value >= 0)
                {
                    var btnsWithCustomMargin = BuildButtons(buttons, defaultButton);
                    btnsWithCustomMargin.Margin = new Thickness(0, topMargin.Value * scale, 0, 24);
                    Grid.SetRow(btnsWithCustomMargin, 3);
                    _card.Children.Add(btnsWithCustomMargin);
                }
                else
                {
                    var btnsDefault = BuildButtons(buttons, defaultButton);
                    btnsDefault.Margin = new Thickness(0, 24 * scale, 0, 24);
                    Grid.SetRow(btnsDefault, 3);
                    _card.Children.Add(btnsDefault);
                }

            }

            // just the card (no centering triple)
            _rootGrid.Children.Add(_card);

            // Attached to the root grid, so it sees key presses that bubble up from whichever
            // element inside the dialog has focus.
            _rootGrid.KeyDown += (s, e) =>
            {
                // Enter acts only when the default button exists and is enabled (not waiting for
                // the confirmation tick). Escape always yields Cancel, even for OK-only or YesNo dialogs.
                var defaultBtn = defaultButton switch { DialogResult.OK => _ok, DialogResult.Cancel => _cancel, DialogResult.Yes => _yes, DialogResult.No => _no, _ => null };
                // The default button is looked up on every key press, so its current IsEnabled is
                // used; a defaultButton with no created button, such as None, or Cancel in a YesNo
                // dialog, leaves Enter inactive. Enter sets the result directly rather than
                // raising the button's Click.
                if (e.Key == VirtualKey.Enter && defaultBtn?.IsEnabled == true)
                {
                    _result = defaultButton;
                    Close();
                    e.Handled = true;
                }
                else if (e.Key == VirtualKey.Escape)
                {
                    _result = DialogResult.Cancel;
                    Close();
                    e.Handled = true;
                }
            };

            // Lets the root grid take the programmatic focus that OnFirstLoaded gives it.
            _rootGrid.IsTabStop = true;
            // The root grid becomes the content of the host supplied by the StarWindow base.
            GetContentHost().Content = _rootGrid;

            // Called in the constructor, so ownership, owner disabling and a first centering
            // happen before ShowAsync; it also registers its own Closed handler before the ones
            // added below.
            ConfigureDialogWindowChrome(owner);

            // MODAL via native owner + EnableWindow semantics
            if (!_modeless && owner is not null)
            {
                // Dim the owner while the dialog is up.
                owner.ShowModalOverlayAsync(show: true, opacity: 0.50, useBlur: false, fadeMs: 160);

                // On close, remove the owner’s dimming layer
                Closed += async (_, __) =>
                {
                    // The show call above is not awaited, so construction does not wait for its
                    // 160 ms fade; the hide is awaited inside this async Closed handler instead.
                    await owner.ShowModalOverlayAsync(false, 0.35, useBlur: true, fadeMs: 160);
                };
            }

            // Fills in a result when none was chosen: closing an OK dialog yields OK, OKCancel or
            // YesNoCancel yields Cancel, YesNo yields No, and YesOnly yields None. It then
            // completes the task returned by ShowAsync. An owner close arrives here as Cancel,
            // because OnClosed sets it first.
            Closed += (s, e) =>
            {
                if (_result == DialogResult.None)
                    _result = buttons switch
                    {
                        DialogButtons.OK => DialogResult.OK,
                        DialogButtons.OKCancel => DialogResult.Cancel,
                        DialogButtons.YesNo => DialogResult.No,
                        DialogButtons.YesNoCancel => DialogResult.Cancel,
                        _ => DialogResult.None
                    };

                _tcs.TrySetResult(_result);
            };
        }

        /// <summary>
        /// Same dialog without a content spec: plain message, no body, default button margin and
        /// the non-readable size limits.
        /// </summary>
        public StarDialogWindow(
            StarTheme dialogTheme,
            StarWindow owner,
            string title,
            string message,
            DialogButtons buttons,
            DialogResult defaultButton,
            bool isError,
            bool modeless = false,
            DialogIconOptions? icon = null)
            : this(dialogTheme, owner, title, message, buttons, defaultButton, isError, modeless, icon, (DialogContentSpec?)null)
        {
        }

        /// <summary>
        /// Returns CustomBody as is whenever it is set, whatever the kind. Otherwise it builds a
        /// bordered, scrolling read area, or returns null when the spec is not Readable and has
        /// neither bullets nor long text.
        /// </summary>
        private UIElement? BuildBody(DialogContentSpec spec)
        {
            // Full custom element provided by us
            if (spec.CustomBody is UIElement ub)
                return ub;

            // MoveNext on a fresh enumerator tests for at least one item without counting; the
            // loop below enumerates Bullets again, so it needs an enumerable that can be walked
            // twice.
            var hasBullets = spec.Bullets?.GetEnumerator().MoveNext() == true;
            var hasLong = !string.IsNullOrWhiteSpace(spec.LongText);
            var minHeight = 240 * _theme.ScaleFactor;

            // A Readable spec always gets the read area; with no bullets and no long text, that
            // area is an empty scroller of at least 240 scaled DIP.
            if (spec.Kind != DialogKind.Readable && !hasLong && !hasBullets)
                return null;

            double scale = _theme.ScaleFactor;

            // ReadAreaBackground and ReadAreaForeground, when set, replace the built-in brushes;
            // one foreground brush is shared by every text element in the area.
            var viewportBorder = new Border
            {
                CornerRadius = new CornerRadius(8 * scale),
                Padding = new Thickness(12 * scale),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xB4, 0x78, 0x78, 0x78)),
                Background = spec.ReadAreaBackground ?? new SolidColorBrush(Windows.UI.Color.FromArgb(0xE6, 0x10, 0x10, 0x10))
            };

            var foreground = spec.ReadAreaForeground ?? new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));

            var stack = new StackPanel { Spacing = 8 };

            // Bullets (one row per item, optionally with a bullet glyph)
            if (spec.Bullets is not null)
            {
                // With ListStyle Bulleted, each item becomes a horizontal row of a glyph beside
                // the wrapped text; any other style adds the text alone. Empty items still get a
                // row.
                foreach (var b in spec.Bullets)
                {
                    // With a bullet glyph
                    if (spec.ListStyle == ListKind.Bulleted)
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                        row.Children.Add(new TextBlock
                        {
                            Text = "•",
                            FontSize = _theme.BaseFontSize + 2,
                            Margin = new Thickness(0, -1, 0, 0),
                            Foreground = foreground
                        });
                        row.Children.Add(new TextBlock
                        {
                            Text = b,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = _theme.BaseFontSize,
                            Foreground = foreground
                        });
                        stack.Children.Add(row);
                    }
                    else
                    {
                        stack.Children.Add(new TextBlock
                        {
                            Text = b,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = _theme.BaseFontSize,
                            Foreground = foreground
                        });
                    }
                }
            }

            // Long text, preceded by a thin separator when bullets are present
            if (!string.IsNullOrWhiteSpace(spec.LongText))
            {
                // The separator depends on Bullets being non-null, not on it having items, so an
                // empty bullet list still puts a separator above the long text.
                if (spec.Bullets != null)
                    stack.Children.Add(StarWindow.MakeHairlineSeparator(opacity: 0.28));

                // Long text
                stack.Children.Add(new TextBlock
                {
                    Text = spec.LongText,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = _theme.BaseFontSize,
                    Foreground = foreground
                });
            }

            // The vertical scrollbar is always shown; MinHeight keeps the area at least 240 scaled
            // DIP tall, for example 360 DIP at scale 1.5.
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Visible,
                VerticalScrollMode = ScrollMode.Enabled,
                Content = stack,
                MinHeight = minHeight
            };

            viewportBorder.Child = scroller;

            return viewportBorder;
        }

        /// <summary>
        /// Creates the title bar icon (custom element, glyph, or default ⚠/ℹ).
        /// Header defaults to a larger glyph size.
        /// </summary>
        private UIElement? BuildHeaderIcon(DialogIconOptions? icon, bool isError)
        {
            // Custom element first
            if (icon?.CustomElement is UIElement custom)
                return custom;

            // Glyph next
            if (!string.IsNullOrWhiteSpace(icon?.Glyph))
            {
                // GlyphFont falls back to Segoe MDL2 Assets, Foreground to the theme colour, and a
                // GlyphSize of zero or less to Header1FontSize.
                var glyphIcon = new FontIcon
                {
                    Glyph = icon!.Glyph,
                    FontFamily = icon.GlyphFont ?? new FontFamily("Segoe MDL2 Assets"),
                    FontSize = icon.GlyphSize > 0 ? icon.GlyphSize : this._theme.Header1FontSize,  // header uses bigger scale
                    Foreground = icon.Foreground ?? Theme.FrontGroundColor
                };
                return glyphIcon;
            }

            // Fallback to the default warning/info glyph
            return new TextBlock
            {
                Text = isError ? "⚠" : "ℹ",
                FontSize = _theme.Header1FontSize,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Runs once because it unsubscribes itself; it sizes and centers the window after the
        /// content has loaded and its XamlRoot is available, then focuses the root grid.
        /// </summary>
        private void OnFirstLoaded(object sender, RoutedEventArgs e)
        {
            _rootGrid.Loaded -= OnFirstLoaded;
            ResizeWindowToContent(_owner);
            _rootGrid.Focus(FocusState.Programmatic);
        }

        private void ResizeWindowToContent(StarWindow? owner)
        {
            // 1) Measure the card (has Auto widths/heights)
            _card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measuring with infinite space gives the card's natural size in DIP, including its
            // scaled padding; wrapping text measures as a single line, so long messages reach the
            // width cap.
            var desired = _card.DesiredSize;

            // 2) Clamp to sensible min/max so we don’t get ridiculous tiny/huge windows
            var isReadableDialog = _contentSpec?.Kind == DialogKind.Readable;
            // 24 DIP is added before clamping. Readable dialogs stay within 420–600 wide and
            // 360–780 tall, others within 320–380 wide and 260–860 tall. For example, a plain card
            // measuring 300 by 200 becomes 324 by 260, with the height raised to the minimum.
            double clampedW = Math.Clamp(desired.Width + 24, isReadableDialog ? 420 : 320, isReadableDialog ? 600 : 380);
            double clampedH = Math.Clamp(desired.Height + 24, isReadableDialog ? 360 : 260, isReadableDialog ? 780 : 860);

            // 3) Convert DIPs → pixels (monitor scale aware)
            double scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;

            // AppWindow sizes are in physical pixels: 324 by 260 DIP at a rasterization scale of
            // 1.5 gives 486 by 390 pixels; without a XamlRoot the scale is taken as 1.0.
            int pxW = (int)Math.Round(clampedW * scale);
            int pxH = (int)Math.Round(clampedH * scale);

            // 4) Get the AppWindow
            IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            var w = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(w);
            if (appWindow is null) return;   // (can happen during early initialization)

            // 5) Resize
            appWindow.Resize(new SizeInt32(pxW, pxH));

            // 6) Center over main window (owner is not null) or over the primary display
            if (owner is not null)
            {
                IntPtr hOwner = WindowNative.GetWindowHandle(owner);
                var wOwner = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hOwner);
                var aOwner = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(wOwner);
                if (aOwner is not null)
                {
                    var owp = aOwner.Position;
                    var size = aOwner.Size;

                    // Integer centering over the owner's outer bounds: an owner at x 100 and 1200
                    // wide, with a 486 wide dialog, gives 100 + 714 / 2 = 457. A dialog larger
                    // than its owner lands left of or above it.
                    int cx = owp.X + (size.Width - appWindow.Size.Width) / 2;
                    int cy = owp.Y + (size.Height - appWindow.Size.Height) / 2;
                    appWindow.Move(new PointInt32(cx, cy));

                    return;
                }
            }

            // fallback – center on primary display
            {
                // Used when there is no owner or its AppWindow can't be found; centers within the
                // work area of the display area returned for this window, with the primary display
                // as fallback.
                var display = DisplayArea.GetFromWindowId(w, DisplayAreaFallback.Primary);
                int cx = display.WorkArea.X + (display.WorkArea.Width - appWindow.Size.Width) / 2;
                int cy = display.WorkArea.Y + (display.WorkArea.Height - appWindow.Size.Height) / 2;
                appWindow.Move(new PointInt32(cx, cy));
            }
        }
        /// <summary>
        /// Configure this dialog as a WinUI3 Window with borderless chrome, owned by and centered on its owner.
        /// </summary>
        private void ConfigureDialogWindowChrome(StarWindow owner)
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var wid = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(wid);
            if (appWindow is null) return;

            // Only an OverlappedPresenter receives the borderless, fixed-size and topmost
            // settings; with any other presenter, they are skipped.
            if (appWindow.Presenter is OverlappedPresenter p)
            {
                p.SetBorderAndTitleBar(hasBorder: false, hasTitleBar: false); // no caption/no buttons
                p.IsResizable = false;                                        // avoids scrollbar flicker while filling
                p.IsAlwaysOnTop = !_modeless;                                 // modal dialogs should be on top
            }

            // Parent to the main window and, unless modeless, disable it (true modal)
            if (owner is not null)
            {
                // Uses Win32 ownership rather than a XAML parent: an owned window stays above its
                // owner, and EnableWindow(false) blocks input to the owner until the Closed
                // handler below turns it back on.
                var ownerHwnd = WindowNative.GetWindowHandle(owner);

                // Make this dialog’s owner the main window
                SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, ownerHwnd);

                // Disable interaction with the main window while a modal dialog is up
                if (!_modeless) EnableWindow(ownerHwnd, false);

                // Re-enable when we close, and stop listening for the owner's close
                Closed += (_, _) =>
                {
                    // Unsubscribing keeps OnClosed from running for an already closed dialog when
                    // the owner closes later.
                    if (!_modeless) EnableWindow(ownerHwnd, true);
                    owner.Closed -= OnClosed;
                };

                // Close the dialog when the owner closes
                owner.Closed += OnClosed;

                // Also center on the main window, not the screen
                var oid = WindowNative.GetWindowHandle(owner);
                var ownerWid = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(oid);
                var ownerApp = AppWindow.GetFromWindowId(ownerWid);

                // Centers using the dialog's current size; ResizeWindowToContent centers again
                // after resizing on first load, so this placement is provisional. Returning skips
                // the display fallback.
                if (ownerApp is not null)
                {
                    var o = ownerApp.Position;
                    var s = ownerApp.Size;
                    var size = appWindow.Size; // our size (derived later or now)

                    int cx = o.X + (s.Width - size.Width) / 2;
                    int cy = o.Y + (s.Height - size.Height) / 2;
                    appWindow.Move(new PointInt32(cx, cy));
                    return;
                }
            }

            // Fallback: center on primary display
            {
                var display = DisplayArea.GetFromWindowId(wid, DisplayAreaFallback.Primary);
                int cx = display.WorkArea.X + (display.WorkArea.Width - appWindow.Size.Width) / 2;
                int cy = display.WorkArea.Y + (display.WorkArea.Height - appWindow.Size.Height) / 2;
                appWindow.Move(new PointInt32(cx, cy));
            }

        }

        /// <summary>
        /// Empty override; this window sets its content directly through GetContentHost in the
        /// constructor.
        /// </summary>
        protected override void RegisterViews()
        {
        }

        /// <summary>
        /// Creates a right-aligned row for the button set and records each created button in _ok,
        /// _cancel, _yes or _no; the four fields are reset first, so they describe only the latest
        /// row.
        /// </summary>
        private StackPanel BuildButtons(DialogButtons buttons, DialogResult defaultButton)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 12,               // <- spacing between buttons (horizontal)
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 20)  //band of background color below buttons
            };

            var btnText = _contentSpec?.ButtonText;

            _ok = _cancel = _yes = _no = null;

            // Every button stores its DialogResult in _result and closes the window, and the
            // Closed handler passes that result to the task; primary only controls
            // highlightOnHover.
            Button MakeButton(string text, DialogResult r, bool primary)
            {
                var b = CreateButton(StarButtonKind.Text, text, highlightOnHover: primary, customize: (btn) =>
                {
                    btn.Margin = new Thickness(8, 0, 0, 0);
                });
                b.Click += (_, __) =>
                {
                    _result = r;
                    Close();
                };

                // Only the button whose result matches defaultButton is focused when the root grid
                // loads; with no match, no button takes focus.
                if (r == defaultButton)
                    _rootGrid.Loaded += (_, __) => b.Focus(FocusState.Programmatic);

                return b;
            }

            // Affirmative buttons are added last, so they sit rightmost in the right-aligned row:
            // Cancel then OK; No then Yes; or Cancel, No, Yes. The single-button sets always
            // highlight their button, the others only the default, and a value with no case
            // returns an empty row.
            switch (buttons)
            {
                case DialogButtons.OK:
                    _ok = MakeButton(Label("OK", btnText?.OK), DialogResult.OK, primary: true);
                    panel.Children.Add(_ok);
                    break;

                case DialogButtons.YesOnly:
                    _yes = MakeButton(Label("Yes", btnText?.Yes), DialogResult.Yes, primary: true);
                    panel.Children.Add(_yes);
                    break;

                case DialogButtons.OKCancel:
                    _cancel = MakeButton(Label("Cancel", btnText?.Cancel), DialogResult.Cancel, primary: defaultButton == DialogResult.Cancel);
                    _ok = MakeButton(Label("OK", btnText?.OK), DialogResult.OK, primary: defaultButton == DialogResult.OK);
                    panel.Children.Add(_cancel);
                    panel.Children.Add(_ok);
                    break;

                case DialogButtons.YesNo:
                    _no = MakeButton(Label("No", btnText?.No), DialogResult.No, primary: defaultButton == DialogResult.No);
                    _yes = MakeButton(Label("Yes", btnText?.Yes), DialogResult.Yes, primary: defaultButton == DialogResult.Yes);
                    panel.Children.Add(_no);
                    panel.Children.Add(_yes);
                    break;

                case DialogButtons.YesNoCancel:
                    _yes = MakeButton(Label("Yes", btnText?.Yes), DialogResult.Yes, primary: defaultButton == DialogResult.Yes);
                    _no = MakeButton(Label("No", btnText?.No), DialogResult.No, primary: defaultButton == DialogResult.No);
                    _cancel = MakeButton(Label("Cancel", btnText?.Cancel), DialogResult.Cancel, primary: defaultButton == DialogResult.Cancel);
                    panel.Children.Add(_cancel);
                    panel.Children.Add(_no);
                    panel.Children.Add(_yes);
                    break;
            }

            return panel;
        }
        /// <summary>
        /// Each call returns the same task, which completes only when the Closed handler runs, so
        /// awaiting it waits for the dialog to close.
        /// </summary>
        public Task<DialogResult> ShowAsync()
        {
            this.Activate();                      // bring the dialog up; the task completes when it closes
            return _tcs.Task;
        }

        /// <summary>
        /// Subscribed to the owner's Closed event. An unanswered dialog is recorded as Cancel
        /// before closing, so the button-set fallback does not apply, and any exception from Close
        /// is discarded rather than reaching the owner's Closed event.
        /// </summary>
        private void OnClosed(object _, WindowEventArgs __)
        {
            if (_result == DialogResult.None)
                _result = DialogResult.Cancel; // owner closed → Cancel

            try { Close(); } catch { }
        }

        /// <summary>
        /// Label("OK", null) and Label("OK", "  ") give "OK"; Label("OK", "Proceed") gives
        /// "Proceed".
        /// </summary>
        internal static string Label(string fallback, string? ov) => string.IsNullOrWhiteSpace(ov) ? fallback : ov!;
    }
}
