using System.Text.RegularExpressions;

namespace CommonUtils.Utils
{
    public static class StringUtils
    {
        // PowerShell ends a single-quoted string at any of these quote characters.
        private const string SINGLE_QUOTE_CHARACTERS = "['\u2018\u2019\u201A\u201B]";

        /// <summary>
        /// Doubles every single quote so that the value stays one literal inside a PowerShell
        /// single-quoted string. Example: O'Brien becomes O''Brien.
        /// </summary>
        public static string EscapeSingleQuotedString(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return Regex.Replace(value, SINGLE_QUOTE_CHARACTERS, "$0$0");
        }
    }
}
