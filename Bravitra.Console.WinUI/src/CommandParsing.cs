/*
 * Three parse outcomes; OK is zero, the default for unset values.
 */
using System;

namespace Bravitra.Console.WinUI
{
    public enum CommandParsing
    {
        OK,
        PARAMTER_ARGUMENT_ERROR,
        PARSING_ERROR,
    }
}
