/*
 * Win32 RAWINPUTHEADER; its IntPtr fields make its size differ between 32-bit and 64-bit
 * processes.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonUtils.Win32Api.Structs
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }
}
