using System.Threading.Tasks;

namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// Interface for handling external (application) commands from the console.
    /// Created by App classes and passed to ConsoleWindow constructor.
    /// When <see cref="COMMAND_TYPE.APPLICATION"/> commands are executed, the handler's
    /// <see cref="ExecuteAppCommand"/> method is called.
    /// </summary>
    public interface IExternalCommandHandler
    {
        /// <summary>
        /// Called when an APPLICATION command ( <see cref="COMMAND_TYPE.APPLICATION"/> ) is executed.
        /// </summary>
        /// <param name="cmd">Parsed command structure.</param>
        Task ExecuteAppCommand(COMMAND_STRUCT cmd);
    }
}
