/*
 * Carries the logger, command runner, zip opener, XML provider and file system that
 * AppInstallerWrapper's constructor copies into its fields; each one must be set for the methods
 * that use it.
 */
using CommonUtils.OsDebugLog;
using CommonUtils.OsExecute;
using CommonUtils.OsFiles;
using CommonUtils.OsFiles.XmlDocumentWrapper;

namespace CommonUtils.OsSystem.UWP.Data
{
    public class AppInstallerWrapperContext
    {
        public ILogger<LogLevel> Logger { get; set; }
        public IOsExecute OsExecute { get; set; }
        public IZipFileWrapper ZipFileWrapper { get; set; }
        public IXmlDocumentWrapperProvider XmlDocumentWrapperProvider { get; set; }
        public IFileSystem FileSystem { get; set; }
    }
}
