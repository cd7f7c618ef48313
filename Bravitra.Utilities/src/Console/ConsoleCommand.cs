/*
 * Turns a typed command line into a COMMAND_STRUCT of name/value pairs for one registered command.
 * IsThisCommandLet is a quick prefix test for choosing which command handles a line.
 * ParseCommandLine and ParseCommandString both run InternalParse. That method substitutes {NAME}
 * placeholders, splits the line on whitespace outside double quotes, checks the first token
 * against CmdLet, and pairs each dash-prefixed token with the next value token. Leftover text goes
 * into the default parameter, or into "_" entries when there is none. The struct's lookup methods
 * assume Parameters[i] and Args[i] stay index-aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bravitra.Utilities.Console
{
    /// <summary>
    /// Parameters and Args are parallel lists: Args[i] is the value of Parameters[i]. Copying the
    /// struct copies only the list references, so every copy shares the same lists.
    /// </summary>
    public struct COMMAND_STRUCT
    {
        public CommandParsing Parsing;
        public string CommandLet;
        public List<string> Args;
        public List<string> Parameters;
        public COMMAND_TYPE CommandType;
        /// <summary>
        /// Parsing starts as PARSING_ERROR, so a struct not produced by a successful parse reports
        /// failure. InternalParse's object initializer runs this constructor first, which gives it
        /// the two empty lists.
        /// </summary>
        public COMMAND_STRUCT()
        {
            Parsing = CommandParsing.PARSING_ERROR;
            CommandLet = "";
            Parameters = new();
            Args = new();
            CommandType = COMMAND_TYPE.CONSOLE;
        }

        /// <summary>
        /// Retrieves the argument corresponding the parameter name.
        /// If the same parameter appears multiple times, the first value is returned.
        /// </summary>
        public string GetArgumentOfParameter(string parameterName)
        {
            // Returns "" for a null or empty name, for an absent name, and for a name with no
            // paired value alike.
            if (string.IsNullOrEmpty(parameterName))
                return "";

            for (int i = 0; i < Parameters.Count; i++)
            {
                // Matching ignores case and the first match wins. With Parameters ["user","USER"]
                // and Args ["a","b"], asking for "User" gives "a".
                if (Parameters[i].Equals(parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    if (i < Args.Count)
                        return Args[i];
                    return "";
                }
            }
            return "";
        }

        /// <summary>
        /// Adds or updates a parameter with a specific value.
        /// </summary>
        public void SetParameter(string name, string value)
        {
            // A null or empty name is ignored without error.
            if (string.IsNullOrEmpty(name)) return;

            // Search for existing parameter
            for (int i = 0; i < Parameters.Count; i++)
            {
                // Only the first matching entry is updated, which is the same one
                // GetArgumentOfParameter reads.
                if (Parameters[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // When Args is shorter than Parameters, the value is appended at the end of
                    // Args, which is index i only if Args holds exactly i items.
                    if (i < Args.Count)
                        Args[i] = value;
                    else
                        Args.Add(value);

                    return;
                }
            }

            // Add new value if missing
            Parameters.Add(name);
            // Name and value are appended together so the two lists stay the same length.
            Args.Add(value);
        }

    }


    /// <summary>
    /// One command definition: its command word, type, help texts and an optional default parameter
    /// name that collects loose text during parsing.
    /// </summary>
    public class ConsoleCommand
    {
        public string CmdLet { get; set; }

        public string HelpHeader { get; set; }
        public string HelpExtended { get; set; }
        public COMMAND_TYPE type { get; set; }

        private readonly List<string> args = new();
        private readonly List<string> parameters = new();

        // Ett parameternamn (utan bindestreck). Om angiven samlas odefinierad text i den.
        private string default_param = "";

        // Matchar parameternamn
        private static readonly Regex ParamPattern =
            new Regex(@"^\-{1,2}[A-Za-z_][A-Za-z0-9_\-]*$", RegexOptions.Compiled);
        
        /// <summary>
        /// The lists passed in are copied, so later changes to the caller's lists do not reach this
        /// command.
        /// </summary>
        public ConsoleCommand(string CmdLet,
                        COMMAND_TYPE type = COMMAND_TYPE.CONSOLE,
                        string help = "",
                        string help_extended = "",
                        List<string>? args = null,
                        List<string>? parameters = null,
                        string? default_param = ""
               )
        {
            this.CmdLet = CmdLet;
            this.type = type;
            this.HelpHeader = help;
            this.HelpExtended = help_extended;
            if (args != null) this.args.AddRange(args);
            if (parameters != null) this.parameters.AddRange(parameters);
            // A null default_param keeps "", which turns off default-parameter collection.
            if (default_param != null)this.default_param = default_param;
        }

        /// <summary>
        /// Makes new lists so the copy can be changed without touching the original.
        /// </summary>
        public ConsoleCommand(ConsoleCommand other)
        {
            CmdLet = other.CmdLet;
            type = other.type;
            HelpHeader = other.HelpHeader;
            HelpExtended = other.HelpExtended;
            args = new List<string>(other.args);
            parameters = new List<string>(other.parameters);
            default_param = other.default_param;
        }

        /// <summary>
        /// Leading whitespace is skipped and a whole word is required. With CmdLet "get", the input
        /// "  GET x" gives true and "getx" gives false.
        /// </summary>
        public bool IsThisCommandLet(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            string trimmed = input.TrimStart();
            if (!trimmed.StartsWith(CmdLet, StringComparison.OrdinalIgnoreCase)) return false;
            // Kräver att nästa tecken (efter CmdLet) är whitespace eller slutet
            if (trimmed.Length == CmdLet.Length) return true;
            return char.IsWhiteSpace(trimmed[CmdLet.Length]);
        }

        // --------------------------
        // Parsing
        // --------------------------
        public COMMAND_STRUCT ParseCommandLine(string input, Func<string, string>? placeholderResolver = null)
        {
            return InternalParse(input, placeholderResolver);
        }

        /// <summary>
        /// Same behaviour as ParseCommandLine.
        /// </summary>
        public COMMAND_STRUCT ParseCommandString(string input, Func<string, string>? placeholderResolver = null)
        {
            return InternalParse(input, placeholderResolver);
        }

        /// <summary>
        /// Example with CmdLet "login", default_param "user" and input login -p "my pass" bob smith
        /// --verbose. The result has Parameters [p, verbose, user] and Args ["my pass", "true",
        /// "bob smith"].
        /// </summary>
        private COMMAND_STRUCT InternalParse(string input, Func<string, string>? placeholderResolver)
        {
            // Even failed results carry CmdLet and CommandType; only Parsing marks the failure.
            var result = new COMMAND_STRUCT
            {
                CommandLet = this.CmdLet,
                CommandType = this.type,
                Parsing = CommandParsing.OK
            };

            // Null, empty or whitespace-only input is an error.
            if (string.IsNullOrWhiteSpace(input))
            {
                result.Parsing = CommandParsing.PARSING_ERROR;
                return result;
            }

            // Preprocess placeholders (K="{USER}") innan tokenisering
            if (placeholderResolver != null)
                input = ReplacePlaceholdersInRaw(input, placeholderResolver);

            // Placeholders were replaced before this step, so a resolved value holding spaces or
            // quotes is split as if it had been typed. Each value is passed to the resolver again
            // later, so a resolved text containing {NAME} is expanded a second time.
            var tokens = TokenizeWithQuotes(input);
            // An input made only of quotes, such as "", yields zero tokens.
            if (tokens.Count == 0)
            {
                result.Parsing = CommandParsing.PARSING_ERROR;
                return result;
            }

            // Första token ska matcha command let
            if (!tokens[0].Text.Equals(CmdLet, StringComparison.OrdinalIgnoreCase))
            {
                // Unlike IsThisCommandLet, the whole first token must equal CmdLet, ignoring case.
                // A quoted "login" also matches because its quote marks are already gone.
                result.Parsing = CommandParsing.PARSING_ERROR;
                return result;
            }

            // Förberedelse för default-param
            var defaultParamValueBuilder = new StringBuilder();
            // If the default parameter is given by name, the loose text collected in the builder
            // is dropped instead of being added.
            bool defaultParamConsumed = false;

            // Starts at 1 to skip the command word.
            int i = 1;
            while (i < tokens.Count)
            {
                var tok = tokens[i];

                if (IsParameterToken(tok))
                {
                    // "-u" and "--u" produce the same name.
                    string paramName = TrimLeadingDashes(tok.Text);
                    // A flag with no following value becomes "true".
                    string value = "true";

                    // Om nästa token finns och inte är en parameter: tolka som argument
                    if (i + 1 < tokens.Count)
                    {
                        var next = tokens[i + 1];
                        // Quoted tokens and text such as "-5" are not parameter tokens, so -n -5
                        // gives n the value "-5".
                        if (!IsParameterToken(next))
                        {
                            value = Unquote(next.Text, next.Quoted);
                            i++; // hoppa extra token
                        }
                    }

                    // Placeholders i värdet
                    if (placeholderResolver != null)
                        value = ReplacePlaceholders(value, placeholderResolver);

                    // Repeated parameters are all kept in order; lookups return the first one.
                    result.Parameters.Add(paramName);
                    result.Args.Add(value);

                    // Parameter names always contain a letter or underscore, so an empty
                    // default_param never matches here.
                    if (default_param.Equals(paramName, StringComparison.OrdinalIgnoreCase))
                        defaultParamConsumed = true; // säkerställer att vi inte lägger till default senare
                }
                else
                {
                    // Icke-parameter: lägg till till default-param om definierad
                    string val = Unquote(tok.Text, tok.Quoted);
                    if (placeholderResolver != null)
                        val = ReplacePlaceholders(val, placeholderResolver);

                    if (!string.IsNullOrEmpty(default_param))
                    {
                        // Pieces are joined with single spaces, so a   "b c" collects as "a b c".
                        if (defaultParamValueBuilder.Length > 0)
                            defaultParamValueBuilder.Append(' ');
                        defaultParamValueBuilder.Append(val);
                    }
                    else
                    {
                        // Ingen default param definierad -> spara som "positionell" parameter med namn "_"
                        result.Parameters.Add("_");
                        // Each loose token gets its own "_" entry, and GetArgumentOfParameter("_")
                        // returns only the first.
                        result.Args.Add(val);
                    }
                }

                i++;
            }

            // Lägg till default parameter sist om definierad och ej angiven explicit
            if (!string.IsNullOrEmpty(default_param) && !defaultParamConsumed)
            {
                string value = defaultParamValueBuilder.ToString();
                // With no loose text the default parameter gets "true", so it is always present
                // when defined and not given by name.
                if (string.IsNullOrEmpty(value))
                    value = "true";
                result.Parameters.Add(default_param);
                result.Args.Add(value);
            }

            return result;
        }

        private static bool IsParameterToken(in Token t)
        {
            // Quoting forces a value, so "--x" in quotes is text, not a parameter.
            if (t.Quoted) return false;
            // Allows one or two dashes followed by a name starting with a letter or underscore.
            // "---x" fails and becomes loose text.
            if (!ParamPattern.IsMatch(t.Text)) return false;
            // Säkerställ att vi inte fångar enbart "--"
            if (t.Text.All(c => c == '-')) return false;
            return true;
        }

        private static string TrimLeadingDashes(string s)
        {
            int idx = 0;
            while (idx < s.Length && s[idx] == '-') idx++;
            // Strips every leading dash; callers pass only tokens with one or two.
            return s[idx..];
        }

        /// <summary>
        /// Only quoted tokens are unescaped. The tokenizer keeps the backslash of an escaped quote,
        /// so "a\"b" arrives as a\"b and leaves as a"b.
        /// </summary>
        private static string Unquote(string s, bool wasQuoted)
        {
            if (!wasQuoted) return s;
            // Här antar vi att tokenizer har tagit bort citattecken och endast markerat Quoted=true.
            return s.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Token text with its quote marks removed, plus whether the token began inside quotes.
        /// </summary>
        private readonly struct Token
        {
            public string Text { get; }
            public bool Quoted { get; }
            public Token(string text, bool quoted)
            {
                Text = text;
                Quoted = quoted;
            }
            public override string ToString() => Text;
        }

        /// <summary>
        /// Quote marks switch quoting on or off and are dropped. Whitespace ends a token only
        /// outside quotes, so a"b c"d becomes one token, ab cd, not marked quoted because it began
        /// outside quotes.
        /// </summary>
        private static List<Token> TokenizeWithQuotes(string input)
        {
            var tokens = new List<Token>();
            if (string.IsNullOrEmpty(input)) return tokens;

            var sb = new StringBuilder();
            bool inQuotes = false;
            bool currentTokenQuoted = false;

            void Flush()
            {
                // An empty builder yields no token; the quoted flag is reset for each new token.
                if (sb.Length > 0)
                {
                    tokens.Add(new Token(sb.ToString(), currentTokenQuoted));
                    sb.Clear();
                    currentTokenQuoted = false;
                }
            }

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                // A quote right after a backslash is kept as text and does not switch quoting,
                // even outside quotes.
                if (c == '\"')
                {
                    // escape? (\" inne i quotes)
                    if (i > 0 && input[i - 1] == '\\')
                    {
                        sb.Append(c); // behåll citattecknet i texten
                        continue;
                    }
                    // Toggle
                    inQuotes = !inQuotes;
                    // An opening quote at the start of a token marks that token quoted.
                    if (inQuotes && sb.Length == 0)
                        currentTokenQuoted = true;
                    continue;
                }

                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    Flush();
                    continue;
                }

                // Ny token som börjar inne i citat markeras som citerad
                if (sb.Length == 0 && inQuotes)
                    currentTokenQuoted = true;

                sb.Append(c);
            }

            // An unclosed quote just runs to the end of the input and still produces a token.
            Flush();
            return tokens;
        }

        /// <summary>
        /// Matches {NAME} where NAME starts with a letter or underscore. "Hi {USER}" with a
        /// resolver returning "ann" gives "Hi ann", while "{1x}" is left unchanged.
        /// </summary>
        private static string ReplacePlaceholders(string value, Func<string, string>? resolver)
        {
            if (string.IsNullOrEmpty(value)) return value;
            // {NAME}
            return Regex.Replace(value, @"\{([A-Za-z_]\w*)\}", m =>
            {
                string key = m.Groups[1].Value;
                try
                {
                    // A null result or an exception from the resolver replaces the placeholder
                    // with "".
                    return resolver!(key) ?? "";
                }
                catch
                {
                    return "";
                }
            });
        }

        // Placeholders i rå inputsträng innan tokenisering (t.ex. K={USER})
        private static string ReplacePlaceholdersInRaw(string line, Func<string, string>? resolver)
            => ReplacePlaceholders(line, resolver);
    }
}
