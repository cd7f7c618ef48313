/*
 * Login service that contacts no server: it accepts only the credentials mock/mock and returns a
 * fixed token, otherwise an error DTO. Progress is reported through updateProgressToUI by changing
 * and re-sending one ProgressUpdate object, with delays that simulate work. Both paths take about
 * 1.8 seconds.
 */
using Bravitra.ApplicationLauncher.Models.Authentication;
using Bravitra.Utilities.Backend;
using Bravitra.Utilities.Console;
using Bravitra.Utilities.SoftwareService;
using System.Threading.Tasks;

namespace Bravitra.ApplicationLauncher
{
    public class MockLoginService : ILoginService
    {
        public Action<ProgressUpdate> updateProgressToUI { get; set; }

        private SoftwareService _softwareService = null;
        private StarConsole _console = null;
        private ProgressUpdate _progressUpdateUI = new ProgressUpdate();

        public MockLoginService(LauncherSpecifications launcherSpecifications, BackendConnectionService backend, SoftwareService SoftwareServices = null)
        {
            // Only the optional SoftwareService is used, to fetch the console; the specifications
            // and backend are ignored, and without the service nothing is logged.
            _softwareService = SoftwareServices;
            if (_softwareService != null)
            {
                _console = _softwareService.GetService<StarConsole>();
            }
            _console?.Out("MockUpdate Service created", StarConsole.OUTPUT_TYPE.INFO);
        }

        public async Task<IAuthenticationDTO> AuthenticateAsync(string username, string password)
        {
            _progressUpdateUI = new ProgressUpdate();
            _progressUpdateUI.PrimaryIndeterminte = true;
            updateProgressToUI?.Invoke(_progressUpdateUI);
            await Task.Delay(1500);

            // Exact, case-sensitive comparison; any other pair, including nulls, fails.
            if (username == "mock" && password == "mock")
            {
                _progressUpdateUI.PrimaryStatus = "Authenticating...";
                updateProgressToUI?.Invoke(_progressUpdateUI);
                await Task.Delay(300);
                var r = new AuthenticationDTO("mock-token");
                return r;
            }

            _progressUpdateUI.PrimaryStatus = "Authentification failed!";
            updateProgressToUI?.Invoke(_progressUpdateUI);
            await Task.Delay(300);
            return new AuthenticationErrorDTO("Invalid user name or password");
        }
    }
}
