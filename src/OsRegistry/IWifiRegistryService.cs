/*
 * Declares reading, writing and deleting registry values for a Wi-Fi device chosen by index,
 * optionally under a subkey. Setters accept uint, ulong or string values, the string form
 * optionally with an explicit RegistryValueKind, and report success as bool.
 */
using Microsoft.Win32;

namespace CommonUtils.OsRegistry
{
    public interface IWifiRegistryService
    {
        bool SetRegKey(int wifiDeviceIndex, string regKeyName, uint regKeyValue, string subKey = null);
        bool SetRegKey(int wifiDeviceIndex, string regKeyName, string regKeyValue, string subKey = null);
        bool SetRegKey(int wifiDeviceIndex, string regKeyName, string regKeyValue, RegistryValueKind registryValueKind,
            string subKey = null);
        bool SetRegKey(int wifiDeviceIndex, string regKeyName, ulong regKeyValue, string subKey = null);
        object GetRegKey(int wifiDeviceIndex, string regKeyName, string subKey = null);
        void DeleteRegKey(int wifiDeviceIndex, string regKeyName, string subKey = null);
    }
}
