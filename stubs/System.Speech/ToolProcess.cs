/*
 * Part of the stand-in for Windows' speech engine (System.Speech): runs the command-line program
 * that does the work, hands it its input on standard input and returns what it wrote to standard
 * output. A program that is not installed throws, as the real engine fails when it is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace System.Speech {
internal static class ToolProcess {
    public static byte[] Run(string fileName, string arguments, byte[] input) {
        ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        using (Process process = Process.Start(startInfo)) {
            // Standard output is read while the input is written, so neither pipe can fill up and
            // stall the program.
            Task<byte[]> output = Task.Factory.StartNew<byte[]>(delegate {
                using (MemoryStream buffer = new MemoryStream()) {
                    process.StandardOutput.BaseStream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            });
            if (input != null) {
                process.StandardInput.BaseStream.Write(input, 0, input.Length);
            }
            process.StandardInput.Close();
            if (!process.WaitForExit(60000)) {
                process.Kill();
                throw new TimeoutException(fileName + " did not finish within a minute.");
            }
            if (process.ExitCode != 0) {
                throw new InvalidOperationException(fileName + " failed with exit code " + process.ExitCode + ".");
            }
            return output.Result;
        }
    }
}
}
