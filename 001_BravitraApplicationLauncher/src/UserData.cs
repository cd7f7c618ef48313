namespace Bravitra.ApplicationLauncher;

internal static class UserDataStorage
{
    public static void ValidateAppName(string appName) => throw new NotImplementedException("Issue 5");
    public static string GetLocalAppDataPath() => throw new NotImplementedException("Issue 5");
    public static string GetUserDataPath(string localAppData, string appName) => throw new NotImplementedException("Issue 5");
    public static IReadOnlyList<string> GetLegacyUserDataPaths(string localAppData, string appName, string? packageLocal) => throw new NotImplementedException("Issue 5");
}

internal static class UserDataMigration
{
    public static string PrepareShared(string userData, IReadOnlyList<string> legacy, Action ensureMainAppStopped, IProgress<string>? progress, CancellationToken ct, Action<string> addWarning) => throw new NotImplementedException("Issue 5");
}

public sealed class UserDataInitializationException(string message, Exception inner) : Exception(message, inner);
