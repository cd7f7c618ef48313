/*
 * Tracks the progress of an operation as mutable state that producers edit, turns it into
 * immutable numbered snapshots, and filters those snapshots for display. ProgressUpdate and
 * ProgressPresentation draw from one shared static counter, which supplies both operation ids and
 * reset boundaries, so every id can be ordered against every boundary. Each snapshot carries its
 * operation id and a per-operation sequence. ProgressPresentation accepts only snapshots newer
 * than what it holds and newer than its last Reset, and decides whether the primary status should
 * be logged.
 */
namespace Bravitra.ApplicationLauncher;

public class ProgressUpdate
{
	private static long _nextOperation;
	/// <summary>
	/// Replaced on Reset, so snapshots taken afterwards get a fresh, larger operation id and a
	/// sequence that restarts at 1.
	/// </summary>
	private Operation _operation = new();
	public bool Show {get; set;} = true;
	public bool ShowPrimary { get; set; } = true;
	public bool ShowSecondary { get; set; }
	public bool PrimaryIndeterminte { get; set; }
	public bool SecondaryIndeterminte { get; set; }
	public string PrimaryStatus { get; set; } = "";
	public string SecondaryStatus { get; set; } = "";
	public int PrimaryProgress { get; set; }
	public int SecondaryProgress { get; set; }
	public ProgressOutcome Outcome { get; private set; } = ProgressOutcome.Running;
	internal static long CreateBoundary() => Interlocked.Increment(ref _nextOperation);
	/// <summary>
	/// The shallow clone shares the same Operation object, so snapshots from a copy and from its
	/// source use one id and one sequence counter.
	/// </summary>
	public ProgressUpdate Copy() =>(ProgressUpdate)MemberwiseClone();
	public void Reset()
	{
		_operation = new();
		Show = true; ShowPrimary = true;
		PrimaryStatus = ""; PrimaryProgress = 0; PrimaryIndeterminte = false;
		ResetSecondary();
		Outcome = ProgressOutcome.Running;
	}
	public void ResetSecondary()
	{
		ShowSecondary = false; SecondaryStatus = ""; SecondaryIndeterminte = false; SecondaryProgress = 0;
	}
	public void Complete(ProgressOutcome outcome, string message)
	{
		if(outcome == ProgressOutcome.Running) throw new ArgumentOutOfRangeException(nameof(outcome));
		Outcome = outcome; Show = ShowPrimary = true; PrimaryStatus = message; PrimaryIndeterminte = false;
		// Completed shows 100; every other final outcome shows 0.
		PrimaryProgress = outcome == ProgressOutcome.Completed ? 100 : 0;
		ResetSecondary();
	}
	public ProgressSnapshot Snapshot()
	{
		// Once finished, the primary line is shown and the secondary is hidden regardless of the
		// Show flags.
		bool finished = Outcome != ProgressOutcome.Running;
		bool showPrimary = finished || (Show && ShowPrimary);
		bool showSecondary = !finished && Show && ShowSecondary;
		long operation = _operation.Id;
		long sequence = Interlocked.Increment(ref _operation.Sequence);
		// For example, a shown, determinate PrimaryProgress of 150 is clamped to 100, and the
		// indeterminate flags are always false after completion.
		return new(operation, sequence, finished || Show, showPrimary, showSecondary,
			PrimaryStatus ?? "", showSecondary ? SecondaryStatus ?? "" : "",
			!finished && showPrimary && PrimaryIndeterminte, showSecondary && SecondaryIndeterminte,
			finished ? Outcome == ProgressOutcome.Completed ? 100 : 0 : showPrimary && !PrimaryIndeterminte ? Math.Clamp(PrimaryProgress, 0, 100) : 0,
			showSecondary && !SecondaryIndeterminte ? Math.Clamp(SecondaryProgress, 0, 100) : 0, Outcome);
	}
	private sealed class Operation
	{
		public readonly long Id = ProgressUpdate.CreateBoundary();
		public long Sequence;
	}
}
public sealed record ProgressSnapshot(long OperationId, long Sequence, bool Show, bool ShowPrimary, bool ShowSecondary,
	string PrimaryStatus, string SecondaryStatus, bool PrimaryIndeterminate, bool SecondaryIndeterminate,
	int PrimaryProgress, int SecondaryProgress, ProgressOutcome Outcome);
public sealed class ProgressPresentation
{
	/// <summary>
	/// Starts at 0, so before the first Reset every positive operation id is accepted.
	/// </summary>
	private long _minimumOperation;
	private ProgressSnapshot? _current;
	private string _lastLoggedMessage = "";
	public bool LogPrimary { get; private set; }
	/// <summary>
	/// The boundary comes from the same counter as operation ids, so every operation created before
	/// this call is rejected and every one created after it passes.
	/// </summary>
	public void Reset() { _minimumOperation = ProgressUpdate.CreateBoundary(); _current = null; _lastLoggedMessage = ""; LogPrimary = false; }
	public bool TryAccept(ProgressSnapshot snapshot)
	{
		// Rejects older operations, stale or repeated sequences within the current operation, and
		// anything that arrives after that operation has finished; a newer operation always
		// replaces the current one.
		if(snapshot.OperationId <= _minimumOperation) return false;
		if(_current is not null && (snapshot.OperationId < _current.OperationId ||
			snapshot.OperationId == _current.OperationId && (snapshot.Sequence <= _current.Sequence || _current.Outcome != ProgressOutcome.Running))) return false;
		// A new operation forgets the last logged text, so an identical first message is logged
		// again.
		if(_current?.OperationId != snapshot.OperationId) _lastLoggedMessage = "";
		// A repeated message is not logged again while running, but it is logged when the final
		// outcome arrives, even with unchanged text.
		LogPrimary = snapshot.Show && snapshot.ShowPrimary && !string.IsNullOrEmpty(snapshot.PrimaryStatus) &&
			(snapshot.PrimaryStatus != _lastLoggedMessage || snapshot.Outcome != ProgressOutcome.Running);
		if(LogPrimary) _lastLoggedMessage = snapshot.PrimaryStatus;
		_current = snapshot;
		return true;
	}
}
