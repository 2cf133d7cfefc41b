/*
 * Passes archive creation, extraction and opening straight to System.IO.Compression.ZipFile behind
 * IZipFileWrapper.
 */
using System.IO.Compression;

namespace CommonUtils.OsFiles
{
    public class ZipFileWrapper : IZipFileWrapper
    {
        public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName)
        {
            // Throws if the destination archive already exists.
            ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName);
        }

        public void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName, CompressionLevel compressionLevel, bool includeBaseDirectory)
        {
            ZipFile.CreateFromDirectory(sourceDirectoryName, destinationArchiveFileName, compressionLevel, includeBaseDirectory);
        }

        public void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
        {
            // This overload does not overwrite; an existing file at any target path throws
            // IOException.
            ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName);
        }

        /// <summary>
        /// The caller owns the returned archive and must dispose it to write changes and release
        /// the file.
        /// </summary>
        public ZipArchive Open(string archiveFileName, ZipArchiveMode mode)
        {
            return ZipFile.Open(archiveFileName, mode);
        }
    }
}
