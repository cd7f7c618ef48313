namespace Bravitra.ApplicationLauncher;

public class Diagnostics
{
    private readonly LauncherEngine _engine;
    public Diagnostics(LauncherEngine engine) { _engine = engine; }

    public Task Start(TestSpecification testSpec) => throw new NotImplementedException("Issue 7");
    public void AbortDiagnostics() => throw new NotImplementedException("Issue 7");
    public Task PrintDevInfoToConsole() => throw new NotImplementedException("Issue 7");
    public static void EnsurePdfFontResolver() => throw new NotImplementedException("Issue 7");
}
