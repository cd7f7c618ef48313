/*
 * Exercises ConfigurationManager round trips through a config file in a per-test temp folder. One
 * manager writes or updates entries, then a fresh manager built the same way reads them back, and
 * the assertions compare values, options and tags. Launcher builds the shared setup. The first
 * test expects UpdateFile on a fresh manager to pick up the value an earlier manager saved, rather
 * than overwriting it with the default.
 */
using System.Globalization;
using Bravitra.Utilities.ConfigurationManager;

namespace Bravitra.Tests;

public sealed class ConfigurationManagerTests : IDisposable
{
    private const string UpdatePolicy = "KEY Update Policy";
    /// <summary>
    /// A GUID per test instance keeps tests from sharing files, and Dispose removes the whole
    /// folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "bravitra-config-" + Guid.NewGuid());
    private string ConfigPath => Path.Combine(_folder, "CONFIGS", "config.xml");

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    // LauncherEngine.InitializeConfigurations, plus an entry another build defines.
    private ConfigurationManager Launcher(bool keepOnlyFromList = false, IConfigurationEntry? extra = null)
    {
        var configs = new ConfigurationManager();
        // SaveWhenEntryIsUpdated makes UpdateEntry write the file at once, which the read-back
        // tests rely on. KeepEntriesOnlyFromList decides whether keys not added here survive a
        // save.
        configs.SetFilePath(new SaveFileInfo { _currentFilepath = ConfigPath, KeepEntriesOnlyFromList = keepOnlyFromList, SaveWhenEntryIsUpdated = true });
        configs.AddEntry(new List<IConfigurationEntry>
        {
            new ConfigurationEntry<int>(
                key: UpdatePolicy,
                value: 1,
                displayName: "Label: Update Launcher Policy",
                description: "Help: 1 = update if newer, 2 = update if newer or equal, 3 = force (not rec.)",
                category: "Launcher",
                null,
                null,
                options: ["1", "2", "3"],
                false,
                "Launcher")
        });
        if (extra != null) configs.AddEntry(extra);
        return configs;
    }

    [Fact]
    public void LauncherConfig_IsWrittenChangedAndReadBack()
    {
        var first = Launcher();
        Assert.True(first.UpdateFile(), first.LastError);
        // Because SaveWhenEntryIsUpdated is set, this change is already on disk when the next
        // manager reads the file.
        Assert.True(first.UpdateEntry(UpdatePolicy, 3));

        var next = Launcher();
        Assert.True(next.UpdateFile(), next.LastError);
        Assert.Equal(3, next.GetValue<int>(UpdatePolicy));
        // Only the one entry added by Launcher exists, so its tag and options come from that
        // definition.
        var entry = Assert.Single(next.GetEntries());
        Assert.Equal(("Launcher", "1,2,3"), (entry.Tag, string.Join(",", entry.Options)));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void KeysOfAnotherBuild_AreKeptUnlessOnlyTheListIsKept(bool keepOnlyFromList, bool kept)
    {
        // Seeds the file with a JoinBeta value of true, a key the launcher itself does not define.
        Assert.True(Launcher(extra: new ConfigurationEntry<bool>("JoinBeta", true)).UpdateFile());

        var launcher = Launcher(keepOnlyFromList);
        Assert.True(launcher.UpdateFile());
        // This update saves the file. With KeepEntriesOnlyFromList true the save is expected to
        // drop JoinBeta, so the reader falls back to its own default of false. Otherwise the
        // stored true survives.
        Assert.True(launcher.UpdateEntry(UpdatePolicy, 2));

        var other = Launcher(extra: new ConfigurationEntry<bool>("JoinBeta", false));
        other.LoadFromFile();
        Assert.Equal((2, kept), (other.GetValue<int>(UpdatePolicy), other.GetValue<bool>("JoinBeta")));
    }

    [Theory]
    [InlineData(SupportedFileTypes.XML)]
    [InlineData(SupportedFileTypes.JSON)]
    public void ADouble_SavedUnderACommaLocale_IsReadBackUnderADotLocale(SupportedFileTypes type)
    {
        ConfigurationManager Scale(double value)
        {
            var configs = new ConfigurationManager();
            configs.SetFilePath(new SaveFileInfo { _currentFilepath = ConfigPath, _currentFileType = type });
            // The loaded manager is built with 1, so only a value read from the file can give 1.5.
            configs.AddEntry("Scale", value);
            return configs;
        }
        // The culture is per thread, so it is restored in finally even when an assert fails.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // de-DE writes 1.5 with a decimal comma. The test expects the value to read back as
            // 1.5 under en-US for both XML and JSON.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Scale(1.5).SaveToFile();
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            var loaded = Scale(1);
            loaded.LoadFromFile();
            Assert.Equal(1.5, loaded.GetValue<double>("Scale"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void UpdateFile_ReportsAFailedWriteInsteadOfThrowing()
    {
        Directory.CreateDirectory(_folder);
        // A file named CONFIGS sits where the config folder should be, so the folder for
        // config.xml cannot be created.
        File.WriteAllText(Path.Combine(_folder, "CONFIGS"), "a file where the folder should be");

        var configs = Launcher();
        // The write failure is expected as false with LastError set, not as an exception.
        Assert.False(configs.UpdateFile());
        Assert.False(string.IsNullOrEmpty(configs.LastError));
    }
}
