/*
 * Window message number that carries raw input to a registered window.
 */
namespace CommonUtils.Win32Api.Structs
{
    public enum RawInputMessage
    {
        Input = 0x00FF
    }
}
