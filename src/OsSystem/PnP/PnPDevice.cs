/*
 * Looks up Windows Plug and Play device IDs, reads keys from INF driver files, and runs
 * pnputil.exe on behalf of the installer code. PnPDevice asks the Configuration Manager API for
 * the device ID list and caches it for IsPnPDeviceExists. Work that depends on pnputil's output
 * format goes to a PnPUtilExecutor, which is picked once by OS version when the object is built.
 * That executor calls back into RunPnPUtil. The INF readers scan every line of the file, so the
 * last matching key in a file decides the result.
 */
using System;
using System.IO;
using System.Linq;

using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.Win32Api;





namespace CommonUtils.OsSystem.PnP
{
    public class PnPDevice : IPnPDevice
    {
        // Constants
        public static readonly char[] WHITESPACE_CHARS = new[] { ' ', '\t', '\n', '\r', '\f', '\v' };
        /// <summary>
        /// Device IDs cached from the last GetPnPDevices call. An empty array counts as "not
        /// loaded", so a query that finds no matching IDs is repeated on every IsPnPDeviceExists
        /// call.
        /// </summary>
        private string[] _pnpDevices;
        /// <summary>
        /// Records whether _pnpDevices was filled with present-only or all devices, so that a
        /// request for the other filter reloads the cache instead of reusing it.
        /// </summary>
        private bool _pnpDevicesPresent;
        /// <summary>
        /// Chosen once in the constructor from the running OS version and used for every later
        /// pnputil output lookup.
        /// </summary>
        private PnPUtilExecutor _executor;

        // See Win32 CM_Get_Device_ID_List
        private const uint CM_GETIDLIST_FILTER_NONE = 0x00000000;
        /// <summary>
        /// Passed as ulFlags to CM_Get_Device_ID_List_Size and CM_Get_Device_ID_List. NONE asks for
        /// every known device ID, and PRESENT limits the list to devices currently present.
        /// </summary>
        private const uint CM_GETIDLIST_FILTER_PRESENT = 0x00000100;

        // How long to wait for pnputil to complete before kill it (in milliseconds).
        private const int PNPUTIL_TIMEOUT = 1000 * 60;

        /// <summary>
        /// Keys are matched with a case-sensitive StartsWith on the trimmed line, which is why both
        /// spellings of the class GUID key are kept.
        /// </summary>
        public const string CATALOG_FILE = "CatalogFile";
        public const string CLASS_GUID1 = "ClassGuid";
        public const string CLASS_GUID2 = "ClassGUID";
        public const string DRIVER_VER = "DriverVer";
        public const string EXTENSION_ID = "ExtensionId";

        public PnPDevice()
        {
            _pnpDevices = new string[] { };
            // Passes itself so the executor can run pnputil through RunPnPUtil, which lets a
            // subclass overriding RunPnPUtil change what the executor sees.
            _executor = PnPUtilExecutor.GetPnPUtilExecutor(this);
        }

        /// <summary>
        /// With a null banner line the executor runs pnputil itself and uses the first line of its
        /// output. A banner that is not in its table yields null.
        /// </summary>
        public PnPUtilLanguage? DetectPnPUtilLanguage(string bannerLine)
        {
            return _executor.DetectPnPUtilLanguage(bannerLine);
        }

        public virtual bool IsPnPDeviceExists(string pnpDevice, bool presentDevices)
        {
            // The device list is reloaded when it is empty or was built with the other present/all
            // filter; otherwise the cached list is reused.
            if (_pnpDevices.Length == 0 || _pnpDevicesPresent != presentDevices)
            {
                _pnpDevices = GetPnPDevices(presentDevices);
                _pnpDevicesPresent = presentDevices;
            }

            foreach (string device in _pnpDevices)
            {
                // This is a substring test, so a partial ID such as "DEV_1234" matches any cached
                // ID containing it.
                if (device.Contains(pnpDevice))
                {
                    return true;
                }
            }

            return false;
        }

        public virtual int RunPnPUtil(string args, out string result)
        {
            var osExecute = new OsExecute.OsExecute();
            // Runs pnputil.exe from the system directory and decodes its output with
            // Encoding.Default. It waits up to PNPUTIL_TIMEOUT (60000 ms) and returns the exit
            // code, with the output in result.
            return osExecute.Run(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), args, true, out result, System.Text.Encoding.Default, System.Text.Encoding.Default, PNPUTIL_TIMEOUT);
        }

        public virtual string GetPublishedInfName(string infPath)
        {
            // The published copy is identified by the class GUID together with the SHA-384 hash of
            // the whole INF file, so any change to the file's bytes changes the hash passed to the
            // executor.
            FileSystem fileSystem = new(new DirectoryInfoWrapper());
            var classGuid = GetClassGuidFromINF(infPath);
            var sha384Hash = fileSystem.CalculateSHA384(infPath);
            return GetPublishedInfName(classGuid, sha384Hash);
        }

        public virtual string GetPublishedInfName(string classGuid, string sha384Hash)
        {
            return _executor.GetPublishedInfName(classGuid, sha384Hash);
        }

        public virtual string GetPnPDeviceInstance(string classGuid, string publishedInfName)
        {
            return _executor.GetPnPDeviceInstance(classGuid, publishedInfName);
        }

        public virtual string GetCatalogFileFromINF(string path)
        {
            var catalogFile = GetValueFromINF(path, CATALOG_FILE);
            return catalogFile;
        }

        public virtual string GetClassGuidFromINF(string path)
        {
            // "ClassGuid" is tried first, and "ClassGUID" only when that yields an empty value.
            var classGuid = GetValueFromINF(path, CLASS_GUID1);
            if (string.IsNullOrEmpty(classGuid))
            {
                classGuid = GetValueFromINF(path, CLASS_GUID2);
            }

            return classGuid;
        }

        public virtual string GetExtensionIDFromINF(string path)
        {
            var extensionId = GetValueFromINF(path, EXTENSION_ID);
            return extensionId;
        }

        public virtual string GetVersionFromINF(string path)
        {
            var version = string.Empty;
            // Every line is read and the loop does not stop at the first match, so when several
            // DriverVer lines exist the last one sets the version.
            var infStyleLines = File.ReadAllLines(path);
            foreach (var infStyleLine in infStyleLines)
            {
                var cplStyleLine = infStyleLine.TrimStart(WHITESPACE_CHARS);
                if (cplStyleLine.StartsWith(DRIVER_VER))
                {
                    var assign = cplStyleLine.Split('=');
                    if (assign.Length < 2)
                    {
                        // Before assigning value invalid data size scenario is checked.
                        throw new InvalidDataException("assign has invalid size, assign length = " + assign.Length);
                    }

                    var driverVerElements = assign[1].Split(',');
                    if (driverVerElements.Length < 2)
                    {
                        // Before assigning value invalid data size scenario is checked.
                        throw new InvalidDataException("driverVerElements has invalid size, driverVerElements length = " + driverVerElements.Length);
                    }

                    // Before parse the version value, we will try to find any ';' in the values.
                    // Some INFv1 files may have additional comments, which may differ per language used in it, to be parsed.
                    int commentsIndex = driverVerElements[1].IndexOf(';');
                    if (commentsIndex != -1)
                    {
                        driverVerElements[1] = driverVerElements[1].Substring(0, commentsIndex);
                    }

                    version = driverVerElements[1].Trim(WHITESPACE_CHARS);
                }
            }

            if (string.IsNullOrEmpty(version))
            {
                // Reached when no line starts with DriverVer or the value after trimming is empty;
                // malformed DriverVer lines throw InvalidDataException earlier.
                throw new ArgumentNullException(version);
            }

            return version;
        }

        /// <summary>
        /// Returns the trimmed value of the last line starting with key, or string.Empty if none
        /// matches. A line such as "ClassGuidX=..." also matches, because only the prefix is
        /// compared.
        /// </summary>
        private string GetValueFromINF(string path, string key, string altKey = "")
        {
            var value = string.Empty;
            var infStyleLines = File.ReadAllLines(path);
            foreach (var infStyleLine in infStyleLines)
            {
                var cplStyleLine = infStyleLine.TrimStart(WHITESPACE_CHARS);
                if (cplStyleLine.StartsWith(key) ||
                    (altKey != string.Empty && cplStyleLine.StartsWith(altKey)))
                {
                    // Only the text between the first and second '=' is used; anything after a
                    // second '=' is dropped.
                    var assign = cplStyleLine.Split('=');
                    if (assign.Length < 2)
                    {
                        throw new InvalidDataException("assign has invalid size, assign length = " + assign.Length);
                    }

                    // Before parse the value, we will try to find any ';' in the values.
                    // Some INFv1 files may have additional comments, which may differ per language used in it, to be parsed.
                    int commentsIndex = assign[1].IndexOf(';');
                    if (commentsIndex != -1)
                    {
                        assign[1] = assign[1].Substring(0, commentsIndex);
                    }
                    // Example: "CatalogFile = drv.cat ; comment" gives "drv.cat".
                    value = assign[1].Trim(WHITESPACE_CHARS);
                }
            }

            return value;
        }

        private string[] GetPnPDevices(bool presentDevices)
        {
            int size = 0;
            uint ulFlags = CM_GETIDLIST_FILTER_NONE;
            string pDeviceID = String.Empty;

            if (presentDevices == true)
                ulFlags = CM_GETIDLIST_FILTER_PRESENT;

            // The list size is fetched first so the buffer can be sized. Any result other than
            // CR_SUCCESS from either call throws.
            int result = Win32NativeApi.CM_Get_Device_ID_List_Size(ref size, pDeviceID, ulFlags);

            if (result != Win32NativeApi.CR_SUCCESS)
            {
                throw new Exception("Failed to get Device ID list size, error code: " + result);
            }

            char[] buffer = new char[size];
            result = Win32NativeApi.CM_Get_Device_ID_List(pDeviceID, buffer, buffer.Length, ulFlags);

            if (result != Win32NativeApi.CR_SUCCESS)
            {
                throw new Exception("Failed to get Device ID list, error code: " + result);
            }

            var deviceIDs = new string(buffer);
            // The buffer holds IDs separated by '\0', so the split also yields empty entries at
            // the end.
            var deviceIDs_array = deviceIDs.Split('\0');

            // Purpose of this is to optimize execution in IsPnPDeviceExists
            var filtered = deviceIDs_array.Where(hw => hw.Contains("VEN_8086")).ToArray();
            return filtered;
        }
    }
}
