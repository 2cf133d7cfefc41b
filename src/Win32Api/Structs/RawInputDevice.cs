/*
 * Each element registers one usage page and usage for raw input; the enums' backing types keep the
 * native field widths and layout.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonUtils.Win32Api.Structs
{
    /// <summary>
    /// Win32 RAWINPUTDEVICE.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RawInputDevice
    {
        public HIDUsagePage UsagePage;
        public HIDUsage Usage;
        public RawInputDeviceFlags Flags;
        public IntPtr WindowHandle;
    }
}
