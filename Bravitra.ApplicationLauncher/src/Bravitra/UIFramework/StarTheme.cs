/*
 * Holds the default look for a WinUI window: its size and placement, fonts, colors, button states
 * with their animation timing, and the Mica backdrop. It has no logic and only supplies values for
 * other code to read. Most settings are init-only, so a variant theme must set them in an object
 * initializer. ScaleFactor and the font sizes can still change later, and so can the button
 * brushes, which are plain fields.
 */
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Bravitra.UIFramework
{
    /// <summary>
    /// Sealed, so variants are made by overriding values in an initializer rather than by
    /// subclassing.
    /// </summary>
    public sealed class StarTheme
    {
        #region Window
        public int WindowWidth { get; init; } = 1200;
        public int WindowHeight { get; init; } = 700;
        public bool CenterOnLaunch { get; init; } = true;
        public bool HideTitleBar { get; init; } = true;
        public bool IsResizable { get; init; } = false;
        /// <summary>
        /// Settable after construction; no member of this class multiplies sizes by it.
        /// </summary>
        public double ScaleFactor { get; set; } = 1.0;
        #endregion

        #region Text
        public FontFamily FontFamily { get; init; } = new FontFamily("Segoe UI Variable");
        public double BaseFontSize { get; set; } = 14;
        public double Header1FontSize { get; set; } = 24;
        #endregion

        #region Color
        public ElementTheme ElementTheme { get; init; } = ElementTheme.Dark;
        /// <summary>
        /// Color.FromArgb takes alpha first, so this is opaque white.
        /// </summary>
        public Brush FrontGroundColor { get; init; } = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        public Brush BackGroundColor { get; init; } = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        /// <summary>
        /// Alpha 150 of 255 gives black at roughly 59% opacity.
        /// </summary>
        public Brush BackGroundColorLight { get; init; } = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        public Brush ErrorColor { get; init; } = new SolidColorBrush(Color.FromArgb(255, 255, 145, 145));

        // Accent A: main accent
        public Brush AccentColor1 { get; init; } = new SolidColorBrush(Color.FromArgb(255, 0, 120, 215));

        // Accent B: secondary accent
        public Brush AccentColor2 { get; init; } = new SolidColorBrush(Color.FromArgb(255, 0, 220, 225));

        // Window tint
        public Windows.UI.Color TintColorStart { get; init; } = Windows.UI.Color.FromArgb(0, 0, 120, 215);
        /// <summary>
        /// The tint ramps alpha from 0 to 22 to 145 on the same blue as AccentColor1.
        /// </summary>
        public Windows.UI.Color TintColorMiddle { get; init; } = Windows.UI.Color.FromArgb(22, 0, 120, 215);
        public Windows.UI.Color TintColorEnd { get; init; } = Windows.UI.Color.FromArgb(145, 0, 120, 215);
        public double TintOpacity { get; init; } = 0;
        #endregion

        #region Buttons
        // Default button look
        public Brush DefaultButtonBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(225, 255, 255, 255));
        /// <summary>
        /// Each instance creates its own brush objects.
        /// </summary>
        public Brush DefaultButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 17, 17, 17));
        public Brush DefaultButtonHoverBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        public Brush DefaultButtonHoverForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
        public Brush DefaultButtonPressedBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(220, 0, 120, 215));
        public Brush DefaultButtonPressedForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        /// <summary>
        /// Null, so the default button has no border brush until hover.
        /// </summary>
        public Brush DefaultButtonBorder = null;
        public Brush DefaultButtonBorderHover = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));

        /// <summary>
        /// Alpha 80 gives a faint grey at about 31% opacity.
        /// </summary>
        public Brush ButtonBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(80, 50, 50, 50));
        public Brush ButtonForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(220, 255, 255, 255));
        /// <summary>
        /// Hover and pressed share the accent blue and differ only in alpha, 200 versus 220.
        /// </summary>
        public Brush ButtonHoverBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(200, 0, 120, 215));
        public Brush ButtonHoverForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        public Brush ButtonPressedBackground = new SolidColorBrush(Windows.UI.Color.FromArgb(220, 0, 120, 215));
        public Brush ButtonPressedForeground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        public Brush ButtonBorder = new SolidColorBrush(Windows.UI.Color.FromArgb(190, 255, 255, 255));
        public Brush ButtonBorderHover = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));
        /// <summary>
        /// An opacity between 0 and 1, here 55%.
        /// </summary>
        public double ButtonDisabledOpacity = 0.55;

        // Animations
        public double ButtonHoverScale { get; init; } = 1.01;
        /// <summary>
        /// Hover grows a button by 1% and press shrinks it by 1%, each over ButtonAnimMs, 50 ms.
        /// </summary>
        public double ButtonPressedScale { get; init; } = 0.99;
        public int    ButtonAnimMs     { get; init; } = 50;

        // Geometry
        public CornerRadius ButtonCornerRadius { get; init; } = new CornerRadius(8);
        #endregion

        #region Windows 11 Style
        /// <summary>
        /// BaseAlt Mica with a Dark backdrop theme, in line with ElementTheme.Dark.
        /// </summary>
        public MicaKind MicaKind { get; init; } = MicaKind.BaseAlt;
        public SystemBackdropTheme BackdropTheme { get; init; } = SystemBackdropTheme.Dark;
        #endregion

    }
}
