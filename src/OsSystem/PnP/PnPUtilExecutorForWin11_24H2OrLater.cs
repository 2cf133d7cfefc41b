/*
 * Performs the same two lookups as the text-based executor, but asks pnputil for XML output, so no
 * language detection is needed. GetPnPDeviceInstance walks /PnpUtil/Device elements and returns
 * the InstanceId attribute of the first device whose DriverName child matches the published INF
 * name. GetPublishedInfName walks /PnpUtil/Driver elements and returns the DriverName attribute of
 * the first driver whose published INF file has the requested SHA-384. Both throw
 * InvalidOperationException on a non-zero exit code, blank output or malformed XML, and both
 * return an empty string when nothing matches.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;
using System;
using System.IO;
using System.Xml;

namespace CommonUtils.OsSystem.PnP
{
    internal class PnPUtilExecutorForWin11_24H2OrLater : PnPUtilExecutor
    {
        private const string ENUM_ROOT_ELEMENT_NAME = "PnpUtil";

        private const string ENUM_DRIVER_ELEMENT_NAME = "Driver";
        private const string ENUM_DRIVER_ELEMENT_ATTRIBUTE_DRIVER_NAME = "DriverName";

        private const string ENUM_DEVICE_ELEMENT_NAME = "Device";
        private const string ENUM_DEVICE_ELEMENT_ATTRIBUTE_INSTANCE_ID = "InstanceId";
        private const string ENUM_DEVICE_ELEMENT_DRIVER_NAME = "DriverName";

        /// <summary>
        /// Source of the XML document wrapper into which each lookup loads pnputil output.
        /// </summary>
        private IXmlDocumentWrapperProvider _xmlDocumentWrapperProvider = new XmlDocumentWrapperProvider();

        internal PnPUtilExecutorForWin11_24H2OrLater(IPnPDevice pnpDevice) : base(pnpDevice)
        {
        }

        public override string GetPnPDeviceInstance(string classGuid, string publishedInfName)
        {
            string instanceId = string.Empty;

            int runPnpUtilResult = _pnpDevice.RunPnPUtil("/enum-devices /class " + classGuid + " /format xml", out string runPnpUtilOutput);

            if (runPnpUtilResult != 0)
            {
                throw new InvalidOperationException($"Failed to enumerate devices (runPnpUtilResult=${runPnpUtilResult})");
            }

            if (string.IsNullOrWhiteSpace(runPnpUtilOutput))
            {
                throw new InvalidOperationException("Failed to enumerate devices (empty/whitespace only pnputil output)");
            }

            IXmlDocumentWrapper xmlDocumentWrapper = _xmlDocumentWrapperProvider.GetXmlDocumentWrapper();

            try
            {
                // Malformed output raises XmlException, which is logged together with the raw
                // output and rethrown as InvalidOperationException with the original as inner
                // exception.
                xmlDocumentWrapper.LoadFromString(runPnpUtilOutput, int.MaxValue);
            }
            catch (XmlException ex)
            {
                Logger.Instance.Log(LogLevel.Error, $"Failed to parse device enumeration xml output: '{runPnpUtilOutput}'. Exception: {ex}");
                throw new InvalidOperationException("Device enumeration XML exception: " + ex.Message, ex);
            }

            bool foundMatch = false;
            
            foreach (XmlNode deviceNode in xmlDocumentWrapper.SelectNodes("/PnpUtil/Device"))
            {
                string instanceIdCandidate = null;

                // Devices without an InstanceId attribute are skipped.
                foreach (XmlAttribute attribute in deviceNode.Attributes)
                {
                    if (attribute.Name == ENUM_DEVICE_ELEMENT_ATTRIBUTE_INSTANCE_ID)
                    {
                        instanceIdCandidate = attribute.Value;
                        break;
                    }
                }

                if (instanceIdCandidate == null)
                {
                    continue;
                }
                
                // Reads the first DriverName child element, not an attribute; its trimmed text is
                // compared ignoring case, so "OEM5.INF" matches "oem5.inf".
                XmlNode deviceNameNode = deviceNode.SelectSingleNode("DriverName[1]");
                if (deviceNameNode != null && deviceNameNode.InnerText.Trim().Equals(publishedInfName, StringComparison.OrdinalIgnoreCase))
                {
                    foundMatch = true;
                    instanceId = instanceIdCandidate;
                }

                if (foundMatch)
                {
                    break;
                }
            }

            return instanceId;
        }

        public override string GetPublishedInfName(string classGuid, string sha384Hash)
        {
            string publishedInfName = string.Empty;
            FileSystem fileSystem = new FileSystem(new DirectoryInfoWrapper());

            int runPnpUtilResult = _pnpDevice.RunPnPUtil("/enum-drivers /class " + classGuid + " /format xml", out var runPnpUtilOutput);

            if (runPnpUtilResult != 0)
            {
                throw new InvalidOperationException($"Failed to enumerate drivers (runPnpUtilResult=${runPnpUtilResult})");
            }

            if (string.IsNullOrWhiteSpace(runPnpUtilOutput))
            {
                throw new InvalidOperationException("Failed to enumerate drivers (empty/whitespace only pnputil output)");
            }

            IXmlDocumentWrapper xmlDocumentWrapper = _xmlDocumentWrapperProvider.GetXmlDocumentWrapper();

            try
            {
                xmlDocumentWrapper.LoadFromString(runPnpUtilOutput, int.MaxValue);
            }
            catch (XmlException ex)
            {
                Logger.Instance.Log(LogLevel.Error, $"Failed to parse driver enumeration xml output: '{runPnpUtilOutput}'. Exception: {ex}");
                throw new InvalidOperationException("Driver enumeration XML exception: " + ex.Message, ex);
            }

            foreach (XmlNode driverNameNode in xmlDocumentWrapper.SelectNodes("/PnpUtil/Driver"))
            {
                string driverNameCandidate = null;

                // Here the published INF name is the DriverName attribute of the Driver element,
                // whereas for devices it is a child element.
                foreach (XmlAttribute attribute in driverNameNode.Attributes)
                {
                    if (attribute.Name == ENUM_DRIVER_ELEMENT_ATTRIBUTE_DRIVER_NAME)
                    {
                        driverNameCandidate = attribute.Value;
                        break;
                    }
                }

                if (driverNameCandidate == null)
                {
                    continue;
                }

                string infFile = Path.Combine(fileSystem.PublishedINFsPath, driverNameCandidate);
                // As in the text-based executor, the first driver whose hash string equals
                // sha384Hash exactly is returned; drivers listed after it are not hashed.
                string sha384 = fileSystem.CalculateSHA384(infFile);

                if (sha384Hash == sha384)
                {
                    publishedInfName = driverNameCandidate;
                    break;
                }
            }

            return publishedInfName;
        }
    }
}
