using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Bravitra.UIFramework;
using System.Linq.Expressions;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;


namespace Bravitra.ApplicationLauncher;

public class UITheme
{
    /// <summary>
    /// Overall Window Width
    /// </summary>
    public int WindowWidth { get; set; } = 800;

    /// <summary>
    /// Overall Window Height
    /// </summary>
    public int WindowHeight { get; set; } = 600;

    /// <summary>
    /// Width of the content area of the Login Screen.
    /// </summary>
    public int ConentAreaWidth { get; set; } = 400;

    /// <summary>
    /// Fraction of the window taken by the content area.
    /// </summary>
    public double ContentAreaFraction = 0.45; // 45%

    /// <summary>
    /// Login Title
    /// </summary>
    public string LoginWelcomeText { get; set; } = "Login";

    public StarTheme windowTheme { get; set; } = new();

    /// <summary>
    /// The images are created with the theme, so each UITheme instance must be constructed on a
    /// thread that can create WinUI elements.
    /// </summary>
    public Image HeroImage { get; set; } = new Image();

    public Image CompanyLogoImage { get; set; } = new Image();

    public Image ProductLogoImage { get; set; } = new Image();

    /// <summary>
    /// Has no default and stays null until it is assigned.
    /// </summary>
    public ILauncherUI UIWindow { get; set; }
}
