using System;

namespace Bravitra.Console.WinUI
{
    /// <summary>
    /// Event args for the ESC key.
    /// </summary>
    public sealed class EscPressedEventArgs : EventArgs
    {
        /// <summary>
        /// True when ESC fires while the console is busy.
        /// </summary>
        public bool IsBusy { get; }

        /// <summary>
        /// Set to true when the caller handled the key press.
        /// </summary>
        public bool Handled { get; set; } = false;

        /// <summary>
        /// Set to true to request that the console closes.
        /// </summary>
        public bool RequestClose { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="isBusy">True when ESC pressed while busy.</param>
        public EscPressedEventArgs(bool isBusy) => IsBusy = isBusy;
    }
}
