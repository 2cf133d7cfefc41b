/*
 * Registers command-line switches (flags) and values (flags followed by one argument) in a single
 * dictionary keyed by id. Each entry is registered under a unique id with a '|'-separated list of
 * aliases. Parse walks the argument array and finds each '-' or '/' token's entry by alias. It
 * marks that entry set and, for values, stores the next token. The query methods look entries up
 * by id and check they are the expected kind before reading them, and Help prints an aligned
 * option list. Add entries before Parse, and run Parse before the queries. The bool and string
 * overloads turn any failing return code into an ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonUtils.OsDebugLog;

namespace CommonUtils.OsCommandLine
{
    /// <summary>
    /// Result codes of the parser's methods; SUCCESS is 0 and the rest follow in order.
    /// PARAM_NOT_SET covers two cases: an unknown alias during parsing, and a registered value that
    /// was not given.
    /// </summary>
    public enum CommandLineParserReturnCode
    {
        SUCCESS = 0,
        ERROR,
        PARAM_ALREADY_EXIST,
        PARAM_NOT_SET,
        PARAM_WRONG_TYPE,
        PARAM_INVALID,
        ID_ALREADY_EXIST,
        ID_EMPTY,
        ID_NOT_EXIST,
        ERROR_PARSING,
        EMPTY
    }

    public interface ICommandLineParser
    {
        CommandLineParserReturnCode AddSwitch(string id, string parameters, string description);
        CommandLineParserReturnCode AddValue(string id, string parameters, string description);
        CommandLineParserReturnCode GetValue(string id, out string value);
        string GetValue(string cmdArgument);
        CommandLineParserReturnCode Help();
        void InitCommandLineParser(string programName, string programDescription, string programVersion);
        CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet);
        bool IsSwitchSet(string cmdArgument);
        CommandLineParserReturnCode IsValueSet(string id, out bool isSet);
        bool IsValueSet(string cmdArgument);
        CommandLineParserReturnCode Parse(string[] cmdLineArgs, bool ignoreUnknownParams = false);
    }


    public class CommandLineParser : ICommandLineParser
    {
        public string ProgramDescription { get; set; } = string.Empty;
        public string ProgramName { get; set; } = string.Empty;
        public string ProgramVersion { get; set; } = string.Empty;

        /// <summary>
        /// A flag token needs its prefix plus at least one character, so a lone '-' or '/' is
        /// skipped like a plain argument.
        /// </summary>
        private const int MIN_ARGUMENT_SIZE = 2;
        /// <summary>
        /// Width of the option column in Help. Alias text longer than this is cut off, and shorter
        /// text is padded with spaces before the tab and description.
        /// </summary>
        private const int PARAMS_PLACEHOLDER_SIZE = 30;
        /// <summary>
        /// Combined with '-' and '/' to form the set of characters that no alias may contain.
        /// </summary>
        private const string WHITESPACE_CHARACTERS = " \t\n\r\f\v";

        /// <summary>
        /// Holds both switches and values keyed by id. Aliases live in each entry's Parameters, so
        /// lookup by alias scans every entry while lookup by id is direct. Nothing in this class
        /// removes entries.
        /// </summary>
        private Dictionary<string, CommandLineParameter> _switchesValues;


        public CommandLineParser()
        {
            Logger.Instance.Log(LogLevel.Verbose, "CommandLineParser()");
            _switchesValues = new Dictionary<string, CommandLineParameter>();
        }

        public CommandLineParserReturnCode AddSwitch(string id, string parameters, string description)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"AddSwitch({id}, {parameters}, {description})");

            CommandLineSwitch commandLineSwitch = new CommandLineSwitch();
            commandLineSwitch.Id = id;
            commandLineSwitch.Description = description;

            // All validation and the insertion happen in AddSwitchValue, so a failing call leaves
            // the parser unchanged.
            CommandLineParserReturnCode rc = AddSwitchValue(parameters, commandLineSwitch);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to add switch, error code: " + rc.ToString());
                return rc;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode AddValue(string id, string parameters, string description)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"AddValue({id}, {parameters}, {description})");

            CommandLineValue commandLineValue = new CommandLineValue();
            commandLineValue.Id = id;
            commandLineValue.Description = description;

            // Takes the same path as AddSwitch. Only the entry type differs, and that type later
            // decides whether Parse consumes a following argument.
            var rc = AddSwitchValue(parameters, commandLineValue);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to add value, error code: " + rc.ToString());
                return rc;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        public CommandLineParserReturnCode GetSwitchDetails(string id, out CommandLineParameter commandLineSwitch)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"GetSwitchDetails({id}, out commandLineSwitch)");
            // On failure the out parameter is a fresh, empty CommandLineParameter rather than
            // null; a value id gives PARAM_WRONG_TYPE here.
            return GetParameterDetails<CommandLineSwitch>(id, out commandLineSwitch);
        }

        public CommandLineParserReturnCode GetValue(string id, out string value)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"GetValue({id}, out value)");

            // Reset first, so every failing return hands back an empty string.
            value = string.Empty;

            bool isSet;
            // Confirms the id exists and is a value, passing ID_NOT_EXIST or PARAM_WRONG_TYPE
            // through, and reports whether Parse saw it.
            var rc = IsValueSet(id, out isSet);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to check if id \"" + id + "\" is set");
                return rc;
            }

            if (isSet)
            {
                CommandLineValue commandLineValue = _switchesValues[id] as CommandLineValue;
                if (commandLineValue == null)
                {
                    Logger.Instance.Log(LogLevel.Error, "Error converting to CommandLineValue");
                    return CommandLineParserReturnCode.ERROR;
                }
                value = commandLineValue.Value;
            }
            else
            {
                Logger.Instance.Log(LogLevel.Error, "\"" + id + "\" is not set");
                // A registered value absent from the command line is reported as PARAM_NOT_SET,
                // with value left empty.
                return CommandLineParserReturnCode.PARAM_NOT_SET;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Convenience form. An unknown id or a switch id throws ArgumentException, and a value not
        /// given returns an empty string. A given value is returned as is, with null folded into
        /// empty. Example: after parsing ["-o", "a.txt"] with alias o, this returns "a.txt".
        /// </summary>
        public string GetValue(string cmdArgument)
        {
            if (IsValueSet(cmdArgument, out var isSet) != CommandLineParserReturnCode.SUCCESS)
            {
                throw new System.ArgumentException($"Failed to check if {cmdArgument} value is set", nameof(cmdArgument));
            }

            if (!isSet)
            {
                return string.Empty;
            }

            if (GetValue(cmdArgument, out var outValue) != CommandLineParserReturnCode.SUCCESS)
            {
                throw new System.ArgumentException($"Failed to get {cmdArgument} value");
            }

            if (!string.IsNullOrEmpty(outValue))
            {
                return outValue;
            }

            return string.Empty;
        }

        public CommandLineParserReturnCode GetValueDetails(string id, out CommandLineParameter commandLineValue)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"GetValueDetails({id}, out commandLineValue)");
            return GetParameterDetails<CommandLineValue>(id, out commandLineValue);
        }

        /// <summary>
        /// Requires name, description, version and at least one entry; if any is missing it returns
        /// EMPTY and prints nothing. The help text goes to the console, not to the logger.
        /// </summary>
        public CommandLineParserReturnCode Help()
        {
            Logger.Instance.Log(LogLevel.Verbose, "Help()");

            StringBuilder help = new StringBuilder();

            if (ProgramName == string.Empty)
            {
                Logger.Instance.Log(LogLevel.Error, "Program name is empty");
                return CommandLineParserReturnCode.EMPTY;
            }

            if (ProgramDescription == string.Empty)
            {
                Logger.Instance.Log(LogLevel.Error, "Program description is empty");
                return CommandLineParserReturnCode.EMPTY;
            }

            if (ProgramVersion == string.Empty)
            {
                Logger.Instance.Log(LogLevel.Error, "Program version is empty");
                return CommandLineParserReturnCode.EMPTY;
            }

            if (_switchesValues.Count == 0)
            {
                Logger.Instance.Log(LogLevel.Error, "No switches/values were configured");
                return CommandLineParserReturnCode.EMPTY;
            }

            help.Append(ProgramName + " " + ProgramVersion + "\n\n");
            help.Append("Description:\n" + ProgramDescription + "\n\n");
            help.Append("Options:\n");

            foreach (var switchValue in _switchesValues)
            {
                var temp = new StringBuilder("  ");
                if (switchValue.Value.Parameters != null)
                {
                    foreach (var parameter in switchValue.Value.Parameters)
                    {
                        temp.Append("-" + parameter + ",");
                    }
                }

                // Drops the trailing comma left by the loop. For example, aliases h and help build
                // "  -h,-help," and become "  -h,-help". A value then gets " <value>" appended.
                temp = new StringBuilder(temp.ToString().Substring(0, temp.Length - 1));
                if (switchValue.Value is CommandLineValue)
                {
                    temp.Append(" <value>");
                }

                // Copies the option text over a 30-space template, padding or truncating it to the
                // column width. For example, "  -h,-help" (10 characters) is followed by 20
                // spaces, then a tab and the description.
                var tempStr = new string(' ', PARAMS_PLACEHOLDER_SIZE);
                var tempArr = tempStr.ToCharArray();
                for (int i = 0; i < temp.Length && i < tempStr.Length; ++i)
                {
                    tempArr[i] = temp[i];
                }

                tempStr = new string(tempArr);
                help.Append(tempStr + "\t" + switchValue.Value.Description + "\n");
            }

            Console.WriteLine(help);
            return CommandLineParserReturnCode.SUCCESS;
        }

        public void InitCommandLineParser(string programName, string programDescription, string programVersion)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"InitCommandLineParser({programName}, {programDescription}, {programVersion})");
            ProgramName = programName;
            ProgramDescription = programDescription;
            ProgramVersion = programVersion;
        }

        public CommandLineParserReturnCode IsSwitchSet(string id, out bool isSet)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"IsSwitchSet({id}, out isSet)");

            var rc = IsParameterSet<CommandLineSwitch>(id, out isSet);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to check if id \"" + id + "\" is set");
                return rc;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Throws ArgumentException for an unknown id or a value id; otherwise returns whether
        /// Parse marked the switch.
        /// </summary>
        public bool IsSwitchSet(string cmdArgument)
        {
            if (IsSwitchSet(cmdArgument, out var isSet) != CommandLineParserReturnCode.SUCCESS)
            {
                throw new System.ArgumentException($"Failed to check if {cmdArgument} switch is set", nameof(cmdArgument));
            }

            return isSet;
        }

        /// <summary>
        /// Same as the switch form, except that here a switch id is the one that throws.
        /// </summary>
        public bool IsValueSet(string cmdArgument)
        {
            if (IsValueSet(cmdArgument, out var isSet) != CommandLineParserReturnCode.SUCCESS)
            {
                throw new System.ArgumentException($"Failed to check if {cmdArgument} value is set", nameof(cmdArgument));
            }
            return isSet;
        }

        public CommandLineParserReturnCode IsValueSet(string id, out bool isSet)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"IsValueSet({id}, out isSet)");

            var rc = IsParameterSet<CommandLineValue>(id, out isSet);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to check if id \"" + id + "\" is set");
                return rc;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Nothing here clears IsSet or Value, so marks accumulate across calls. On an early error
        /// return, entries matched before the error stay set.
        /// </summary>
        public CommandLineParserReturnCode Parse(string[] cmdLineArgs, bool ignoreUnknownParams = false)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"Parse({string.Join(", ", cmdLineArgs)})");

            int i = 0, argc = cmdLineArgs.Length;
            while (i < argc)
            {
                string arg = cmdLineArgs[i];
                // Tokens without a '-' or '/' prefix, or too short, are positional and skipped;
                // they are never matched, even right after a switch.
                if (arg.Length < MIN_ARGUMENT_SIZE ||
                    (arg[0] != '/' && arg[0] != '-'))
                {
                    ++i;
                    continue;
                }

                // Only one prefix character is stripped, so "--help" looks up "-help". No alias
                // can equal that, because ParseParameters rejects '-' inside aliases.
                arg = arg.Substring(1);
                // Aliases match exactly and case-sensitively.
                CommandLineParserReturnCode rc = FindCommandLineParameter(arg, out var commandLineParameter);
                if (rc != CommandLineParserReturnCode.SUCCESS)
                {
                    // Unknown aliases are skipped only when ignoreUnknownParams is true; otherwise
                    // parsing stops with PARAM_NOT_SET.
                    if (rc == CommandLineParserReturnCode.PARAM_NOT_SET && ignoreUnknownParams)
                    {
                        ++i;
                    }
                    else
                    {
                        Logger.Instance.Log(LogLevel.Error, $"Failed to find parameter \"{arg}\"");
                        return rc;
                    }
                }
                else
                {
                    if (commandLineParameter == null)
                    {
                        Logger.Instance.Log(LogLevel.Error, "commandLineParameter is null");
                        return CommandLineParserReturnCode.ERROR;
                    }

                    // Marked before the argument check below, so a value that returns
                    // ERROR_PARSING already reads as set.
                    commandLineParameter.IsSet = true;

                    if (commandLineParameter is CommandLineValue)
                    {
                        // The argument must exist, be non-empty and not start with '-' or '/'. For
                        // example, ["-o", "out.txt"] stores "out.txt" and advances by 2, while
                        // ["-o", "-5"] or a trailing "-o" returns ERROR_PARSING. When a value
                        // repeats, the last argument wins.
                        if (i + 1 < argc && cmdLineArgs[i + 1].Length > 0 && cmdLineArgs[i + 1][0] != '-' && cmdLineArgs[i + 1][0] != '/')
                        {
                            var commandLineValue = commandLineParameter as CommandLineValue;
                            if (commandLineValue == null)
                            {
                                Logger.Instance.Log(LogLevel.Error, "Failed to convert to CommandLineValue");
                                return CommandLineParserReturnCode.ERROR;
                            }

                            commandLineValue.Value = cmdLineArgs[i + 1];
                            i += 2;
                        }
                        else
                        {
                            Logger.Instance.Log(LogLevel.Error, $"There is no value for parameter: \"{arg}\"");
                            return CommandLineParserReturnCode.ERROR_PARSING;
                        }
                    }
                    else
                    {
                        ++i;
                    }
                }
            }

            return CommandLineParserReturnCode.SUCCESS;
        }

        private CommandLineParserReturnCode AddSwitchValue(string parametersStr, CommandLineParameter commandLineParameter)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"{nameof(AddSwitchValue)}({parametersStr}, {commandLineParameter})");

            // Checks run in this order, and the entry is added only after all of them pass: empty
            // id, duplicate id, alias syntax, then aliases already used by another entry.
            if (string.IsNullOrEmpty(commandLineParameter.Id))
            {
                Logger.Instance.Log(LogLevel.Error, "id cannot be empty");
                return CommandLineParserReturnCode.ID_EMPTY;
            }

            if (_switchesValues.ContainsKey(commandLineParameter.Id))
            {
                Logger.Instance.Log(LogLevel.Error, $"Id \"{commandLineParameter.Id}\" already exist");
                return CommandLineParserReturnCode.ID_ALREADY_EXIST;
            }

            var rc = ParseParameters(parametersStr, out commandLineParameter.Parameters);
            if (rc != CommandLineParserReturnCode.SUCCESS)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to parse parameters, error code: " + rc.ToString());
                return rc;
            }

            foreach (var parameter in commandLineParameter.Parameters)
            {
                // Rejecting shared aliases means at most one entry can match in
                // FindCommandLineParameter.
                if (FindCommandLineParameter(parameter, out var _) == CommandLineParserReturnCode.SUCCESS)
                {
                    Logger.Instance.Log(LogLevel.Error, $"Parameter \"{parameter}\" already exist");
                    return CommandLineParserReturnCode.PARAM_ALREADY_EXIST;
                }
            }

            _switchesValues.Add(commandLineParameter.Id, commandLineParameter);

            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Scans all entries linearly and returns the first whose alias list contains the name, or
        /// PARAM_NOT_SET when none does.
        /// </summary>
        private CommandLineParserReturnCode FindCommandLineParameter(string parameter, out CommandLineParameter commandLineParameter)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"FindCommandLineParameter({parameter}, out commandLineParameter)");

            commandLineParameter = null;
            foreach (var entry in _switchesValues)
            {
                if (entry.Value.Parameters != null && entry.Value.Parameters.Contains(parameter))
                {
                    commandLineParameter = entry.Value;
                    return CommandLineParserReturnCode.SUCCESS;
                }
            }
            return CommandLineParserReturnCode.PARAM_NOT_SET;
        }

        /// <summary>
        /// In this class T is CommandLineSwitch or CommandLineValue, which tells the two kinds
        /// apart. On failure the out value is a new, empty parameter.
        /// </summary>
        private CommandLineParserReturnCode GetParameterDetails<T>(string id, out CommandLineParameter commandLineParameter)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"GetParameterDetails({id}, out commandLineParameter)");

            commandLineParameter = new CommandLineParameter();

            if (_switchesValues.ContainsKey(id))
            {
                var commandLineValue = _switchesValues[id];
                if (commandLineValue is T)
                {
                    commandLineParameter = commandLineValue;
                }
                else
                {
                    Logger.Instance.Log(LogLevel.Error, "Parameter is of wrong type");
                    return CommandLineParserReturnCode.PARAM_WRONG_TYPE;
                }
            }
            else
            {
                Logger.Instance.Log(LogLevel.Error, "ID \"" + id + "\" doesn't exist");
                return CommandLineParserReturnCode.ID_NOT_EXIST;
            }
            return CommandLineParserReturnCode.SUCCESS;
        }

        /// <summary>
        /// Applies the same id and type checks as GetParameterDetails. isSet stays false on any
        /// failure and otherwise reflects what Parse recorded.
        /// </summary>
        private CommandLineParserReturnCode IsParameterSet<T>(string id, out bool isSet)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"IsParameterSet({id}, out isSet)");

            isSet = false;

            if (_switchesValues.ContainsKey(id) == false)
            {
                Logger.Instance.Log(LogLevel.Error, "Failed to find \"" + id + "\" in m_switchesValues");
                return CommandLineParserReturnCode.ID_NOT_EXIST;
            }

            if ((_switchesValues[id] is T) == false)
            {
                Logger.Instance.Log(LogLevel.Error, "Parameter is of wrong type");
                return CommandLineParserReturnCode.PARAM_WRONG_TYPE;
            }

            isSet = _switchesValues[id].IsSet;

            return CommandLineParserReturnCode.SUCCESS;
        }

        private CommandLineParserReturnCode ParseParameters(string parametersStr, out string[] parameters)
        {
            Logger.Instance.Log(LogLevel.Verbose, $"ParseParameters({parametersStr}, out parameters)");

            // Splits on '|' and trims each alias; for example, " h | help " gives "h" and "help".
            // An empty string or a leading '|' leaves the first entry empty and fails with
            // ERROR_PARSING.
            parameters = parametersStr.Split('|');

            int size = parameters.Length;
            if (size == 0 || parameters[0] == string.Empty)
            {
                Logger.Instance.Log(LogLevel.Error, $"Failed to get parameters from \"{parametersStr}\"");
                return CommandLineParserReturnCode.ERROR_PARSING;
            }

            for (int i = 0; i < size; ++i)
            {
                parameters[i] = parameters[i].Trim();

                string characters = $"-/{WHITESPACE_CHARACTERS}";

                // After trimming, any '-', '/' or whitespace inside an alias fails, so "dry run"
                // or "-h" is rejected.
                if (parameters[i].IndexOfAny(characters.ToCharArray()) != -1)
                {
                    Logger.Instance.Log(LogLevel.Error, $"parameter \"{parameters[i]}\" contains space");
                    return CommandLineParserReturnCode.ERROR_PARSING;
                }
            }
            return CommandLineParserReturnCode.SUCCESS;
        }
    }
}
