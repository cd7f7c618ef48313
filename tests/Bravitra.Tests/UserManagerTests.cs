/*
 * Tests the user manager's JWT login and mode limits, plus the static UserModePolicy rules,
 * without any identity server. Token builds unsigned tokens with chosen claims, and In gives the
 * Unix seconds for exp and iat. LoginFromJwt reads claims and roles, sets the maximum mode and
 * raises StateChanged.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using Bravitra.ApplicationLauncher;
using Bravitra.LauncherManager;
using Microsoft.IdentityModel.Tokens;

namespace Bravitra.Tests;

public class UserManagerTests
{
    // The engine cannot be built on Linux (it takes the UI thread's dispatcher); the user manager
    // only keeps it, so the test hands it an uninitialized one.
    private static UserManager NewUserManager() =>
        new((LauncherEngine)RuntimeHelpers.GetUninitializedObject(typeof(LauncherEngine)));

    private static string Token(object payload)
    {
        string Encode(object part) => Base64UrlEncoder.Encode(JsonSerializer.Serialize(part));
        // Header and payload are base64url JSON, and alg none with an empty third segment makes an
        // unsigned token, which LoginFromJwt still accepts in these tests.
        return Encode(new { alg = "none", typ = "JWT" }) + "." + Encode(payload) + ".";
    }

    private static long In(TimeSpan offset) => DateTimeOffset.UtcNow.Add(offset).ToUnixTimeSeconds();

    [Fact]
    public void LoginFromJwt_ReadsClaimsRolesAndMaximumMode()
    {
        var user = NewUserManager();
        int changes = 0;
        user.StateChanged += (_, _) => changes++;
        // The realm roles include BETA in capitals and an unrelated 0. The maximum becomes Beta,
        // so role names match regardless of case, as the lowercase beta in the next test confirms.
        string token = Token(new Dictionary<string, object>
        {
            ["preferred_username"] = "beta.user", ["given_name"] = "Bea", ["family_name"] = "Tester", ["name"] = "Bea Tester",
            ["email"] = "bea@example.test", ["email_verified"] = true, ["sub"] = "sub-1", ["iss"] = "http://127.0.0.1:5080/releases",
            ["aud"] = "launcher", ["iat"] = In(TimeSpan.Zero), ["exp"] = In(TimeSpan.FromHours(1)), ["jti"] = "jti-1", ["sid"] = "sid-1",
            ["scope"] = "openid profile", ["realm_access"] = new { roles = new[] { "offline_access", "BETA", "0" } },
            ["resource_access"] = new Dictionary<string, object> { ["portal"] = new { roles = new[] { "viewer" } } }
        });

        // The second argument is a JSON token response, and the refresh token is taken from it
        // rather than from the JWT.
        Assert.True(user.LoginFromJwt(token, "{\"access_token\":\"x\",\"refresh_token\":\"refresh-1\"}"));

        Assert.True(user.IsLoggedIn());
        Assert.Equal(USERMODE.Beta, user.MaximumAllowedMode);
        // Login only raises the ceiling; the active mode stays Standard until one is chosen, and
        // StateChanged fires exactly once.
        Assert.Equal(USERMODE.Standard, user._userMode);
        Assert.Equal(("beta.user", "Bea Tester", "bea@example.test", "sub-1", "http://127.0.0.1:5080/releases"), (user.UserName, user.FullName, user.Email, user.Subject, user.Issuer));
        Assert.Equal("refresh-1", user.RefreshToken);
        Assert.Equal(["offline_access", "BETA", "0"], user.RealmRoles);
        Assert.Equal(["viewer"], user.ClientRoles["portal"]);
        Assert.True(user.HasRole("viewer"));
        Assert.Contains(("Email", "bea@example.test"), user.GetUserDetails());
        Assert.True(user.ExpiresAt > DateTimeOffset.UtcNow);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ModeChoices_StayWithinTheMaximum()
    {
        var user = NewUserManager();
        user.LoginFromJwt(Token(new { sub = "b", exp = In(TimeSpan.FromHours(1)), realm_access = new { roles = new[] { "beta" } } }), "{}");

        // Developer lies above the Beta maximum and is refused. Choosing Beta marks an explicit
        // selection, which SetNormalReleaseMode(true) then leaves in place.
        Assert.False(user.SetUserMode(USERMODE.Developer));
        Assert.True(user.SetUserMode(USERMODE.Beta));
        Assert.True(user.HasExplicitModeSelection);
        user.SetNormalReleaseMode(true);
        Assert.Equal(USERMODE.Beta, user._userMode);

        var developer = NewUserManager();
        // Here the roles come from the launcher client instead of the realm and include Developer,
        // which sets the maximum. With no explicit choice, normal release mode means Standard.
        developer.LoginFromJwt(Token(new { sub = "d", exp = In(TimeSpan.FromHours(1)), resource_access = new { launcher = new { roles = new[] { "Developer", "beta" } } } }), "{}");
        Assert.Equal(USERMODE.Developer, developer.MaximumAllowedMode);
        developer.SetNormalReleaseMode(true);
        Assert.Equal(USERMODE.Standard, developer._userMode);
    }

    [Fact]
    public void ExpiredJunkAndLogout_LeaveNobodyLoggedIn()
    {
        var user = NewUserManager();
        // A token that expired a minute ago is refused despite its developer role, and refreshing
        // authorization afterwards grants nothing.
        Assert.False(user.LoginFromJwt(Token(new { sub = "x", exp = In(TimeSpan.FromMinutes(-1)), realm_access = new { roles = new[] { "developer" } } }), "{}"));
        Assert.False(user.IsLoggedIn());
        user.RefreshModeAuthorization();
        Assert.Null(user.AccessToken);
        Assert.Equal(USERMODE.Standard, user.MaximumAllowedMode);

        Assert.False(user.LoginFromJwt("not-a-token", "{}"));
        Assert.False(user.IsLoggedIn());

        user.LoginFromJwt(Token(new { sub = "y", exp = In(TimeSpan.FromHours(1)) }), "{\"refresh_token\":\"r\"}");
        bool raised = false;
        user.StateChanged += (_, _) => raised = true;
        user.Logout();
        Assert.True(raised);
        Assert.Null(user.AccessToken);
        Assert.Null(user.RefreshToken);
        // Logout clears both tokens and resets the name to an empty string rather than null.
        Assert.Equal("", user.UserName);
    }

    /// <summary>
    /// Standard may use PROD and Beta may use BETA, but Beta may not use DEV and Developer may not
    /// use the NA build.
    /// </summary>
    public static TheoryData<USERMODE, BuildMode, bool> BuildTable => new()
    {
        { USERMODE.Standard, BuildMode.PROD, true }, { USERMODE.Beta, BuildMode.BETA, true }, { USERMODE.Beta, BuildMode.DEV, false },
        { USERMODE.Developer, BuildMode.NA, false }
    };

    [Theory, MemberData(nameof(BuildTable))]
    public void UserModePolicy_CanUseBuild(USERMODE mode, BuildMode build, bool allowed) =>
        Assert.Equal(allowed, UserModePolicy.CanUseBuild(mode, build));

    [Fact]
    public void UserModePolicy_ToolsEnvironmentAndModeSelection()
    {
        // Developer tools need the flag set and a mode above Standard.
        Assert.False(UserModePolicy.CanAccessDeveloperTools(USERMODE.Standard, true));
        Assert.True(UserModePolicy.CanAccessDeveloperTools(USERMODE.Beta, true));
        Assert.False(UserModePolicy.CanAccessDeveloperTools(USERMODE.Developer, false));

        // Standard with the flag false and Developer with it true may change the service
        // environment, but Beta with it true may not.
        Assert.True(UserModePolicy.CanChangeServiceEnvironment(USERMODE.Standard, false));
        Assert.False(UserModePolicy.CanChangeServiceEnvironment(USERMODE.Beta, true));
        Assert.True(UserModePolicy.CanChangeServiceEnvironment(USERMODE.Developer, true));

        // Beta then Developer passes only with the flag, and Developer then Beta fails even with
        // it, so argument order matters.
        Assert.True(UserModePolicy.CanSelectMode(USERMODE.Standard, USERMODE.Standard, false));
        Assert.False(UserModePolicy.CanSelectMode(USERMODE.Beta, USERMODE.Developer, false));
        Assert.True(UserModePolicy.CanSelectMode(USERMODE.Beta, USERMODE.Developer, true));
        Assert.False(UserModePolicy.CanSelectMode(USERMODE.Developer, USERMODE.Beta, true));

        Assert.False(UserModePolicy.CanRunInstalledBuild(BuildMode.NA));
    }
}
