/*
 * Gates diagnostics behind a Developer account. It signs in silently with the credentials from the
 * test specification. It throws UnauthorizedAccessException, with a message per failure kind,
 * unless the resulting user may run in Developer mode.
 */
namespace Bravitra.ApplicationLauncher;

internal static class DiagnosticAuthorization
{
  public static async Task EnsureAuthorizedAsync(
    TestSpecification specification,
    LoginManager login,
    UserManager user,
    CancellationToken ct)
  {
    ct.ThrowIfCancellationRequested();
    // Missing credentials fail before any sign-in attempt is made.
    if (string.IsNullOrWhiteSpace(specification.loginName)
      || string.IsNullOrWhiteSpace(specification.loginPassword))
      throw new UnauthorizedAccessException("Diagnostics require -login and -password for a valid Developer account.");

    var result = await login.SignInAsync(specification.loginName, specification.loginPassword, silent: true);
    if (result.Status != LoginFlowStatus.Success)
      throw new UnauthorizedAccessException(result.Status switch
      {
        LoginFlowStatus.WrongCredentials => "Diagnostics access denied: invalid credentials.",
        LoginFlowStatus.RequiresPasswordUpdate => "Diagnostics access denied: complete the account password setup first.",
        LoginFlowStatus.CommunicationError or LoginFlowStatus.NoInternet =>
          "Diagnostics could not verify credentials. Check the connection and try again.",
        _ => "Diagnostics authentication failed. No tests were started."
      });

    // A successful sign-in is not enough; the session is logged out before throwing so a
    // lower-privileged account does not stay signed in.
    if (!user.IsLoggedIn() || user.MaximumAllowedMode != USERMODE.Developer)
    {
      login.Logout();
      throw new UnauthorizedAccessException(
        "Diagnostics access denied: a verified Developer account is required. Beta and Standard accounts cannot run diagnostics.");
    }
    ct.ThrowIfCancellationRequested();
  }
}
