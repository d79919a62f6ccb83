/*
 * Drives the desktop window under Mono's WinForms in three ways. One test runs the program's
 * private Main on an STA thread against an in-process server and reads and clicks its controls
 * through Invoke. Another runs the desktop program as its own process, writes update requests to
 * its standard input and reads status lines from its output, while an HttpListener serves the
 * downloads. A last test calls the window's private JSON helpers. AllControls walks the control
 * tree, WaitFor polls for up to about 30 seconds, and OnUi reads a value on a form's own thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorvadexDesktop;
using Xunit;

namespace Dorvadex.Tests
{
    public sealed class DesktopTests
    {
        /// <summary>
        /// Depth first, each child before its descendants, so First returns the outermost match in
        /// control order.
        /// </summary>
        private static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control descendant in AllControls(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// A null result means not yet; 300 tries 100 ms apart give up after about 30 seconds with
        /// TimeoutException.
        /// </summary>
        private static T WaitFor<T>(Func<T> probe) where T : class
        {
            for (int attempt = 0; attempt < 300; attempt++)
            {
                T found = probe();
                if (found != null)
                {
                    return found;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException();
        }

        private static T OnUi<T>(Form form, Func<T> read)
        {
            // Controls must be touched on the thread that created them; Invoke runs the reader
            // there and returns its result as object.
            return (T)form.Invoke(read);
        }

        /// <summary>
        /// The program starts once, on a background thread: after a message box Mono's WinForms may
        /// miss the end of its message loop, so the test checks that the window is gone, not that
        /// the thread ended.
        /// </summary>
        [Fact]
        public void ShowsThePageOrAnErrorAndHandlesTheWindowButtons()
        {
            ServerOptions options = new ServerOptions();
            options.Port = TestSupport.FreePort();
            options.PrefixHost = "127.0.0.1";
            options.WebRoot = TestSupport.TempFolder();
            options.DataRoot = TestSupport.TempFolder();
            // The server serves this file from a temporary web root, so the window's page text is
            // known in advance.
            File.WriteAllText(Path.Combine(options.WebRoot, "index.html"), "<h1>Hello from the back end</h1>");
            using (DorvadexWebServer server = new DorvadexWebServer(options))
            {
                server.Start();
                Thread uiThread = new Thread(delegate() { TestSupport.CallPrivate(typeof(DorvadexDesktop.Program), "Main", (object)new string[] { "http://127.0.0.1:" + options.Port + "/" }); });
                uiThread.IsBackground = true;
                // WinForms needs a single-threaded apartment; being a background thread, it does
                // not keep the test process alive.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // A created handle is required before Invoke can be used on the window.
                Form window = WaitFor(delegate { return Application.OpenForms.OfType<MainWindow>().FirstOrDefault(delegate(MainWindow candidate) { return candidate.IsHandleCreated; }); });
                // The loading text still exists but its parent is hidden, which marks the end of
                // loading.
                WaitFor(delegate { return OnUi(window, delegate { return AllControls(window).FirstOrDefault(delegate(Control control) { return control.Text == "正在启动检查练考..." && !control.Parent.Visible; }); }); });
                Assert.Contains(OnUi(window, delegate { return AllControls(window).Select(delegate(Control control) { return control.Text; }).ToList(); }), delegate(string text) { return text == "Hello from the back end"; });

                Form failing = OnUi(window, delegate
                {
                    // Nothing listens on a fresh free port, so this second window fails to load
                    // and shows a message box.
                    MainWindow second = new MainWindow("http://127.0.0.1:" + TestSupport.FreePort() + "/", options.DataRoot);
                    second.Show();
                    return (Form)second;
                });
                // The message box is the only visible open form that is not a MainWindow.
                Form errorBox = WaitFor(delegate { return Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form form) { return !(form is MainWindow) && form.Visible; }); });
                Assert.Equal("检查练考", OnUi(errorBox, delegate { return errorBox.Text; }));
                errorBox.Invoke((MethodInvoker)delegate { errorBox.Controls.OfType<Button>().First().PerformClick(); });
                // The probe is inverted: it returns null while the box is still open, and the box
                // itself once it has closed.
                WaitFor(delegate { return Application.OpenForms.Cast<Form>().Contains(errorBox) ? null : errorBox; });
                failing.Invoke((MethodInvoker)failing.Close);

                Func<string> state = delegate
                {
                    // Whether the window is maximized is read two ways: from the accessible name
                    // of the toggle button and from whether its bounds fill the screen's working
                    // area.
                    Button maximize = AllControls(window).OfType<Button>().First(delegate(Button button) { return button.AccessibleName == "还原" || button.AccessibleName == "最大化"; });
                    return maximize.AccessibleName + (window.Bounds == Screen.FromControl(window).WorkingArea ? " full" : " part");
                };
                Func<string, Control> find = delegate(string name)
                {
                    return AllControls(window).First(delegate(Control control) { return control.AccessibleName == name || control.Text == name; });
                };
                // The window starts maximized; clicking the button with the first name restores
                // it, and a double-click below maximizes it again.
                Assert.Equal("还原 full", OnUi(window, state));
                window.Invoke((MethodInvoker)delegate { ((Button)find("还原")).PerformClick(); });
                Assert.Equal("最大化 part", OnUi(window, state));
                window.Invoke((MethodInvoker)delegate
                {
                    // OnMouseDoubleClick is protected, so reflection calls it on the first control
                    // named or labelled 检查练考, with a left button, 2 clicks at (5, 5).
                    typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(find("检查练考"), new object[] { new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0) });
                });
                Assert.Equal("还原 full", OnUi(window, state));
                // Minimizing is not checked: with no window manager under Xvfb, Mono reports a
                // minimized window as normal.
                window.Invoke((MethodInvoker)delegate { ((Button)find("关闭")).PerformClick(); });
                // Closing through the button disposes the window before Invoke returns.
                Assert.True(window.IsDisposed);
            }
        }

        [Fact]
        public void DownloadsChecksAndLaunchesAnUpdate()
        {
            int port = TestSupport.FreePort();
            HttpListener files = new HttpListener();
            files.Prefixes.Add("http://127.0.0.1:" + port + "/");
            files.Start();
            List<string> requested = new List<string>();
            ThreadPool.QueueUserWorkItem(delegate
            {
                while (files.IsListening)
                {
                    HttpListenerContext context = files.GetContext();
                    lock (requested)
                    {
                        requested.Add(context.Request.Url.AbsolutePath);
                    }
                    // Each answer is 200000 random bytes; only /setup.exe starts with M and Z,
                    // while every other path starts with X and Z.
                    byte[] body = new byte[200000];
                    new Random().NextBytes(body);
                    body[0] = (byte)(context.Request.Url.AbsolutePath == "/setup.exe" ? 'M' : 'X');
                    body[1] = (byte)'Z';
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            // The GUID in N format keeps the downloaded file names in the temporary folder unique
            // to this run.
            string name = "dorvadex-update-" + Guid.NewGuid().ToString("N");

            // A page from another origin than the window's address asks for an update: it is ignored.
            using (MainWindow window = new MainWindow("http://127.0.0.1:" + port + "/", TestSupport.TempFolder()))
            {
                object foreign = Activator.CreateInstance(typeof(Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { "{\"type\":\"update-package\",\"url\":\"http://127.0.0.1:" + port + "/foreign.exe\"}", "http://localhost:" + port + "/" }, null);
                typeof(MainWindow).GetMethod("OnWebMessageReceived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { null, foreign });
            }
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DorvadexDesktop.exe") + " http://127.0.0.1:" + port + "/");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = TestSupport.TempFolder();
            using (Process desktop = Process.Start(startInfo))
            {
                try
                {
                    // Collects output lines until one carries the given status, and returns every
                    // line read up to and including it.
                    Func<string, List<string>> readUntil = delegate(string status)
                    {
                        List<string> lines = new List<string>();
                        while (!lines.Any(delegate(string line) { return line.Contains("\"status\":\"" + status + "\""); }))
                        {
                            lines.Add(desktop.StandardOutput.ReadLine());
                        }
                        return lines;
                    };
                    // bad.exe does not start with M and Z, so the request must end with an error
                    // status and no launch.
                    desktop.StandardInput.WriteLine("{\"type\":\"update-package\",\"url\":\"http://127.0.0.1:" + port + "/bad.exe\",\"name\":\"" + name + "-bad.exe\"}");
                    Assert.DoesNotContain(readUntil("error"), delegate(string line) { return line.Contains("launched"); });

                    // The page may post a string, which arrives as a JSON string literal.
                    desktop.StandardInput.WriteLine("\"{\\\"type\\\":\\\"update-package\\\",\\\"url\\\":\\\"http://127.0.0.1:" + port + "/setup.exe\\\",\\\"name\\\":\\\"" + name + ".exe\\\"}\"");
                    // The first status line is a progress report, and the saved file keeps the M
                    // and Z that the listener wrote.
                    List<string> statuses = readUntil("launched-uac");
                    Assert.StartsWith("{\"type\":\"update-status\",\"status\":\"progress\",\"percent\":", statuses[0]);
                    Assert.Equal("MZ", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Path.GetTempPath(), name + ".exe")), 0, 2));
                    lock (requested)
                    {
                        Assert.DoesNotContain("/foreign.exe", requested);
                    }
                }
                finally
                {
                    // Kill stops the desktop process whatever state it is in, and Close stops the
                    // listener that the worker loop checks.
                    desktop.Kill();
                    files.Close();
                }
            }
        }

        [Fact]
        public void ReadsAndWritesTheUpdateMessagesJson()
        {
            Assert.Equal("a\"b\u00e9", TestSupport.CallPrivate(typeof(MainWindow), "ExtractJsonString", "{\"name\":\"a\\\"b\\u00e9\"}", "name"));
            Assert.Equal("", TestSupport.CallPrivate(typeof(MainWindow), "ExtractJsonString", "{\"name\":5}", "name"));
            Assert.Equal("", TestSupport.CallPrivate(typeof(MainWindow), "ExtractJsonString", "{\"url\":\"x\"}", "name"));
            // Unescaping drops the outer quotes and turns \n into a real newline.
            Assert.Equal("{\"k\":\"v\n\"}", TestSupport.CallPrivate(typeof(MainWindow), "UnescapeJsonStringLiteral", "\"{\\\"k\\\":\\\"v\\n\\\"}\""));
            // Quotes and the newline are escaped, while the carriage return and tab leave nothing
            // in the expected output.
            Assert.Equal("say \\\"hi\\\"\\n", TestSupport.CallPrivate(typeof(MainWindow), "EscapeJson", "say \"hi\"\r\n\t"));
        }
    }
}
