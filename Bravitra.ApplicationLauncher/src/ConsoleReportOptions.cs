/*
 * Parses the parameter and argument pairs of the status and EULA console commands into option
 * records. Names and values arrive as two parallel lists matched by index, so lists of unequal
 * length are rejected outright.
 */
namespace Bravitra.ApplicationLauncher;

internal sealed record StatusReportOptions(bool Packages = false, bool History = false)
{
  public const string Usage = "Usage: status [-packages true|false] [-history true|false]";

  public static bool TryParse(
    IReadOnlyList<string> parameters,
    IReadOnlyList<string> args,
    out StatusReportOptions options)
  {
    options = new StatusReportOptions();
    if (parameters.Count != args.Count) return false;
    var packages = false;
    var history = false;
    // Names are compared case-insensitively, so repeating a parameter in any casing fails the
    // whole parse.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    for (var index = 0; index < parameters.Count; index++)
    {
      if (string.IsNullOrWhiteSpace(parameters[index]) || !seen.Add(parameters[index])
        || !bool.TryParse(args[index], out var value)) return false;
      switch (parameters[index].ToLowerInvariant())
      {
        case "packages": packages = value; break;
        case "history": history = value; break;
        // show true is accepted and ignored; show false falls through to the default branch and
        // fails.
        case "show" when value: break;
        default: return false;
      }
    }
    options = new StatusReportOptions(packages, history);
    return true;
  }
}

internal sealed record EulaReportRequest(
  EulaReportAction Action,
  string Target = "latest")
{
  /// <summary>
  /// Never throws for bad input; errors yield the Usage action. No parameters means List. display
  /// may appear once with any value, and list once with value True. display wins when both appear,
  /// so list True plus display 2 gives Display with target 2.
  /// </summary>
  public static EulaReportRequest Parse(
    IReadOnlyList<string> parameters,
    IReadOnlyList<string> args)
  {
    if (parameters.Count != args.Count) return new(EulaReportAction.Usage);
    if (parameters.Count == 0) return new(EulaReportAction.List);
    string? display = null;
    var list = false;
    foreach (var (name, index) in parameters.Select((name, index) => (name, index)))
    {
      if (string.Equals(name, "list", StringComparison.OrdinalIgnoreCase) && !list
        && string.Equals(args[index], bool.TrueString, StringComparison.OrdinalIgnoreCase)) list = true;
      else if (string.Equals(name, "display", StringComparison.OrdinalIgnoreCase) && display == null) display = args[index];
      else return new(EulaReportAction.Usage);
    }
    return display != null
      ? new(EulaReportAction.Display, display)
      : list ? new(EulaReportAction.List) : new(EulaReportAction.Usage);
  }
}
