/*
 * Prints a package inventory as lines through a caller-supplied writer, showing the error, an
 * empty notice, or an aligned table followed by a count.
 */
namespace Bravitra.ApplicationLauncher;

internal static class SoftwareVersionOutput {
	public static void WritePackages(Action<string> write, string application, NuGetPackageInventory inventory) {
		write(application + " - NuGet packages");
		write("  Source: " + inventory.ManifestPath);
		if (!inventory.IsAvailable) {
			write("  " + inventory.ErrorMessage);
		} else if (inventory.Packages.Count == 0) {
			write("  No NuGet package entries are recorded in this manifest.");
		} else {
			// The Id column is at least 42 characters wide, or the longest id plus two, so an id
			// of 50 characters gives a width of 52.
			int width = Math.Max(42, inventory.Packages.Max(package => package.Id.Length) + 2);
			write("  " + "Package".PadRight(width) + "Resolved version");
			foreach (NuGetPackageVersion package in inventory.Packages) {
				write("  " + package.Id.PadRight(width) + package.Version);
			}
			write($"  {inventory.Packages.Count} packages recorded in the build dependency manifest (direct and transitive).");
		}
	}
}
