/*
 * Declares a directory abstraction that takes its path through Init and lists subdirectories and
 * files.
 */
using System.IO;

namespace CommonUtils.OsFiles
{
    public interface IDirectoryInfoWrapper
    {
        bool Exists();

        DirectoryInfo[] GetDirectories();

        FileInfo[] GetFiles();

        void Init(string path);
    }
}
