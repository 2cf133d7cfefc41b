/*
 * Gives each test its own new directory under the temp folder and deletes it with its contents on
 * Dispose; File builds paths inside it.
 */
using System;
using System.IO;

namespace CommonUtils.Tests
{
    /// <summary>
    /// A fresh folder under TEMP for one test, deleted with it.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = Directory.CreateTempSubdirectory("cu").FullName;

        public string File(string name, string text = null)
        {
            var path = System.IO.Path.Combine(Path, name);
            // With null text, only the path is returned and nothing is written.
            if (text != null)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, text);
            }
            return path;
        }

        public void Dispose()
        {
            // An IOException, such as a file still open, is swallowed so that cleanup cannot fail
            // the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
