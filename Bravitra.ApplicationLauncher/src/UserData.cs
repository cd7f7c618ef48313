namespace Bravitra.ApplicationLauncher;

/// <summary>
/// Where the product keeps its per-user data: LocalApplicationData\Bravitra\&lt;app&gt;. Earlier
/// versions kept it directly in LocalApplicationData\&lt;app&gt; (or in the package's local folder).
/// </summary>
internal static class UserDataStorage
{
    /// <summary>The app name becomes a folder name, so it must be one on its own.</summary>
    public static void ValidateAppName(string appName)
    {
        if (string.IsNullOrEmpty(appName) || appName is "." or ".." || appName.EndsWith('.') || appName.EndsWith(' ')
            || appName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException($"'{appName}' is not a valid folder name for user data.", nameof(appName));
    }

    public static string GetLocalAppDataPath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return local.Length > 0 ? local : throw new IOException("The local application data folder is not available.");
    }

    public static string GetUserDataPath(string localAppData, string appName) => Path.Combine(localAppData, "Bravitra", appName);

    /// <summary>
    /// A folder that is, or holds, the current user data folder is left out, so migration never
    /// copies the current data into itself.
    /// </summary>
    public static IReadOnlyList<string> GetLegacyUserDataPaths(string localAppData, string appName, string? packageLocal)
    {
        var current = Path.GetFullPath(GetUserDataPath(localAppData, appName)) + Path.DirectorySeparatorChar;
        var candidates = packageLocal is null ? new[] { localAppData } : new[] { localAppData, packageLocal };
        return candidates.Select(root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, appName))))
            .Where(path => !current.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>Copies the files of earlier versions' data folders into the user data folder, once.</summary>
internal static class UserDataMigration
{
    /// <summary>Written into the user data folder after a pass; lists the folders migrated from.</summary>
    private const string MarkerFileName = ".legacy-migration-done";

    /// <summary>
    /// Files already in <paramref name="userData"/> are kept, sources are never changed, and a
    /// file that cannot be copied becomes a warning. Returns the line the engine logs.
    /// </summary>
    public static string PrepareShared(string userData, IReadOnlyList<string> legacy, Action ensureMainAppStopped, IProgress<string>? progress, CancellationToken ct, Action<string> addWarning)
    {
        Directory.CreateDirectory(userData);
        var marker = Path.Combine(userData, MarkerFileName);
        if (File.Exists(marker))
            return $"User data ready at {userData}.";
        var sources = legacy.Where(Directory.Exists).ToList();
        if (sources.Count > 0)
            ensureMainAppStopped();
        int copied = 0;
        foreach (var source in sources)
        {
            progress?.Report($"Migrating user data from {source}...");
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var relative = Path.GetRelativePath(source, file);
                var target = Path.Combine(userData, relative);
                try
                {
                    if (File.Exists(target))
                    {
                        addWarning($"Kept existing '{target}'; '{file}' was not migrated.");
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(file, target, overwrite: false);
                    copied++;
                    progress?.Report($"Migrated {relative}");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    addWarning($"Could not migrate '{file}': {ex.Message}");
                }
            }
        }
        File.WriteAllLines(marker, sources);
        return sources.Count == 0
            ? $"User data ready at {userData}; no legacy data found."
            : $"User data ready at {userData} (migrated {copied} files from {string.Join(", ", sources)}).";
    }
}

public sealed class UserDataInitializationException(string message, Exception inner) : Exception(message, inner);
