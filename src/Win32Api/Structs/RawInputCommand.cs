/*
 * The command GetRawInputData takes to return the input data itself.
 */
namespace CommonUtils.Win32Api.Structs
{
    public enum RawInputCommand : uint
    {
        Input = 0x10000003
    }
}
