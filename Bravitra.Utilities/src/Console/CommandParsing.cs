namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// OK is zero, so a default value means success.
    /// </summary>
    public enum CommandParsing
    {
        OK = 0,
        PARAMTER_ARGUMENT_ERROR, // supplied parameter does not match given arguments
        PARSING_ERROR // something went wrong when parsing parameters
    }

    /// <summary>
    /// Indicates whether the command is a console-level command or an external App (APP)
    /// * APPLICATION: External App command, handled by the $External Command Handler$
    ///   that was provided when the console window was created 
    ///   (from AppController via _app.EnterConsoleMode(AppController))
    /// * CONSOLE: Core console command (ECHO, CLEAR, EXIT, etc.)
    /// </summary>
    public enum COMMAND_TYPE
    {
        /// <summary>
        /// CONSOLE is zero, so an unset command type is a console command.
        /// </summary>
        CONSOLE = 0,
        APPLICATION
    }
}
