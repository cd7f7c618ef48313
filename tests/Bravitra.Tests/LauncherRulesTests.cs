/*
 * Pins down the launcher's decision rules and helpers by calling them directly with fixed inputs.
 * It covers release channel queries, install and update decisions, the beta preference and its
 * per-account store, session log records and log-file listing, status message deduplication,
 * progress snapshots and how they are presented, the window close guard, console status text,
 * command option parsing, and EULA acceptance. Most cases are theories whose inline rows act as
 * the specification. Split turns a compact "name value|name value" string into the parallel name
 * and value lists that the option parsers take.
 */
using System.Net;
using System.Text.Json;
using Bravitra.ApplicationLauncher;
using Bravitra.ApplicationLauncher.UI;
using Bravitra.LauncherManager;

namespace Bravitra.Tests;

public class LauncherRulesTests
{
    /// <summary>
    /// Passes null through, so that a row can say "no version recorded".
    /// </summary>
    private static Version? V(string? text) => text is null ? null : Version.Parse(text);

    /// <summary>
    /// A logged-in Developer sees all three channels, Beta sees two and Standard sees one. A
    /// logged-out user gets none, and so does an undefined mode value such as 7.
    /// </summary>
    [Theory]
    [InlineData(USERMODE.Developer, true, "Standard,Beta,Developer")]
    [InlineData(USERMODE.Beta, true, "Standard,Beta")]
    [InlineData(USERMODE.Standard, true, "Standard")]
    [InlineData(USERMODE.Developer, false, "")]
    [InlineData((USERMODE)7, true, "")]
    public void ReleaseQueryModes_IncludeLowerChannelsOnlyWhenLoggedIn(USERMODE maximum, bool loggedIn, string expected) =>
        Assert.Equal(expected, string.Join(",", ReleaseChannelPolicy.GetReleaseQueryModes(maximum, loggedIn)));

    [Fact]
    public void QueryMode_FollowsTheBuild()
    {
        // Each build maps to its channel (PROD to Standard, BETA to Beta, DEV to Developer), while
        // BuildMode.NA has no channel and throws.
        Assert.Equal([USERMODE.Standard, USERMODE.Beta, USERMODE.Developer],
            new[] { BuildMode.PROD, BuildMode.BETA, BuildMode.DEV }.Select(ReleaseChannelPolicy.GetQueryMode));
        Assert.Throws<ArgumentOutOfRangeException>(() => ReleaseChannelPolicy.GetQueryMode(BuildMode.NA));
    }

    /// <summary>
    /// For the launcher, the candidate must be newer than the current version: a missing current
    /// version allows the install, and a missing candidate refuses it. For apps (first column
    /// false), version order does not matter; only an existing installation blocks, so 1.0 over 2.0
    /// installs while 2.0 over an installed 1.0 does not.
    /// </summary>
    [Theory]
    [InlineData(true, "1.3", "1.2.9", false, true)]
    [InlineData(true, "1.2.0.1", "1.2", false, true)]
    [InlineData(true, "1.2.0.0", "1.2", false, false)] // same version once build and revision are filled in
    [InlineData(true, "1.2", "1.2.0.1", false, false)]
    [InlineData(true, "1.0", null, false, true)] // no current version recorded
    [InlineData(true, null, "1.0", false, false)]
    [InlineData(false, "1.0", "2.0", false, true)]
    [InlineData(false, "2.0", "1.0", true, false)]
    public void CanInstallRelease_LauncherNeedsNewerVersion_AppsNeedNoInstallation(bool launcher, string? candidate, string? current, bool installed, bool expected) =>
        Assert.Equal(expected, ReleaseChannelPolicy.CanInstallRelease(launcher, V(candidate), V(current), installed));

    /// <summary>
    /// In these rows an explicit build starts for a logged-in Beta account with a BETA build and a
    /// logged-in Developer with a DEV build. It is refused for Beta with DEV, for any logged-out
    /// account, and for Standard even with PROD. The normal beta channel is allowed only in the
    /// logged-in Beta row, not for a logged-in Developer.
    /// </summary>
    [Theory]
    [InlineData(USERMODE.Beta, true, BuildMode.BETA, true, true)]
    [InlineData(USERMODE.Beta, true, BuildMode.DEV, false, true)]
    [InlineData(USERMODE.Beta, false, BuildMode.PROD, false, false)]
    [InlineData(USERMODE.Developer, true, BuildMode.DEV, true, false)]
    [InlineData(USERMODE.Developer, false, BuildMode.DEV, false, false)]
    [InlineData(USERMODE.Standard, true, BuildMode.PROD, false, false)]
    public void ExplicitBuildsNeedDeveloperTools_NormalBetaOnlyForBetaAccounts(USERMODE maximum, bool loggedIn, BuildMode build, bool explicitBuild, bool normalBeta)
    {
        Assert.Equal(explicitBuild, ReleaseChannelPolicy.CanStartExplicitBuild(maximum, loggedIn, build));
        Assert.Equal(normalBeta, ReleaseChannelPolicy.CanUseNormalBeta(maximum, loggedIn));
    }

    /// <summary>
    /// Beta is preferred when no production version exists and a beta does, or when the beta is
    /// strictly newer. An equal or older beta, or no beta at all, keeps production.
    /// </summary>
    [Theory]
    [InlineData(null, null, false)]
    [InlineData(null, "1.0", true)]
    [InlineData("1.0", "1.0", false)]
    [InlineData("1.0", "1.1", true)]
    [InlineData("1.1", "1.0", false)]
    public void PreferBeta_OnlyWhenStrictlyNewerOrNoProduction(string? production, string? beta, bool expected) =>
        Assert.Equal(expected, ReleaseChannelPolicy.PreferBeta(V(production), V(beta)));

    /// <summary>
    /// A newer incoming version, or nothing installed, needs an update. At an equal version, only a
    /// PROD build replacing a BETA installation does (1.0 PROD over 1.0 BETA). PROD over PROD and
    /// BETA over PROD at the same version do not, and an older version never does in these rows.
    /// </summary>
    [Theory]
    [InlineData("1.0", BuildMode.PROD, null, BuildMode.NA, true)]
    [InlineData("1.1", BuildMode.BETA, "1.0", BuildMode.PROD, true)]
    [InlineData("1.0", BuildMode.PROD, "1.0", BuildMode.BETA, true)]
    [InlineData("1.0", BuildMode.PROD, "1.0", BuildMode.PROD, false)]
    [InlineData("1.0", BuildMode.BETA, "1.0", BuildMode.PROD, false)]
    [InlineData("0.9", BuildMode.PROD, "1.0", BuildMode.BETA, false)]
    public void NeedsUpdate_EqualVersionOnlyWhenProductionReplacesOtherBuild(string incoming, BuildMode incomingBuild, string? installed, BuildMode installedBuild, bool expected) =>
        Assert.Equal(expected, ReleaseChannelPolicy.NeedsUpdate(V(incoming)!, incomingBuild, V(installed), installedBuild));

    /// <summary>
    /// The skipped version "2.0" survives only when the channel was on and stays on. Turning it on
    /// from off, or turning it off, clears it to null.
    /// </summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    [InlineData(false, false, false)]
    public void SetEnabled_KeepsSkippedVersionOnlyWhenStayingOn(bool wasEnabled, bool enable, bool keepsSkip)
    {
        var preference = new BetaChannelPreference { Enabled = wasEnabled, SkippedVersion = "2.0" };
        preference.SetEnabled(enable);
        Assert.Equal(enable, preference.Enabled);
        Assert.Equal(keepsSkip ? "2.0" : null, preference.SkippedVersion);
    }

    /// <summary>
    /// Only the exact combination skips: channel enabled, version equal to the skipped "2.0", a
    /// BETA build, and an existing installation. Changing any one of these gives false.
    /// </summary>
    [Theory]
    [InlineData(true, "2.0", BuildMode.BETA, true, true)]
    [InlineData(false, "2.0", BuildMode.BETA, true, false)]
    [InlineData(true, "2.1", BuildMode.BETA, true, false)]
    [InlineData(true, "2.0", BuildMode.PROD, true, false)]
    [InlineData(true, "2.0", BuildMode.BETA, false, false)]
    public void ShouldSkip_OnlyTheSkippedBetaOverAnInstallation(bool enabled, string version, BuildMode build, bool hasInstallation, bool expected) =>
        Assert.Equal(expected, new BetaChannelPreference { Enabled = enabled, SkippedVersion = "2.0" }.ShouldSkip(V(version)!, build, hasInstallation));

    [Fact]
    public void PreferenceStore_RoundTripsPerAccount()
    {
        // Format "N" gives 32 hex digits without hyphens, so each run gets its own folder.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try
        {
            var store = new BetaChannelPreferenceStore(folder, "ab", "c");
            // Before anything has been saved, Load gives a preference that is not enabled.
            Assert.False(store.Load().Enabled);
            store.Save(new BetaChannelPreference { Enabled = true, SkippedVersion = "3.1" });

            var loaded = new BetaChannelPreferenceStore(folder, "ab", "c").Load();
            Assert.Equal((true, "3.1"), (loaded.Enabled, loaded.SkippedVersion));
            // The issuer and subject are kept apart, so a shifted split is another account.
            Assert.False(new BetaChannelPreferenceStore(folder, "a", "bc").Load().Enabled);
            // After saving ("ab","c") and loading ("a","bc"), exactly one file exists, so loading
            // an account with no saved preference writes nothing. The file name is 64 characters
            // plus ".json".
            string file = Assert.Single(Directory.GetFiles(Path.Combine(folder, "ReleasePreferences")));
            Assert.Equal(64 + ".json".Length, Path.GetFileName(file).Length);
            // A subject that is only whitespace is rejected when the store is constructed.
            Assert.Throws<ArgumentException>(() => new BetaChannelPreferenceStore(folder, "iss", " "));
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void SessionRecord_WritesOneMarkedJsonLine()
    {
        var lines = new List<string>();
        new SessionHistory(Path.GetTempPath(), "x", lines.Add).Record(SessionHistory.EulaSigned, "a\r\nb\t\u2028c ");

        string line = Assert.Single(lines);
        Assert.StartsWith(SessionHistory.Marker, line);
        // Everything after Marker must be a JSON object with Kind and Message properties.
        using var json = JsonDocument.Parse(line[SessionHistory.Marker.Length..]);
        Assert.Equal(SessionHistory.EulaSigned, json.RootElement.GetProperty("Kind").GetString());
        Assert.Equal("a  b  c", json.RootElement.GetProperty("Message").GetString());
    }

    [Fact]
    public void SessionLogPaths_SkipCurrentAndOtherFiles_NewestNamedFirst_Limited()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // Twenty-five matching logs named by day, Jan 01 to Jan 25, so that name order is also
            // date order.
            for (int day = 1; day <= 25; day++) File.WriteAllText(Path.Combine(folder, $"App Launcher log 2024-01-{day:D2}.txt"), "");
            // A different prefix and a .log extension must both be left out of the listing.
            File.WriteAllText(Path.Combine(folder, "Other log 2024-02-01.txt"), "");
            File.WriteAllText(Path.Combine(folder, "App Launcher log 2024-02-01.log"), "");
            // The prefix is given in lower case here, so matching against the file names must
            // ignore case.
            var history = new SessionHistory(folder, "app launcher log", _ => { });
            string current = Path.Combine(folder, "App Launcher log 2024-01-25.txt");

            // The current file is passed in upper case and must still be excluded, so the path
            // comparison ignores case too.
            string[] limited = history.GetLogPaths(Path.Combine(folder, "APP LAUNCHER LOG 2024-01-25.TXT"));
            string[] all = history.GetLogPaths(current, all: true);

            // The limited listing has DefaultLogLimit entries, starting with the newest one other
            // than the current file (the 24th).
            Assert.Equal(SessionHistory.DefaultLogLimit, limited.Length);
            Assert.Equal("App Launcher log 2024-01-24.txt", Path.GetFileName(limited[0]));
            // With all: true, every matching file except the current one is returned (25 - 1 =
            // 24), ending with the oldest.
            Assert.Equal(24, all.Length);
            Assert.Equal("App Launcher log 2024-01-01.txt", Path.GetFileName(all[^1]));
            // A blank current path throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => history.GetLogPaths(" "));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void StatusFilter_DropsOnlyImmediateRepeats()
    {
        var filter = new StatusMessageFilter();
        // A message is dropped only when both values repeat the previous call. ("a", true) after
        // ("a", false) logs because the flag changed, and "a" after "b" logs again because only
        // the immediately preceding message counts.
        Assert.Equal([true, false, true, true, true],
            new[] { ("a", false), ("a", false), ("a", true), ("b", true), ("a", true) }.Select(m => filter.ShouldLog(m.Item1, m.Item2)));
    }

    [Fact]
    public void ProgressSnapshot_FinishedShowsOnlyPrimaryWithFinalProgress()
    {
        var progress = new ProgressUpdate { Show = false, ShowSecondary = true, SecondaryStatus = "file", PrimaryProgress = 140, PrimaryIndeterminte = true };
        // Running is not a final outcome, so Complete refuses it.
        Assert.Throws<ArgumentOutOfRangeException>(() => progress.Complete(ProgressOutcome.Running, "x"));

        var copy = progress.Copy();
        var first = progress.Snapshot();
        Assert.False(first.Show);
        // Sequence numbers keep increasing across Copy, so a snapshot taken later from the copy
        // still orders after the original's earlier snapshot.
        Assert.True(copy.Snapshot().Sequence > first.Sequence);
        progress.Show = true;
        progress.PrimaryIndeterminte = false;
        // Once progress is determinate, the stored 140 is reported as 100.
        Assert.Equal(100, progress.Snapshot().PrimaryProgress);

        // After completion, the snapshot ignores Show = false. It shows only the primary line with
        // the final status, clears the secondary text, and reports progress 0 for this Failed
        // outcome.
        progress.Complete(ProgressOutcome.Failed, "failed");
        progress.Show = false;
        var done = progress.Snapshot();
        Assert.Equal((true, true, false, "failed", "", 0, ProgressOutcome.Failed),
            (done.Show, done.ShowPrimary, done.ShowSecondary, done.PrimaryStatus, done.SecondaryStatus, done.PrimaryProgress, done.Outcome));
        progress.Reset();
        // Reset starts a new operation whose id is higher than the finished one.
        Assert.True(progress.Snapshot().OperationId > done.OperationId);
    }

    [Fact]
    public void ProgressPresentation_DropsStaleSnapshots_LogsChangedAndFinalMessages()
    {
        var presentation = new ProgressPresentation();
        var old = new ProgressUpdate { PrimaryStatus = "old" };
        var oldSnapshot = old.Snapshot();
        // Reset on the presentation rejects snapshots taken before it, such as oldSnapshot.
        presentation.Reset();
        Assert.False(presentation.TryAccept(oldSnapshot));

        var progress = new ProgressUpdate { PrimaryStatus = "working" };
        var first = progress.Snapshot();
        var second = progress.Snapshot();
        // The later snapshot is accepted first; the earlier one is then stale by sequence and is
        // rejected.
        Assert.True(presentation.TryAccept(second));
        Assert.True(presentation.LogPrimary);
        Assert.False(presentation.TryAccept(first));
        Assert.True(presentation.TryAccept(progress.Snapshot()));
        // The same primary status again is accepted but not logged a second time.
        Assert.False(presentation.LogPrimary);

        progress.Complete(ProgressOutcome.Completed, "working");
        // Completion with an unchanged status is logged again as the final message. Any further
        // snapshot of the finished operation is rejected.
        Assert.True(presentation.TryAccept(progress.Snapshot()));
        Assert.True(presentation.LogPrimary);
        Assert.False(presentation.TryAccept(progress.Snapshot()));
        progress.Reset();
        progress.PrimaryStatus = "working";
        // After progress.Reset, the new operation's snapshot is accepted and its status is logged,
        // even though the text is the same.
        Assert.True(presentation.TryAccept(progress.Snapshot()));
        Assert.True(presentation.LogPrimary);
    }

    [Fact]
    public void CloseGuard_PromptsOnceAndIssuesOneClose()
    {
        // Runs on Linux, so the guard activates nothing from WinUI.
        var guard = new WindowCloseGuard();
        // The first request returns true (prompt); further requests are refused while one is
        // pending, and no close has been issued yet.
        Assert.True(guard.TryRequestClose());
        Assert.False(guard.TryRequestClose());
        Assert.False(guard.CloseIssued);
        // The close can be issued once; CloseIssued then stays true and later attempts are
        // refused.
        Assert.True(guard.TryIssueClose());
        Assert.False(guard.TryIssueClose());
        Assert.True(guard.CloseIssued);

        var direct = new WindowCloseGuard();
        // Issuing the close directly, without a request, also blocks any later request.
        Assert.True(direct.TryIssueClose());
        Assert.False(direct.TryRequestClose());
    }

    [Fact]
    public void MainVersionLines_FixedOrder_HighestRunnable_ProdAlwaysListed()
    {
        // With no installations only Prod is listed. In the second case, builds appear in the
        // fixed order Prod, Beta, Dev, and each shows its highest runnable version. For Prod that
        // is 1.2, not the non-runnable 1.5. Beta has only a non-runnable entry, so it gets the "no
        // runnable installation" text.
        Assert.Equal("Prod: not installed", ConsoleStatusFormatting.MainVersions([]));
        Assert.Equal("Prod: 1.2 | Beta: no runnable installation | Dev: 3.0", ConsoleStatusFormatting.MainVersions(
        [
            (V("3.0")!, BuildMode.DEV, true), (V("2.0")!, BuildMode.BETA, false),
            (V("1.2")!, BuildMode.PROD, true), (V("1.5")!, BuildMode.PROD, false), (V("1.1")!, BuildMode.PROD, true)
        ]));
    }

    [Fact]
    public void StatusTexts_UserAndConnectivity()
    {
        // When logged out, the name and mode are ignored.
        Assert.Equal("Not logged in", ConsoleStatusFormatting.User(false, "u", USERMODE.Beta));
        Assert.Equal("u in Dev mode", ConsoleStatusFormatting.User(true, "u", USERMODE.Developer));
        Assert.Equal("u in Beta mode", ConsoleStatusFormatting.User(true, "u", USERMODE.Beta));
        BackendEndpointHealth[] endpoints = [new() { StatusCode = HttpStatusCode.OK }, new() { StatusCode = HttpStatusCode.Forbidden }, new() { StatusCode = HttpStatusCode.Found }];
        // Two of the three endpoints count as responding; a null internet result and an empty
        // endpoint list each report "unavailable".
        Assert.Equal("Internet OK + 2/3 backend services responding", ConsoleStatusFormatting.Connectivity(true, endpoints));
        Assert.Equal("Internet check unavailable + backend checks unavailable", ConsoleStatusFormatting.Connectivity(null, []));
    }

    [Theory]
    [InlineData("", "", true, false, false)]
    [InlineData("Packages true|history TRUE", "", true, true, true)]
    [InlineData("show true|packages false", "", true, false, false)]
    [InlineData("show false", "", false, false, false)]
    [InlineData("packages true|Packages false", "", false, false, false)]
    [InlineData("packages yes", "", false, false, false)]
    [InlineData("colour true", "", false, false, false)]
    [InlineData("packages true", "extra", false, false, false)]
    public void StatusOptions_ParseBooleanPairs(string pairs, string extraArg, bool ok, bool packages, bool history)
    {
        // extraArg is added to the values only, so names and values differ in count.
        var (names, values) = Split(pairs);
        if (extraArg != "") values.Add(extraArg);
        // Names and boolean values ignore case, and an empty input parses to both options off. A
        // duplicate name, a non-boolean value, an unknown name, a surplus value, or "show false"
        // makes parsing fail. After a failure the options are still (false, false).
        Assert.Equal(ok, StatusReportOptions.TryParse(names, values, out var options));
        Assert.Equal(new StatusReportOptions(packages, history), options);
    }

    [Fact]
    public void Eula_AcceptedNotRequiredOrDeferredProceed_AcceptanceIsPerSubject()
    {
        // Exactly these four statuses allow proceeding; every other EulaCheckStatus value gives
        // CanProceed false.
        Assert.Equal(
            [LicenseManager.EulaCheckStatus.AlreadyAccepted, LicenseManager.EulaCheckStatus.Accepted, LicenseManager.EulaCheckStatus.NotRequired, LicenseManager.EulaCheckStatus.Deferred],
            Enum.GetValues<LicenseManager.EulaCheckStatus>().Where(status => new LicenseManager.EulaCheckResult(status, null!, "").CanProceed));

        var eula = new LicenseManager.EulaItem();
        var january = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        eula.Acceptances.Add(new() { Subject = "alice", AcceptedUtc = january.AddDays(1) });
        eula.Acceptances.Add(new() { Subject = "bob", AcceptedUtc = january.AddDays(9) });
        eula.Acceptances.Add(new() { Subject = "Alice", AcceptedUtc = january.AddDays(5) });
        eula.Acceptances.Add(new() { Subject = "ALICE", AcceptedUtc = january });
        // Subjects match regardless of case. The last accepted time for "alice" is the latest of
        // its three case variants (Jan 6), not the most recently added one (Jan 1), and bob's
        // later date is ignored.
        Assert.True(eula.IsAcceptedBy("ALICE"));
        Assert.False(eula.IsAcceptedBy("carol"));
        Assert.Equal(january.AddDays(5), eula.GetLastAcceptedUtc("alice"));
        Assert.Null(eula.GetLastAcceptedUtc("carol"));
    }

    [Theory]
    [InlineData("", EulaReportAction.List, "latest")]
    [InlineData("list TRUE", EulaReportAction.List, "latest")]
    [InlineData("list true|display 3", EulaReportAction.Display, "3")]
    [InlineData("Display 2", EulaReportAction.Display, "2")]
    [InlineData("list false", EulaReportAction.Usage, "latest")]
    [InlineData("display 1|display 2", EulaReportAction.Usage, "latest")]
    [InlineData("list true|list true", EulaReportAction.Usage, "latest")]
    [InlineData("other 1", EulaReportAction.Usage, "latest")]
    public void EulaRequest_Parses(string pairs, EulaReportAction action, string target)
    {
        var (names, values) = Split(pairs);
        Assert.Equal(new EulaReportRequest(action, target), EulaReportRequest.Parse(names, values));
    }

    private static (List<string> Names, List<string> Values) Split(string pairs)
    {
        // Each "|"-separated pair is split at its space, so "packages true|history TRUE" gives
        // names [packages, history] and values [true, TRUE]. A pair with no value adds a name
        // only, and an empty string gives two empty lists.
        var split = pairs.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(' ')).ToList();
        return (split.Select(p => p[0]).ToList(), split.Where(p => p.Length > 1).Select(p => p[1]).ToList());
    }
}
