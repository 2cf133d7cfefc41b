/*
 * CommandLineParameter subtype adding a Value string that starts empty rather than null.
 */
namespace CommonUtils.OsCommandLine
{
    public class CommandLineValue : CommandLineParameter
    {
        public string Value = string.Empty;
    }
}
