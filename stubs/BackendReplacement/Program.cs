// Replacement for the Bravitra release backend that the launcher's BackEndServiceManager calls:
// sign-in, temporary password reset, launcher and main-app release queries, EULA, downloads and the
// connectivity probe. A local test stand-in: passwords in plain text, resets kept in memory only.
using System.Buffers.Text;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

// appsettings.json and Data/ are read from the project folder (compiled in), else from beside the executable.
string projectDir = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == "ProjectDirectory")?.Value ?? "";
string contentRoot = Directory.Exists(Path.Combine(projectDir, "Data")) ? projectDir : AppContext.BaseDirectory;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = contentRoot });
var app = builder.Build();
var log = app.Logger;

string dataDir = Path.Combine(contentRoot, "Data");
string launcherUuid = app.Configuration["LauncherUUID"] ?? "412f37f3-d068-4564-be52-2924275ed7f0";
string mainAppUuid = app.Configuration["MainAppUUID"] ?? "f3c8a4d2-9e6b-4b2a-8d17-3f6c9b1e2a45";
int tokenLifetime = app.Configuration.GetValue("AccessTokenLifetimeSeconds", 3600);
string mainAppBuildFolder = Path.GetFullPath(Path.Combine(contentRoot,
    app.Configuration["MainAppBuildFolder"] ?? "../MainAppStandIn/bin/Debug/net10.0"));
string generatedDir = Path.Combine(AppContext.BaseDirectory, "generated");
string eulaPath = Path.Combine(dataDir, "eula", "eula.txt");

var fileOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
var clients = JsonSerializer.Deserialize<List<ClientEntry>>(File.ReadAllText(Path.Combine(dataDir, "clients.json")), fileOptions) ?? [];
var users = (JsonSerializer.Deserialize<List<UserEntry>>(File.ReadAllText(Path.Combine(dataDir, "users.json")), fileOptions) ?? [])
    .ToDictionary(u => u.Username, StringComparer.OrdinalIgnoreCase);
byte[] signingKey = RandomNumberGenerator.GetBytes(32); // new at every start: earlier tokens stop working
var contentTypes = new FileExtensionContentTypeProvider();

// Files the download endpoint serves, keyed by the relative URL the answers hand out.
var downloads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["diagnsotics/testfile.txt"] = Path.Combine(dataDir, "diagnsotics", "testfile.txt"),
    ["eula/eula.txt"] = eulaPath
};
var launcherReleases = LoadReleases("launcher");
var mainAppReleases = LoadReleases("mainapp");

app.Use(async (ctx, next) =>
{
    await next();
    string platform = ctx.Request.Headers["x-platform-version"].ToString();
    log.LogInformation("{Method} {Path} -> {Status} (x-platform-version: {Platform})", ctx.Request.Method,
        ctx.Request.Path, ctx.Response.StatusCode, platform.Length > 0 ? platform : "missing");
});

// PROD under /releases, DEV under /dev/releases: the launcher's {Prod|Dev}BaseURL + LauncherGatewayPath.
foreach (var (prefix, environment) in new[] { ("/releases", "prod"), ("/dev/releases", "dev") })
{
    var api = app.MapGroup(prefix);
    api.MapPost("/auth/token", (HttpRequest request) => IssueTokenAsync(request, prefix, environment));
    api.MapPost("/auth/reset-temporary-password", ResetTemporaryPasswordAsync);
    api.MapGet("/launcher/latest", (HttpRequest request) => LatestReleaseAsync(request, launcherReleases, launcherUuid, null));
    api.MapGet("/client/latest", (HttpRequest request) => LatestReleaseAsync(request, mainAppReleases, mainAppUuid, prefix));
    api.MapGet("/eula/latest", LatestEula);
    api.MapGet("/download/{**path}", Download);
}
app.MapGet("/generate_204", () => Results.NoContent());

foreach (var release in launcherReleases.Concat(mainAppReleases))
    log.LogInformation("Release {Url} ({Size} bytes)", release.Url, new FileInfo(release.FilePath).Length);
app.Run();

// ---- sign-in and password reset ----

async Task<IResult> IssueTokenAsync(HttpRequest request, string prefix, string environment)
{
    if (!request.HasFormContentType)
        return OAuthError(400, "invalid_request", "Form data expected");
    var form = await request.ReadFormAsync();
    string clientId = form["client_id"].ToString();
    string username = form["username"].ToString();
    string password = form["password"].ToString();

    if (form["grant_type"].ToString() != "password")
        return OAuthError(400, "unsupported_grant_type", "Unsupported grant_type");
    if (!clients.Any(c => c.ClientId == clientId && c.Secret == form["client_secret"].ToString()
            && c.Environment.Equals(environment, StringComparison.OrdinalIgnoreCase)))
        return OAuthError(401, "unauthorized_client", "Invalid client or Invalid client credentials");

    UserEntry? user;
    lock (users)
    {
        if (!users.TryGetValue(username, out user) || user.Password != password)
            return OAuthError(401, "invalid_grant", "Invalid user credentials");
        if (user.Temporary)
            return OAuthError(400, "invalid_grant", "Account is not fully set up");
    }

    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    string sessionId = Guid.NewGuid().ToString();
    string scope = form["scope"].ToString().Split(' ').Contains("openid") ? "openid profile email" : "profile email";
    string subject = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(user.Username.ToLowerInvariant()))).ToString();
    JsonObject Claims(string type, long lifetime, string audience) => new()
    {
        ["exp"] = now + lifetime, ["iat"] = now, ["jti"] = Guid.NewGuid().ToString(), ["iss"] = Issuer(request, prefix),
        ["aud"] = audience, ["sub"] = subject, ["typ"] = type, ["azp"] = clientId, ["sid"] = sessionId, ["session_state"] = sessionId
    };
    JsonObject Profile(JsonObject claims)
    {
        claims["name"] = $"{user.FirstName} {user.LastName}".Trim();
        claims["preferred_username"] = user.Username.ToLowerInvariant();
        claims["given_name"] = user.FirstName;
        claims["family_name"] = user.LastName;
        claims["email"] = user.Email;
        claims["email_verified"] = user.EmailVerified;
        return claims;
    }

    var access = Profile(Claims("Bearer", tokenLifetime, clientId));
    access["scope"] = scope;
    access["realm_access"] = new JsonObject { ["roles"] = ToJsonArray(user.RealmRoles) };
    access["resource_access"] = new JsonObject { [clientId] = new JsonObject { ["roles"] = ToJsonArray(user.ClientRoles) } };
    var refresh = Claims("Refresh", 2L * tokenLifetime, Issuer(request, prefix));
    refresh["scope"] = scope;

    log.LogInformation("Signed in {User} ({Environment})", user.Username, environment);
    return Results.Json(new Dictionary<string, object>
    {
        ["access_token"] = Sign(access),
        ["expires_in"] = tokenLifetime,
        ["refresh_expires_in"] = 2 * tokenLifetime,
        ["refresh_token"] = Sign(refresh),
        ["token_type"] = "Bearer",
        ["id_token"] = Sign(Profile(Claims("ID", tokenLifetime, clientId))),
        ["not-before-policy"] = 0,
        ["session_state"] = sessionId,
        ["scope"] = scope
    });
}

async Task<IResult> ResetTemporaryPasswordAsync(HttpRequest request)
{
    ResetRequest? body = null;
    try { body = await request.ReadFromJsonAsync<ResetRequest>(); }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
    if (body == null || string.IsNullOrEmpty(body.Username))
        return Results.BadRequest(new { error = "invalid_request", error_description = "JSON {username, password, newPassword} expected" });

    lock (users)
    {
        // 401/404 = wrong credentials, 422 = password not temporary (as BackEndServiceManager reads them).
        if (!users.TryGetValue(body.Username, out var user))
            return Results.NotFound(new { error = "user_not_found", error_description = "Unknown user" });
        if (user.Password != body.Password)
            return Results.Json(new { error = "invalid_credentials", error_description = "Invalid user credentials" }, statusCode: 401);
        if (!user.Temporary)
            return Results.UnprocessableEntity(new { error = "not_temporary", error_description = "The password is not temporary" });
        if (string.IsNullOrEmpty(body.NewPassword) || body.NewPassword.Length < 8)
            return Results.BadRequest(new { error = "invalid_password", error_description = "The new password needs at least 8 characters" });
        user.Password = body.NewPassword;
        user.Temporary = false;
    }
    log.LogInformation("Temporary password of {User} replaced (in memory)", body.Username);
    return Results.Ok(new { message = "Password updated" });
}

// ---- release queries, EULA, downloads ----

async Task<IResult> LatestReleaseAsync(HttpRequest request, List<Release> releases, string uuid, string? authPrefix)
{
    // The launcher sends the channel as a multipart form field on a GET request.
    string channel = request.HasFormContentType
        ? (await request.ReadFormAsync())["userMode"].ToString().Trim().ToLowerInvariant() : "";
    if (channel is not ("prod" or "beta" or "dev"))
        return Results.BadRequest(new { error = "invalid_request", error_description = "Form field userMode must be prod, beta or dev" });

    // Main-app queries need a bearer token of this server whose roles allow the channel.
    if (authPrefix != null)
    {
        var roles = ReadBearerRoles(request, authPrefix);
        bool allowed = roles != null && channel switch
        {
            "beta" => roles.Contains("beta") || roles.Contains("developer"),
            "dev" => roles.Contains("developer"),
            _ => true
        };
        if (!allowed)
        {
            request.HttpContext.Response.StatusCode = 401;
            request.HttpContext.Features.Get<IHttpResponseFeature>()!.ReasonPhrase = "Unauthorized"; // what the launcher reads
            return Results.Json(new { error = "unauthorized", error_description = $"No valid token for the {channel} channel" }, statusCode: 401);
        }
    }

    var latest = releases.Where(r => r.Channel == channel).MaxBy(r => r.Version);
    if (latest == null) // nothing published: an empty version reads as "no remote version"
        return Results.Json(new { applicationUUID = uuid, version = "", buildMode = channel, url = "", size = 0L, lastModified = (DateTimeOffset?)null, releaseNotes = "" });
    var file = new FileInfo(latest.FilePath);
    return Results.Json(new
    {
        applicationUUID = uuid, version = latest.VersionText, buildMode = channel, url = latest.Url,
        size = file.Length, lastModified = new DateTimeOffset(file.LastWriteTimeUtc), releaseNotes = latest.ReleaseNotes
    });
}

IResult LatestEula()
{
    if (!File.Exists(eulaPath)) return Results.NotFound();
    // The same "Version:" line LicenseManager checks against this answer after the download.
    var version = Regex.Match(File.ReadAllText(eulaPath), @"(?im)^\s*Version\s*:\s*(.+?)\s*$");
    if (!version.Success) return Results.NotFound();
    var file = new FileInfo(eulaPath);
    return Results.Json(new
    {
        applicationUUID = mainAppUuid, version = version.Groups[1].Value, url = "eula/eula.txt",
        size = file.Length, lastModified = new DateTimeOffset(file.LastWriteTimeUtc)
    });
}

IResult Download(string path)
{
    if (!downloads.TryGetValue(path, out var file) || !File.Exists(file)) return Results.NotFound();
    if (!contentTypes.TryGetContentType(file, out var contentType)) contentType = "application/octet-stream";
    return Results.File(file, contentType); // a physical file: answered with Content-Length
}

// ---- release folders: Data/releases/<launcher|mainapp>/<prod|beta|dev>/<version>/ ----

List<Release> LoadReleases(string kind)
{
    var releases = new List<Release>();
    foreach (string channel in new[] { "prod", "beta", "dev" })
    {
        string channelDir = Path.Combine(dataDir, "releases", kind, channel);
        if (!Directory.Exists(channelDir)) continue;
        foreach (string folder in Directory.GetDirectories(channelDir))
        {
            string versionText = Path.GetFileName(folder);
            if (!Version.TryParse(versionText, out var version))
            {
                log.LogWarning("Skipped {Folder}: the folder name is not a version", folder);
                continue;
            }
            // Launcher: the folder's one package file (any file but releasenotes.txt). Main app: a zip built now.
            string? file = kind == "mainapp"
                ? BuildMainAppZip(folder, channel, version, versionText)
                : Directory.GetFiles(folder).FirstOrDefault(f => !Path.GetFileName(f).Equals("releasenotes.txt", StringComparison.OrdinalIgnoreCase));
            if (file == null) continue;

            string url = $"{kind}/{channel}/{versionText}/{Path.GetFileName(file)}";
            downloads[url] = file;
            string notesPath = Path.Combine(folder, "releasenotes.txt");
            string notes = File.Exists(notesPath) ? File.ReadAllText(notesPath).Trim() : "";
            releases.Add(new Release(channel, version, versionText, url, file, notes));
        }
    }
    return releases;
}

// Zips the main-app build folder with the release folder's BravitraAppManifest.xml.
string? BuildMainAppZip(string folder, string channel, Version version, string versionText)
{
    string manifestPath = Path.Combine(folder, "BravitraAppManifest.xml");
    XElement? root = File.Exists(manifestPath) ? XDocument.Load(manifestPath).Root : null;
    string Read(string name) => root?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";
    string exeName = Read("ExeName");
    if (!Version.TryParse(Read("Version"), out var manifestVersion) || manifestVersion != version
        || !Read("BuildMode").Equals(channel, StringComparison.OrdinalIgnoreCase) || exeName.Length == 0)
    {
        log.LogWarning("Skipped {Folder}: BravitraAppManifest.xml needs Version {Version}, BuildMode {Channel} and ExeName", folder, versionText, channel);
        return null;
    }
    if (!Directory.Exists(mainAppBuildFolder))
    {
        log.LogWarning("Skipped {Folder}: main-app build folder {Build} not found (build stubs/MainAppStandIn first)", folder, mainAppBuildFolder);
        return null;
    }
    if (!File.Exists(Path.Combine(mainAppBuildFolder, exeName)))
        log.LogWarning("{Build} holds no {Exe}: the launcher will not find the program", mainAppBuildFolder, exeName);

    string zipPath = Path.Combine(generatedDir, "mainapp", channel, versionText,
        $"{Path.GetFileNameWithoutExtension(exeName)}-{versionText}-{channel}.zip");
    Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
    File.Delete(zipPath);
    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
    {
        foreach (string file in Directory.GetFiles(mainAppBuildFolder, "*", SearchOption.AllDirectories))
        {
            string entry = Path.GetRelativePath(mainAppBuildFolder, file).Replace('\\', '/');
            if (entry is "received-payload.json") continue;
            zip.CreateEntryFromFile(file, entry);
        }
        zip.CreateEntryFromFile(manifestPath, "BravitraAppManifest.xml");
    }
    return zipPath;
}

// ---- tokens: HS256 JWTs signed with the key made at start ----

string Issuer(HttpRequest request, string prefix) => $"{request.Scheme}://{request.Host}{prefix}";

string Sign(JsonObject claims)
{
    string header = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8);
    string payload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
    string signature = Base64Url.EncodeToString(HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
    return $"{header}.{payload}.{signature}";
}

// The realm and client roles of a valid, unexpired access token of this server and environment; null otherwise.
HashSet<string>? ReadBearerRoles(HttpRequest request, string prefix)
{
    string authorization = request.Headers.Authorization.ToString();
    if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    string[] parts = authorization[7..].Trim().Split('.');
    if (parts.Length != 3) return null;
    try
    {
        byte[] expected = HMACSHA256.HashData(signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2]))) return null;
        var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!.AsObject();
        if ((string?)claims["typ"] != "Bearer" || (string?)claims["iss"] != Issuer(request, prefix)
            || (long?)claims["exp"] <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;

        var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var role in claims["realm_access"]?["roles"]?.AsArray() ?? []) roles.Add((string)role!);
        foreach (var client in claims["resource_access"]?.AsObject() ?? [])
            foreach (var role in client.Value?["roles"]?.AsArray() ?? []) roles.Add((string)role!);
        return roles;
    }
    catch (Exception) { return null; } // malformed token
}

static JsonArray ToJsonArray(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

static IResult OAuthError(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

internal sealed class UserEntry
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Temporary { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public bool EmailVerified { get; set; }
    public List<string> RealmRoles { get; set; } = [];
    public List<string> ClientRoles { get; set; } = [];
}

internal sealed record ClientEntry(string ClientId, string Environment, string Secret);

internal sealed record Release(string Channel, Version Version, string VersionText, string Url, string FilePath, string ReleaseNotes);

internal sealed record ResetRequest(string? Username, string? Password, string? NewPassword);
