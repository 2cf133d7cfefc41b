/*
 * Plain data holder: description, identifier, set flag and parameter strings, no logic.
 */
namespace CommonUtils.OsCommandLine
{
    public class CommandLineParameter
    {
        public string Description;
        public string Id;
        public bool IsSet;
        public string[] Parameters;
    }
}
