
/*
 * Decides which release channels a user may query or start, and whether a candidate release should
 * be installed or update an installed one, using only mode, login and version comparisons.
 */
namespace Bravitra.ApplicationLauncher;

public static class ReleaseChannelPolicy {
	/// <summary>
	/// Higher modes include every lower channel, listed Standard first; a logged-out user or an
	/// unrecognised mode gets no channels.
	/// </summary>
	public static USERMODE[] GetReleaseQueryModes(USERMODE maximumMode, bool loggedIn) => !loggedIn ? Array.Empty<USERMODE>() : maximumMode switch {
		USERMODE.Developer => new[] { USERMODE.Standard, USERMODE.Beta, USERMODE.Developer },
		USERMODE.Beta => new[] { USERMODE.Standard, USERMODE.Beta },
		USERMODE.Standard => new[] { USERMODE.Standard },
		_ => Array.Empty<USERMODE>()
	};
	/// <summary>Maps an explicit build to the user mode whose releases are queried.</summary>
	public static USERMODE GetQueryMode(BuildMode build) => build switch {
		BuildMode.PROD => USERMODE.Standard,
		BuildMode.BETA => USERMODE.Beta,
		BuildMode.DEV => USERMODE.Developer,
		_ => throw new ArgumentOutOfRangeException(nameof(build))
	};
	public static bool CanInstallRelease(bool launcher, Version? candidate, Version? current, bool alreadyInstalled) =>
		launcher ? NormalizePackageVersion(candidate) > NormalizePackageVersion(current) : !alreadyInstalled;
	/// <summary>Normalizes omitted build and revision components before comparing package versions; null (none) compares lowest.</summary>
	private static Version? NormalizePackageVersion(Version? version) => version is null ? null :
		new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));

	/// <summary>
	/// Only exactly Beta qualifies; Developer does not.
	/// </summary>
	public static bool CanUseNormalBeta(USERMODE maximumMode, bool loggedIn) => loggedIn && maximumMode == USERMODE.Beta;
	public static bool CanStartExplicitBuild(USERMODE maximumMode, bool loggedIn, BuildMode build) =>
		UserModePolicy.CanAccessDeveloperTools(maximumMode, loggedIn) && UserModePolicy.CanUseBuild(maximumMode, build);
	/// <summary>
	/// On equal versions the production release wins.
	/// </summary>
	public static bool PreferBeta(Version? production, Version? beta) => beta is not null && (production is null || beta > production);
	/// <summary>
	/// Equal versions still update when a PROD build replaces a non-PROD one, for example an
	/// installed 2.1 BETA receiving 2.1 PROD.
	/// </summary>
	public static bool NeedsUpdate(Version incoming, BuildMode incomingBuild, Version? installed, BuildMode installedBuild) =>
		installed is null || incoming > installed || (incoming == installed && incomingBuild == BuildMode.PROD && installedBuild != BuildMode.PROD);
}
