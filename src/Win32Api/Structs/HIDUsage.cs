namespace CommonUtils.Win32Api.Structs
{
    /// <summary>
    /// Usages of the generic desktop usage page.
    /// </summary>
    public enum HIDUsage : ushort
    {
        Mouse = 0x02,
        Keyboard = 0x06
    }
}
