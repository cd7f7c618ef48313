/*
 * Loads the package identities recorded in a build dependency manifest (JSON) into an immutable
 * inventory object. Read either returns the sorted, de-duplicated packages or, for the listed read
 * and parse failures, an inventory carrying only an error message, so callers check IsAvailable
 * rather than catch.
 */
using System.Text.Json;

namespace Bravitra.ApplicationLauncher;

/// <summary>Package versions resolved during the build, read from the dependency manifest.</summary>
public sealed class NuGetPackageInventory {
	public string ManifestPath { get; private init; } = "";
	public IReadOnlyList<NuGetPackageVersion> Packages { get; private init; } = Array.Empty<NuGetPackageVersion>();
	public string? ErrorMessage { get; private init; }
	/// <summary>
	/// Availability is derived only from the error message, so a readable manifest with zero
	/// packages still counts as available.
	/// </summary>
	public bool IsAvailable => ErrorMessage is null;

	/// <summary>Reads the canonical NuGet package list from the build dependency manifest.</summary>
	/// <remarks>The package inventory is source-independent runtime data; it never performs network discovery.</remarks>
	public static NuGetPackageInventory Read(string manifestPath) {
		try {
			using FileStream stream = File.OpenRead(manifestPath);
			using JsonDocument document = JsonDocument.Parse(stream);
			JsonElement root = document.RootElement;
			// The manifest must be a JSON object whose "libraries" member is itself an object;
			// anything else is reported as unreadable.
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("libraries", out JsonElement libraries) || libraries.ValueKind != JsonValueKind.Object) {
				throw new InvalidDataException("Dependency manifest has no libraries object.");
			}
			List<NuGetPackageVersion> packages = new();
			HashSet<string> identities = new(StringComparer.OrdinalIgnoreCase);
			foreach (JsonProperty library in libraries.EnumerateObject()) {
				if (library.Value.ValueKind != JsonValueKind.Object) {
					throw new InvalidDataException("Invalid dependency library entry.");
				}
				// Entries without a string "type" equal to "package" (any letter case) are
				// skipped, not treated as errors.
				if (!library.Value.TryGetProperty("type", out JsonElement type) || type.ValueKind != JsonValueKind.String ||
					!string.Equals(type.GetString(), "package", StringComparison.OrdinalIgnoreCase)) {
					continue;
				}
				int separator = library.Name.IndexOf('/');
				// Requires exactly one '/' with text on both sides: "Foo.Bar/1.2.3" passes, while
				// "Foo.Bar", "/1.2.3", "Foo.Bar/" and "a/b/c" all throw.
				if (separator <= 0 || separator == library.Name.Length - 1 || library.Name.IndexOf('/', separator + 1) >= 0) {
					throw new InvalidDataException("Invalid NuGet package identity.");
				}
				string id = library.Name[..separator], version = library.Name[(separator + 1)..];
				if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(version)) {
					throw new InvalidDataException("Empty NuGet package identity.");
				}
				// The key is the whole name compared ignoring case, so a repeated key or one
				// differing only in case keeps the first entry.
				if (identities.Add(library.Name)) {
					packages.Add(new NuGetPackageVersion(id, version));
				}
			}
			// Versions sort ordinally as text, so for one id "10.0.0" is listed before "9.0.0".
			return new NuGetPackageInventory {
				ManifestPath = manifestPath,
				Packages = packages
					.OrderBy(package => package.Id, StringComparer.OrdinalIgnoreCase)
					.ThenBy(package => package.Version, StringComparer.Ordinal)
					.ToArray()
			};
		} catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException) {
			// Other exception types still propagate; in this branch Packages stays empty and the
			// path is kept for display.
			return new NuGetPackageInventory {
				ManifestPath = manifestPath,
				ErrorMessage = error is FileNotFoundException or DirectoryNotFoundException
					? "Dependency manifest not found; package versions are unavailable."
					: $"Dependency manifest could not be read ({error.GetType().Name}); package versions are unavailable."
			};
		}
	}
}
