/*
 * Carries a success flag and a message, defaulting to failure with empty text.
 */
namespace Bravitra.ApplicationLauncher
{
    public class ServerCommunicationResult
    {
        public bool Success
        { get; set; } = false;

        public string Message { get; set; } = string.Empty;



    }
}
