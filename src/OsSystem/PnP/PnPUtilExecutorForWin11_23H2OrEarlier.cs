/*
 * Finds a driver package and the device that uses it by parsing pnputil's localized plain-text
 * output. Both lookups run pnputil for one device class and detect the output language from the
 * first (banner) line. They then use that language's label prefixes to pick out fields.
 * GetPublishedInfName hashes each listed published INF file and returns the name whose SHA-384
 * matches. GetPnPDeviceInstance returns the instance id of the first device whose driver name
 * equals a given published INF name. Both return an empty string when nothing matches, and both
 * throw when pnputil fails or the language is unknown.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsFiles;
using System;
using System.Collections.Generic;
using System.IO;

namespace CommonUtils.OsSystem.PnP
{
    internal class PnPUtilExecutorForWin11_23H2OrEarlier : PnPUtilExecutor
    {
        /// <summary>
        /// Field labels as one language's pnputil listing prints them; parsed lines are tested with
        /// StartsWith against these, so they must match the output exactly, including colons and
        /// spacing.
        /// </summary>
        private record PnPUtilEnumKeys
        {
            public readonly string ENUM_INSTANCE_ID;
            public readonly string ENUM_DRIVER_NAME;
            public readonly string ENUM_PUBLISHED_NAME;

            public PnPUtilEnumKeys(string instanceId, string driverName, string publishedName)
            {
                ENUM_INSTANCE_ID = instanceId;
                ENUM_DRIVER_NAME = driverName;
                ENUM_PUBLISHED_NAME = publishedName;
            }
        }

        /// <summary>
        /// Keyed by the language detected from the banner line; the French labels carry a no-break
        /// space before the colon to match that output. A detected language with no entry here
        /// makes both lookups throw.
        /// </summary>
        private static readonly Dictionary<PnPUtilLanguage, PnPUtilEnumKeys> PNPUTIL_ENUM_KEYS = new()
        {
            { PnPUtilLanguage.EN_US, new("Instance ID:"      , "Driver Name:"        , "Published Name:") },
            { PnPUtilLanguage.DE_DE, new("Instanz-ID:"       , "Treibername:"        , "Veröffentlichter Name:") },
            { PnPUtilLanguage.ES_ES, new("Id. de instancia:" , "Nombre del controlador:" , "Nombre publicado:") },
            { PnPUtilLanguage.FR_FR, new("ID d'instance\u00A0:" , "Nom du pilote:"   , "Nom publié\u00A0:") },
            { PnPUtilLanguage.IT_IT, new("ID istanza:"       , "Nome driver:"        , "Nome pubblicato:") },
            { PnPUtilLanguage.PT_BR, new("ID da Instância:"  , "Nome do Driver:"     , "Nome Publicado:") },
            { PnPUtilLanguage.JA_JP, new("インスタンス ID:"       , "ドライバー名:"           , "公開名:") },
			{ PnPUtilLanguage.KO_KR, new("인스턴스 ID:"       , "드라이버 이름:"          , "게시된 이름:") },
            { PnPUtilLanguage.RU_RU, new("ИД экземпляра:"    , "Имя драйвера:"       , "Опубликованное имя:") },
            { PnPUtilLanguage.ZH_CN, new("实例 ID:"          , "驱动程序名称:"       , "发布名称:") },
            { PnPUtilLanguage.ZH_TW, new("執行個體識別碼:"     , "驅動程式名稱:"        , "發佈名稱:") }
        };

        internal PnPUtilExecutorForWin11_23H2OrEarlier(IPnPDevice pnpDevice) : base(pnpDevice)
        {
        }
        public override string GetPublishedInfName(string classGuid, string sha384Hash)
        {
            string publishedInfName = string.Empty;
            FileSystem fileSystem = new FileSystem(new DirectoryInfoWrapper());

            int runPnpUtilResult = _pnpDevice.RunPnPUtil("/enum-drivers /class " + classGuid, out string runPnpUtilOutput);

            if (runPnpUtilResult != 0)
            {
                throw new InvalidOperationException("Failed to enumerate drivers");
            }

            string[] pnputilEnumeratedDrivers = runPnpUtilOutput.Split('\n');
            if (pnputilEnumeratedDrivers.Length == 0)
            {
                throw new InvalidOperationException("pnputil returned 0 lines of output");
            }

            // The first line holds no field data and serves only for language detection.
            string bannerLine = pnputilEnumeratedDrivers[0];

            PnPUtilLanguage? pnputilLanguage = DetectPnPUtilLanguage(bannerLine);
            if (pnputilLanguage == null)
            {
                throw new InvalidOperationException("Failed to detect language from banner line '" + bannerLine + "'");
            }

            Logger.Instance.Log(LogLevel.Debug,
                $"Based on banner line: '{bannerLine}' pnputil language has been detected to {pnputilLanguage.Value}");

            if (!PNPUTIL_ENUM_KEYS.TryGetValue(pnputilLanguage.Value, out var enumKeys))
            {
                throw new InvalidOperationException($"BUG: No PnPUtilKeys found for language: {pnputilLanguage}");
            }

            // Starts at 1 to skip the banner and considers only Published Name lines; the text
            // after the label is trimmed, so "Published Name:     oem12.inf" yields "oem12.inf".
            for (int i = 1; i < pnputilEnumeratedDrivers.Length; i++)
            {
                if (!pnputilEnumeratedDrivers[i].StartsWith(enumKeys.ENUM_PUBLISHED_NAME))
                {
                    continue;
                }

                string publishedNameCandidate = pnputilEnumeratedDrivers[i].Substring(enumKeys.ENUM_PUBLISHED_NAME.Length).Trim(PnPDevice.WHITESPACE_CHARS);

                string infFile = Path.Combine(fileSystem.PublishedINFsPath, publishedNameCandidate);
                // Each candidate is hashed from the published INF folder, and the first whose hash
                // string equals sha384Hash under an exact, case-sensitive comparison wins, so both
                // hashes must be formatted the same way.
                string sha384 = fileSystem.CalculateSHA384(infFile);

                if (sha384Hash == sha384)
                {
                    publishedInfName = publishedNameCandidate;
                    break;
                }
            }

            return publishedInfName;
        }

        /// <summary>
        /// In the listing each device block starts with an Instance ID line, and that device's
        /// driver name follows inside the block.
        /// </summary>
        public override string GetPnPDeviceInstance(string classGuid, string publishedInfName)
        {
            string instanceId = string.Empty;

            int runPnpUtilResult = _pnpDevice.RunPnPUtil("/enum-devices /class " + classGuid, out string runPnpUtilOutput);

            if (runPnpUtilResult != 0)
            {
                throw new SystemException("Failed to enumerate devices");
            }

            string[] pnputilEnumeratedDevices = runPnpUtilOutput.Split('\n');
            if (pnputilEnumeratedDevices.Length == 0)
            {
                throw new InvalidOperationException("pnputil returned 0 lines of output");
            }

            string bannerLine = pnputilEnumeratedDevices[0];

            PnPUtilLanguage? pnputilLanguage = DetectPnPUtilLanguage(bannerLine);
            if (pnputilLanguage == null)
            {
                throw new InvalidOperationException("Failed to detect language from banner line '" + bannerLine + "'");
            }

            Logger.Instance.Log(LogLevel.Debug,
                $"Based on banner line: '{bannerLine}' pnputil language has been detected to {pnputilLanguage.Value}");

            if (!PNPUTIL_ENUM_KEYS.TryGetValue(pnputilLanguage.Value, out var enumKeys))
            {
                throw new InvalidOperationException($"BUG: No PnPUtilKeys found for language: {pnputilLanguage}");
            }

            bool foundMatch = false;

            for (int i = 0; i < pnputilEnumeratedDevices.Length; i++)
            {
                if (!pnputilEnumeratedDevices[i].StartsWith(enumKeys.ENUM_INSTANCE_ID))
                {
                    continue;
                }

                string instanceIdCandidate = pnputilEnumeratedDevices[i].Substring(enumKeys.ENUM_INSTANCE_ID.Length).Trim(PnPDevice.WHITESPACE_CHARS);

                // Scans only the current device block and stops at the next Instance ID line. Only
                // the first Driver Name line is checked, and a mismatch ends the block. Example:
                // "Instance ID: ROOT\X\0000" followed by "Driver Name: oem5.inf", with
                // publishedInfName "oem5.inf", returns "ROOT\X\0000"; the comparison is
                // case-sensitive.
                for (int j = i + 1; j < pnputilEnumeratedDevices.Length && !pnputilEnumeratedDevices[j].StartsWith(enumKeys.ENUM_INSTANCE_ID); j++)
                {
                    if (!pnputilEnumeratedDevices[j].StartsWith(enumKeys.ENUM_DRIVER_NAME))
                    {
                        continue;
                    }

                    string driverNameCandidate = pnputilEnumeratedDevices[j].Substring(enumKeys.ENUM_DRIVER_NAME.Length).Trim(PnPDevice.WHITESPACE_CHARS);
                    if (driverNameCandidate != publishedInfName)
                    {
                        break;
                    }

                    foundMatch = true;
                    instanceId = instanceIdCandidate;
                    break;
                }

                // Leaves the outer loop at the first matching device, so later devices that use
                // the same driver are ignored.
                if (foundMatch)
                {
                    break;
                }
            }

            return instanceId;
        }
    }
}
