/*
 * Tests where per-app user data lives and how PrepareShared carries older data into it, using real
 * folders under a per-instance temporary root. Run points PrepareShared at root/new and collects
 * its warnings in a list. It also takes a callback that the tests use for the main-app stop check,
 * and an optional cancellation token.
 */
using Bravitra.ApplicationLauncher;

namespace Bravitra.Tests;

public sealed class UserDataTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "UserDataTests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private string Write(string relative, string text)
    {
        var path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    private string Run(IReadOnlyList<string> legacy, List<string> warnings, Action? ensureStopped = null, CancellationToken ct = default) =>
        UserDataMigration.PrepareShared(Path.Combine(_root, "new"), legacy, ensureStopped ?? (() => { }), null, ct, warnings.Add);

    [Fact]
    public void Paths_PutDataUnderTheProductAndListEarlierFoldersOnce()
    {
        var local = Path.Combine(_root, "local");
        var package = Path.Combine(_root, "package");
        // Current data sits under Bravitra, while earlier folders sit directly under the local or
        // package folder. A package path equal to the local one, even with a trailing separator,
        // appears only once.
        Assert.Equal(Path.Combine(local, "Bravitra", "APP PACK"), UserDataStorage.GetUserDataPath(local, "APP PACK"));
        Assert.Equal(new[] { Path.Combine(local, "APP PACK"), Path.Combine(package, "APP PACK") }, UserDataStorage.GetLegacyUserDataPaths(local, "APP PACK", package));
        Assert.Equal(new[] { Path.Combine(local, "APP PACK") }, UserDataStorage.GetLegacyUserDataPaths(local, "APP PACK", local + Path.DirectorySeparatorChar));
        // local\Bravitra holds the current folder local\Bravitra\Bravitra, so it is no legacy source.
        Assert.Empty(UserDataStorage.GetLegacyUserDataPaths(local, "Bravitra", null));
    }

    /// <summary>
    /// Empty, dot-only, trailing dot or space, a separator or a NUL character each make the name
    /// unusable as a single folder name, so ValidateAppName throws.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(".")]
    [InlineData("..")]
    [InlineData("App.")]
    [InlineData("App ")]
    [InlineData("App/Pack")]
    [InlineData("App\0Pack")]
    public void ValidateAppName_RefusesNamesThatAreNoFolderName(string name) =>
        Assert.Throws<ArgumentException>(() => UserDataStorage.ValidateAppName(name));

    [Fact]
    public void PrepareShared_CopiesLegacyTreeOnceKeepingExistingFiles()
    {
        var legacy = Path.Combine(_root, "old");
        Write("old/Configs/config.xml", "legacy config");
        Write("old/Logs/a/log.txt", "legacy log");
        Write("new/Configs/config.xml", "current config");
        var warnings = new List<string>();
        int checks = 0;

        // The second legacy folder doesn't exist and is skipped without a warning.
        var message = Run(new[] { legacy, Path.Combine(_root, "missing") }, warnings, () => checks++);

        Assert.Equal("legacy log", File.ReadAllText(Path.Combine(_root, "new/Logs/a/log.txt")));
        // An existing target file wins over the legacy one and yields the only warning. The legacy
        // tree is copied, not moved, and only the log counts as migrated.
        Assert.Equal("current config", File.ReadAllText(Path.Combine(_root, "new/Configs/config.xml")));
        Assert.Contains("config.xml", Assert.Single(warnings));
        Assert.Equal("legacy config", File.ReadAllText(Path.Combine(legacy, "Configs/config.xml")));
        Assert.Equal(1, checks);
        Assert.Contains("migrated 1 files", message);

        Write("old/Scripts/later.appscript", "added later");
        // A second run treats the migration as done: the later file is not copied, the stop check
        // isn't called again and no warning is added.
        Run(new[] { legacy }, warnings, () => checks++);
        Assert.False(File.Exists(Path.Combine(_root, "new/Scripts/later.appscript")));
        Assert.Equal(1, checks);
        Assert.Single(warnings);
    }

    [Fact]
    public void PrepareShared_WithoutLegacyDataSkipsTheMainAppCheck()
    {
        // The throwing callback would fail this test if called, so success shows the stop check is
        // skipped when no legacy folder exists, while the new folder is still created.
        var message = Run(new[] { Path.Combine(_root, "missing") }, new(), () => throw new IOException("running"));
        Assert.EndsWith("no legacy data found.", message);
        Assert.True(Directory.Exists(Path.Combine(_root, "new")));
    }

    [Fact]
    public void PrepareShared_StopsBeforeCopyingWhenTheMainAppRunsOrOnCancel()
    {
        var legacy = Path.GetDirectoryName(Path.GetDirectoryName(Write("old/Configs/config.xml", "legacy")))!;
        Assert.Throws<IOException>(() => Run(new[] { legacy }, new(), () => throw new IOException("running")));
        Assert.Throws<OperationCanceledException>(() => Run(new[] { legacy }, new(), ct: new CancellationToken(true)));
        // GetFileSystemEntries throws on a missing folder, so this also shows the target folder is
        // created before the stop check and cancellation but is left empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "new")));
    }
}
