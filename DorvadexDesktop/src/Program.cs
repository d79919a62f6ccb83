/*
 * Opens MainWindow on the address given as the first argument, or on a local default, and passes
 * it a per-user WebView2 folder under local application data.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DorvadexDesktop
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs its UI thread in a single-threaded apartment, which this attribute
        /// sets for Main.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Without an argument the window opens the back end's default address.
            string targetUrl = args.Length > 0 ? args[0] : "http://localhost:8765/";
            string profilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DorvadexDesktop",
                "WebView2");
            Application.EnableVisualStyles();
            Application.Run(new MainWindow(targetUrl, profilePath));
        }
    }
}
