/*
 * Immutable result of a launcher update: whether an update is ready to install, the script path,
 * an error message, and whether the user accepted it, taken from userOK and false by default.
 */
namespace Bravitra.ApplicationLauncher
{
    public class LauncherUpdateResult
    {
        public bool UpdateReadyToInstall { get;  }
        public string FilepathToScript { get;  }
        public string ErrorMessage { get; }
        public bool userAcceptedUpdate { get; } = false;

        public LauncherUpdateResult(bool UpdateReadyToIntall, string FilepathToScript = null, string errorMessage = null, bool userOK = false)
        {
            UpdateReadyToInstall = UpdateReadyToIntall;
            userAcceptedUpdate = userOK;
            this.FilepathToScript = FilepathToScript;
            ErrorMessage = errorMessage;
        }
    }
}
