/*
 * Starts the built server in two hosting modes and checks that each serves a page and then stops
 * on its own signal, then checks how command-line options are read. Launch runs a program from the
 * test output folder with its standard input and output redirected, and GetPage polls the root URL
 * until the server answers. Each test takes a free port and an empty data folder from TestSupport,
 * so servers from different tests do not share either.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Dorvadex.Tests
{
    public sealed class BackEndTests
    {
        /// <summary>
        /// The test assembly's folder, where Dorvadex.exe must sit: it is the working directory of
        /// every launched process and the -d folder given to mono-service.
        /// </summary>
        private static readonly string ExeFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Input is redirected so a test can type into the process, and output so it can read the
        /// startup lines; with UseShellExecute off, the program is started directly and not through
        /// a shell.
        /// </summary>
        private static Process Launch(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = ExeFolder;
            return Process.Start(startInfo);
        }

        private static string GetPage(int port)
        {
            // The server may not be listening yet, so a failed request is retried after 100 ms;
            // attempts 0 to 99 retry, and attempt 100 rethrows, which gives up after 101 tries and
            // about 10 seconds.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        return web.DownloadString("http://127.0.0.1:" + port + "/");
                    }
                }
                catch (WebException)
                {
                    if (attempt == 100)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void RunsInTheConsoleUntilCtrlC()
        {
            int port = TestSupport.FreePort();
            string data = TestSupport.TempFolder();
            // Ctrl+C reaches the server the way it does in a terminal: through a pseudo-terminal
            // that script(1) gives it, with a terminal type (Mono ignores Ctrl+C when TERM is dumb).
            // The shell that script starts (dash when SHELL is unset) would die of the Ctrl+C
            // itself, so it is replaced by the server with exec. SIGINT is handled as in a terminal
            // even where the test runner inherited it blocked or ignored.
            using (Process server = Launch("script", "-qec \"exec env --default-signal=INT TERM=xterm mono Dorvadex.exe --console --port " + port + " --host 127.0.0.1 --data " + data + "\" /dev/null"))
            {
                // EndsWith and Trim let the line carry extra characters around the banner text.
                Assert.EndsWith("Dorvadex server is running at http://127.0.0.1:" + port + "/", server.StandardOutput.ReadLine().Trim());
                Assert.Equal("Data directory: " + data, server.StandardOutput.ReadLine().Trim());
                Assert.Contains("<title>", GetPage(port));
                // Character 3 is what Ctrl+C types; an exit code of 0 within 15 seconds shows the
                // server ended by itself with success.
                server.StandardInput.Write("\x03");
                server.StandardInput.Flush();
                Assert.True(server.WaitForExit(15000));
                Assert.Equal(0, server.ExitCode);
            }
        }

        [Fact]
        public void RunsAsAServiceUntilTerminated()
        {
            int port = TestSupport.FreePort();
            string data = TestSupport.TempFolder();
            string lockFile = Path.Combine(data, "service.lock");
            // --no-daemon keeps mono-service in the foreground, so this Process is the service
            // itself and its Id can be signalled; the lock file is kept inside the temporary data
            // folder.
            using (Process service = Launch("mono-service", "--no-daemon -d:" + ExeFolder + " -l:" + lockFile + " Dorvadex.exe --port " + port + " --data " + data))
            {
                Assert.Contains("<title>", GetPage(port));
                // The server has created its accounts file in the data folder by the time it
                // answers.
                Assert.True(File.Exists(Path.Combine(data, "accounts.json")));
                // SIGTERM is sent through the kill command, and the refused request below shows
                // that the port is closed after the service exits.
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                Assert.True(service.WaitForExit(15000));
                Assert.Throws<WebException>(delegate { new WebClient().DownloadString("http://127.0.0.1:" + port + "/"); });
            }
        }

        [Fact]
        public void ReadsOptionsFromArguments()
        {
            // Option names match whatever their case, an unknown option is skipped, and a relative
            // data path is resolved against the current directory.
            ServerOptions options = ServerOptions.FromArgs(new string[] { "--PORT", "9000", "--Host", "127.0.0.1", "--unknown", "--data", "relative" });
            Assert.Equal(9000, options.Port);
            Assert.Equal("127.0.0.1", options.PrefixHost);
            Assert.Equal(Path.Combine(Environment.CurrentDirectory, "relative"), options.DataRoot);

            // Ports 70000 and 0 are both refused, which leaves the default 8765; the host is taken
            // as given, and --root with no value leaves the web root at wwwroot in the base
            // directory.
            ServerOptions rejected = ServerOptions.FromArgs(new string[] { "--port", "70000", "--port", "0", "--host", "x", "--root" });
            Assert.Equal(8765, rejected.Port);
            Assert.Equal("x", rejected.PrefixHost);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot"), rejected.WebRoot);
        }
    }
}
