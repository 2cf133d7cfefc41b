      using System;
      using System.Collections.Generic;
      using System.Linq;

      using CommonUtils.OsDebugLog;

      namespace CommonUtils.OsSystem.PnP
      {
          public abstract class PnPUtilExecutor
          {
            /// <summary>
            /// An internal reference to the PnPDevice that created this class for callbacks like RunPnPUtil
            /// </summary>
            protected IPnPDevice _pnpDevice;

            /// <summary>
            /// 24H2 and later were changed to have "Driver package name" and "Device instance" next to each other.
            /// Which OS release this happened in is unknown, so we use the version.
            /// </summary>
            public static readonly Version WIN11_24H2 = new Version(10, 0, 26100, 0);

            protected PnPUtilExecutor(IPnPDevice pnpDevice)
                {
                this._pnpDevice = pnpDevice;
                }

              /// <summary>
              /// Returns the device instance matching the given class guid and published INF name.
              /// </summary>
              /// <param name="publishedInfName">The "oem123.inf" name shared by both the driver package and device instance</param>
              public abstract string GetPnPDeviceInstance(string classGuid, string publishedInfName);

              public abstract string GetPublishedInfName(string classGuid, string sha384Hash);

              public PnPUtilLanguage? DetectPnPUtilLanguage(string? pnpUtilBannerLine)
                  {
                  if (pnpUtilBannerLine == null)
                      {
                      var retval = _pnpDevice.RunPnPUtil("/enum-devices /class NONEXISTINGCLASS", out string lastLine);
                      if (retval != 0)
                          {
                          Logger.Instance.Log(LogLevel.Error, "Failed to run pnputil, exit code: " + retval);
                          return null;
                          }

                      if (string.IsNullOrEmpty(lastLine))
                          {
                          Logger.Instance.Log(LogLevel.Error, "pnputil produced no output (" + lastLine + ")");
                          return null;
                          }
                      pnpUtilBannerLine = lastLine.Split('\n')[0];
                      }

                  pnpUtilBannerLine = pnpUtilBannerLine.Trim();

                  if (PNPUTIL_BANNER_LINES.TryGetValue(pnpUtilBannerLine, out PnPUtilLanguage language))
                      {
                      Logger.Instance.Log(LogLevel.Debug, "Based on banner line '" + pnpUtilBannerLine + "', lanuage is " + language);
                      return language;
                      }

                  Logger.Instance.Log(LogLevel.Error, "Failed to detect pnputil language from banner line: '" + pnpUtilBannerLine + "'");
                  return null;
                  }

              private static readonly Dictionary<string, PnPUtilLanguage> PNPUTIL_BANNER_LINES = new Dictionary<string, PnPUtilLanguage>()
              {
                    { "Microsoft PnP Utility",  PnPUtilLanguage.EN_US },
                    { "Microsoft-PnP-Hilfsprogramm",  PnPUtilLanguage.DE_DE },
                    { "Utilidad PnP de Microsoft",  PnPUtilLanguage.ES_ES },
                    { "Utilitaire Plug-and-Play Microsoft",  PnPUtilLanguage.FR_FR },
                    { "Utilità Plug and Play Microsoft",  PnPUtilLanguage.IT_IT },
                    { "Utilitário PnP da Microsoft",  PnPUtilLanguage.PT_BR },
                    { "Microsoft PnP ユーティリティ",  PnPUtilLanguage.JA_JP },
                    { "Microsoft PnP 유틸리티",  PnPUtilLanguage.KO_KR },
                    { "Служебная программа PnP (Майкрософт)",  PnPUtilLanguage.RU_RU },
                    { "Microsoft PnP 工具",  PnPUtilLanguage.ZH_CN },
                    { "Microsoft PnP 公用程式",  PnPUtilLanguage.ZH_TW },
              };


              /// <summary>
              /// Static factory method to get the appropriate class for parsing
              /// </summary>
              ///
              /// <param name="pnpDevice">Backlink to our creating parent to call RunPnPUtil</param>
              public static PnPUtilExecutor GetPnPUtilExecutor(IPnPDevice pnpDevice)
                  {
                  IOsSystem osSystem = new OsSystem();
                  var osversion = osSystem.GetOSVersion();
                  Logger.Instance.Log(LogLevel.Debug, $"Current OS Version is {osversion}");

                  if (!(osversion >= WIN11_24H2))
                      return new PnPUtilExecutorForWin11_23H2OrEarlier(pnpDevice);
                  else
                      return new PnPUtilExecutorForWin11_24H2OrLater(pnpDevice);
                  }
          }
      }
