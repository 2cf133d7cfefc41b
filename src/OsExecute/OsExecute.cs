/*
 * Starts external programs and PowerShell commands and reports their exit codes. One Run starts a
 * program without a window and either waits for it or hands the running process back. The other
 * captures standard output and standard error into one string and can stop the program after a
 * timeout. The PowerShell helpers build a fixed non-interactive command line and pass it to one of
 * these. Failures are logged through Logger.Instance and turned into a return code of -1 rather
 * than thrown, except in OpenWebsite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using CommonUtils.OsDebugLog;

namespace CommonUtils.OsExecute
{
    public class OsExecute : IOsExecute
    {
        private readonly string POWERSHELL_PATH = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
        /// <summary>
        /// Returns the exit code when waiting, 0 once started when not waiting, and -1 if starting
        /// or waiting fails. With wait true the process is disposed before returning, so the out
        /// value is only usable when wait is false, and then the caller owns it.
        /// </summary>
        public int Run(string sourceFile, string args, out Process process, bool wait = true)
        {
            var returnCode = -1;
            process = null;
            try
            {
                // The program runs in its own folder; a bare file name gives an empty directory,
                // which leaves the current directory in effect.
                var startInfo = new ProcessStartInfo(sourceFile)
                {
                    WorkingDirectory = Path.GetDirectoryName(sourceFile)
                };
                if (!string.IsNullOrEmpty(args))
                    startInfo.Arguments = args;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                Logger.Instance.Log(LogLevel.Debug, "Running: \"" + sourceFile + " " + args +"\"");
                process = Process.Start(startInfo);
                if (process == null)
                    throw new ArgumentNullException("process");
                if (wait)
                {
                    process.WaitForExit();
                    if (process.HasExited)
                    {
                        returnCode = process.ExitCode;
                        process.Close();
                    }
                    else
                    {
                        if (process.Responding)
                            process.Close();
                        else
                            process.Kill();
                    }
                }
                else
                    returnCode = 0;
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack, and returnCode stays -1.
                Logger.Instance.Log(LogLevel.Error, ex.Message);
            }
            finally
            {
                if (wait)
                    process?.Dispose();
            }
            return returnCode;
        }
        /// <summary>
        /// Null encodings leave the process defaults in place for reading both streams.
        /// </summary>
        public int Run(string sourceFile, string args, bool elevate, out string output, int timeout = int.MaxValue)
        {
            return Run(sourceFile, args, elevate, out output, null, null, timeout);
        }

        /// <summary>
        /// Returns the exit code, or -1 with empty output when anything throws. timeout is in
        /// milliseconds, and int.MaxValue means waiting without limit.
        /// </summary>
        public int Run(string sourceFile, string args, bool elevate, out string output, Encoding stdOutEncoding, Encoding stdErrEncoding, int timeout = int.MaxValue)
        {
            bool isFinished = true;
            var returnCode = -1;
            output = string.Empty;

            using (Process proc = new Process())
            {
                try
                {
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    if (stdOutEncoding != null) proc.StartInfo.StandardOutputEncoding = stdOutEncoding;
                    proc.StartInfo.RedirectStandardError = true;
                    if (stdErrEncoding != null) proc.StartInfo.StandardErrorEncoding = stdErrEncoding;
                    proc.StartInfo.CreateNoWindow = true;
                    if (elevate)
                        proc.StartInfo.Verb = "runas";
                    proc.StartInfo.FileName = sourceFile;
                    proc.StartInfo.Arguments = args;

                    // Both stream handlers add to this one list under its lock, so stdout and
                    // stderr lines are interleaved in arrival order rather than grouped.
                    var outputArr = new List<string>();

                    proc.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                    {
                        lock (outputArr) outputArr.Add(e.Data);
                    });
                    proc.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
                    {
                        lock (outputArr) outputArr.Add(e.Data);
                    });

                    Logger.Instance.Log(LogLevel.Debug, "Running: \"" + sourceFile + " " + args + "\"");

                    proc.Start();

                    // Reading starts right after Start so the handlers drain both pipes while the
                    // program runs.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    Logger.Instance.Log(LogLevel.Debug, "Wait for proccess");
                    if (timeout == int.MaxValue)
                    {
                        proc.WaitForExit();
                    }
                    else
                    {
                        isFinished = proc.WaitForExit(timeout);
                        if (isFinished) proc.WaitForExit(); // drains the redirected output
                    }

                    Logger.Instance.Log(LogLevel.Debug, "isFinished = " + isFinished);

                    // After a timeout the process is killed and given up to timeout again to exit;
                    // ExitCode is then read from the killed process.
                    if (!isFinished)
                    {
                        Logger.Instance.Log(LogLevel.Debug, "Going To Kill proccess");

                        proc.Kill();
                        proc.WaitForExit(timeout);

                        Logger.Instance.Log(LogLevel.Debug, "proccess Killed");
                    }

                    Logger.Instance.Log(LogLevel.Debug, "ExitCode = " + proc.ExitCode);

                    // The end of each stream raises one more event with null data, which is also
                    // stored; Join renders it as an empty entry, so output can end with newline
                    // separators.
                    lock (outputArr) output = string.Join("\n", outputArr);

                    returnCode = proc.ExitCode;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log(LogLevel.Error, ex);
                }
                finally
                {
                    proc.Close();
                    proc.Dispose();
                }
            }
            return returnCode;
        }

        /// <summary>
        /// args becomes the text after -Command, wrapped in double quotes; the call waits for
        /// PowerShell, and the process object is discarded.
        /// </summary>
        public int RunPowershell(string args)
        {
            return Run(POWERSHELL_PATH, "-NoProfile -NonInteractive -WindowStyle Hidden -InputFormat None -ExecutionPolicy Bypass -Command \"" + args + "\"", out _, true);
        }

        /// <summary>
        /// Captures the combined output with no timeout and no elevation, and logs it at Debug
        /// level.
        /// </summary>
        public int RunPowershell(string args, out string output)
        {
            var exitCode = Run(POWERSHELL_PATH, "-NoProfile -NonInteractive -WindowStyle Hidden -InputFormat None -ExecutionPolicy Bypass -Command \"" + args + "\"", false, out output, int.MaxValue);
            Logger.Instance.Log(LogLevel.Debug, output);
            return exitCode;
        }

        /// <summary>
        /// Uses shell execution so the system's registered handler opens the URL; exceptions are
        /// not caught here.
        /// </summary>
        public void OpenWebsite(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
