/*
 * Keeps one beta-channel preference per signed-in account, stored as JSON in a file whose name is
 * a SHA-256 hash of the account's issuer and subject. Load returns a default preference when the
 * file is missing, and Save writes a temp file and then moves it over the target.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bravitra.ApplicationLauncher;

public sealed class BetaChannelPreference
{
    public bool Enabled { get; set; }
    public string SkippedVersion { get; set; }
    public void SetEnabled(bool enabled)
    {
        // Turning the channel off, or switching it on from off, clears the skipped version, while
        // calling it with true again keeps the skip.
        if (Enabled != enabled || !enabled) SkippedVersion = null;
        Enabled = enabled;
    }
    /// <summary>
    /// The match is an exact string compare, so 1.2 and 1.2.0 differ.
    /// </summary>
    public bool ShouldSkip(Version version, BuildMode build, bool hasInstallation) =>
        Enabled && hasInstallation && build == BuildMode.BETA && SkippedVersion == version.ToString();
}

public sealed class BetaChannelPreferenceStore
{
    private readonly string _path;
    public BetaChannelPreferenceStore(string folder, string issuer, string subject)
    {
        if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(subject)) throw new ArgumentException("A signed-in account identity is required.");
        // Serializing as a JSON array keeps pairs like ("a","bc") and ("ab","c") apart before
        // hashing.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { issuer, subject }))));
        _path = Path.Combine(folder, "ReleasePreferences", key + ".json");
    }
    /// <summary>
    /// A file holding JSON null also yields a fresh default.
    /// </summary>
    public BetaChannelPreference Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<BetaChannelPreference>(File.ReadAllText(_path)) ?? new()
        : new();
    public void Save(BetaChannelPreference preference)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(preference));
            File.Move(tmp, _path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
