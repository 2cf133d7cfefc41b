/*
 * Declares process execution: starting a program, optionally waiting, and handing back its
 * Process. It also covers capturing output with optional elevation, custom stream encodings and a
 * timeout (infinite by default), running PowerShell and opening a URL.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace CommonUtils.OsExecute
{
    public interface IOsExecute
    {
        int Run(string sourceFile, string args, out Process process, bool wait = true);
        int Run(string sourceFile, string args, bool elevate, out string output, int timeout = Timeout.Infinite);
        int Run(string sourceFile, string args, bool elevate, out string output, Encoding stdOutEncoding, Encoding stdErrEncoding, int timeout = Timeout.Infinite);
        int RunPowershell(string args);
        int RunPowershell(string args, out string output);

        void OpenWebsite(string url);
    }
}
