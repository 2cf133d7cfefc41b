/*
 * Generic desktop usage page, which the HIDUsage mouse and keyboard values belong to.
 */
namespace CommonUtils.Win32Api.Structs
{
    public enum HIDUsagePage : ushort
    {
        Generic = 0x01
    }
}
