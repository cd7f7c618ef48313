using System.Numerics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Bravitra.UIFramework;

/// <summary>
/// Builds controls in a StarTheme's look.
/// </summary>
public static class StarComponentFactory
{
    /// <summary>
    /// A themed button: highlightOnHover gives the default (primary) button look, otherwise the
    /// plain button look. Hover and press swap the theme's brushes and scale the button over
    /// ButtonAnimMs; a disabled button is drawn at ButtonDisabledOpacity.
    /// </summary>
    public static Button CreateButton(StarTheme theme, StarButtonKind kind, string text, bool highlightOnHover = false, Action<Button>? customize = null)
    {
        var button = new Button
        {
            Content = text,
            FontFamily = theme.FontFamily,
            FontSize = theme.BaseFontSize,
            CornerRadius = theme.ButtonCornerRadius,
            Padding = new Thickness(18, 8, 18, 8),
            MinWidth = 96,
            ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(theme.ButtonAnimMs) }
        };

        // The button template reads these resource keys for each visual state.
        var resources = button.Resources;
        resources["ButtonBackground"] = highlightOnHover ? theme.DefaultButtonBackground : theme.ButtonBackground;
        resources["ButtonForeground"] = highlightOnHover ? theme.DefaultButtonForeground : theme.ButtonForeground;
        resources["ButtonBackgroundPointerOver"] = highlightOnHover ? theme.DefaultButtonHoverBackground : theme.ButtonHoverBackground;
        resources["ButtonForegroundPointerOver"] = highlightOnHover ? theme.DefaultButtonHoverForeground : theme.ButtonHoverForeground;
        resources["ButtonBackgroundPressed"] = highlightOnHover ? theme.DefaultButtonPressedBackground : theme.ButtonPressedBackground;
        resources["ButtonForegroundPressed"] = highlightOnHover ? theme.DefaultButtonPressedForeground : theme.ButtonPressedForeground;
        var border = highlightOnHover ? theme.DefaultButtonBorder : theme.ButtonBorder;
        if (border != null) resources["ButtonBorderBrush"] = border;
        resources["ButtonBorderBrushPointerOver"] = highlightOnHover ? theme.DefaultButtonBorderHover : theme.ButtonBorderHover;

        void ScaleTo(double scale)
        {
            button.CenterPoint = new Vector3((float)button.ActualWidth / 2, (float)button.ActualHeight / 2, 0);
            button.Scale = new Vector3((float)scale, (float)scale, 1);
        }
        button.PointerEntered += (_, _) => ScaleTo(theme.ButtonHoverScale);
        button.PointerExited += (_, _) => ScaleTo(1);
        // Button handles the press itself, so the handlers also take handled events.
        button.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => ScaleTo(theme.ButtonPressedScale)), true);
        button.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => ScaleTo(theme.ButtonHoverScale)), true);
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : theme.ButtonDisabledOpacity;

        customize?.Invoke(button);
        return button;
    }
}
