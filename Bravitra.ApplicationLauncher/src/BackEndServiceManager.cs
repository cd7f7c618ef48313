/*
 * Wraps the launcher's backend HTTP service: it builds dev and prod URLs, signs users in with a
 * password grant, resets temporary passwords, fetches the latest EULA and release info, downloads
 * files with progress, and probes endpoints for validation and health views. InitializeCoreAsync
 * must run before any request, because it loads the base URLs, paths, client secrets and the
 * relativeURLs table from LauncherDetailsManager. Environment picks the dev or prod base wherever
 * a caller passes ServiceEnvironment.NA. Progress lives in a per-async-flow ProgressUpdate that is
 * mutated and pushed to updateProgressFields. Most operations link their own token with the shared
 * CancelToken.
 */
using Bravitra.ApplicationLauncher;
using Bravitra.ApplicationLauncher.Managers;
using Bravitra.Logging;
using Bravitra.Logging.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;



namespace Bravitra.ApplicationLauncher
{
    /// <summary>
    /// Overrides the base initialization, validation and shutdown hooks; other managers such as
    /// UserManager and SessionHistory are resolved through Require&lt;T&gt;() at the point of use,
    /// while the details manager is cached once during initialization.
    /// </summary>
    public class BackEndServiceManager : ServiceManager, IDependsOn<LauncherDetailsManager>
    {

        /// <summary>
        /// Relative file path used only to build a download-route URL for validation and health
        /// probes; it is not in relativeURLs, so it always goes through the string overload of
        /// GetFinalURL with the download prefix added.
        /// </summary>
        private const string DiagnosticDownloadPath = "/diagnsotics/testfile.txt";

        /// <summary>
        /// Receives the current ProgressUpdate after each change; every call site uses ?.Invoke, so
        /// leaving it unset is allowed. Because earlier awaits use ConfigureAwait(false), it may be
        /// called on a thread-pool thread.
        /// </summary>
        public Action<ProgressUpdate> updateProgressFields { get; set; }

        /// <summary>
        /// AsyncLocal gives each async flow its own progress object, so concurrent
        /// GetLatestSoftware or DownloadFile calls do not overwrite each other's state; callees see
        /// the value set by the caller and mutate that same object.
        /// </summary>
        private readonly AsyncLocal<ProgressUpdate> _operationProgress = new();

        private ProgressUpdate _currentProgress
        {
            // Lazily creates a ProgressUpdate the first time a flow reads it, so reads through
            // this property do not return null.
            get => _operationProgress.Value ??= new ProgressUpdate();
            set => _operationProgress.Value = value;
        }
        /// <summary>
        /// Starts as PROD and changes only through SetEnvironment; GetBaseURL and GetClientSecret
        /// fall back to it whenever they receive ServiceEnvironment.NA.
        /// </summary>
        public ServiceEnvironment Environment { get; private set; } = ServiceEnvironment.PROD;

        /// <summary>
        /// Initial values only; InitializeCoreAsync replaces both with the configured base URL plus
        /// GatewayPath.
        /// </summary>
        private string devBaseURL = "https://dev.api.launcher.example";
        private string prodBaseURL = "https://api.launcher.example";

        /// <summary>
        /// Sent as the x-platform-version header on every request this class builds.
        /// </summary>
        private string XPlatformVersion = "1.0.0";
        private string GatewayPath = "/releases";
        private string mainAppQueryPath = "/client/latest";
        private string launcherAppQueryPath = "/launcher/latest";
        private string AuthTokenPath = "/auth/token";
        private string UpdateCredentialsPath = "/auth/reset-temporary-password";
        private string EulaQueryPath = "/eula/latest";
        private string DownloadPathPrefix = "/download";
        /// <summary>
        /// Per-environment client secrets, assigned in InitializeCoreAsync and chosen by
        /// GetClientSecret.
        /// </summary>
        private string ClientSecretDev = "";
        private string ClientSecretProd = "";

        /// <summary>
        /// Maps each service to its relative path. Validation and health checks enumerate this
        /// table, and the SERVICE_URLS overload of GetFinalURL indexes it, so a key missing here
        /// throws KeyNotFoundException. Password reset and the download route are not entries, so
        /// callers add them separately.
        /// </summary>
        private Dictionary<SERVICE_URLS, string> relativeURLs = new()
        {
            {SERVICE_URLS.AUTHENTICATION, "" },
            {SERVICE_URLS.MAIN_APP_QUERY, "" },
            {SERVICE_URLS.LAUNCHER_APP_QUERY, "" },
            {SERVICE_URLS.EULA_QUERY, "" }

        };
        /// <summary>
        /// Shared cancellation token that CheckEndpointHealthAsync, the two auth calls,
        /// GetLatestSoftware, IsInternetAvailableAsync and DownloadFile combine with their own;
        /// GetLatestEULAAsync and ValidateCoreAsync observe only the token passed to them.
        /// </summary>
        public CancellationToken CancelToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// Stays null until InitializeCoreAsync runs. AuthenticateUserAsync reads MainAppUUID from
        /// it inside its try block, so a call before initialization ends as an Error result;
        /// IsInternetAvailableAsync reads it with ?. instead.
        /// </summary>
        LauncherDetailsManager _launcherManager = null;
        public BackEndServiceManager(LauncherEngine engine) : base(engine) { }

        protected override Task InitializeCoreAsync(CancellationToken ct)
        {
            _launcherManager = Require<LauncherDetailsManager>();
            GatewayPath = _launcherManager.LauncherGatewayPath;

            devBaseURL = _launcherManager.DevBaseURL + GatewayPath;
            prodBaseURL = _launcherManager.ProdBaseURL + GatewayPath;
            XPlatformVersion = _launcherManager.LauncherXPlatformVersion;
            mainAppQueryPath = _launcherManager.LauncherMainAppQueryPath;
            launcherAppQueryPath = _launcherManager.LauncherAppQueryPath;
            AuthTokenPath = _launcherManager.LauncherAuthTokenPath;
            UpdateCredentialsPath = _launcherManager.LauncherUpdateCredentialsPath;
            EulaQueryPath = _launcherManager.LauncherEULAQueryPath;
            DownloadPathPrefix = _launcherManager.LauncherDownloadPathPrefix;

            ClientSecretDev = _launcherManager.ClientSecretDev;
            ClientSecretProd = _launcherManager.ClientSecretProd;

            // Rewrites every table entry so later enumeration and lookups use the configured paths
            // rather than the initial empty values.
            relativeURLs[SERVICE_URLS.AUTHENTICATION] = AuthTokenPath;
            relativeURLs[SERVICE_URLS.MAIN_APP_QUERY] = mainAppQueryPath;
            relativeURLs[SERVICE_URLS.LAUNCHER_APP_QUERY] = launcherAppQueryPath;
            relativeURLs[SERVICE_URLS.EULA_QUERY] = EulaQueryPath;

            _loggingManager.Info("BackEndServiceManager initialized");

            return Task.CompletedTask;
        }

        public string GetClientSecret(ServiceEnvironment env = ServiceEnvironment.NA)
        {
            // NA resolves to the current Environment; any value other than DEV or PROD then yields
            // an empty string.
            if (env == ServiceEnvironment.NA) env = Environment;

            if (env == ServiceEnvironment.DEV)
            {
                return ClientSecretDev;
            }
            else if (env == ServiceEnvironment.PROD)
            {
                return ClientSecretProd;
            }
            else return "";
        }

        public bool ValidateURL(string URL)
        {
            return Uri.TryCreate(URL, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Runs in two phases: a syntax and HTTPS check of every table entry plus the download
        /// route for both environments, then live reachability probes for the environments chosen
        /// by testSpec. With four table entries that is ten URLs, giving up to twenty syntax items
        /// (a valid URL adds two, an invalid one adds one) followed by four or eight probe items.
        /// </summary>
        protected override async Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default)
        {
            var returnList = new List<TestItem>();

            var URLs = new List<(string, string)>();
            foreach (var url in relativeURLs)
            {
                // Both environments are checked here regardless of the current Environment, so a
                // bad dev setting is reported even while running against prod.
                string finalURLDev = GetFinalURL(url.Key, false, ServiceEnvironment.DEV);
                string finalURLProd = GetFinalURL(url.Key, false, ServiceEnvironment.PROD);
                URLs.Add(($"{url.Key} : Dev cluster ", finalURLDev));
                URLs.Add(($"{url.Key} : Prod cluster", finalURLProd));
            }

            string downloadURLDev = GetFinalURL(DiagnosticDownloadPath, true, ServiceEnvironment.DEV);
            string downloadURLProd = GetFinalURL(DiagnosticDownloadPath, true, ServiceEnvironment.PROD);
            URLs.Add(($"Download URL : Dev cluster", downloadURLDev));
            URLs.Add(($"Download URL : Prod cluster", downloadURLProd));
            foreach (var url in URLs)
            {
                bool validUrl = ValidateURL(url.Item2);
                if (!validUrl)
                {
                    returnList.Add(new TestItem
                    {
                        ClassName = this.GetType().Name,
                        Description = "URL Validation",
                        Success = false,
                        Status = TestStatus.Failed,
                        Message = url.Item1 + " : " + url.Item2 + " is not a valid URL",
                        Type = TestType.Network
                    });
                }
                else
                {
                    returnList.Add(new TestItem
                    {
                        ClassName = this.GetType().Name,
                        Description = "URL Validation",
                        Success = true,
                        Status = TestStatus.Success,
                        Message = url.Item1 + " : " + url.Item2 + " is valid!",
                        Type = TestType.Network
                    });
                    // Only reached after ValidateURL succeeded, so the parse succeeds and the
                    // scheme is http or https; this item fails for plain http.
                    bool usesHttps = Uri.TryCreate(url.Item2, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
                    returnList.Add(new TestItem
                    {
                        ClassName = this.GetType().Name,
                        Description = "HTTPS Configuration",
                        Success = usesHttps,
                        Status = usesHttps ? TestStatus.Success : TestStatus.Failed,
                        Message = usesHttps ? $"{url.Item1} uses HTTPS." : $"{url.Item1} does not use HTTPS: {url.Item2}",
                        Type = TestType.Network
                    });
                }
            }

            // Probes hit either both clusters or just the active one; with
            // TestAllServiceEnvironment off and Environment = DEV, only the four dev endpoints are
            // contacted.
            var environmentsToTest = testSpec.TestAllServiceEnvironment
                ? new[] { ServiceEnvironment.DEV, ServiceEnvironment.PROD }
                : new[] { Environment };

            foreach (var environment in environmentsToTest.Distinct())
            {
                foreach (var endpoint in relativeURLs)
                {
                    // Checked before each probe; ProbeEndpointAsync rethrows caller cancellation
                    // too, so a cancelled validation ends with OperationCanceledException instead
                    // of partial failed items.
                    ct.ThrowIfCancellationRequested();

                    string endpointUrl = GetFinalURL(endpoint.Key, false, environment);
                    returnList.Add(await ValidateEndpointReachabilityAsync($"{endpoint.Key} : {environment} cluster", endpointUrl, ct).ConfigureAwait(false));
                }
            }

            return returnList;
        }

        /// <summary>
        /// Turns one probe into a TestItem whose pass or fail follows result.Reachable, with the
        /// probe's name, summary and URL folded into the message.
        /// </summary>
        private async Task<TestItem> ValidateEndpointReachabilityAsync(string endpointName, string endpointUrl, CancellationToken ct)
        {
            var result = await ProbeEndpointAsync(endpointName, endpointUrl, ct).ConfigureAwait(false);

            return new TestItem
            {
                ClassName = this.GetType().Name,
                Description = "Backend Endpoint Reachability",
                Success = result.Reachable,
                Status = result.Reachable ? TestStatus.Success : TestStatus.Failed,
                Message = $"{result.Name}: {result.Summary}: {result.Url}",
                Type = TestType.Network
            };
        }

        /// <summary>
        /// Probes the four table endpoints, the password-reset route and the download route
        /// concurrently for one environment; Task.WhenAll returns results in the same order as the
        /// endpoints list. Any environment other than DEV or PROD is rejected before any request.
        /// </summary>
        public async Task<IReadOnlyList<BackendEndpointHealth>> CheckEndpointHealthAsync(ServiceEnvironment environment, CancellationToken ct = default)
        {
            if (environment is not (ServiceEnvironment.DEV or ServiceEnvironment.PROD))
                throw new ArgumentOutOfRangeException(nameof(environment));

            // The linked source stays alive until all probes are awaited, so cancelling either the
            // argument or CancelToken stops every probe; a rethrown cancellation makes the whole
            // call throw.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, CancelToken);
            var endpoints = relativeURLs
                .Select(endpoint => (Name: endpoint.Key switch
                {
                    SERVICE_URLS.AUTHENTICATION => "Authentication",
                    SERVICE_URLS.MAIN_APP_QUERY => "Main-app releases",
                    SERVICE_URLS.LAUNCHER_APP_QUERY => "Launcher releases",
                    SERVICE_URLS.EULA_QUERY => "EULAs",
                    _ => endpoint.Key.ToString()
                }, Url: GetFinalURL(endpoint.Key, false, environment)))
                .ToList();
            // Password reset is not a relativeURLs entry, so its path is added through the string
            // overload of GetFinalURL.
            endpoints.Add(("Password reset", GetFinalURL(UpdateCredentialsPath, false, environment)));
            endpoints.Add(("Downloads (diagnostic file)", GetFinalURL(DiagnosticDownloadPath, true, environment)));

            return await Task.WhenAll(endpoints.Select(endpoint =>
                ProbeEndpointAsync(endpoint.Name, endpoint.Url, linkedCts.Token))).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends a GET with a 5-second per-endpoint deadline and reports any HTTP status as a
        /// health record, including 4xx and 5xx. Redirects are not followed, so a 3xx is recorded
        /// as-is. A timeout or transport failure becomes a record with Error set, while
        /// cancellation by the caller is rethrown.
        /// </summary>
        private async Task<BackendEndpointHealth> ProbeEndpointAsync(string endpointName, string endpointUrl, CancellationToken ct)
        {
            const int EndpointTimeoutSeconds = 5;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Linking to ct lets the caller stop the probe, and CancelAfter adds the per-probe
                // deadline on top.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linkedCts.CancelAfter(TimeSpan.FromSeconds(EndpointTimeoutSeconds));
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                // An infinite HttpClient timeout leaves the 5-second token as the only deadline,
                // so the client's own default timeout cannot fire with a different exception.
                using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                using var request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
                request.Headers.Add("x-platform-version", XPlatformVersion);

                // ResponseHeadersRead completes as soon as headers arrive, so the body is never
                // downloaded; disposing the response discards it.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token).ConfigureAwait(false);
                stopwatch.Stop();

                return new BackendEndpointHealth
                {
                    Name = endpointName,
                    Url = endpointUrl,
                    StatusCode = response.StatusCode,
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter sends cancellations here only when the caller's token is still live,
                // which means the 5-second CancelAfter fired.
                stopwatch.Stop();
                return new BackendEndpointHealth
                {
                    Name = endpointName,
                    Url = endpointUrl,
                    Error = $"Timed out after {EndpointTimeoutSeconds} seconds",
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation propagates so batch callers such as CheckEndpointHealthAsync
                // stop instead of recording a failure.
                throw;
            }
            catch (Exception ex)
            {
                // DNS, connection, TLS and other transport errors end here and are reported with
                // the exception message.
                stopwatch.Stop();
                return new BackendEndpointHealth
                {
                    Name = endpointName,
                    Url = endpointUrl,
                    Error = "Could not be reached: " + ex.Message,
                    ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
                };
            }
        }

        public override Task ShutdownAsync()
        {
            // Each request creates and disposes its own HttpClient, so there is nothing held to
            // release.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only DEV or PROD are accepted, and the user-mode policy is checked before the same-value
        /// test, so a refused user gets the exception even when asking for the current environment.
        /// Re-selecting the current environment returns without logging out. Logout runs before
        /// Environment changes, so if Logout throws, the environment stays as it was.
        /// </summary>
        public void SetEnvironment(ServiceEnvironment env)
        {
            if (env is not (ServiceEnvironment.DEV or ServiceEnvironment.PROD)) throw new ArgumentOutOfRangeException(nameof(env));
            var user = Require<UserManager>();
            if (!UserModePolicy.CanChangeServiceEnvironment(user.MaximumAllowedMode, user.IsLoggedIn()))
                throw new UnauthorizedAccessException("Sign out before choosing a login environment. Only a Developer account can change it while signed in.");
            if (Environment == env) return; // already set

            user.Logout();

            var oldEnv = Environment;
            Environment = env;
            // Records the switch in session history with both old and new values, e.g.
            // "Environment changed from PROD to DEV.".
            Require<SessionHistory>().Record(SessionHistory.EnvironmentChanged, $"Environment changed from {oldEnv} to {Environment}.");
            _loggingManager.Info($"BackEndServiceManager environment set to: {Environment}");
        }

        public string GetCurrentURL(SERVICE_URLS serviceURL)
        {
            return GetFinalURL(serviceURL, false, Environment);
        }

        private string GetFinalURL(string relURL, bool DownLoad = false, ServiceEnvironment env = ServiceEnvironment.NA)
        {
            string baseURL = GetBaseURL(env).TrimEnd('/');
            string rel = relURL.TrimStart('/');

            if (DownLoad)
            {
                string downloadPrefix = DownloadPathPrefix.TrimStart('/');
                return $"{baseURL}/{downloadPrefix}/{rel}";
            }
            else
            {
                return baseURL + "/" + rel;
            }
        }
        private string GetFinalURL(SERVICE_URLS relURL, bool DownLoad = false, ServiceEnvironment env = ServiceEnvironment.NA)
        {
            // Indexes relativeURLs, so a SERVICE_URLS value missing from the table throws
            // KeyNotFoundException.
            return GetFinalURL(relativeURLs[relURL], DownLoad, env);
        }
        private string ParseUserModeToString(USERMODE usr)
        {
            // Produces the channel string sent as the userMode form field; any mode other than
            // Developer or Beta, including unrecognized values, maps to "prod".
            switch (usr)
            {
                case USERMODE.Developer:
                    return "dev";
                case USERMODE.Beta:
                    return "beta";
                case USERMODE.Standard:
                    return "prod";
                default:
                    return "prod";
            }
        }
        /// <summary>
        /// Performs a password grant by posting form fields, including client_id, username,
        /// password, client secret and the openid scope, to the token endpoint of the active
        /// environment. It reports every outcome through AuthenticationStatus instead of throwing:
        /// NoInternet, Authenticated, InvalidCredentials, RequiresPasswordChange, or Error for
        /// server, parsing, cancellation and transport failures.
        /// </summary>
        public async Task<AuthenticationResult> AuthenticateUserAsync(string username, string password, bool silent = false)
        {

            AuthenticationResult result = new AuthenticationResult();

            bool hasInternet = await IsInternetAvailableAsync();
            if (!hasInternet)
            {
                result.ErrorMessage = "Computer not connected to internet";
                result.AuthenticationStatus = AuthenticationStatus.NoInternet;
                return result;
            }
            // The base and AuthTokenPath are joined by plain concatenation, so the path needs its
            // own leading slash and the base must not end in one.
            string requestURL = GetBaseURL(ServiceEnvironment.NA) + AuthTokenPath;
            // Only the username and URL are logged; the password is never written here.
            if (!silent) _loggingManager.Info($"Authenticating user '{username}' at URL: {requestURL}...");
            try
            {
                using var client = new HttpClient();
                string ClientID = _launcherManager.MainAppUUID;

                var parameters = new List<KeyValuePair<string, string>>
                     {
                        new KeyValuePair<string, string>("client_id", ClientID),
                        new KeyValuePair<string, string>("username", username),
                        new KeyValuePair<string, string>("password", password),
                        new KeyValuePair<string, string>("grant_type", "password"),
                        new KeyValuePair<string, string>("client_secret", GetClientSecret(ServiceEnvironment.NA)),
                        new KeyValuePair<string, string>("scope", "openid")
                     };

                using var content = new FormUrlEncodedContent(parameters);
                using var request = new HttpRequestMessage(HttpMethod.Post, requestURL)
                {
                    Content = content
                };
                request.Headers.Add("x-platform-version", XPlatformVersion);
                // Only the shared CancelToken applies. An HttpClient timeout also surfaces as
                // OperationCanceledException, so it is reported through the same "cancelled"
                // branch.
                using var response = await client.SendAsync(request, CancelToken).ConfigureAwait(false);

                // The body is read before the status check so an error payload can be parsed for
                // its error codes.
                var payload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    // A failure status with a blank body has nothing to parse, so only the status
                    // code is reported.
                    if (string.IsNullOrWhiteSpace(payload))
                    {
                        result.AuthenticationStatus = AuthenticationStatus.Error;
                        result.ErrorMessage = $"Authentication failed. Server or URL error. {response.StatusCode}";
                        if (!silent) _loggingManager.Error(result.ErrorMessage);
                        return result;
                    }
                    result.ResponseBody = payload;
                    // OIDC error
                    AuthErrorDto err = null;
                    try
                    {
                        // Non-JSON bodies, such as an HTML error page, make Deserialize throw; the
                        // exception is swallowed so err stays null and the reply is reported as
                        // unrecognized.
                        err = JsonSerializer.Deserialize<AuthErrorDto>(payload);
                    }
                    catch
                    {

                    }

                    if (err != null)
                    {
                        // invalid_grant is split by its description: exactly "Account is not fully
                        // set up" (any case) means the account needs a password change, and any
                        // other description means wrong credentials. Neither branch sets
                        // ErrorMessage; only the status carries the outcome.
                        if (err.error?.Equals("invalid_grant", StringComparison.OrdinalIgnoreCase) ?? false)
                        {
                            if (err.error_description?.Equals("Account is not fully set up", StringComparison.OrdinalIgnoreCase) ?? false)
                                result.AuthenticationStatus = AuthenticationStatus.RequiresPasswordChange;
                            else
                                result.AuthenticationStatus = AuthenticationStatus.InvalidCredentials;

                            if (!silent) _loggingManager.Error($"Authentication failed: {err.error_description}");
                        }
                        else
                        {
                            // Any other error code is a generic Error carrying the server's
                            // description, or a fixed text when none is given.
                            result.AuthenticationStatus = AuthenticationStatus.Error;
                            result.ErrorMessage = err.error_description ?? "Authentication failed.";
                            if (!silent) _loggingManager.Error($"Authentication failed: {result.ErrorMessage}");
                        }
                        return result;
                    }

                    result.AuthenticationStatus = AuthenticationStatus.Error;
                    result.ErrorMessage = $"Authentication failed. Unrecognized server response. {response.StatusCode}";
                    return result; // unknown error payload
                }

                result.ResponseBody = payload;

                // A malformed success body throws JsonException, which the general catch turns
                // into an Error with the exception message; a null DTO or a blank access_token is
                // reported explicitly instead.
                AuthResponseDto dto = JsonSerializer.Deserialize<AuthResponseDto>(payload);
                if (dto == null || string.IsNullOrWhiteSpace(dto.access_token))
                {
                    result.AuthenticationStatus = AuthenticationStatus.Error;
                    result.ErrorMessage = "Failed to deserialize authentication response.";
                    if (!silent) _loggingManager.Error(result.ErrorMessage);
                    return result;
                }

                result.AuthToken = dto.access_token;
                // A missing refresh token leaves result.RefreshToken at its default; only the
                // local DTO receives the empty string.
                if (dto.refresh_token == null) dto.refresh_token = string.Empty;
                else result.RefreshToken = dto.refresh_token;
                // Expiration is now plus expires_in seconds, e.g. 300 gives five minutes from now;
                // zero or a negative value makes the token count as already expired.
                result.Expiration = DateTime.UtcNow.AddSeconds(dto.expires_in > 0 ? dto.expires_in : 0);
                result.AuthenticationStatus = AuthenticationStatus.Authenticated;
                // NA resolved to Environment when the URL was built, so the logged environment
                // matches the one that issued the token.
                if (!silent) _loggingManager.Info($"Authentification of {username} succeded to the {Environment.ToString()} service environment", AppendStatus.Success);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns a result instead of rethrowing, so callers must check
                // AuthenticationStatus and ErrorMessage to detect it.
                result.AuthenticationStatus = AuthenticationStatus.Error;
                result.ErrorMessage = "Authentication cancelled.";
                if (!silent) _loggingManager.Warning(result.ErrorMessage);
                return result;
            }
            catch (Exception ex)
            {
                result.AuthenticationStatus = AuthenticationStatus.Error;
                result.ErrorMessage = ex.Message;
                if (!silent) _loggingManager.Error("Exception during authentication for user: " + ex.Message, ex);
                return result;
            }

        }

        /// <summary>
        /// Posts the current and new password as JSON to the reset endpoint of the active
        /// environment. A 401 or 404 means invalid credentials, a 422 means the password is not
        /// temporary, any other failure status carries the raw body as the message, and success
        /// yields PasswordChanged. Like AuthenticateUserAsync, it reports failures in the result
        /// instead of throwing.
        /// </summary>
        public async Task<AuthenticationResult> ResetTemporaryPasswordAsync(string username, string password, string newPassword, bool silent = false)
        {

            AuthenticationResult result = new AuthenticationResult();

            bool hasInternet = await IsInternetAvailableAsync();
            if (!hasInternet)
            {
                result.ErrorMessage = "Computer not connected to internet";
                result.AuthenticationStatus = AuthenticationStatus.NoInternet;
                return result;
            }
            // Joined by plain concatenation, so UpdateCredentialsPath needs its own leading slash.
            string requestURL = GetBaseURL(ServiceEnvironment.NA) + UpdateCredentialsPath;
            if (!silent) _loggingManager.Info("Trying to reset password '" + username + "' at URL: " + requestURL);
            try
            {
                using var client = new HttpClient();

                // Default JsonSerializer options keep property names as written, so the JSON keys
                // are exactly username, password and newPassword.
                var payload = new
                {
                    username = username,
                    password = password,
                    newPassword = newPassword
                };
                string json = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, requestURL)
                {
                    Content = content
                };
                request.Headers.Add("x-platform-version", XPlatformVersion);
                using var response = await client.SendAsync(request, CancelToken).ConfigureAwait(false);

                var responsePayload = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        result.AuthenticationStatus = AuthenticationStatus.InvalidCredentials;
                        result.ErrorMessage = $"Authentication failed. Invalid credentials. {response.StatusCode}";
                        if (!silent) _loggingManager.Error(result.ErrorMessage);
                        return result;
                    }
                    if (response.StatusCode == System.Net.HttpStatusCode.UnprocessableEntity)
                    {
                        result.AuthenticationStatus = AuthenticationStatus.Error;
                        result.ErrorMessage = $"Unable to change password - Not temporary. {response.StatusCode}";
                        if (!silent) _loggingManager.Error(result.ErrorMessage);
                        return result;
                    }
                    result.AuthenticationStatus = AuthenticationStatus.Error;
                    // Unmapped failure statuses pass the server's body through verbatim as the
                    // error message, which may be empty.
                    result.ErrorMessage = responsePayload ?? "Authentication failed.";
                    if (!silent) _loggingManager.Error($"Authentication failed: {result.ErrorMessage}");

                    return result; // unknown error payload
                }

                result.AuthenticationStatus = AuthenticationStatus.PasswordChanged;

                result.ResponseBody = responsePayload;


                return result;
            }
            catch (OperationCanceledException)
            {
                result.AuthenticationStatus = AuthenticationStatus.Error;
                result.ErrorMessage = "Authentication cancelled.";
                if (!silent) _loggingManager.Warning(result.ErrorMessage);
                return result;
            }
            catch (Exception ex)
            {
                result.AuthenticationStatus = AuthenticationStatus.Error;
                result.ErrorMessage = ex.Message;
                if (!silent) _loggingManager.Error("Exception during authentication for user: " + ex.Message, ex);
                return result;
            }

        }

        /// <summary>
        /// Fetches EULA metadata and resolves it into a download URL. It returns NoEulaAvailable
        /// for 204, 404 or 410, a blank body, a JSON null, or a reply where both version and url
        /// are blank. It returns Success only when version parses and url is present; otherwise it
        /// reports a failure, marking IsUnavailable for 5xx, 408, 429 and transport errors.
        /// Cancellation is rethrown.
        /// </summary>
        public async Task<LatestEULAResult> GetLatestEULAAsync(bool silent = false, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            LatestEULAResult latestEULAResult = new LatestEULAResult();
            string baseUrl = GetBaseURL(ServiceEnvironment.NA).TrimEnd('/');
            string eulaPath = EulaQueryPath.TrimStart('/');
            string requestURL = $"{baseUrl}/{eulaPath}";

            if (!silent) _loggingManager.Info("Fetching latest EULA from URL: " + requestURL);
            try
            {
                using var httpClient = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, requestURL);
                request.Headers.Add("x-platform-version", XPlatformVersion);
                using var response = await httpClient.SendAsync(request, ct).ConfigureAwait(false);

                // Not available yet
                if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    latestEULAResult.NoEulaAvailable = true;
                    return latestEULAResult;
                }

                // Success expected: 200 OK with JSON content
                if (response.IsSuccessStatusCode)
                {
                    string payload = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(payload))
                    {
                        latestEULAResult.NoEulaAvailable = true;
                        return latestEULAResult;
                    }

                    // Malformed JSON throws here and lands in the general catch, which reports
                    // "Error occured" with IsUnavailable left untouched.
                    EulaInfoDto eulaResult = JsonSerializer.Deserialize<EulaInfoDto>(payload);

                    if (eulaResult == null || (string.IsNullOrWhiteSpace(eulaResult.version) && string.IsNullOrWhiteSpace(eulaResult.url)))
                    {
                        latestEULAResult.NoEulaAvailable = true;
                        return latestEULAResult;
                    }

                    Version version;
                    // Version and url are both required: "1.2" with a url succeeds, while "v1.2"
                    // or a version without a url falls to the failure branch.
                    if (eulaResult != null && Version.TryParse(eulaResult.version, out version) && !string.IsNullOrWhiteSpace(eulaResult.url))
                    {
                        latestEULAResult.Success = true;
                        // Built the same way as GetFinalURL's download branch: url "eula/1.2.pdf"
                        // becomes "<base>/download/eula/1.2.pdf" when the prefix is "/download".
                        latestEULAResult.DownLoadableURL = $"{GetBaseURL(ServiceEnvironment.NA).TrimEnd('/')}/{DownloadPathPrefix.TrimStart('/')}/{eulaResult.url.TrimStart('/')}";
                        latestEULAResult.Version = version;
                        latestEULAResult.lastModified = eulaResult.lastModified;
                    }
                    else
                    {
                        latestEULAResult.Success = false;
                        latestEULAResult.ErrorMessage = "Failed to deserialize EULA info.";
                    }
                }
                else
                {
                    // Server / availability problems — not "no EULA". Callers should not treat an empty EULA as success.
                    latestEULAResult.Success = false;
                    // A 503 is marked unavailable, while a 403 is a plain failure with
                    // IsUnavailable false, which lets callers tell an outage apart from a
                    // client-side error.
                    latestEULAResult.IsUnavailable = (int)response.StatusCode >= 500
                        || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests;
                    latestEULAResult.ErrorMessage = $"EULA server returned HTTP {(int)response.StatusCode}.";
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so callers see cancellation; an HttpClient timeout also arrives as
                // OperationCanceledException and follows this path.
                throw;
            }
            catch (HttpRequestException httpEx)
            {
                // Transport failures such as DNS or refused connections count as the server being
                // unavailable.
                latestEULAResult.IsUnavailable = true;
                latestEULAResult.ErrorMessage = "EULA server unavailable: " + httpEx.Message;
            }
            catch (Exception ex)
            {
                latestEULAResult.Success = false;
                latestEULAResult.ErrorMessage = "Error occured " + ex.Message;
            }

            return latestEULAResult;
        }


        /// <summary>
        /// Entry point for update checks. It links ct with CancelToken, seeds this flow's progress,
        /// checks connectivity, authorizes the requested channel, then dispatches to the launcher
        /// or main-app query. A missing connection returns NO_INTERNET, an unauthorized channel
        /// throws UnauthorizedAccessException, and a type other than LAUNCHER or MEDICAL_DEVICE
        /// throws ArgumentException after those checks.
        /// </summary>
        public async Task<SoftwareUpdateResult> GetLatestSoftware(SoftwareType type = SoftwareType.NA,
            USERMODE userMode = USERMODE.Standard, string AuthToken = "",
            bool silent = false, ProgressUpdate progressUpdate = null, CancellationToken ct = default,
            USERMODE? requestedMode = null)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, CancelToken);

            linked.Token.ThrowIfCancellationRequested();
            // Seeds the progress state from progressUpdate.Copy(), or from a fresh indeterminate
            // "Checking for updates..." state when none is given.
            _currentProgress = progressUpdate?.Copy() ?? new ProgressUpdate
            {
                PrimaryStatus = "Checking for updates...",
                PrimaryIndeterminte = true
            };

            if (!await IsInternetAvailableAsync(ct: linked.Token))
            {
                // IsInternetAvailableAsync reports cancellation as false, so this re-check turns a
                // cancelled probe into an OperationCanceledException instead of a NO_INTERNET
                // result.
                linked.Token.ThrowIfCancellationRequested();
                return new SoftwareUpdateResult
                {
                    Success = false,
                    UpdateResponse = RemoteUpdateResponse.NO_INTERNET,
                    Message = "Computer not connected to internet..."
                };
            }

            var user = Require<UserManager>();
            // requestedMode takes priority; without it the user's current mode decides the
            // channel.
            userMode = requestedMode ?? user._userMode;
            // The Standard channel is always allowed. Beta and Developer need a signed-in user
            // whose allowed mode permits that build. Developer is checked against
            // BuildMode.DEV.
            if (userMode != USERMODE.Standard && (!user.IsLoggedIn() || !UserModePolicy.CanUseBuild(user.MaximumAllowedMode, userMode == USERMODE.Beta ? BuildMode.BETA : BuildMode.DEV)))
                throw new UnauthorizedAccessException("The requested release channel is not authorized for this account.");
            // The bearer token is the signed-in user's access token, or empty when nobody is
            // signed in.
            AuthToken = user.IsLoggedIn() ? user.AccessToken : string.Empty;
            if (type == SoftwareType.LAUNCHER)
            {

                return await GetLatestLauncherUpdateAsync(ParseUserModeToString(userMode), AuthToken, silent, linked.Token).ConfigureAwait(false);

            }
            else if (type == SoftwareType.MEDICAL_DEVICE)
            {

                return await GetLatestMainAppUpdateAsync(ParseUserModeToString(userMode), AuthToken, silent, linked.Token).ConfigureAwait(false);
            }

            throw new ArgumentException("Invalid SoftwareType specified for update check.");
        }
        /// <summary>
        /// Queries the launcher release endpoint of the active environment with a GET whose
        /// multipart body carries the channel string, then stamps the result as LAUNCHER.
        /// </summary>
        private async Task<SoftwareUpdateResult> GetLatestLauncherUpdateAsync(string userMode, string authToken = "", bool silent = false, CancellationToken ct = default)
        {
            string requestURL = GetFinalURL(SERVICE_URLS.LAUNCHER_APP_QUERY);

            using var request = new HttpRequestMessage(HttpMethod.Get, requestURL);
            request.Headers.Add("x-platform-version", XPlatformVersion);
            using var multipart = new MultipartFormDataContent();
            // The channel travels as the form field "userMode", e.g. a Beta user sends "beta".
            multipart.Add(new StringContent(userMode), "userMode");
            request.Content = multipart;

            SoftwareUpdateResult result = await RetreiveLatestSoftwareUpdate(request, SoftwareType.LAUNCHER, silent, ct)
                .ConfigureAwait(false);

            result.SoftwareType = SoftwareType.LAUNCHER;
            return result;
        }
        private async Task<SoftwareUpdateResult> GetLatestMainAppUpdateAsync(string userMode, string authToken = "", bool silent = false, CancellationToken ct = default)
        {
            // Joined by plain concatenation of the base and the main-app path, unlike the launcher
            // query, which normalizes slashes through GetFinalURL.
            string requestURL = GetBaseURL(ServiceEnvironment.NA) + GetSoftareTypeURL(SoftwareType.MEDICAL_DEVICE);

            using var request = new HttpRequestMessage(HttpMethod.Get, requestURL);
            request.Headers.Add("x-platform-version", XPlatformVersion);
            using var multipart = new MultipartFormDataContent();
            multipart.Add(new StringContent(userMode), "userMode");
            request.Content = multipart;
            // The main-app query is the one that carries the user's bearer token along with the
            // channel field.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            SoftwareUpdateResult result = await RetreiveLatestSoftwareUpdate(request, SoftwareType.MEDICAL_DEVICE, silent, ct).ConfigureAwait(false);

            result.SoftwareType = SoftwareType.MEDICAL_DEVICE;
            return result;
        }

        /// <summary>
        /// Parses case-insensitively and then requires a defined member, because Enum.TryParse also
        /// accepts numeric strings: "beta" gives BETA, while "42" or a blank value gives NA.
        /// </summary>
        private static BuildMode ParseBuildMode(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return BuildMode.NA;

            if (Enum.TryParse<BuildMode>(s, true, out var mode) && Enum.IsDefined(typeof(BuildMode), mode))
                return mode;

            return BuildMode.NA;
        }

        /// <summary>
        /// Returns true only when the OS reports a network and a GET to the probe URL returns a
        /// success status. Every failure, timeout and cancellation yields false, and the method
        /// does not throw. The default timeout is 5 seconds and the default URL comes from the
        /// details manager.
        /// </summary>
        public async Task<bool> IsInternetAvailableAsync(string testUrl = null, TimeSpan? timeout = null, CancellationToken ct = default)
        {
            try
            {
                // An OS report of no network returns false without a request; an exception from
                // this check is ignored and the HTTP probe still runs.
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                {
                    return false;
                }
            }
            catch { }

            // Default URL is the light endpoint named by the ConnectivityProbeURL build setting
            testUrl ??= _launcherManager?.ConnectivityProbeURL;
            // The same timeout drives both HttpClient.Timeout and CancelAfter, so whichever fires
            // first ends the probe.
            timeout ??= TimeSpan.FromSeconds(5);

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, CancelToken);
            linkedCts.CancelAfter(timeout.Value);

            try
            {
                using var client = new HttpClient { Timeout = timeout.Value };
                using var request = new HttpRequestMessage(HttpMethod.Get, testUrl);
                request.Headers.Add("x-platform-version", XPlatformVersion);
                // ResponseHeadersRead finishes as soon as headers arrive, so the probe never
                // downloads a body.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token).ConfigureAwait(false);

                // For generate_204 a 204 is expected; otherwise treat any success status as "connectivity".
                return response.IsSuccessStatusCode;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is folded into false, which is why callers re-check their token
                // after a false result.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Sends a prepared release query and maps the reply into a SoftwareUpdateResult,
        /// publishing secondary progress unless silent. Failure statuses are classified by
        /// reason-phrase text, and the DTO is parsed per software type. All exceptions, including
        /// cancellation, become UNKNOWN_SERVER_RESPONSE instead of being thrown.
        /// </summary>
        private async Task<SoftwareUpdateResult> RetreiveLatestSoftwareUpdate(HttpRequestMessage httpRequest, SoftwareType type, bool silent = false, CancellationToken ct = default)
        {
            SoftwareUpdateResult updateResult = new();

            if (!silent)
            {

                _currentProgress = _currentProgress ?? new ProgressUpdate();
                _loggingManager.Info($"Checking for software updates from URL: {httpRequest.RequestUri}");
                _currentProgress.ShowSecondary = true;
                _currentProgress.SecondaryStatus = $"Contacting remote server...";
                _currentProgress.SecondaryIndeterminte = true;
                _currentProgress.SecondaryProgress = 0;
                updateProgressFields?.Invoke(_currentProgress);
            }
            try
            {
                using var httpClient = new HttpClient();
                using var http_response = await httpClient.SendAsync(httpRequest, ct).ConfigureAwait(false);
                if (!silent)
                {
                    _loggingManager.Info($"BackendManager: Remote server HTTP status code to latest software update info: {http_response.StatusCode}");
                }
                var payload = await http_response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!http_response.IsSuccessStatusCode)
                {
                    string resonseMessage = http_response.ReasonPhrase ?? "No reason phrase provided";
                    // Classification uses the reason phrase rather than the numeric status, so a
                    // response reaches the authorization case only when its phrase is exactly
                    // "Unauthorized"; a missing phrase is routed through the placeholder text
                    // assigned just above.
                    switch (resonseMessage)
                    {
                        case "Unauthorized":
                            updateResult.UpdateResponse = RemoteUpdateResponse.AUTHORIZATION_ERROR;
                            updateResult.Message = "Authorization error while fetching update info.";
                            updateResult.Success = false;
                            updateResult.ErrorMessage = "Authorization error while fetching update info.";
                            updateResult.ServerResponse.Success = false;
                            updateResult.ServerResponse.Message = updateResult.ErrorMessage;
                            if (!silent) _loggingManager.Error(updateResult.ServerResponse.Message);
                            return updateResult;
                        case "No reason phrase provided":
                            updateResult.UpdateResponse = RemoteUpdateResponse.SERVER_COMMUNICATION_ERROR;
                            updateResult.Message = "Failed to communicate with update server. Unknown reason. " + payload;
                            updateResult.Success = false;
                            updateResult.ErrorMessage = $"Failed to fetch update info. Status Code: {http_response.StatusCode}";
                            updateResult.ServerResponse.Success = false;
                            updateResult.ServerResponse.Message = updateResult.ErrorMessage + ". Body: " + payload;
                            if (!silent) _loggingManager.Error(updateResult.ServerResponse.Message);
                            return updateResult;
                        default:
                            updateResult.UpdateResponse = RemoteUpdateResponse.SERVER_COMMUNICATION_ERROR;
                            updateResult.Message = "Failed to communicate with update server: " + resonseMessage;
                            updateResult.Success = false;
                            updateResult.ErrorMessage = $"Failed to fetch update info. Status Code: {http_response.StatusCode}";
                            updateResult.ServerResponse.Success = false;
                            updateResult.ServerResponse.Message = updateResult.ErrorMessage + ". Body: " + payload;
                            if (!silent) _loggingManager.Error(updateResult.ServerResponse.Message);
                            return updateResult;
                    }
                }

                if (type == SoftwareType.LAUNCHER)
                {
                    // A malformed body throws here and ends in the general catch; a JSON null is
                    // reported as DATA_ERROR.
                    LauncherUpdateInfoDto LauncherDto = JsonSerializer.Deserialize<LauncherUpdateInfoDto>(payload);

                    if (LauncherDto == null)
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                        updateResult.Message = "Failed to deserialize update info.";
                        updateResult.Success = false;
                        updateResult.ServerResponse.Success = false;
                        updateResult.ServerResponse.Message = "Failed to deserialize update info.";
                        if (!silent) _loggingManager.Error(updateResult.ServerResponse.Message);
                        return updateResult;
                    }

                    // An unparsable or missing version becomes 0.0.0, which is treated as "no
                    // remote version"; Success is still set true below in that case.
                    Version ver = Version.TryParse(LauncherDto.version, out var parsed) ? parsed : new Version(0, 0, 0);
                    BuildMode mode = ParseBuildMode(LauncherDto.buildMode);

                    updateResult.ApplicationUUID = LauncherDto.applicationUUID;

                    if (ver == new Version(0, 0, 0))
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.NO_REMOTE_VERSION;
                        updateResult.Message = "No remote version available.";
                    }
                    else
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE;
                        updateResult.Message = "Update information fetched correctly";
                    }

                    updateResult.Success = true;
                    updateResult.ServerResponse.Success = true;
                    updateResult.ServerResponse.Message = "Update info fetched successfully.";
                    updateResult.LatestVersion = ver;
                    updateResult.Size = LauncherDto.size;
                    updateResult.LatestBuildMode = mode;
                    updateResult.ReleaseNotes = LauncherDto.releaseNotes ?? string.Empty;
                    string absoluteUrl = string.Empty;

                    // Version "2.1.0" with url "launcher/2.1.0.zip" gives
                    // "<base>/download/launcher/2.1.0.zip" and REMOTE_VERSION_AVAILABLE. A URL
                    // failing ValidateURL becomes DATA_ERROR, but the built string is still stored
                    // in DownloadableURL.
                    if (!string.IsNullOrWhiteSpace(LauncherDto.url) && updateResult.LatestVersion != new Version(0, 0, 0))
                    {

                        absoluteUrl = GetFinalURL(LauncherDto.url, true, ServiceEnvironment.NA);
                        if (!ValidateURL(absoluteUrl))
                        {
                            updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                            updateResult.Message = "Invalid download URL provided by server.";
                        }
                        else
                        {
                            updateResult.UpdateResponse = RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE;
                            updateResult.Message = "Update information fetched correctly";
                        }
                        updateResult.DownloadableURL = absoluteUrl;
                        updateResult.IsRemoteSoftwareAvailable = updateResult.UpdateResponse == RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE;

                    }
                    else if (updateResult.LatestVersion != new Version(0, 0, 0))
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                        updateResult.Message = "No download URL provided by server.";
                    }


                }
                else if (type == SoftwareType.MEDICAL_DEVICE)
                {
                    MedicalUpdateInfoDto mdDTO = JsonSerializer.Deserialize<MedicalUpdateInfoDto>(payload);

                    if (mdDTO == null)
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                        updateResult.Message = "Failed to deserialize update info.";
                        updateResult.Success = false;
                        updateResult.ServerResponse.Success = false;
                        updateResult.ServerResponse.Message = "Failed to deserialize update info (medical device).";
                        if (!silent) _loggingManager.Error(updateResult.ServerResponse.Message);
                        return updateResult;
                    }

                    // Same 0.0.0 fallback as the launcher branch, but here Success is set true
                    // only once a valid download URL is built.
                    Version ver = Version.TryParse(mdDTO.version, out var parsed) ? parsed : new Version(0, 0, 0);
                    BuildMode mode = ParseBuildMode(mdDTO.buildMode);


                    if (ver == new Version(0, 0, 0))
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.NO_REMOTE_VERSION;
                        updateResult.Message = "No remote version available.";
                    }

                    string absoluteUrl = string.Empty;
                    if (!string.IsNullOrWhiteSpace(mdDTO.url) && ver != new Version(0, 0, 0))
                    {
                        absoluteUrl = GetFinalURL(mdDTO.url, true, ServiceEnvironment.NA);
                        if (!ValidateURL(absoluteUrl))
                        {
                            updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                            updateResult.Message = "Invalid download URL provided by server.";
                        }
                        else
                        {
                            updateResult.UpdateResponse = RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE;
                            updateResult.Message = "Update information fetched correctly";
                            updateResult.ApplicationUUID = mdDTO.applicationUUID;
                            updateResult.DownloadableURL = absoluteUrl;
                            updateResult.IsRemoteSoftwareAvailable = true;
                            updateResult.Success = true;
                        }
                    }
                    else if (ver != new Version(0, 0, 0))
                    {
                        updateResult.UpdateResponse = RemoteUpdateResponse.DATA_ERROR;
                        updateResult.Message = "No download URL provided by server.";
                    }

                    // ServerResponse records that the query itself worked even when the payload
                    // lacks a usable download; IsRemoteSoftwareAvailable then mirrors Success, so
                    // it is true only for the valid-URL case.
                    updateResult.ServerResponse.Success = true;
                    updateResult.ServerResponse.Message = "Update info fetched successfully.";
                    updateResult.LatestVersion = ver;
                    updateResult.LatestBuildMode = mode;
                    updateResult.Size = mdDTO.size;
                    updateResult.DownloadableURL = absoluteUrl;
                    updateResult.ReleaseNotes = mdDTO.releaseNotes ?? string.Empty;
                    updateResult.IsRemoteSoftwareAvailable = updateResult.Success;
                }

                if (!silent)
                {
                    // Only REMOTE_VERSION_AVAILABLE counts as success here; NO_REMOTE_VERSION and
                    // DATA_ERROR both show "No update info could be found...".
                    if (updateResult.UpdateResponse == RemoteUpdateResponse.REMOTE_VERSION_AVAILABLE)
                    {
                        _currentProgress.SecondaryStatus = "Update information received correctly";
                        _currentProgress.SecondaryIndeterminte = false;
                        _currentProgress.SecondaryProgress = 100;
                        updateProgressFields?.Invoke(_currentProgress);
                        // Not tied to the token, so this short pause runs even when cancellation
                        // was requested.
                        await Task.Delay(100);
                        _loggingManager.Trace($"Latest software update fetched: Version {updateResult.LatestVersion}, BuildMode {updateResult.LatestBuildMode}");
                    }
                    else
                    {
                        _currentProgress.SecondaryStatus = $"No update info could be found...";
                        _currentProgress.SecondaryIndeterminte = false;
                        _currentProgress.SecondaryProgress = 100;
                        updateProgressFields?.Invoke(_currentProgress);
                        await Task.Delay(100);

                        _loggingManager.Trace($"Error trying to fetch remote software update of {type}: {updateResult.Message}");
                    }

                }


                return updateResult;


            }
            catch (Exception ex)
            {

                // Reached for transport errors, JSON errors and cancellation alike, since
                // OperationCanceledException is also an Exception.
                updateResult.UpdateResponse = RemoteUpdateResponse.UNKNOWN_SERVER_RESPONSE;
                updateResult.Message = "Error occured: " + ex.Message;
                updateResult.Success = false;
                updateResult.ErrorMessage = ex.Message;
                updateResult.ServerResponse.Success = false;
                updateResult.ServerResponse.Message = "Exception while fetching update info: " + ex.Message;

                if (!silent)
                {

                    _currentProgress.SecondaryStatus = $"Error {ex.Message}";
                    _currentProgress.SecondaryIndeterminte = false;
                    _currentProgress.SecondaryProgress = 100;
                    updateProgressFields?.Invoke(_currentProgress);
                    // Waits 2 seconds after publishing the error status before returning, and the
                    // token does not shorten this wait.
                    await Task.Delay(2000);
                    _loggingManager.Error(updateResult.ServerResponse.Message, ex);
                }
                return updateResult;
            }
        }
        /// <summary>
        /// Public download entry. It links ct with CancelToken, seeds progress, checks
        /// connectivity, then delegates the transfer to DownLoadFileHTTP and sets the final
        /// progress outcome. A missing connection returns a failed result, while cancellation
        /// before the transfer and unexpected exceptions mark the progress and rethrow.
        /// </summary>
        public async Task<DownloadResult> DownloadFile(string downloadableURL, string LocalFilePath,
            ProgressUpdate progress = null, CancellationToken ct = default, bool silent = false)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, CancelToken);
            _currentProgress = progress?.Copy() ?? new ProgressUpdate
            {
                PrimaryStatus = "Downloading file...",
                PrimaryIndeterminte = true
            };
            // Clears any secondary state carried in from the caller's progress so the download bar
            // starts fresh.
            _currentProgress.ResetSecondary();
            _currentProgress.ShowSecondary = true;
            _currentProgress.SecondaryIndeterminte = true;
            _currentProgress.SecondaryStatus = "Connecting to download server...";
            if (!silent) updateProgressFields?.Invoke(_currentProgress);

            try
            {
                linked.Token.ThrowIfCancellationRequested();
                if (!await IsInternetAvailableAsync(ct: linked.Token))
                {
                    // A false connectivity result may come from cancellation, so the token is
                    // checked again before the failure is reported as no internet.
                    linked.Token.ThrowIfCancellationRequested();
                    _currentProgress.Complete(ProgressOutcome.Failed, "Download failed: no internet connection.");
                    if (!silent) updateProgressFields?.Invoke(_currentProgress);
                    return new DownloadResult
                    {
                        Success = false,
                        ErrorMessage = "Computer not connected to internet..."
                    };
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, downloadableURL);
                request.Headers.Add("x-platform-version", XPlatformVersion);

                var result = await DownLoadFileHTTP(request, LocalFilePath, linked.Token, silent);

                // DownLoadFileHTTP returns a failed result rather than throwing on cancellation,
                // so the linked token decides between Canceled and Failed. When a progress object
                // was supplied, a successful download does not mark the state complete here.
                if (!result.Success) _currentProgress.Complete(linked.IsCancellationRequested ? ProgressOutcome.Canceled : ProgressOutcome.Failed,
                    linked.IsCancellationRequested ? "Download canceled." : "Download failed: " + result.ErrorMessage);
                else if (progress == null) _currentProgress.Complete(ProgressOutcome.Completed, "Download complete.");
                if (!silent) updateProgressFields?.Invoke(_currentProgress);
                return result;
            }
            catch (OperationCanceledException)
            {
                _currentProgress.Complete(ProgressOutcome.Canceled, "Download canceled.");
                if (!silent) updateProgressFields?.Invoke(_currentProgress);
                throw;
            }
            catch (Exception)
            {
                _currentProgress.Complete(ProgressOutcome.Failed, "Download failed. Check the log for details.");
                if (!silent) updateProgressFields?.Invoke(_currentProgress);
                throw;
            }
        }

        /// <summary>
        /// Streams the response to LocalFilePath in 81920-byte chunks, publishing throttled
        /// progress with a smoothed rate. Cancellation deletes the partial file, and a size
        /// mismatch against Content-Length throws inside the try so the file is deleted too. Every
        /// failure becomes a result with Success false rather than an exception.
        /// </summary>
        private async Task<DownloadResult> DownLoadFileHTTP(HttpRequestMessage httpRequest, string LocalFilePath,
            CancellationToken ct = default, bool silent = false)
        {

            if (!silent) _loggingManager.Info($"Starting download from URL: {httpRequest.RequestUri} to local path: {LocalFilePath}");
            var result = new DownloadResult { LocalFilePath = LocalFilePath, StartTime = DateTime.Now };

            try
            {
                // A bare file name has no directory part, so nothing is created and the file goes
                // to the current working directory.
                var dir = Path.GetDirectoryName(LocalFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch (Exception mkdirEx)
            {
                result.Success = false;
                result.ErrorMessage = "Failed to prepare target folder: " + mkdirEx.Message;
                result.ServerResponse.Success = false;
                result.ServerResponse.Message = result.ErrorMessage;
                if (!silent) _loggingManager.Error(result.ErrorMessage, mkdirEx);
                return result;
            }

            try
            {
                // A token that cannot be cancelled is replaced by the shared CancelToken, so the
                // transfer still honours it.
                var token = ct.CanBeCanceled ? ct : CancelToken;
                using var httpClient = new HttpClient();
                using var response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, token);
                // Non-2xx statuses throw HttpRequestException, handled by the general catch below.
                response.EnsureSuccessStatusCode();

                long? contentLength = response.Content.Headers.ContentLength;

                using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                // FileMode.Create overwrites an existing file, and FileShare.None blocks other
                // readers until the stream closes.
                using var fileStream = new FileStream(LocalFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

                byte[] buffer = new byte[81920];
                long totalRead = 0;
                var swTotal = Stopwatch.StartNew();
                var swSample = Stopwatch.StartNew();
                long lastBytes = 0;
                double emaBps = 0;

                if (!silent)
                {
                    _currentProgress.ShowSecondary = true;
                    // The bar is indeterminate when Content-Length is missing, zero or negative,
                    // since no percentage can be computed.
                    _currentProgress.SecondaryIndeterminte = contentLength is not > 0;
                    _currentProgress.SecondaryProgress = 0;
                    _currentProgress.SecondaryStatus = "Initializing download...";
                    updateProgressFields?.Invoke(_currentProgress);
                    await Task.Delay(200);
                }

                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    totalRead += read;

                    // Samples at most every 250 ms, plus once when the last byte of a known length
                    // arrives, so the final 100% update is always published.
                    if (swSample.ElapsedMilliseconds >= 250 || (contentLength.HasValue && totalRead == contentLength.Value))
                    {
                        double dt = swSample.Elapsed.TotalSeconds;
                        long dBytes = totalRead - lastBytes;
                        // The instant rate is bytes since the last sample divided by elapsed
                        // seconds. The first sample seeds the average; after that it moves a
                        // quarter of the way toward each new rate, e.g. an average of 1,000,000
                        // B/s and an instant 2,000,000 B/s give 1,250,000 B/s.
                        double instBps = dt > 0 ? dBytes / dt : 0;
                        emaBps = emaBps <= 0 ? instBps : (emaBps + 0.25 * (instBps - emaBps));
                        lastBytes = totalRead;
                        swSample.Restart();

                        if (!silent)
                        {
                            DownloadProgress.Update(_currentProgress, totalRead, contentLength, emaBps);
                            updateProgressFields?.Invoke(_currentProgress);
                        }
                    }

                    // Catches a cancellation that arrives after a chunk completes; a cancellation
                    // during ReadAsync or WriteAsync throws instead and reaches the
                    // OperationCanceledException catch.
                    if (token.IsCancellationRequested)
                    {
                        if (!silent) _loggingManager.Warning("Download cancelled by user.");
                        break;
                    }
                }

                swTotal.Stop();

                if (token.IsCancellationRequested)
                {
                    // The stream is closed first because FileShare.None keeps the file locked and
                    // the delete would fail while it is open.
                    try { fileStream.Close(); File.Delete(LocalFilePath); } catch { }
                    result.Success = false;
                    result.ServerResponse.Success = false;
                    result.ServerResponse.Message = "Download cancelled";
                    result.ErrorMessage = "Download cancelled";

                    if (!silent)
                    {
                        _loggingManager.Warning("Download cancelled by user.");
                        _currentProgress.SecondaryIndeterminte = false;
                        _currentProgress.SecondaryStatus = "Download cancelled";
                        updateProgressFields?.Invoke(_currentProgress);
                    }

                    return result;
                }

                await fileStream.FlushAsync(token).ConfigureAwait(false);

                // A short or long body compared with Content-Length throws inside the try, so the
                // general catch deletes the file and reports the message.
                if (contentLength.HasValue && totalRead != contentLength.Value)
                    throw new IOException("The download size does not match the server response.");

                // swTotal started before the 200 ms initial delay, so the average includes it; 50
                // MB over 10 seconds shows about 5 MB/s.
                double avgBps = swTotal.Elapsed.TotalSeconds > 0 ? totalRead / swTotal.Elapsed.TotalSeconds : 0;
                if (!silent)
                {

                    _currentProgress.SecondaryIndeterminte = false;
                    _currentProgress.SecondaryProgress = 100;
                    _currentProgress.SecondaryStatus = contentLength.HasValue
                        ? $"Download complete ({FormatRate(avgBps)} avg)"
                        : $"Download complete {FormatSize(totalRead)} ({FormatRate(avgBps)} avg)";
                    updateProgressFields?.Invoke(_currentProgress);

                    _loggingManager.Info($"File downloaded successfully to: {LocalFilePath}");
                }

                // The boolean result is ignored; DownloadedMB stays 0 when the size cannot be
                // read.
                TryGetFileSizeMb(LocalFilePath, out var MB);

                result.DownloadedMB = MB;
                result.EndTime = DateTime.Now;
                // StartTime and EndTime are local wall-clock times, so the duration includes
                // directory preparation and connection setup.
                result.DownloadTime = result.EndTime - result.StartTime;
                result.Success = true;
                result.ServerResponse.Success = true;
                result.ServerResponse.Message = "OK";
                return result;
            }
            catch (OperationCanceledException)
            {
                // The using declarations in the try block are disposed before this catch runs, so
                // the file is no longer locked when it is deleted.
                try
                {
                    if (File.Exists(LocalFilePath)) File.Delete(LocalFilePath);
                }
                catch { }

                result.Success = false;
                result.ServerResponse.Success = false;
                result.ServerResponse.Message = "Download cancelled";
                result.ErrorMessage = "Download cancelled";

                if (!silent)
                {
                    _currentProgress.SecondaryIndeterminte = false;
                    _currentProgress.SecondaryStatus = "Download cancelled";
                    updateProgressFields?.Invoke(_currentProgress);
                }

                return result;
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(LocalFilePath))
                        File.Delete(LocalFilePath);
                }
                catch { }

                result.ErrorMessage = ex.Message;
                result.Success = false;
                result.ServerResponse.Success = false;
                result.ServerResponse.Message = "Failed to download file: " + ex.Message;

                if (!silent)
                {
                    _loggingManager.Error("Exception while downloading file: " + ex.Message, ex);
                    _currentProgress.SecondaryIndeterminte = false;
                    _currentProgress.SecondaryStatus = "Download failed: " + ex.Message;
                    updateProgressFields?.Invoke(_currentProgress);
                }

                return result;
            }
        }

        /// <summary>
        /// Converts the file length to binary megabytes, rounded with Math.Round's default to-even
        /// rule: 5,242,880 bytes give 5.0 and 1,500,000 bytes give 1.43. It returns false with 0
        /// for a blank path, a missing file or any I/O exception.
        /// </summary>
        public static bool TryGetFileSizeMb(string filePath, out double sizeMb, int decimals = 2)
        {
            sizeMb = 0;

            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            try
            {
                var file = new FileInfo(filePath);

                if (!file.Exists)
                    return false;

                double mb = file.Length / (1024.0 * 1024.0);
                sizeMb = Math.Round(mb, decimals);
                return true;
            }
            catch
            {
                return false;
            }
        }


        private string GetBaseURL(ServiceEnvironment env = ServiceEnvironment.NA)
        {
            // NA follows the current Environment; otherwise DEV selects the dev base and every
            // other value, including PROD, selects prod.
            if (env == ServiceEnvironment.NA)
                return Environment == ServiceEnvironment.DEV ? devBaseURL : prodBaseURL;
            else
                return env == ServiceEnvironment.DEV ? devBaseURL : prodBaseURL;
        }

        private string GetSoftareTypeURL(SoftwareType type)
        {
            // NA is rejected; LAUNCHER maps to the launcher path and any other type to the
            // main-app path.
            if (type == SoftwareType.NA) throw new ArgumentException("SoftwareType cannot be NA when getting software type URL.");
            return type == SoftwareType.LAUNCHER ? launcherAppQueryPath : mainAppQueryPath;
        }

        // --- Helpers ---
        private static string FormatSize(double bytes)
        {
            // Uses binary thresholds and "0.##" formatting, which drops trailing zeros: 1,572,864
            // bytes give "1.5 MB" and 512 gives "512 B".
            if (bytes >= 1024.0 * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
            if (bytes >= 1024.0 * 1024) return $"{bytes / (1024.0 * 1024):0.##} MB";
            if (bytes >= 1024.0) return $"{bytes / 1024.0:0.##} KB";
            return $"{bytes:0} B";
        }

        /// <summary>
        /// Reuses FormatSize on a per-second value, e.g. 1,250,000 bytes per second gives "1.19
        /// MB/s".
        /// </summary>
        private static string FormatRate(double bytesPerSecond) => $"{FormatSize(bytesPerSecond)}/s";

    }
}
