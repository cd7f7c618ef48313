/*
 * Drives the update manager with throwaway files: a launcher-version policy table, main-app zips
 * that must match the expected version, build mode and executable name before anything is
 * installed, and the size check and install command of a launcher package. Each test builds its
 * inputs with Package and Manifest under its own temporary root, and Dispose removes that tree.
 */
using System.IO.Compression;
using Bravitra.ApplicationLauncher;

namespace Bravitra.Tests;

public class SoftwareUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so the GUID gives each test its own empty root.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bravitra-update-" + Guid.NewGuid().ToString("N"));

    public SoftwareUpdateTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    // A main-app zip as the backend serves it: the program and, unless manifest is null, the manifest at the root.
    private string Package(string? manifest)
    {
        string zipPath = Path.Combine(_root, "package.zip");
        // The using declaration disposes the archive as the method returns, so the caller finds a
        // complete zip on disk.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        using (var exe = new StreamWriter(zip.CreateEntry("MainAppStandIn.exe").Open())) exe.Write("program");
        if (manifest != null)
            using (var xml = new StreamWriter(zip.CreateEntry("BravitraAppManifest.xml").Open())) xml.Write(manifest);
        return zipPath;
    }

    private static string Manifest(string version, string build, string exe = "MainAppStandIn.exe") =>
        $"<BravitraAppManifest><Version>{version}</Version><BuildMode>{build}</BuildMode><ExeName>{exe}</ExeName></BravitraAppManifest>";

    [Theory]
    [InlineData(1, "1.1.0", "1.1.0.0", false)]
    [InlineData(2, "1.1.0", "1.1.0", true)]
    [InlineData(3, "1.0.0", "1.1.0", true)]
    public void UpdatePolicy_DecidesWhetherTheRemoteLauncherIsAnUpdate(int policy, string remote, string current, bool update) =>
        Assert.Equal(update, SoftwareUpdateManager.IsLauncherUpdate(policy, Version.Parse(remote), Version.Parse(current)));

    [Theory]
    [InlineData("1.3.1", "beta", "MainAppStandIn.exe", "Version")]
    [InlineData("1.3.0", "prod", "MainAppStandIn.exe", "BuildMode")]
    [InlineData("1.3.0", "beta", "Missing.exe", "ExeName")]
    [InlineData(null, null, null, "Manifest")]
    public void MainAppPackageNotMatchingTheReleaseIsRefusedAndLeavesNothingInstalled(string? version, string? build, string? exe, string failedCheck)
    {
        // Each row breaks one manifest field against release 1.3.0 BETA, or drops the manifest,
        // and names the check that must fail.
        string channel = Path.Combine(_root, "beta"), target = Path.Combine(channel, "1.3.0");
        var validation = SoftwareUpdateManager.InstallMainAppPackage(
            Package(version == null ? null : Manifest(version, build!, exe!)), new Version(1, 3, 0), BuildMode.BETA, target);

        Assert.False(validation.IsValid);
        Assert.False(validation.testItems.Single(t => t.ID == "Package." + failedCheck).Success);
        // After a refusal the channel folder may be missing or empty, but it must not hold even an
        // empty version folder.
        Assert.False(Directory.Exists(channel) && Directory.EnumerateFileSystemEntries(channel).Any());
    }

    [Fact]
    public void MatchingMainAppPackageLandsInItsVersionFolder()
    {
        string channel = Path.Combine(_root, "beta"), target = Path.Combine(channel, "1.3.0");
        // ExeName lacks .exe here, yet the package passes.
        var validation = SoftwareUpdateManager.InstallMainAppPackage(Package(Manifest("1.3.0", "beta", "MainAppStandIn")), new Version(1, 3, 0), BuildMode.BETA, target);

        Assert.True(validation.IsValid, validation.Message);
        Assert.True(File.Exists(Path.Combine(target, "MainAppStandIn.exe")));
        Assert.True(File.Exists(Path.Combine(target, "BravitraAppManifest.xml")));
        Assert.Equal(new[] { target }, Directory.GetFileSystemEntries(channel));
    }

    [Fact]
    public void LauncherPackageIsCheckedAgainstTheQueriedSize()
    {
        string file = Path.Combine(_root, "it's.msix");
        File.WriteAllText(file, "package");

        // The file holds the seven bytes of package, so sizes 7 and 0 pass and 8 fails.
        Assert.Equal([true, true, false], new long[] { 0, 7, 8 }.Select(size => SoftwareUpdateManager.CheckLauncherPackage(file, size).IsValid));
        // PowerShell escapes a quote inside a single-quoted string by doubling it.
        Assert.Equal($"Add-AppxPackage -Path '{Path.Combine(_root, "it''s.msix")}' -ForceApplicationShutdown",
            SoftwareUpdateManager.LauncherInstallCommand(SoftwareUpdateManager.CheckLauncherPackage(file, 7).launcherMSIXFilePath));
    }
}
