/*
 * Holds the result of parsing one console input: the command word, its type, a sensitivity flag, a
 * parse status and two parallel lists in which Parameters[i] names the value held in Args[i].
 * Reading and writing a value both match the name ignoring case and act only on the first matching
 * entry.
 */
namespace Bravitra.Console.WinUI
{
    public struct COMMAND_STRUCT
    {
        public CommandParsing Parsing;
        public string CommandLet;
        public List<string> Args;
        public List<string> Parameters;
        public COMMAND_TYPE CommandType;
        public bool IsSensitive;

        public COMMAND_STRUCT()
        {
            // Starts as PARSING_ERROR; ParseCommandLine replaces this with OK when it builds a
            // result.
            Parsing = CommandParsing.PARSING_ERROR;
            CommandLet = "";
            Args = new List<string>();
            Parameters = new List<string>();
            CommandType = COMMAND_TYPE.CONSOLE;
            IsSensitive = false;
        }

        // Method to retrieve the argument by parameter name
        public string GetArgumentOfParameter(string parameterName)
        {
            if (string.IsNullOrEmpty(parameterName)) return "";

            for (int i = 0; i < Parameters.Count; i++)
            {
                // Only accept this if the parameter name matches this function's param
                if (Parameters[i].Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    // If Args is shorter than Parameters, a matched name with no value gives ""
                    // rather than throwing.
                    return i < Args.Count ? Args[i] : "";
                }
            }

            return "";
        }

        public void SetParameter(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) return;

            for (int i = 0; i < Parameters.Count; i++)
            {
                if (Parameters[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // If Args is shorter than Parameters, the value is appended to the end of Args
                    // instead of being written at index i.
                    if (i < Args.Count)
                        Args[i] = value;
                    else
                        Args.Add(value);
                    return;
                }
            }

            // No existing name matched, so the name and its value are added as a new pair at the
            // end of both lists.
            Parameters.Add(name);
            Args.Add(value);
        }
    }
}
