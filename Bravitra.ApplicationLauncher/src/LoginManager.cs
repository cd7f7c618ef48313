/*
 * Handles sign-in, logout and temporary-password replacement, plus a self-test, on top of the
 * backend and user service managers. InitializeCoreAsync must run first, since it resolves both
 * managers into fields that every other member dereferences. Each flow passes credentials to
 * BackEndServiceManager and translates the returned AuthenticationStatus into a LoginFlowResult.
 * Only SignInAsync changes state: it logs the current user out, loads the new session into
 * UserManager and records the login in SessionHistory. ValidateCoreAsync probes the backend with a
 * deliberately wrong pair and an optional diagnostic pair, and turns each outcome into a TestItem.
 */
using Microsoft.IdentityModel.Tokens;
using PdfSharp;
using Bravitra.ApplicationLauncher.Managers;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Bravitra.ApplicationLauncher
{
    public sealed class LoginManager : ServiceManager, IDependsOn<BackEndServiceManager>, IDependsOn<UserManager>
    {

        /// <summary>
        /// Both stay null until InitializeCoreAsync runs. Members that use them apply the
        /// null-forgiving operator, so calling them before initialization throws
        /// NullReferenceException.
        /// </summary>
        private BackEndServiceManager? _backend = null;
        private UserManager? _user = null;


        public Action<ProgressUpdate>? updateProgressToUI { get; set; }

        public LoginManager(LauncherEngine engine) : base(engine) { }

        /// <summary>
        /// Resolves the two managers declared through IDependsOn and completes synchronously.
        /// </summary>
        protected override Task InitializeCoreAsync(CancellationToken ct)
        {
            _backend = this.Require<BackEndServiceManager>();
            _user = this.Require<UserManager>();
            _loggingManager.Info("LoginManager Initialized");

            return Task.CompletedTask;
        }
        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public override Task ShutdownAsync() => Task.CompletedTask;

        /// <summary>
        /// Yields one LoginTest1 item and then one LoginTest2 item. The second item is either
        /// Skipped or built from a second probe. Each probe only returns results built by the
        /// LoginFlowResult factories, which produce exactly the five statuses switched on here, so
        /// each switch adds exactly one item.
        /// </summary>
        protected override async Task<List<TestItem>> ValidateCoreAsync(
            TestSpecification testSpec,
            CancellationToken ct = default)
        {
            var returnList = new List<TestItem>();
            // The fixed pair is expected to be refused, so WrongCredentials is the only outcome
            // that counts as a pass.
            LoginFlowResult result = await ProbeDiagnosticCredentialsAsync("invalid_user", "invalid_password", ct);
            switch(result.Status)
            {
                case LoginFlowStatus.Success:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest1",
                        Description = "Invalid credentials",
                        Success = false,
                        Message="Login succeeded with invalid credentials, which is unexpected.",
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.CommunicationError:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest1",
                        Description = "Invalid credentials",
                        Success = false,
                        Message = "Login test could not be completed due to communication error: " + result.ErrorMessage,
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.WrongCredentials:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest1",
                        Description = "Invalid credentials",
                        Success = true,
                        Message = "Login failed as expected with invalid credentials.",
                        Status = TestStatus.Success
                    });
                    break;
                case LoginFlowStatus.RequiresPasswordUpdate:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest1",
                        Description = "Invalid credentials",
                        Success = false,
                        Message = "Login resulted in password update requirement, which is unexpected for invalid credentials.",
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.Failure:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest1",
                        Description = "Invalid credentials",
                        Success = false,
                        Message = "Login test failed unexpectedly: " + result.ErrorMessage,
                        Status = TestStatus.Failed
                    });
                    break;

            }

            // If either the login name or the password is null or empty, the second test is marked
            // Skipped and the method returns early with two items.
            if(string.IsNullOrEmpty(testSpec.loginName ) || string.IsNullOrEmpty(testSpec.loginPassword))
            {
                returnList.Add(new TestItem()
                {
                    ClassName = GetType().Name,
                    ID = "LoginTest2",
                    Description = "Diagnostic credentials",
                    Success = false,
                    Message = "No valid temporary credentials provided for login test.",
                    Status = TestStatus.Skipped
                });
                return returnList;
            }

            // Here Success is the only pass. RequiresPasswordUpdate fails because the probe never
            // changes a password.
            LoginFlowResult resultAuth = await ProbeDiagnosticCredentialsAsync(testSpec.loginName, testSpec.loginPassword, ct);
            switch (resultAuth.Status)
            {
                case LoginFlowStatus.Success:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest2",
                        Description = "Diagnostic credentials",
                        Success = true,
                        Message = "Login succeeded with diagnostic credentials",
                        Status = TestStatus.Success
                    });
                    break;
                case LoginFlowStatus.CommunicationError:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest2",
                        Description = "Diagnostic credentials",
                        Success = false,
                        Message = "Login test could not be completed due to communication error: " + resultAuth.ErrorMessage,
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.WrongCredentials:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest2",
                        Description = "Diagnostic credentials",
                        Success = false,
                        Message = "The supplied diagnostic credentials were rejected.",
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.RequiresPasswordUpdate:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest2",
                        Description = "Diagnostic credentials",
                        Success = false,
                        Message = "The diagnostic account requires password setup; no password was changed.",
                        Status = TestStatus.Failed
                    });
                    break;
                case LoginFlowStatus.Failure:
                    returnList.Add(new TestItem()
                    {
                        ClassName = GetType().Name,
                        ID = "LoginTest2",
                        Description = "Diagnostic credentials",
                        Success = false,
                        Message = "Login test failed unexpectedly: " + resultAuth.ErrorMessage ,
                        Status = TestStatus.Failed
                    });
                    break;

            }

            return returnList;
        }

        /// <summary>
        /// Authenticates silently and only classifies the outcome. Unlike SignInAsync, it never
        /// calls UserManager or SessionHistory, so running validation neither ends nor starts a
        /// session.
        /// </summary>
        private async Task<LoginFlowResult> ProbeDiagnosticCredentialsAsync(string username, string password, CancellationToken ct)
        {
            // The backend call takes no token, so cancellation is checked before and after it
            // instead.
            ct.ThrowIfCancellationRequested();

            try
            {
                AuthenticationResult response = await _backend!.AuthenticateUserAsync(username, password, true);
                ct.ThrowIfCancellationRequested();

                // A null response yields a null status and falls to the discard arm. Authenticated
                // with a blank token, Error and any other status also end up as Failure.
                return response?.AuthenticationStatus switch
                {
                    AuthenticationStatus.Authenticated when !string.IsNullOrWhiteSpace(response.AuthToken) => LoginFlowResult.Success("Authenticated"),
                    AuthenticationStatus.InvalidCredentials => LoginFlowResult.WrongCredentials("Credentials rejected."),
                    AuthenticationStatus.NoInternet => LoginFlowResult.CommunicationError("Backend is unavailable."),
                    AuthenticationStatus.RequiresPasswordChange => LoginFlowResult.RequiresPasswordChange("Password setup required."),
                    _ => LoginFlowResult.Failure("Backend did not return a valid authentication result.")
                };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Propagates cancellation only when this token requested it. Any other
                // OperationCanceledException, such as one raised inside the backend, reaches the
                // general catch and becomes Failure.
                throw;
            }
            catch (Exception ex)
            {
                // Only the exception's type name goes into the message, not its text.
                return LoginFlowResult.Failure("Authentication check failed (" + ex.GetType().Name + ").");
            }
        }


        public void Logout()
        {
            _user!.Logout();
            return;
        }
        /// <summary>
        /// Logout runs before authenticating, so the previous session has already been ended
        /// whatever the outcome. The silent flag is passed to the backend and also suppresses the
        /// console summary below.
        /// </summary>
        public async Task<LoginFlowResult> SignInAsync(string username, string password, bool silent = false)
        {
            _user!.Logout();

            AuthenticationResult? res = await _backend!.AuthenticateUserAsync(username, password, silent);
            // A null result is reported as Failure rather than throwing.
            if (res == null) return LoginFlowResult.Failure("Unexcepted error");
            switch (res.AuthenticationStatus)
            {
                case AuthenticationStatus.Authenticated:
                    // The backend may approve the login, but if UserManager rejects the token and
                    // body, the result is still Failure and no login is recorded.
                    if (!_user.LoginFromJwt(res.AuthToken, res.ResponseBody))
                        return LoginFlowResult.Failure("Backend returned an invalid login session.");
                    // SessionHistory is resolved on each successful sign-in and is not among the
                    // dependencies declared on the class.
                    this.Require<SessionHistory>().RecordLogin(_user.UserName);
                    if (!silent) PrintUserDetailsToLogging();
                    return LoginFlowResult.Success("Authenticated");
                case AuthenticationStatus.NoInternet:
                    return LoginFlowResult.CommunicationError("Sign in failed: No internet connection.");
                case AuthenticationStatus.RequiresPasswordChange:
                    return LoginFlowResult.RequiresPasswordChange("Account requires password setup.");
                case AuthenticationStatus.Error:
                    return LoginFlowResult.Failure("Authentication process failed. (" + res.ErrorMessage + ")");
                case AuthenticationStatus.InvalidCredentials:
                    return LoginFlowResult.WrongCredentials("Invalid username or password.");
                // PasswordChanged and any unlisted status are treated as failures during sign-in.
                default:
                    return LoginFlowResult.Failure("Unexcepted error");
            }

            
        }

        /// <summary>
        /// Writes a yellow summary block whose labels are left-aligned in 20 characters. For
        /// example, "Username:" (9 characters) gets 11 padding spaces, then the separating space,
        /// then the name.
        /// </summary>
        private void PrintUserDetailsToLogging()
        {
            _loggingManager.Clean("Current Logged in User", color: ConsoleColor.Yellow);
            _loggingManager.Clean($"{"Username:",-20} {_user!.UserName}", color: ConsoleColor.Yellow);
            _loggingManager.Clean($"{"Current Mode:",-20} {_user._userMode} (maximum: {_user.MaximumAllowedMode})", color: ConsoleColor.Yellow);
            _loggingManager.Clean($"{"Service Environment:",-20} {_backend!.Environment}", color: ConsoleColor.Yellow);
            _loggingManager.Clean($"{"Expires:",-20} {_user.ExpiresAt}", color: ConsoleColor.Yellow);
        }
        /// <summary>
        /// Replaces a temporary password through the backend. It does not sign the user in or touch
        /// UserManager. PasswordChanged is the only success, and a null response, Error or any
        /// other status becomes Failure.
        /// </summary>
        public async Task<LoginFlowResult> CompletePasswordUpdateAsync(string username, string currentPassword, string newPassword)
        {
            
            AuthenticationResult res = await _backend!.ResetTemporaryPasswordAsync(username, currentPassword, newPassword);
            if (res == null)
            {
                return LoginFlowResult.Failure("Unexpected error");
            }
                switch(res.AuthenticationStatus)
            {
                case AuthenticationStatus.PasswordChanged:
                    return LoginFlowResult.Success("Password Changed");
                case AuthenticationStatus.InvalidCredentials:
                    return LoginFlowResult.WrongCredentials("Invalid username or password.");
                case AuthenticationStatus.Error:
                    return LoginFlowResult.Failure("Reset Password process failed. (" + res.ErrorMessage + ")");
                default:
                    return LoginFlowResult.Failure("Unexcepted error");
            }

        }

        /// <summary>
        /// Ignores user and cur, waits 400 ms, then accepts np only if it is non-blank and at least
        /// 8 characters long. For example, "abcdefg" (7 characters) returns false and "abcdefgh"
        /// returns true.
        /// </summary>
        private async Task<bool> SimulatePasswordUpdateAsync(string user, string cur, string np)
        {
            await Task.Delay(400);
            if (string.IsNullOrWhiteSpace(np) || np.Length < 8) return false;
            return true;
        }
    }

    /// <summary>
    /// Properties have private setters, so instances come only from the static factories. Success
    /// fills AuthToken and leaves ErrorMessage null; every other factory fills ErrorMessage and
    /// leaves AuthToken null.
    /// </summary>
    public sealed class LoginFlowResult
    {
        public LoginFlowStatus Status { get; private set; }
        public string? AuthToken { get; private set; }
        public string? ErrorMessage { get; private set; }

        public static LoginFlowResult Success(string? token)
            => new LoginFlowResult { Status = LoginFlowStatus.Success, AuthToken = token };

        /// <summary>
        /// The factory name differs from the status it sets, RequiresPasswordUpdate, which is the
        /// value the switches above test.
        /// </summary>
        public static LoginFlowResult RequiresPasswordChange(string? message)
            => new LoginFlowResult { Status = LoginFlowStatus.RequiresPasswordUpdate, ErrorMessage = message };

        public static LoginFlowResult Failure(string? message)
            => new LoginFlowResult { Status = LoginFlowStatus.Failure, ErrorMessage = message };
        public static LoginFlowResult CommunicationError(string? message)
            => new LoginFlowResult { Status = LoginFlowStatus.CommunicationError, ErrorMessage = message };
        public static LoginFlowResult WrongCredentials(string? message)
            => new LoginFlowResult { Status = LoginFlowStatus.WrongCredentials, ErrorMessage = message };
    }
}
