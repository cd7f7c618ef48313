/*
 * Turns a sign-in token response into the launcher's session state and decides which release mode
 * that session may use. LoginFromJwt reads the access token's payload into the user properties and
 * derives MaximumAllowedMode from the roles. The mode setters and ClampMode then keep the current
 * mode within that maximum through UserModePolicy, which ranks modes by privilege rather than by
 * enum number. ClearSession is the shared reset used before each login and on logout, and every
 * public change of login or mode raises StateChanged for listeners.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Bravitra.ApplicationLauncher.Managers;
using Microsoft.IdentityModel.Tokens;

namespace Bravitra.ApplicationLauncher;

/// <summary>
/// The signed-in user: the claims of the access token, the roles and the release mode they allow.
/// The token is read without a signature check; the launcher holds no keys.
/// </summary>
public class UserManager : ServiceManager
{
    /// <summary>
    /// Set only after LoginFromJwt has read an expiry; IsLoggedIn treats null or empty as logged
    /// out.
    /// </summary>
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    /// <summary>The raw token response, handed on to the main application.</summary>
    public string? ResponsePayload { get; private set; }

    public string UserName { get; private set; } = "";
    public string FirstName { get; private set; } = "";
    public string LastName { get; private set; } = "";
    public string FullName { get; private set; } = "";
    public string Email { get; private set; } = "";
    public bool EmailVerified { get; private set; }
    public string Subject { get; private set; } = "";
    public string Issuer { get; private set; } = "";
    public string Audience { get; private set; } = "";
    public DateTimeOffset IssuedAt { get; private set; }
    public DateTimeOffset ExpiresAt { get; private set; }
    public string JwtId { get; private set; } = "";
    public string SessionId { get; private set; } = "";
    public IReadOnlyList<string> Scopes { get; private set; } = [];
    public IReadOnlyList<string> RealmRoles { get; private set; } = [];
    /// <summary>
    /// Keyed by client name from resource_access, each value holding that client's roles. It is
    /// replaced as a whole on each login and reset to an empty dictionary by ClearSession.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ClientRoles { get; private set; } = new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>The mode in use now.</summary>
    public USERMODE _userMode { get; private set; } = USERMODE.Standard;
    /// <summary>The highest mode a role of the account grants; Standard without such a role.</summary>
    public USERMODE MaximumAllowedMode { get; private set; } = USERMODE.Standard;
    /// <summary>True once a mode was chosen explicitly in the F5 settings.</summary>
    public bool HasExplicitModeSelection { get; private set; }
    /// <summary>
    /// Toggled only by OpenModeSelection and CloseModeSelection. ClearSession leaves it as it is,
    /// so it survives a logout.
    /// </summary>
    private bool _modeSelectionOpen;
    /// <summary>
    /// Needs both the open selection and a logged-in account whose maximum is Beta or Developer, so
    /// a Standard account cannot change mode even with the selection open.
    /// </summary>
    public bool CanChangeMode => _modeSelectionOpen && UserModePolicy.CanAccessDeveloperTools(MaximumAllowedMode, IsLoggedIn());

    /// <summary>Raised on every login, logout and mode change.</summary>
    public event EventHandler? StateChanged;

    public UserManager(LauncherEngine engine) : base(engine) { }

    /// <summary>Every session starts in Standard; saved mode settings are not read.</summary>
    protected override Task InitializeCoreAsync(CancellationToken ct)
    {
        _userMode = USERMODE.Standard;
        return Task.CompletedTask;
    }

    public override Task ShutdownAsync() => Task.CompletedTask;

    /// <summary>
    /// Reports two items. The session item always succeeds and only describes the login. The mode
    /// item fails when the current mode is not selectable, for example Beta still held after the
    /// token expired and before RefreshModeAuthorization runs. The expiry is printed in UTC because
    /// ExpiresAt is built from Unix seconds.
    /// </summary>
    protected override Task<List<TestItem>> ValidateCoreAsync(TestSpecification testSpec, CancellationToken ct = default)
    {
        bool loggedIn = IsLoggedIn();
        bool modeAllowed = UserModePolicy.CanSelectMode(_userMode, MaximumAllowedMode, loggedIn);
        return Task.FromResult(new List<TestItem>
        {
            new() { ClassName = GetType().Name, ID = "UserSession", Description = "User session", Type = TestType.General,
                Success = true, Status = TestStatus.Success,
                Message = loggedIn ? $"'{UserName}' is logged in until {ExpiresAt:yyyy-MM-dd HH:mm:ss}." : "No user is logged in." },
            new() { ClassName = GetType().Name, ID = "UserMode", Description = "User mode", Type = TestType.General,
                Success = modeAllowed, Status = modeAllowed ? TestStatus.Success : TestStatus.Failed,
                Message = $"Mode {_userMode}, maximum {MaximumAllowedMode}." }
        });
    }

    /// <summary>
    /// Reads the access token's claims. False, with nobody logged in, for a token that cannot be
    /// read or carries no expiry.
    /// </summary>
    public bool LoginFromJwt(string accessToken, string responseBody)
    {
        // Clearing first means any early return below leaves no session and Standard mode behind.
        ClearSession();
        try
        {
            // ReadJwtToken only splits and decodes the token. RawPayload is then decoded again so
            // the claims can be read as raw JSON values, including nested objects such as
            // realm_access.
            var jwt = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);
            using var payload = JsonDocument.Parse(Base64UrlEncoder.Decode(jwt.RawPayload));
            var claims = payload.RootElement;
            // A token without exp returns here with nothing stored.
            if (!claims.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out long expSeconds))
                return false;

            AccessToken = accessToken;
            ResponsePayload = responseBody;
            // Gives null for a body that is not a JSON object, and "" for an object without
            // refresh_token.
            RefreshToken = ReadRefreshToken(responseBody);
            UserName = Text(claims, "preferred_username");
            FirstName = Text(claims, "given_name");
            LastName = Text(claims, "family_name");
            FullName = Text(claims, "name");
            Email = Text(claims, "email");
            EmailVerified = claims.TryGetProperty("email_verified", out var verified) && verified.ValueKind == JsonValueKind.True;
            Subject = Text(claims, "sub");
            Issuer = Text(claims, "iss");
            // aud may be a single string or an array; ["a","b"] becomes "a, b".
            Audience = string.Join(", ", List(claims, "aud"));
            // Without a numeric iat, IssuedAt stays at its default value.
            IssuedAt = claims.TryGetProperty("iat", out var iat) && iat.TryGetInt64(out long iatSeconds) ? DateTimeOffset.FromUnixTimeSeconds(iatSeconds) : default;
            ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expSeconds);
            JwtId = Text(claims, "jti");
            // sid wins when it is present and non-empty; otherwise session_state is used, and ""
            // when neither exists.
            SessionId = Text(claims, "sid") is { Length: > 0 } sid ? sid : Text(claims, "session_state");
            // "openid profile  email" gives three scopes, because empty entries are dropped.
            Scopes = Text(claims, "scope").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            RealmRoles = claims.TryGetProperty("realm_access", out var realm) ? List(realm, "roles") : [];
            var clientRoles = new Dictionary<string, IReadOnlyList<string>>();
            if (claims.TryGetProperty("resource_access", out var resources) && resources.ValueKind == JsonValueKind.Object)
                foreach (var client in resources.EnumerateObject())
                    clientRoles[client.Name] = List(client.Value, "roles");
            ClientRoles = clientRoles;
            // Each role that matches a USERMODE name, ignoring case, maps to that mode; any other
            // role maps to Standard, and the highest rank wins. Example: offline_access and BETA
            // map to Standard and Beta, giving Beta; adding developer gives Developer.
            MaximumAllowedMode = RealmRoles.Concat(ClientRoles.Values.SelectMany(roles => roles))
                .Select(role => Enum.GetValues<USERMODE>().FirstOrDefault(mode => string.Equals(mode.ToString(), role, StringComparison.OrdinalIgnoreCase), USERMODE.Standard))
                .Aggregate(USERMODE.Standard, (highest, mode) => UserModePolicy.Rank(mode) > UserModePolicy.Rank(highest) ? mode : highest);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or JsonException or SecurityTokenException)
        {
            // Clears again because some properties may already have been set before the exception.
            ClearSession();
            return false;
        }
        // ClearSession has reset the mode to Standard, which is always selectable, so this call
        // does not change the mode after a login.
        ClampMode();
        StateChanged?.Invoke(this, EventArgs.Empty);
        // An already expired exp still stores the claims and raises StateChanged, but returns
        // false because IsLoggedIn compares ExpiresAt with the current time.
        return IsLoggedIn();
    }

    /// <summary>A token is held and has not expired.</summary>
    public bool IsLoggedIn() => !string.IsNullOrEmpty(AccessToken) && ExpiresAt > DateTimeOffset.UtcNow;

    /// <summary>
    /// Matches case-insensitively across the realm roles and every client's roles.
    /// </summary>
    public bool HasRole(string role) =>
        RealmRoles.Concat(ClientRoles.Values.SelectMany(roles => roles)).Contains(role, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing iat prints as 0001-01-01T00:00:00.0000000+00:00 in this round-trip format.
    /// </summary>
    public IReadOnlyList<(string Name, string Value)> GetUserDetails() =>
    [
        ("User name", UserName), ("Full name", FullName), ("Email", Email), ("Subject", Subject),
        ("Issuer", Issuer), ("Audience", Audience), ("Issued at", IssuedAt.ToString("o")),
        ("Expires at", ExpiresAt.ToString("o")), ("Token id", JwtId), ("Session id", SessionId),
        ("AccessToken", AccessToken ?? ""), ("RefreshToken", RefreshToken ?? "")
    ];

    public void Logout()
    {
        ClearSession();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void OpenModeSelection() => _modeSelectionOpen = true;

    public void CloseModeSelection() => _modeSelectionOpen = false;

    /// <summary>An explicit choice in the F5 settings; a mode above the maximum is refused.</summary>
    public bool SetUserMode(USERMODE mode)
    {
        // Standard passes even when logged out. Beta and Developer need a live session whose
        // maximum ranks at least as high; for example, Developer with a maximum of Beta is
        // refused.
        if (!UserModePolicy.CanSelectMode(mode, MaximumAllowedMode, IsLoggedIn())) return false;
        _userMode = mode;
        HasExplicitModeSelection = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>The mode of a normal launch: Beta only for an account whose maximum is Beta.</summary>
    public void SetNormalReleaseMode(bool beta)
    {
        // Developer is never chosen here. The event is raised even when the mode did not change,
        // and HasExplicitModeSelection is left as it was.
        _userMode = beta && ReleaseChannelPolicy.CanUseNormalBeta(MaximumAllowedMode, IsLoggedIn()) ? USERMODE.Beta : USERMODE.Standard;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Drops an expired session and brings the mode back within what is allowed.</summary>
    public void RefreshModeAuthorization()
    {
        // Logout resets the mode to Standard, so the clamp after it then finds nothing to change.
        if (!string.IsNullOrEmpty(AccessToken) && !IsLoggedIn()) Logout();
        if (ClampMode()) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool CanUseBuild(BuildMode build) => UserModePolicy.CanUseBuild(_userMode, build);

    private bool ClampMode()
    {
        // Returns true only when it changed the mode. A logged-in account drops to its maximum, so
        // Developer with a maximum of Beta becomes Beta; without a session the mode falls to
        // Standard.
        if (UserModePolicy.CanSelectMode(_userMode, MaximumAllowedMode, IsLoggedIn())) return false;
        _userMode = IsLoggedIn() ? MaximumAllowedMode : USERMODE.Standard;
        return true;
    }

    /// <summary>
    /// Raises no StateChanged and leaves _modeSelectionOpen untouched; the public callers raise the
    /// event themselves.
    /// </summary>
    private void ClearSession()
    {
        AccessToken = RefreshToken = ResponsePayload = null;
        UserName = FirstName = LastName = FullName = Email = Subject = Issuer = Audience = JwtId = SessionId = "";
        EmailVerified = false;
        IssuedAt = ExpiresAt = default;
        Scopes = RealmRoles = [];
        ClientRoles = new Dictionary<string, IReadOnlyList<string>>();
        MaximumAllowedMode = _userMode = USERMODE.Standard;
        HasExplicitModeSelection = false;
    }

    private static string? ReadRefreshToken(string responseBody)
    {
        try
        {
            using var response = JsonDocument.Parse(responseBody);
            return response.RootElement.ValueKind == JsonValueKind.Object ? Text(response.RootElement, "refresh_token") : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing or non-string claim gives "" rather than null, so callers can test the length
    /// without null checks.
    /// </summary>
    private static string Text(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    /// <summary>A claim that holds one string or an array of strings.</summary>
    private static IReadOnlyList<string> List(JsonElement claims, string name) =>
        !claims.TryGetProperty(name, out var value) ? []
        : value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList()
        : value.ValueKind == JsonValueKind.String ? [value.GetString()!] : [];
}

/// <summary>
/// What each user mode may do. Privilege runs Standard, Beta, Developer (the enum's numbers run
/// the other way).
/// </summary>
public static class UserModePolicy
{
    /// <summary>
    /// Any value other than Developer or Beta, including an undefined number, ranks with Standard
    /// at 0.
    /// </summary>
    internal static int Rank(USERMODE mode) => mode switch { USERMODE.Developer => 2, USERMODE.Beta => 1, _ => 0 };

    /// <summary>Standard uses PROD; Beta also BETA; Developer also DEV.</summary>
    public static bool CanUseBuild(USERMODE mode, BuildMode build) => build switch
    {
        BuildMode.PROD => Enum.IsDefined(mode),
        BuildMode.BETA => mode is USERMODE.Beta or USERMODE.Developer,
        BuildMode.DEV => mode == USERMODE.Developer,
        _ => false
    };

    /// <summary>
    /// True only for a logged-in account whose maximum is Beta or Developer.
    /// </summary>
    public static bool CanAccessDeveloperTools(USERMODE maximumMode, bool loggedIn) =>
        loggedIn && maximumMode is USERMODE.Beta or USERMODE.Developer;

    /// <summary>
    /// Open to anyone while logged out; once someone is logged in, only a Developer maximum allows
    /// it.
    /// </summary>
    public static bool CanChangeServiceEnvironment(USERMODE maximumMode, bool loggedIn) =>
        !loggedIn || maximumMode == USERMODE.Developer;

    /// <summary>
    /// Enum.IsDefined stops an undefined cast number from passing on its rank of 0.
    /// </summary>
    public static bool CanSelectMode(USERMODE mode, USERMODE maximumMode, bool loggedIn) =>
        mode == USERMODE.Standard || (loggedIn && Enum.IsDefined(mode) && Rank(mode) <= Rank(maximumMode));

    /// <summary>
    /// Any other BuildMode value returns false.
    /// </summary>
    public static bool CanRunInstalledBuild(BuildMode build) => build is BuildMode.PROD or BuildMode.BETA or BuildMode.DEV;
}
