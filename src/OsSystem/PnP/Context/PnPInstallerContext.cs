/*
 * Bundles, as settable properties, the file-system, PnP-device and OS-system dependencies used by
 * PnP installer code.
 */
using CommonUtils.OsFiles;

namespace CommonUtils.OsSystem.PnP.Context
{
	public class PnPInstallerContext
	{
		public IFileSystem FileSystem { get; set; }
		public IPnPDevice PnPDevice { get; set; }
		public IOsSystem OsSystem { get; set; }

        public PnPInstallerContext()
        {
        }
    }
}
