/*
 * Subtype adding nothing to CommandLineParameter, so instances differ only by type.
 */
namespace CommonUtils.OsCommandLine
{
    public class CommandLineSwitch : CommandLineParameter
    {
    }
}
