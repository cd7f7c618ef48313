namespace Bravitra.ApplicationLauncher;

public partial class LauncherEngine
{
    private Task OnApplicationStart() => throw new NotImplementedException("Issue 8");
}
