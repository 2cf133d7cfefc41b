/*
 * Queries for PnP devices and INF files: reads single INF fields by path, runs pnputil and detects
 * its output language from a banner line, and finds published INF names and device instances.
 */
namespace CommonUtils.OsSystem.PnP
{
    public interface IPnPDevice
    {
        PnPUtilLanguage? DetectPnPUtilLanguage(string bannerLine);
        bool IsPnPDeviceExists(string pnpDevice, bool presentDevices);
        int RunPnPUtil(string args, out string result);
        string GetPublishedInfName(string infPath);
        string GetPublishedInfName(string classGuid, string sha384Hash);
        string GetPnPDeviceInstance(string classGuid, string publishedInfName);
        string GetCatalogFileFromINF(string path);
        string GetClassGuidFromINF(string path);
        string GetExtensionIDFromINF(string path);
        string GetVersionFromINF(string path);
    }
}
