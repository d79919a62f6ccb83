using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The engines keep process-wide state and Mono's WinForms is timing-sensitive, so the tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvadex.Tests
{
    internal static class TestSupport
    {
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorvadex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs a shell command and returns what it wrote to standard output.
        /// </summary>
        public static byte[] Shell(string command)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            using (MemoryStream output = new MemoryStream())
            {
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                return output.ToArray();
            }
        }

        /// <summary>
        /// English speech from espeak-ng, as 16 kHz mono 16-bit WAV.
        /// </summary>
        public static byte[] Speech(string text)
        {
            return Shell("espeak-ng -v en-us --stdout '" + text + "' | sox -t wav - -r 16000 -c 1 -b 16 -t wav -");
        }

        public static object CallPrivate(Type type, string name, params object[] arguments)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }
    }
}
