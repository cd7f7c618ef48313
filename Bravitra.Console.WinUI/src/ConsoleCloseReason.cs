namespace Bravitra.Console.WinUI
{
    /// <summary>
    /// Explains why the console window closed.
    /// </summary>
    public enum ConsoleCloseReason
    {
        /// <summary>
        /// Zero, so an unset or default reason reads as Unknown.
        /// </summary>
        Unknown = 0,
        UserClosed = 1,
        ExitCommand = 2,
        Programmatic = 3
    }
}
