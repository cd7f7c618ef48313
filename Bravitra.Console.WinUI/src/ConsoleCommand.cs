/*
 * Describes one console command word and turns a line of input into a COMMAND_STRUCT.
 * IsThisCommandLet tests whether the first word of the input is CmdLet, ignoring case.
 * ParseCommandLine then splits the text after the first space into tokens, keeping double-quoted
 * spans together. Each "-name" token is paired with the next token if that token is not itself an
 * option, and bare tokens are filed under the default parameter name, or under "" when there is
 * none. The copy constructor builds new lists, so a copy and its source do not share list
 * contents.
 */
using System.Text.RegularExpressions;

namespace Bravitra.Console.WinUI
{
    public class ConsoleCommand
    {
        private readonly List<string> _args = new List<string>();
        private readonly List<string> _parameters = new List<string>();
        /// <summary>
        /// Name given to tokens that do not follow an option; when empty, such tokens are paired
        /// with an empty name.
        /// </summary>
        private string _defaultParam = "";
        public string CmdLet { get; set; }
        public string HelpHeader { get; set; }
        public string HelpExtended { get; set; }
        public COMMAND_TYPE type { get; set; }
        public bool IsSensitive { get; set; }

        public string? AliasFor { get; set; } = null;

        public ConsoleCommand(string cmdLet, COMMAND_TYPE type = COMMAND_TYPE.CONSOLE, string help = "", string helpExtended = "", List<string>? args = null, List<string>? parameters = null, string defaultParam = "")
        {
            CmdLet = cmdLet;
            this.type = type;
            HelpHeader = help;
            HelpExtended = helpExtended;
            if(args != null) _args.AddRange(args);
            if(parameters != null) _parameters.AddRange(parameters);
            _defaultParam = defaultParam;
        }
        public ConsoleCommand(ConsoleCommand other)
        {
            CmdLet = other.CmdLet;
            type = other.type;
            HelpHeader = other.HelpHeader;
            HelpExtended = other.HelpExtended;
            AliasFor = other.AliasFor;
            IsSensitive = other.IsSensitive;
            // New lists are built here, so a later change to one command's lists does not show up
            // in the other command.
            _args = new List<string>(other._args);
            _parameters = new List<string>(other._parameters);
            _defaultParam = other._defaultParam;
        }
        public bool IsThisCommandLet(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;

            // Leading whitespace is dropped and the word ends at the first space only, so "  help
            // -x" gives "help", while a tab stays part of the word.
            string trimmed = input.TrimStart();

            int firstSpace = trimmed.IndexOf(' ');
            string firstWord = firstSpace >= 0 ? trimmed.Substring(0, firstSpace) : trimmed;

            return firstWord.Equals(CmdLet, StringComparison.OrdinalIgnoreCase);
        }


        public COMMAND_STRUCT ParseCommandLine(string input)
        {
            COMMAND_STRUCT _command = new COMMAND_STRUCT
            {
                CommandLet = CmdLet,
                CommandType = type,
                IsSensitive = IsSensitive,
                Parsing = CommandParsing.OK
            };

            // Input is trimmed without a null check, so a null input would throw here.
            string trimmed = input.Trim();

            // Input that is only the command word gives an OK result with empty lists.
            if (trimmed.Equals(CmdLet, StringComparison.OrdinalIgnoreCase))
                return _command;

            int firstSpace = trimmed.IndexOf(' ');
            // The single word is not compared with CmdLet here, so any input with no space gives
            // the same empty OK result.
            if (firstSpace < 0)
                return _command;

            var tokens = TokenizeArguments(trimmed.Substring(firstSpace + 1).Trim());

            for (int i = 0; i < tokens.Count; i++)
            {
                string tok = tokens[i];

                // Example: "-name foo -v" gives Parameters [name, v] and Args [foo, ""]. Any token
                // starting with "-", such as "-5", counts as an option, not as a value.
                if (tok.StartsWith("-"))
                {
                    string paramName = tok.Substring(1);
                    string? arg = "";

                    // Look ahead for the argument
                    if (i + 1 < tokens.Count && !tokens[i + 1].StartsWith("-"))
                    {
                        arg = tokens[i + 1];
                        i++; // Skip the argument token
                    }

                    _command.Parameters.Add(paramName);
                    _command.Args.Add(arg);
                }
                else
                {
                    // Example with default "path": "a.txt b.txt" adds path twice;
                    // GetArgumentOfParameter then returns only "a.txt".
                    if(string.IsNullOrEmpty(_defaultParam) == false)
                    {
                        _command.Parameters.Add(_defaultParam);
                        _command.Args.Add(tok);
                    }
                    else
                    {
                        // Without a default option, bare values pair with an empty name, so every
                        // later option's value stays at its name's index.
                        _command.Parameters.Add("");
                        _command.Args.Add(tok);
                    }

                }
            }

            return _command;
        }

        private List<string> TokenizeArguments(string input)
        {
            var result = new List<string>();

            // Matches either a span from a double quote up to the next double quote, or a run of
            // non-space characters. Example: "a b" -x 1 gives ["a b", "-x", "1"].
            var regex = new Regex(@"[\""].+?[\""]|[^ ]+");
            foreach (Match match in regex.Matches(input))
            {
                string value = match.Value;

                // Strip surrounding quotes if present, but retain the rest of the spacing.
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                    value = value.Substring(1, value.Length - 2);

                result.Add(value);
            }

            return result;
        }

    }
}
