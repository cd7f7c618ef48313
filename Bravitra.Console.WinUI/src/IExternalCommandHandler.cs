using System;
using System.Threading.Tasks;

namespace Bravitra.Console.WinUI
{
    /// <summary>
    /// Contract for external code to handle commands that the console
    /// itself does not execute.
    /// Implementations are provided by the parent application.
    /// </summary>
    public interface IExternalCommandHandler
    {
        /// <summary>
        /// Executes a command that requires application-level handling.
        /// </summary>
        /// <param name="cmd">The command structure.</param>
        Task ExecuteAppCommand(COMMAND_STRUCT cmd);
    }
}
