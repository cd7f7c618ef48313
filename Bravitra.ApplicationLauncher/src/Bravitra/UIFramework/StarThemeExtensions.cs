using Microsoft.UI.Xaml.Media;

namespace Bravitra.UIFramework;

public static class StarThemeExtensions
{
    /// <summary>
    /// Only a SolidColorBrush keeps its colour. Any other brush kind, such as a gradient or image
    /// brush, becomes a transparent solid brush. A null brush fails the type test and also becomes
    /// transparent rather than throwing.
    /// </summary>
    static Microsoft.UI.Xaml.Media.Brush CloneBrush(Microsoft.UI.Xaml.Media.Brush b) =>
        b is SolidColorBrush s ? new SolidColorBrush(s.Color) : new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Every brush is rebuilt so that changing a brush on the dialog theme never alters the source
    /// theme; a null default button border stays null. Tint colours, opacities, button geometry and
    /// animation values and backdrop values are copied as they stand. The dialog theme
    /// always hides the title bar, cannot be resized and is not centred on launch. Width and height
    /// are 640 by 360 unless other values are passed.
    /// </summary>
    public static StarTheme CloneForDialog(this StarTheme t, int width = 640, int height = 360) => new StarTheme
    {
        ElementTheme = t.ElementTheme,
        FontFamily = new FontFamily(t.FontFamily.Source),
        BaseFontSize = t.BaseFontSize,
        Header1FontSize = t.Header1FontSize,
        ScaleFactor = t.ScaleFactor,

        FrontGroundColor = CloneBrush(t.FrontGroundColor),
        BackGroundColor = CloneBrush(t.BackGroundColor),
        BackGroundColorLight = CloneBrush(t.BackGroundColorLight),
        AccentColor1 = CloneBrush(t.AccentColor1),
        AccentColor2 = CloneBrush(t.AccentColor2),
        ErrorColor = CloneBrush(t.ErrorColor),

        DefaultButtonBackground = CloneBrush(t.DefaultButtonBackground),
        DefaultButtonForeground = CloneBrush(t.DefaultButtonForeground),
        DefaultButtonHoverBackground = CloneBrush(t.DefaultButtonHoverBackground),
        DefaultButtonHoverForeground = CloneBrush(t.DefaultButtonHoverForeground),
        DefaultButtonPressedBackground = CloneBrush(t.DefaultButtonPressedBackground),
        DefaultButtonPressedForeground = CloneBrush(t.DefaultButtonPressedForeground),
        DefaultButtonBorder = t.DefaultButtonBorder is null ? null : CloneBrush(t.DefaultButtonBorder),
        DefaultButtonBorderHover = CloneBrush(t.DefaultButtonBorderHover),

        ButtonPressedBackground = CloneBrush(t.ButtonPressedBackground),
        ButtonPressedForeground = CloneBrush(t.ButtonPressedForeground),
        ButtonBackground = CloneBrush(t.ButtonBackground),
        ButtonForeground = CloneBrush(t.ButtonForeground),
        ButtonHoverBackground = CloneBrush(t.ButtonHoverBackground),
        ButtonHoverForeground = CloneBrush(t.ButtonHoverForeground),
        ButtonBorder = CloneBrush(t.ButtonBorder),
        ButtonBorderHover = CloneBrush(t.ButtonBorderHover),
        ButtonDisabledOpacity = t.ButtonDisabledOpacity,
        ButtonHoverScale = t.ButtonHoverScale,
        ButtonPressedScale = t.ButtonPressedScale,
        ButtonAnimMs = t.ButtonAnimMs,
        ButtonCornerRadius = t.ButtonCornerRadius,

        TintColorStart = t.TintColorStart,
        TintColorMiddle = t.TintColorMiddle,
        TintColorEnd = t.TintColorEnd,
        TintOpacity = t.TintOpacity,
        MicaKind = t.MicaKind,
        BackdropTheme = t.BackdropTheme,

        WindowWidth = width,
        WindowHeight = height,
        HideTitleBar = true,
        IsResizable = false,
        CenterOnLaunch = false,
    };
}
