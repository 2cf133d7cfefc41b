/*
 * Registration flags; InputSink delivers input even while the target window lacks focus.
 */
using System;

namespace CommonUtils.Win32Api.Structs
{
    [Flags]
    public enum RawInputDeviceFlags : uint
    {
        Remove = 0x00000001,
        InputSink = 0x00000100
    }
}
