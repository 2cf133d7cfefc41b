/*
 * Values of RAWINPUTHEADER.dwType, telling which member of the data union is filled.
 */
namespace CommonUtils.Win32Api.Structs
{
    public enum RawInputType : uint
    {
        Mouse = 0,
        Keyboard = 1,
        HID = 2
    }
}
