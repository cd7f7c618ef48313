namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Compiled only on build hosts other than Windows, where App.xaml leaves the XAML build: it
/// stands in for the InitializeComponent that the XAML compiler generates from App.xaml, which
/// declares no resources.
/// </summary>
public partial class App
{
    private void InitializeComponent() { }
}
