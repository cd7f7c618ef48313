/*
 * Groups a message string, a boolean flag and a list of COMMAND_STRUCT values.
 */
using System;
using System.Collections.Generic;

namespace Bravitra.Console.WinUI
{
    public struct COMMAND_COMPILATION
    {
        public string compileMsg;
        public bool compile;
        public List<COMMAND_STRUCT> commands;
        /// <summary>
        /// default() skips this constructor, so commands would then be null.
        /// </summary>
        public COMMAND_COMPILATION()
        {
            compileMsg = "";
            compile = false;
            commands = new List<COMMAND_STRUCT>();
        }
    }
}
