/*
 * Result of a main-app update: whether it was updated and the new version, both settable, plus an
 * error message fixed at construction; all three default to false or null.
 */
namespace Bravitra.ApplicationLauncher
{
    public class MainAppUpdateResult
    {
        public bool ApplicationUpdated { get; set; } = false;
        public Version NewVersion { get; set; } = null;
        public string ErrorMessage { get; }

        public MainAppUpdateResult( Version NewVersion = null, string errorMessage = null, bool updated = false)
        {
            this.NewVersion = NewVersion;
            ErrorMessage = errorMessage;
            ApplicationUpdated = updated;
        }
    }
}
