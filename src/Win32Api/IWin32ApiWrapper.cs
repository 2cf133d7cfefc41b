using System;
using CommonUtils.Win32Api.Structs;

namespace CommonUtils.Win32Api
{
    /// <summary>
    /// Win32 raw input calls; the caller of WpfWindowWrapperProvider hands in its implementation.
    /// </summary>
    public interface IWin32ApiWrapper
    {
        bool RegisterRawInputDevices(RawInputDevice[] rawInputDevices, int numDevices);

        int GetRawInputData(IntPtr hRawInput, RawInputCommand command, out RAWINPUT data, ref int size, int headerSize);
    }
}
