namespace Bravitra.ApplicationLauncher;

/// <summary>Suppresses consecutive log repeats of an unchanged status message.</summary>
public sealed class StatusMessageFilter {
	private (string Message, bool Error)? _last;

	/// <returns>False when the exact message and error flag was already logged.</returns>
	public bool ShouldLog(string message, bool error) {
		(string Message, bool Error) current = (message, error);
		// A repeat with a different error flag is logged again; only the immediately previous
		// message is compared.
		if (_last is { } previous && previous.Message == current.Message && previous.Error == current.Error) return false;
		_last = current;
		return true;
	}
}
