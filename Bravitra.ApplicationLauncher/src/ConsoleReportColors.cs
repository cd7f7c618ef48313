/*
 * Maps launcher status values to console colors for the status report. It covers build modes, user
 * sign-in state, backend endpoint health, overall connectivity, acceptance flags and EULA status
 * strings. Each method is a pure lookup with a fallback color, so unlisted enum members or status
 * strings still render.
 */
namespace Bravitra.ApplicationLauncher;

internal static class ConsoleReportColors
{
  public const ConsoleColor Heading = ConsoleColor.Magenta;
  public const ConsoleColor Passed = ConsoleColor.Green;
  public const ConsoleColor Failed = ConsoleColor.Red;
  public const ConsoleColor Attention = ConsoleColor.Gray;
  public const ConsoleColor Warning = ConsoleColor.Yellow;
  public const ConsoleColor Muted = ConsoleColor.DarkGray;

  public static ConsoleColor Build(BuildMode build) => build switch
  {
    BuildMode.DEV => ConsoleColor.Yellow,
    BuildMode.BETA => ConsoleColor.Blue,
    _ => ConsoleColor.Gray
  };

  /// <summary>
  /// Parses case-insensitively; text that does not parse falls back to BuildMode.NA, which the enum
  /// overload shows as gray.
  /// </summary>
  public static ConsoleColor Build(string? build)
  {
    return Build(Enum.TryParse<BuildMode>(build, ignoreCase: true, out var mode)
      ? mode
      : BuildMode.NA);
  }

  public static ConsoleColor User(bool loggedIn, USERMODE mode)
  {
    if (!loggedIn) return ConsoleColor.DarkGray;
    return mode switch
    {
      USERMODE.Developer => ConsoleColor.Yellow,
      USERMODE.Beta => ConsoleColor.Blue,
      _ => ConsoleColor.Green
    };
  }

  /// <summary>
  /// Success is checked first, so an endpoint flagged both successful and restricted shows as
  /// passed.
  /// </summary>
  public static ConsoleColor Endpoint(BackendEndpointHealth endpoint) =>
    endpoint.SuccessfulResponse ? Passed : endpoint.RestrictedResponse ? Attention : Failed;

  /// <summary>
  /// Example: internet null with every endpoint successful still yields Attention, because only a
  /// confirmed connection passes.
  /// </summary>
  public static ConsoleColor Connectivity(bool? internet, IReadOnlyList<BackendEndpointHealth> endpoints)
  {
    if (endpoints == null || endpoints.Count == 0) return Attention;
    if (endpoints.All(endpoint => !endpoint.Reachable)) return Failed;
    return internet == true && endpoints.All(endpoint => endpoint.SuccessfulResponse) ? Passed : Attention;
  }

  public static ConsoleColor Acceptance(bool? accepted) => accepted switch
  {
    true => Passed,
    false => Attention,
    _ => Muted
  };

  public static ConsoleColor Eula(string status) => status switch
  {
    "Accepted" or "AlreadyAccepted" or "NotRequired" => Passed,
    "Declined" or "PersistenceFailed" => Failed,
    "AcceptanceRequired" or "Deferred" or "Unavailable" => Attention,
    _ => Muted
  };
}
