/*
 * Wraps one DirectoryInfo behind virtual methods that a subclass can override; Init must run
 * first, because every other method reads the field it sets and throws NullReferenceException
 * before that.
 */
using System.IO;

namespace CommonUtils.OsFiles
{
    public class DirectoryInfoWrapper : IDirectoryInfoWrapper
    {
        private DirectoryInfo _directoryInfo;

        public virtual bool Exists()
        {
            return _directoryInfo.Exists;
        }

        public virtual DirectoryInfo[] GetDirectories()
        {
            return _directoryInfo.GetDirectories();
        }

        public virtual FileInfo[] GetFiles()
        {
            return _directoryInfo.GetFiles();
        }

        public virtual void Init(string path)
        {
            _directoryInfo = new DirectoryInfo(path);
        }
    }
}
