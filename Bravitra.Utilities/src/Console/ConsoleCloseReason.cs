namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// Reasons why a console window can request to close.
    /// </summary>
    public enum ConsoleCloseReason
    {
        /// <summary>
        /// Zero, so an unset reason reads as Unknown.
        /// </summary>
        Unknown = 0,
        UserClosed,     // window close button / Alt+F4 / programmatic close
        ExitCommand,    // EXIT command issued by user
        Programmatic,   // app requested close through request close methods.
        DisposeOrHide   // the console was disposed or hidden by its owner.
    }
}
