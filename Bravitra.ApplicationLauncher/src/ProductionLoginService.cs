/*
 * Logs in with the OAuth 2.0 password grant. The user's name and password, the main app's UUID as
 * client id, and a configured client secret are form-posted to AuthenticationUrl, and the JSON
 * reply is read into an AuthenticationDTO. AuthenticateAsync wraps the request with progress
 * updates sent to updateProgressToUI. The private Authenticate method does the HTTP work and turns
 * every exception into an AuthenticationErrorDTO. AuthenticationUrl and ClientSecret have no
 * defaults and are read only when a request is built, so they need values before AuthenticateAsync
 * is called.
 */
using Bravitra.ApplicationLauncher.Models.Authentication;
using Bravitra.Utilities.Backend;
using Bravitra.Utilities.Console;
using Bravitra.Utilities.SoftwareService;
using Newtonsoft.Json;

namespace Bravitra.ApplicationLauncher
{
    public class ProductionLoginService : ILoginService
    {
        public Action<ProgressUpdate> updateProgressToUI { get; set; }
        public string AuthenticationUrl { get; set; }
        public string ClientSecret { get; set; }

        private SoftwareService _softwareService = null;
        private StarConsole _console = null;
        private ProgressUpdate _progressUpdateUI = new ProgressUpdate();
        /// <summary>
        /// Taken once from the specifications in the constructor; null when the specifications or
        /// AppSpecs are null.
        /// </summary>
        private string _clientId = null;

        /// <summary>
        /// The specifications give the client id (the main app's UUID) and SoftwareServices the
        /// console. The backend is ignored.
        /// </summary>
        public ProductionLoginService(LauncherSpecifications launcherSpecifications, BackendConnectionService backend, SoftwareService SoftwareServices = null)
        {
            _clientId = launcherSpecifications?.AppSpecs?.MainAPPUUID;
            _softwareService = SoftwareServices;
            if (_softwareService != null)
            {
                _console = _softwareService.GetService<StarConsole>();
            }
            _console?.Out("Production Login service created", StarConsole.OUTPUT_TYPE.SUCCESS);
        }

        public async Task<IAuthenticationDTO> AuthenticateAsync(string username, string password)
        {
            // A new progress object per call, marked indeterminate, is updated and re-sent at each
            // stage, then finally hidden with Show set to false.
            _progressUpdateUI = new ProgressUpdate();
            _progressUpdateUI.PrimaryIndeterminte = true;
            _progressUpdateUI.PrimaryStatus = "Authenticating...";
            updateProgressToUI?.Invoke(_progressUpdateUI);
            await Task.Delay(300);

            var authetificationResult = await Authenticate(username, password);
            // Success is judged by the runtime type of the result: anything that is not an
            // AuthenticationDTO, error DTOs included, takes the failure branch.
            if (authetificationResult is AuthenticationDTO)
            {
                _progressUpdateUI.PrimaryStatus = "Success!";
                updateProgressToUI?.Invoke(_progressUpdateUI);
                await Task.Delay(300);
            }
            else
            {
                _progressUpdateUI.PrimaryStatus = "Authentification failed!";
                updateProgressToUI?.Invoke(_progressUpdateUI);
                await Task.Delay(300);
            }

            _progressUpdateUI.Show = false;
            updateProgressToUI?.Invoke(_progressUpdateUI);
            return authetificationResult;
        }

        private async Task<IAuthenticationDTO> Authenticate(string username, string password)
        {
            try
            {
                // A fresh HttpClient per attempt, disposed when the using block ends.
                using (var client = new HttpClient())
                {
                    var parameters = new[]
                                    {
                        new KeyValuePair<string, string>("client_id", _clientId),
                        new KeyValuePair<string, string>("username", username),
                        new KeyValuePair<string, string>("password", password),
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_secret", ClientSecret),
                        new KeyValuePair<string, string>("scope", "openid")
                    };

                    // FormUrlEncodedContent sends the pairs as application/x-www-form-urlencoded,
                    // the body format the password grant uses.
                    var content = new FormUrlEncodedContent(parameters);
                    var request = new HttpRequestMessage(HttpMethod.Post, AuthenticationUrl)
                    {
                        Content = content
                    };
                    var response = await client.SendAsync(request);
                    // A non-success status throws HttpRequestException, which the general catch
                    // below turns into an error DTO carrying its message.
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // The body is deserialised into AuthenticationDTO with Newtonsoft.Json, and
                    // the raw text is kept in Body. Malformed JSON throws JsonReaderException,
                    // which is handled below.
                    var result = responseBody != null ? JsonConvert.DeserializeObject<AuthenticationDTO>(responseBody) : null;
                    if(result != null) result.Body = responseBody;
                    if (string.IsNullOrEmpty(responseBody))
                    {
                        string errorMessage = $"Error authenticating.";
                        var e = new AuthenticationErrorDTO(errorMessage);
                        return e;
                    }
                    return result;
                }
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                var r = new AuthenticationErrorDTO(e.Message);
                return r;
            }
            catch (Exception e)
            {
                // Every other exception is logged at FATAL level when a console exists and
                // returned as an error DTO, so Authenticate does not throw. JSON reader errors are
                // caught first and are not logged.
                _console?.Log($"Error fetching update information: {e.Message}", StarConsole.OUTPUT_TYPE.FATAL);
                var r = new AuthenticationErrorDTO(e.Message);
                return r;
            }
        }
    }
}
