/*
 * Check CommandLineParser's return codes for registering options with aliases separated by |,
 * parsing arguments with - or / prefixes, reading switches and values back, and printing help.
 * Each test builds a fresh parser through NewParser, so no parse state carries over between cases.
 * Queries come in pairs: the out overloads report a return code, while the plain overloads return
 * the result directly and throw ArgumentException for an unknown id or a wrong type.
 */
using System;
using System.IO;
using CommonUtils.OsCommandLine;
using Xunit;
using RC = CommonUtils.OsCommandLine.CommandLineParserReturnCode;

namespace CommonUtils.Tests
{
    public class CommandLineParserTests
    {
        /// <summary>
        /// Registers the switch help with aliases h and ?, and the value inf with aliases inf and
        /// i; each Add returns SUCCESS here.
        /// </summary>
        private static CommandLineParser NewParser()
        {
            var parser = new CommandLineParser();
            Assert.Equal(RC.SUCCESS, parser.AddSwitch("help", "h|?", "Shows help"));
            Assert.Equal(RC.SUCCESS, parser.AddValue("inf", "inf|i", "INF path"));
            return parser;
        }

        [Fact]
        public void Parse_SetsSwitchesAndValues()
        {
            var parser = NewParser();
            // Both prefixes work, the alias i sets inf, and a leading token without a prefix
            // doesn't make parsing fail.
            Assert.Equal(RC.SUCCESS, parser.Parse(new[] { "ignored", "/i", "a.inf", "-h" }));
            Assert.True(parser.IsSwitchSet("help"));
            Assert.Equal("a.inf", parser.GetValue("inf"));
            // The out overload returns the code and the value separately.
            Assert.Equal(RC.SUCCESS, parser.GetValue("inf", out var value));
            Assert.Equal("a.inf", value);
        }

        [Fact]
        public void UnsetValue_ReadsEmptyOrNotSet()
        {
            var parser = NewParser();
            // An empty argument list is still a successful parse.
            Assert.Equal(RC.SUCCESS, parser.Parse(new string[0]));
            Assert.False(parser.IsValueSet("inf"));
            // The plain getter gives an empty string for an unset value, while the out overload
            // reports PARAM_NOT_SET.
            Assert.Equal(string.Empty, parser.GetValue("inf"));
            Assert.Equal(RC.PARAM_NOT_SET, parser.GetValue("inf", out _));
        }

        [Fact]
        public void Add_RejectsBadDefinitions()
        {
            var parser = NewParser();
            // The id help is already taken, even with a new alias.
            Assert.Equal(RC.ID_ALREADY_EXIST, parser.AddSwitch("help", "x", ""));
            Assert.Equal(RC.ID_EMPTY, parser.AddValue("", "y", ""));
            // Fails as a whole because i already belongs to inf, though z is new.
            Assert.Equal(RC.PARAM_ALREADY_EXIST, parser.AddSwitch("other", "z|i", ""));
            // Aliases containing a space, starting with a dash, or left empty are rejected as
            // ERROR_PARSING.
            Assert.Equal(RC.ERROR_PARSING, parser.AddSwitch("spaced", "a b", ""));
            Assert.Equal(RC.ERROR_PARSING, parser.AddSwitch("dashed", "-a", ""));
            Assert.Equal(RC.ERROR_PARSING, parser.AddSwitch("empty", "", ""));
        }

        [Fact]
        public void Parse_ReportsUnknownAndMissingValues()
        {
            // An unknown option gives PARAM_NOT_SET; passing true as the second argument makes
            // Parse skip unknown options.
            Assert.Equal(RC.PARAM_NOT_SET, NewParser().Parse(new[] { "-unknown" }));
            Assert.Equal(RC.SUCCESS, NewParser().Parse(new[] { "-unknown", "-h" }, true));
            // A value option fails when it is the last argument, when another option follows it,
            // or when its value is empty.
            Assert.Equal(RC.ERROR_PARSING, NewParser().Parse(new[] { "-inf" }));
            Assert.Equal(RC.ERROR_PARSING, NewParser().Parse(new[] { "-inf", "-h" }));
            Assert.Equal(RC.ERROR_PARSING, NewParser().Parse(new[] { "-inf", "" }));
        }

        [Fact]
        public void Queries_ReportWrongTypeAndUnknownIds()
        {
            var parser = NewParser();
            // Asking for a value as a switch, or a switch as a value, gives PARAM_WRONG_TYPE; an
            // unknown id gives ID_NOT_EXIST.
            Assert.Equal(RC.PARAM_WRONG_TYPE, parser.IsSwitchSet("inf", out _));
            Assert.Equal(RC.PARAM_WRONG_TYPE, parser.IsValueSet("help", out _));
            Assert.Equal(RC.ID_NOT_EXIST, parser.IsSwitchSet("nothing", out _));
            Assert.Equal(RC.PARAM_WRONG_TYPE, parser.GetValueDetails("help", out _));
            Assert.Equal(RC.ID_NOT_EXIST, parser.GetSwitchDetails("nothing", out _));
            // The plain overloads throw instead of returning those codes.
            Assert.Throws<ArgumentException>(() => parser.IsSwitchSet("nothing"));
            Assert.Throws<ArgumentException>(() => parser.GetValue("help"));
        }

        [Fact]
        public void Help_NeedsProgramInfoAndOptions()
        {
            var parser = new CommandLineParser();
            parser.InitCommandLineParser("tool", "does things", "1.0");
            // Help returns EMPTY while no option is registered.
            Assert.Equal(RC.EMPTY, parser.Help());
            parser.AddValue("inf", "inf|i", "INF path");

            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured for the check and restored in finally, so later output is
            // not lost even if an assertion fails.
            Console.SetOut(output);
            try
            {
                Assert.Equal(RC.SUCCESS, parser.Help());
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("tool 1.0", output.ToString());
            // Help lists every alias with the prefix, joined by commas, then <value> for value
            // options, and then the description.
            Assert.Contains("-inf,-i <value>", output.ToString());
            Assert.Contains("INF path", output.ToString());

            // An empty program description makes Help return EMPTY again, even with options
            // registered.
            parser.InitCommandLineParser("tool", "", "1.0");
            Assert.Equal(RC.EMPTY, parser.Help());
        }
    }
}
