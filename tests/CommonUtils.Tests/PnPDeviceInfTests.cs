/*
 * Checks PnPDevice's INF readers on small files. They return a key's value with surrounding
 * spaces, tabs and trailing ; comments removed. GetClassGuidFromINF falls back from ClassGuid to
 * ClassGUID, and a missing CatalogFile gives an empty string. Lines with no = or no version after
 * the date throw InvalidDataException.
 */
using System;
using System.IO;
using CommonUtils.OsSystem.PnP;
using Xunit;

namespace CommonUtils.Tests
{
    public class PnPDeviceInfTests
    {
        private const string INF = "[Version]\r\n" +
            "Signature   = \"$WINDOWS NT$\"\r\n" +
            "  ClassGuid = {4d36e972-e325-11ce-bfc1-08002be10318} ; Net\r\n" +
            "CatalogFile = sample.cat\r\n" +
            "ExtensionId = {11111111-2222-3333-4444-555555555555}\r\n" +
            "DriverVer   = 03/15/2026,\t1.2.3.4 ; version in any language\r\n";

        private readonly PnPDevice _pnpDevice = new();

        [Fact]
        public void InfReaders_ReadValuesWithoutCommentsOrSpaces()
        {
            using var temp = new TempFolder();
            var path = temp.File("a.inf", INF);
            Assert.Equal("{4d36e972-e325-11ce-bfc1-08002be10318}", _pnpDevice.GetClassGuidFromINF(path));
            Assert.Equal("sample.cat", _pnpDevice.GetCatalogFileFromINF(path));
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", _pnpDevice.GetExtensionIDFromINF(path));
            Assert.Equal("1.2.3.4", _pnpDevice.GetVersionFromINF(path));
        }

        [Fact]
        public void GetClassGuid_FallsBackToClassGUID()
        {
            using var temp = new TempFolder();
            var path = temp.File("a.inf", "[Version]\r\nClassGUID={AAA}\r\n");
            Assert.Equal("{AAA}", _pnpDevice.GetClassGuidFromINF(path));
            // The file has no CatalogFile line, so the reader returns an empty string instead of
            // throwing.
            Assert.Equal(string.Empty, _pnpDevice.GetCatalogFileFromINF(path));
        }

        [Fact]
        public void InfReaders_RejectBadLines()
        {
            using var temp = new TempFolder();
            // A key with no = throws InvalidDataException. So does DriverVer holding only a date
            // with no comma-separated version.
            Assert.Throws<InvalidDataException>(() => _pnpDevice.GetCatalogFileFromINF(temp.File("a.inf", "CatalogFile\r\n")));
            Assert.Throws<InvalidDataException>(() => _pnpDevice.GetVersionFromINF(temp.File("b.inf", "DriverVer\r\n")));
            Assert.Throws<InvalidDataException>(() => _pnpDevice.GetVersionFromINF(temp.File("c.inf", "DriverVer = 03/15/2026\r\n")));
            // A file with no DriverVer line at all fails with ArgumentNullException instead.
            Assert.Throws<ArgumentNullException>(() => _pnpDevice.GetVersionFromINF(temp.File("d.inf", "[Version]\r\n")));
        }
    }
}
