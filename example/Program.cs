// Reads an INF's ClassGuid, CatalogFile and DriverVer, as a caller of the library would.
using System;
using CommonUtils.OsCommandLine;
using CommonUtils.OsSystem.PnP;

var parser = new CommandLineParser();
parser.InitCommandLineParser("Example", "Prints an INF's class GUID, catalog file and driver version.", "1.0");
parser.AddSwitch("help", "help|h|?", "Shows this help");
parser.AddValue("inf", "inf", "Path of the INF file");

// Help is printed and exit code 1 returned when parsing fails, when help is asked for, or when no
// INF path is given.
if (parser.Parse(args) != CommandLineParserReturnCode.SUCCESS || parser.IsSwitchSet("help") || !parser.IsValueSet("inf"))
{
    parser.Help();
    return 1;
}

// The three getters below each read the same INF file separately.
var infPath = parser.GetValue("inf");
var pnpDevice = new PnPDevice();
Console.WriteLine($"ClassGuid:   {pnpDevice.GetClassGuidFromINF(infPath)}");
Console.WriteLine($"CatalogFile: {pnpDevice.GetCatalogFileFromINF(infPath)}");
Console.WriteLine($"DriverVer:   {pnpDevice.GetVersionFromINF(infPath)}");
// Exit code 0 marks that all three fields were printed.
return 0;
