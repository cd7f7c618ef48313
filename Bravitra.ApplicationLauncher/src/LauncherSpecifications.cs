/*
 * Mutable settings object through which the launcher is configured: application metadata, user
 * mode and beta permissions, folder paths, signing key and hash-file settings, update-service
 * choice, UI objects, backend connectors, login and update services, and an exit callback. Every
 * member is a public settable property defaulting to false, NA, an empty string, Production or
 * null; AppSpecs alone starts as a fresh ApplicationInfo. Nothing here checks that services or
 * paths were assigned.
 */
using System.Threading.Tasks;
using Bravitra.ApplicationLauncher.UI;
using Bravitra.Utilities.Backend;

namespace Bravitra.ApplicationLauncher
{
    public class LauncherSpecifications
    {
        public ApplicationInfo AppSpecs { get; set; } = new ApplicationInfo();
        public bool DeveloperMode { get; set; } = false;
        public BuildMode UserMode { get; set; } = BuildMode.NA;
        public bool AllowLauncherBeta { get; set; } = false;
        public bool AllowMainAppBeta { get; set; } = false;

        public string FolderLauncherBase { get; set; } = "";
        public string FolderLauncherUpdates{ get; set; } = "";
        public string FolderAppUpdates { get; set; } = "";
        public string FolderMainApp { get; set; } = "";
        public string FolderTemp { get; set; } = "";
        public string FolderEULA { get; set; } = "";
        public string LauncherSigningPublicKey { get; set; } = "";
        public string UpdateValidationHashFile { get; set; } = "";

        public UpdateServiceType UpdateServiceType { get; set; } = UpdateServiceType.Production;
        public string CustomUpdateServiceTypeName { get; set; } = "";

        public UITheme _uiTheme{  get; set; } = null;
        public ILauncherUI _uiWindow { get; set; } = null;

        public BackendConnectionService LoginServerConnector { get; set; } = null;
        public BackendConnectionService UpdateServerConnector { get; set; } = null;


        public ILoginService  LoginService { get; set; } = null;
        public IUpdateService UpdateService {  get; set; } = null;

        public Func<ExitResult, Task> OnLauncherExit { get; set; } = null;
    }
}
