/*
 * Stand-in for the WebView2 core types (Microsoft.Web.WebView2.Core). There is no page engine:
 * Navigate fetches the address over HTTP and raises NavigationCompleted, each line on standard
 * input is a message from the page last navigated to (its Source), and a message to the page is
 * written to standard output as one line. The permission, new-window, window-close and
 * process-failure events exist but are never raised. Only the members that MainWindow uses are
 * here.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // The three arguments are ignored and no runtime or profile folder is set up, unlike
            // WebView2, which keeps its user data in the given folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These start false and change nothing in this stub, while WebView2 starts each of them
        /// true and applies them to the page.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        private string pageUri;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
            Thread reader = new Thread(ReadPageMessages);
            reader.IsBackground = true;
            reader.Start();
        }

        public CoreWebView2Settings Settings { get; private set; }

// No page engine runs, so these events are declared for their handlers but never raised.
#pragma warning disable 67
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
#pragma warning restore 67
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            pageUri = uri;
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool success = false;
                string text;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string html = reader.ReadToEnd();
                        success = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                        // Only tags are removed, so script and style text stays in what is shown,
                        // where WebView2 would render the page instead.
                        text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")).Trim();
                    }
                }
                catch (Exception error)
                {
                    text = error.Message;
                }
                OnUiThread(delegate
                {
                    view.ShowPageText(text);
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = NavigationCompleted;
                    if (handler != null)
                    {
                        handler(this, new CoreWebView2NavigationCompletedEventArgs(success));
                    }
                });
            });
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.Out.WriteLine(webMessageAsString);
            Console.Out.Flush();
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string message = line;
                OnUiThread(delegate
                {
                    EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
                    if (handler != null)
                    {
                        handler(this, new CoreWebView2WebMessageReceivedEventArgs(message, pageUri));
                    }
                });
            }
        }

        private void OnUiThread(MethodInvoker action)
        {
            try
            {
                view.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The control was closed or has no window yet, so nothing can receive the event.
            }
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson, string source)
        {
            WebMessageAsJson = webMessageAsJson;
            Source = source;
        }

        public string WebMessageAsJson { get; private set; }
        public string Source { get; private set; }
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
    }
}
