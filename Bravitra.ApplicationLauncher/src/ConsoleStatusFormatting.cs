/*
 * Builds the readable text for the status report: build names, the signed-in user, installed main
 * application versions and connectivity. MainVersions joins the lines that MainVersionLines
 * produces, so both agree on content and order.
 */
namespace Bravitra.ApplicationLauncher;

internal static class ConsoleStatusFormatting
{
  public static string BuildName(BuildMode build) => build switch
  {
    BuildMode.PROD => "Prod",
    BuildMode.BETA => "Beta",
    BuildMode.DEV => "Dev",
    _ => build.ToString()
  };

  public static string User(bool loggedIn, string username, USERMODE mode) =>
    loggedIn ? $"{username} in {(mode == USERMODE.Developer ? "Dev" : mode.ToString())} mode" : "Not logged in";

  public static string MainVersions(IEnumerable<(Version Version, BuildMode Build, bool IsRunnable)> installations) =>
    string.Join(" | ", MainVersionLines(installations).Select(line => line.Line));

  /// <summary>
  /// Emits lines in the fixed order Prod, Beta, Dev. Each build shows its highest runnable version,
  /// and installed but unrunnable builds say so. Beta or Dev with no installation are left out,
  /// while Prod always gets a line. Example: Prod 1.3 unrunnable and 1.2 runnable gives Prod: 1.2.
  /// </summary>
  public static IReadOnlyList<(string Line, BuildMode Build, bool IsRunnable)> MainVersionLines(
    IEnumerable<(Version Version, BuildMode Build, bool IsRunnable)> installations)
  {
    var all = installations.ToList();
    var lines = new List<(string Line, BuildMode Build, bool IsRunnable)>();
    foreach (var build in new[] { BuildMode.PROD, BuildMode.BETA, BuildMode.DEV })
    {
      var versions = all.Where(item => item.Build == build).ToList();
      var runnable = versions.Where(item => item.IsRunnable)
        .OrderByDescending(item => item.Version)
        .FirstOrDefault();
      // A default tuple from FirstOrDefault has a null Version, which marks that no runnable
      // installation was found.
      if (runnable.Version != null)
        lines.Add(($"{BuildName(build)}: {runnable.Version}", build, true));
      else if (versions.Count > 0)
        lines.Add(($"{BuildName(build)}: no runnable installation", build, false));
      else if (build == BuildMode.PROD)
        lines.Add(($"{BuildName(build)}: not installed", build, false));
    }
    return lines;
  }

  public static string Connectivity(bool? internet, IReadOnlyList<BackendEndpointHealth> endpoints)
  {
    var internetText = internet == true ? "Internet OK"
      : internet == false ? "Internet not confirmed (offline or probe blocked)"
      : "Internet check unavailable";
    var backendText = endpoints is { Count: > 0 }
      ? $"{endpoints.Count(endpoint => endpoint.Reachable)}/{endpoints.Count} backend services responding"
      : "backend checks unavailable";
    return $"{internetText} + {backendText}";
  }
}
