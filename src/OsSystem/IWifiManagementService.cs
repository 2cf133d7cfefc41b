/*
 * Declares lookups of the Wi-Fi device's GUID, id, index, MAC bytes, description and driver .sys
 * path, plus enabling and disabling it with a retry count and delay.
 */
using System;

namespace CommonUtils.OsSystem
{
    public interface IWifiManagementService
    {
        Guid FindWifiDeviceGuid();
        string FindWifiDeviceId();
        int FindWifiDeviceIndex();
        byte[] FindWifiDeviceMacAddress();
        string GetWiFiDriverSysFilePath();
        string FindWifiDeviceDescription();
        void EnableWiFi(int numOfAttempts = 3, int delayBetweenAttempts = 2);
        void DisableWiFi(int numOfAttempts = 3, int delayBetweenAttempts = 2);
    }
}
