/*
 * Reads command-line options, then either hands a Windows service to the service control manager
 * or runs the web server in the console until Ctrl+C. In console mode, the Ctrl+C handler only
 * sets an event; the main thread waits on that event, then stops the server and disposes it. In
 * service mode, the server is created in OnStart and released in OnStop, which shutdown also uses.
 * The session, account and store classes only hold data and have no behavior here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Dorvadex
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            ServerOptions options = ServerOptions.FromArgs(args);
            // A process started by the service control manager is not interactive, so it goes to
            // ServiceBase.Run. The --console flag, in any letter case, forces console mode anyway.
            bool runAsConsole = Environment.UserInteractive || args.Any(delegate(string arg) { return arg.Equals("--console", StringComparison.OrdinalIgnoreCase); });

            if (!runAsConsole)
            {
                ServiceBase.Run(new DorvadexWindowsService(options));
                return;
            }

            using (var stopped = new ManualResetEvent(false))
            using (var server = new DorvadexWebServer(options))
            {
                ConsoleCancelEventHandler handler = delegate(object sender, ConsoleCancelEventArgs eventArgs)
                {
                    // Cancelling the default termination keeps the process alive. Without it,
                    // Ctrl+C would end the process before Stop and the using blocks run.
                    eventArgs.Cancel = true;
                    stopped.Set();
                };
                Console.CancelKeyPress += handler;

                server.Start();
                // The default "+" host is printed as localhost, so the shown address can be opened
                // in a browser.
                Console.WriteLine("Dorvadex server is running at http://{0}:{1}/", options.PrefixHost == "+" ? "localhost" : options.PrefixHost, options.Port);
                Console.WriteLine("Data directory: " + options.DataRoot);
                Console.WriteLine("Press Ctrl+C to stop.");
                stopped.WaitOne();
                server.Stop();
            }
        }
    }

    internal sealed class ServerOptions
    {
        public int Port = 8765;
        public string WebRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wwwroot");
        public string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorvadex");
        public string PrefixHost = "+";

        /// <summary>
        /// Flags are matched in any letter case, and unknown arguments are ignored. A flag takes
        /// the next argument only if one exists, and a repeated flag overrides the earlier one. The
        /// value is consumed before it is checked. So "--port 0 --host x" keeps port 8765 and still
        /// sets the host to x.
        /// </summary>
        public static ServerOptions FromArgs(string[] args)
        {
            var options = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Equals("--port", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    int port;
                    if (int.TryParse(args[++i], out port) && port > 0 && port < 65536) options.Port = port;
                }
                else if (arg.Equals("--host", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    options.PrefixHost = args[++i];
                }
                else if (arg.Equals("--root", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    // A relative path is resolved against the current working directory, not the
                    // executable's folder.
                    options.WebRoot = Path.GetFullPath(args[++i]);
                }
                else if (arg.Equals("--data", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    options.DataRoot = Path.GetFullPath(args[++i]);
                }
            }
            return options;
        }
    }

    internal sealed class DorvadexWindowsService : ServiceBase
    {
        private readonly ServerOptions options;
        private DorvadexWebServer server;

        public DorvadexWindowsService(ServerOptions options)
        {
            this.options = options;
            ServiceName = "DorvadexServer";
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            // Each start builds a fresh server instance.
            server = new DorvadexWebServer(options);
            server.Start();
        }

        protected override void OnStop()
        {
            // OnStop sets the field to null afterwards, so a second stop does nothing.
            if (server != null)
            {
                server.Stop();
                server.Dispose();
                server = null;
            }
        }

        protected override void OnShutdown()
        {
            OnStop();
        }
    }

    internal sealed class UserSession
    {
        public string Role;
        public string UserId;
        public string Username;
        public string StudentId;
        public string ClassId;
        public string[] ClassIds;
        public string[] SubjectIds;
        public string Name;
        public bool MustChangePassword;
        public DateTime LastSeenUtc;
    }

    internal sealed class AccountRecord
    {
        public string Id;
        public string Role;
        public string Username;
        public string Name;
        public string StudentId;
        public string ClassId;
        public List<string> ClassIds;
        public List<string> SubjectIds;
        public string PasswordHash;
        public string Salt;
        public bool Active;
        public bool MustChangePassword;
        public string CreatedAt;
    }

    internal sealed class AccountStore
    {
        /// <summary>
        /// Starts as an empty list, so a newly created store never holds a null list.
        /// </summary>
        public List<AccountRecord> Accounts = new List<AccountRecord>();
    }
}
