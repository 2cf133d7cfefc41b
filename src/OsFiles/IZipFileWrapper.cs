/*
 * Declares ZIP operations: packing a directory (optionally with a CompressionLevel and its base
 * folder), unpacking to a directory, and opening an archive in a ZipArchiveMode.
 */
using System.IO.Compression;

namespace CommonUtils.OsFiles
{
    public interface IZipFileWrapper
    {
        void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName);

        void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName,
            CompressionLevel compressionLevel, bool includeBaseDirectory);

        void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName);

        ZipArchive Open(string archiveFileName, ZipArchiveMode zipArchiveMode);
    }
}
