/*
 * Authenticates by posting the user name and password to an auth/login endpoint on a backend
 * connection and reading a token from the reply. Network failures surface as HttpRequestException
 * and are returned as AuthenticationErrorDTO values, as are non-success replies. On success the
 * token is installed on the backend connection that was given.
 */
using System.Text.Json;
using Bravitra.Utilities.Backend;
using Bravitra.ApplicationLauncher.Models.Authentication;

namespace Bravitra.ApplicationLauncher
{

    public class LoginService : ILoginService
    {
        public Action<ProgressUpdate> updateProgressToUI { get; set; }
        private readonly BackendConnectionService _backend;

        /// <summary>
        /// Can be invoked by the login service for updates on the login process
        /// </summary>
        public Action<string> StatusCallback {  get; set; }

        public LoginService(BackendConnectionService backend = null)
        {
            // Without a backend, a new connection to a fixed default address is created.
            _backend = backend != null ? backend : new BackendConnectionService("https://api.example.com");
        }

        public async Task<IAuthenticationDTO> AuthenticateAsync(string username, string password)
        {
            var payload = new { username, password };

            HttpResponseMessage response;
            try
            {
                response = await _backend.PostAsync("auth/login", payload);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException becomes an error result here; any other exception from
                // PostAsync propagates to the caller.
                return new AuthenticationErrorDTO("Network error: " + ex.Message);
            }

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                return new AuthenticationErrorDTO("Login failed: " + error);
            }

            var json = await response.Content.ReadAsStringAsync();
            // The body must be a JSON string literal, e.g. "abc" in quotes yields abc. A JSON null
            // gives a null token and the error result below, and any other JSON shape makes
            // System.Text.Json throw.
            var token = JsonSerializer.Deserialize<string>(json);

            if (token != null)
            {
                _backend.SetAuthorizationToken(token);
                var r = new AuthenticationDTO(token);
                return r;
            }
            
            return new AuthenticationErrorDTO("Unexpected response from server.");
        }
    }
}
