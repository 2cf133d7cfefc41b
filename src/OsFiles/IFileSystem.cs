/*
 * Declares a file-system abstraction: existence checks, create, copy and delete for files and
 * directories, and whole-file reads and writes. It also covers pattern-based file listing with a
 * SearchOption, SHA-384 hashing, in-file string replacement, loading an X509Certificate2,
 * converting a path to a Uri and finding a process's file path by id.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CommonUtils.OsFiles
{
    public interface IFileSystem
    {
        string PublishedINFsPath { get; }

        string CalculateSHA384(string filename);
        DirectoryInfo CreateDirectory(string path);
        void DeleteDirectory(string path, bool recursive);
        void DeleteFile(string path);
        void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs);
        bool DirectoryExists(string path);
        void FileCopy(string sourceFileName, string destFileName, bool overwrite);
        FileStream FileCreate(string path, bool close = false);
        bool FileExists(string path);
        byte[] FileReadAllBytes(string path);
        string FileReadAllText(string path);
        void FileWriteAllBytes(string path, byte[] bytes);
        string[] GetFilesFromDirectory(string path, string searchPattern, SearchOption searchOption);
        System.Uri GetUri(string path);
        bool ReplaceStringInFile(string filename, string search, string replace);
        string GetProcessFilePath(int processId);
        X509Certificate2 GetCertificate(string path);
    }
}
