/*
 * Two command kinds: CONSOLE is zero and APPLICATION is one.
 */
namespace Bravitra.Console.WinUI
{
    public enum COMMAND_TYPE
    {
        CONSOLE,
        APPLICATION,
    }
}
