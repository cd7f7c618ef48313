using System.Threading;

namespace Bravitra.ApplicationLauncher.UI
{
    /// <summary>
    /// Coordinates safe shutdown of a dirty Dalvatro WinUI window.
    /// The guard ensures we prompt only once and only allow one controlled Close().
    /// </summary>
    internal sealed class WindowCloseGuard
    {
        /// <summary>
        /// Each flag is 0 or 1 and never goes back to 0, so the guard is single-use per window.
        /// </summary>
        private int _requested;
        private int _issued;

        public bool CloseIssued => Volatile.Read(ref _issued) != 0;

        public bool TryRequestClose()
        {
            return Interlocked.CompareExchange(ref _requested, 1, 0) == 0;
        }

        /// <summary>
        /// Also marks the close as requested so a later TryRequestClose returns false; only the
        /// first caller receives true.
        /// </summary>
        public bool TryIssueClose()
        {
            Interlocked.Exchange(ref _requested, 1);
            return Interlocked.CompareExchange(ref _issued, 1, 0) == 0;
        }
    }
}
