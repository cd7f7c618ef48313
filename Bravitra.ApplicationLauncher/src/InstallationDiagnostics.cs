/*
 * Produces pass/fail diagnostic rows for installed builds and for the version-selection policy.
 * Inspect reads an installation folder's manifest and records whether its version, build,
 * executable location and path links are acceptable. Each check becomes one Application row whose
 * ID carries the build channel and folder name. CheckSelection feeds fixed in-memory candidates to
 * MainAppDetailManager.SelectLatestVersion for one user mode and lazily yields one row per case,
 * touching nothing on disk.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Bravitra.ApplicationLauncher;

internal static class InstallationDiagnostics
{
    public static List<TestItem> Inspect(string folder, BuildMode? expectedBuild = null, Version? expectedVersion = null)
    {
        List<TestItem> results = [];
        // Rows added before an exception stay in the list, followed by one Manifest failure row; a
        // missing manifest yields only that row.
        try
        {
            XElement root = XDocument.Load(Path.Combine(folder, "BravitraAppManifest.xml")).Root ?? throw new InvalidDataException("Manifest root is missing.");
            // Matches the first child element by local name, ignoring namespaces; a missing
            // element reads as an empty string, which fails the parse checks below.
            string ReadValue(string key) => root.Elements().FirstOrDefault(element => element.Name.LocalName == key)?.Value ?? "";
            bool versionValid = Version.TryParse(ReadValue("Version"), out Version? version);
            Add("Version", "Installed manifest version", versionValid && (expectedVersion == null || version == expectedVersion), "Manifest version must be valid and match the version folder.");
            // Parsing ignores case, and the build must also be one the user-mode policy allows to
            // run.
            bool buildValid = Enum.TryParse(ReadValue("BuildMode"), true, out BuildMode build) && UserModePolicy.CanRunInstalledBuild(build);
            Add("Build", "Installed manifest build", buildValid && (!expectedBuild.HasValue || build == expectedBuild.Value), "Manifest build must be recognized and match its channel.");
            string exeName = ReadValue("ExeName");
            // GetFullPath resolves segments such as .., so an ExeName like ..\other\app.exe lands
            // outside the folder and fails containment; a name without .exe, e.g. App, is checked
            // as App.exe.
            string executablePath = Path.GetFullPath(Path.Combine(folder, exeName));
            if (!executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) executablePath += ".exe";
            // The prefix ends in a separator, so folder C:\Apps\1.0 does not match
            // C:\Apps\1.0x\app.exe.
            bool contained = !string.IsNullOrWhiteSpace(exeName) && !Path.IsPathRooted(exeName) &&
                executablePath.StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            Add("Executable", "Installed executable", contained && File.Exists(executablePath), "Executable must exist inside its installation folder.");
            bool linked = false;
            // Walks from the executable through every parent directory up to the root, flagging
            // any reparse point; when the executable is missing or outside the folder the walk is
            // skipped.
            if (contained && File.Exists(executablePath))
                for (FileSystemInfo? current = new FileInfo(executablePath); current != null; current = (current as FileInfo)?.Directory ?? ((DirectoryInfo)current).Parent)
                    if ((current.Attributes & FileAttributes.ReparsePoint) != 0) linked = true;
            Add("Links", "Installation path links", !linked, "Executable path must not traverse file or directory links.");
        }
        catch (Exception ex) { Add("Manifest", "Installed manifest", false, "Cannot inspect installation (" + ex.GetType().Name + ")."); }
        return results;
        // IDs look like Install.PROD.1.2.4.Version for a folder ending in 1.2.4, with Legacy when
        // no build is expected.
        void Add(string id, string description, bool passed, string message) => results.Add(new TestItem { ID = $"Install.{expectedBuild?.ToString() ?? "Legacy"}.{Path.GetFileName(folder)}.{id}", Description = description, Success = passed, Status = passed ? TestStatus.Success : TestStatus.Failed, Type = TestType.Application, Message = $"{folder}: {message}" });
    }

    /// <summary>
    /// Iterator: cases run only as the result is enumerated, and again on each new enumeration.
    /// </summary>
    public static IEnumerable<TestItem> CheckSelection(USERMODE mode)
    {
        InstalledMainAppDetail Detail(Version version, BuildMode build) => new() { Version = version, BuildMode = build };
        InstalledMainAppDetail release = Detail(new Version(1, 2, 4), BuildMode.PROD);
        InstalledMainAppDetail beta = Detail(new Version(1, 2, 3), BuildMode.BETA);
        InstalledMainAppDetail dev = Detail(new Version(2, 0, 0), BuildMode.DEV);
        // Shares the release's Version instance, giving a PROD and a BETA build of the same
        // version for the StableTie case.
        InstalledMainAppDetail taggedBeta = Detail(release.Version, BuildMode.BETA);
        InstalledMainAppDetail newerBeta = Detail(new Version(1, 2, 5), BuildMode.BETA);

        (string Name, InstalledMainAppDetail[] Candidates, InstalledMainAppDetail? Expected)[] cases =
        [
            ("CrossChannel", [release, beta, dev], mode == USERMODE.Developer ? dev : release),
            ("StableTie", [taggedBeta, release], release),
            ("NewerBeta", [release, newerBeta], mode == USERMODE.Standard ? release : newerBeta),
            ("NoEligibleBuild", [dev], mode == USERMODE.Developer ? dev : null),
            ("Empty", Array.Empty<InstalledMainAppDetail>(), null)
        ];
        foreach ((string name, InstalledMainAppDetail[] candidates, InstalledMainAppDetail? expected) in cases)
        {
            // ReferenceEquals requires the selector to return the expected candidate instance
            // itself, or null where no candidate is eligible.
            bool passed = ReferenceEquals(MainAppDetailManager.SelectLatestVersion(candidates, mode), expected);
            yield return new TestItem { ID = $"Selection.{mode}.{name}", Description = "Version-selection policy", Type = TestType.Application, Success = passed, Status = passed ? TestStatus.Success : TestStatus.Failed, Message = $"{mode}: {name} {(passed ? "passed" : "failed")} using isolated in-memory candidates." };
        }
    }
}
