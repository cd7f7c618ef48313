/*
 * Carries the launcher's outcome to its caller: exit state, user, token, status and error text,
 * and the paths and build mode used to start the main app or update the launcher; strings start
 * empty, enums at UNKNOWN and NA.
 */
namespace Bravitra.ApplicationLauncher;

public class ExitResult
{
    public ExitState exitState { get; set; } = ExitState.UNKNOWN;
    public string status { get; set; } = "";
    public string user { get; set; } = "";
    public string token { get; set; } = "";
    public string MainAppExeFilePath { get; set; } = "";
    public string LauncherMSIXFilePath { get; set; } = "";
    public string UpdateLauncherScript { get; set; } = "";
    public BuildMode LauncherUpdateBuildMode { get; set; } = BuildMode.NA;
    public bool IsExplicitLauncherInstall { get; set; }
    public string error { get; set; } = "";
}
