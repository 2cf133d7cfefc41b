/*
 * P/Invoke into cfgmgr32 for device instance IDs: CM_Get_Device_ID_List_Size gives a length in
 * characters, a char array of that length is filled by CM_Get_Device_ID_List, and both return
 * CR_SUCCESS on success.
 */
using System.Runtime.InteropServices;

namespace CommonUtils.Win32Api
{
    public static class Win32NativeApi
    {
        public const int CR_SUCCESS = 0x00000000;

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_Device_ID_List_Size(ref int pulLen, string pszFilter, uint ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_Device_ID_List(string pszFilter, [Out] char[] buffer, int bufferLen, uint ulFlags);
    }
}
