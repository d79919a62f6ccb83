/*
 * Hosts a single web page in a borderless window with its own title bar, and acts as a
 * download-and-launch channel for update installers that the page requests. The window opens
 * maximized on the cursor's screen, and `maximized` plus `restoreBounds` drive every later
 * maximize, restore, drag and display change. It also does its own resize hit-testing in
 * `WndProc`. After the window is shown, the browser is created, wired and pointed at `targetUrl`.
 * Update messages from the page move from `OnWebMessageReceived` to a thread-pool download, then
 * to a scheduled task or a direct installer start. Progress and results go back to the page
 * through `PostUpdateStatus`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DorvadexDesktop
{
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// The title bar, title label and window buttons all share this height, so changing it
        /// moves all three together.
        /// </summary>
        private const int TitleBarHeight = 56;
        /// <summary>
        /// Width in pixels of the band along each client edge that `WndProc` reports as a resize
        /// border.
        /// </summary>
        private const int ResizeBorder = 7;
        /// <summary>
        /// These minimums are always capped to the current work area, so a small screen gets a
        /// smaller minimum rather than an oversized window.
        /// </summary>
        private const int PreferredMinimumWidth = 720;
        private const int PreferredMinimumHeight = 520;
        /// <summary>
        /// Win32 message and hit-test codes used by `WndProc` and by the title-bar drag in
        /// `OnTitleBarMouseDown`.
        /// </summary>
        private const int WmNcHitTest = 0x0084;
        private const int WmNcLButtonDown = 0x00A1;
        private const int HtCaption = 2;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;
        /// <summary>
        /// Name passed to `schtasks /Run /TN`. This code only runs the task; it never creates it,
        /// so the task must already exist.
        /// </summary>
        private const string UpdateTaskName = "JianchaliankaoUpdate";

        private readonly string targetUrl;
        private readonly string profilePath;
        private readonly Panel titleBar;
        private readonly PictureBox appIcon;
        private readonly Label titleLabel;
        private readonly Button minimizeButton;
        private readonly Button maximizeButton;
        private readonly Button closeButton;
        private readonly Panel contentPanel;
        private readonly WebView2 browser;
        private readonly Panel loadingPanel;
        private readonly ToolTip windowButtonTips;
        /// <summary>
        /// Bounds to go back to when leaving the maximized state. They are recalculated on first
        /// show, on drag-out, on display changes and before each maximize.
        /// </summary>
        private Rectangle restoreBounds;
        /// <summary>
        /// The window's own maximized flag. `WindowState` stays normal and the form just covers the
        /// work area, so this flag, not `WindowState`, decides resize borders and restore
        /// behaviour.
        /// </summary>
        private bool maximized;

        /// <summary>
        /// Used together with `SendMessage` so that a mouse press on the custom title bar starts
        /// the system's move loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr parameter, IntPtr data);

        /// <summary>
        /// Builds the whole control tree; sizing is left until `OnWindowShown`, when the target
        /// screen is known.
        /// </summary>
        public MainWindow(string targetUrl, string profilePath)
        {
            this.targetUrl = targetUrl;
            this.profilePath = profilePath;

            Text = "检查练考";
            // With no system border, the title bar, dragging and resizing come entirely from the
            // controls below and from `WndProc`.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi;
            // The real minimum is set by `UpdateMinimumSize` once a work area is known.
            MinimumSize = Size.Empty;
            BackColor = Color.White;
            KeyPreview = true;
            SetStyle(
                ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer,
                true);

            // `ExtractAssociatedIcon` reuses the executable's embedded icon for both the taskbar
            // and the title-bar picture.
            Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (icon != null)
            {
                Icon = icon;
            }

            titleBar = new Panel();
            titleBar.Dock = DockStyle.Top;
            titleBar.Height = TitleBarHeight;
            titleBar.BackColor = Color.FromArgb(24, 53, 47);

            appIcon = new PictureBox();
            appIcon.Location = new Point(16, 14);
            appIcon.Size = new Size(28, 28);
            appIcon.SizeMode = PictureBoxSizeMode.StretchImage;
            // `ToBitmap` makes a new bitmap owned by the picture box, and `OnWindowClosed`
            // disposes it.
            appIcon.Image = Icon == null ? null : Icon.ToBitmap();

            titleLabel = new Label();
            titleLabel.AutoSize = false;
            titleLabel.Location = new Point(54, 0);
            titleLabel.Height = TitleBarHeight;
            titleLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            titleLabel.ForeColor = Color.White;
            titleLabel.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold);
            titleLabel.Text = "检查练考";
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            windowButtonTips = new ToolTip();
            // Each button is 52 px wide, so the three fill the 156 px `windowActions` panel
            // exactly.
            minimizeButton = CreateWindowButton("\uE921", "最小化");
            maximizeButton = CreateWindowButton("\uE922", "最大化");
            closeButton = CreateWindowButton("\uE8BB", "关闭");
            // The close button gets its hover colour by hand; the other two use the
            // flat-appearance hover colours from `CreateWindowButton`.
            closeButton.MouseEnter += delegate
            {
                closeButton.BackColor = Color.FromArgb(196, 43, 28);
            };
            closeButton.MouseLeave += delegate
            {
                closeButton.BackColor = Color.Transparent;
            };
            minimizeButton.Click += delegate { WindowState = FormWindowState.Minimized; };
            maximizeButton.Click += delegate { ToggleMaximize(); };
            closeButton.Click += delegate { Close(); };

            // Docked right with wrapping turned off, the three buttons stay on one row in the
            // order they are added: minimize, maximize, close.
            FlowLayoutPanel windowActions = new FlowLayoutPanel();
            windowActions.Dock = DockStyle.Right;
            windowActions.Width = 156;
            windowActions.Height = TitleBarHeight;
            windowActions.Margin = Padding.Empty;
            windowActions.Padding = Padding.Empty;
            windowActions.WrapContents = false;
            windowActions.FlowDirection = FlowDirection.LeftToRight;
            windowActions.Controls.Add(minimizeButton);
            windowActions.Controls.Add(maximizeButton);
            windowActions.Controls.Add(closeButton);

            titleBar.Controls.Add(appIcon);
            titleBar.Controls.Add(titleLabel);
            titleBar.Controls.Add(windowActions);
            // The label leaves 210 px for the icon and buttons, but never shrinks below 120 px.
            // For example, an 800 px bar gives a 590 px label, and a 300 px bar still gives 120
            // px.
            titleBar.Resize += delegate
            {
                titleLabel.Width = Math.Max(120, titleBar.ClientSize.Width - 210);
            };

            // Dragging and double-click maximize are attached to the bar, icon and label only, so
            // presses on the window buttons still act as clicks.
            AttachTitleBarEvents(titleBar);
            AttachTitleBarEvents(appIcon);
            AttachTitleBarEvents(titleLabel);

            // The control exists here, but its `CoreWebView2` stays null until `InitializeBrowser`
            // completes.
            browser = new WebView2();
            browser.Dock = DockStyle.Fill;
            browser.DefaultBackgroundColor = Color.White;

            loadingPanel = new Panel();
            loadingPanel.Dock = DockStyle.Fill;
            loadingPanel.BackColor = Color.FromArgb(246, 248, 247);

            Label loadingLabel = new Label();
            loadingLabel.Dock = DockStyle.Fill;
            loadingLabel.Text = "正在启动检查练考...";
            loadingLabel.TextAlign = ContentAlignment.MiddleCenter;
            loadingLabel.ForeColor = Color.FromArgb(70, 83, 78);
            loadingLabel.Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Regular);
            loadingPanel.Controls.Add(loadingLabel);

            // The loading panel is added after the browser and brought to the front, so it covers
            // the browser until the first successful navigation hides it.
            contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Color.White;
            contentPanel.Controls.Add(browser);
            contentPanel.Controls.Add(loadingPanel);
            loadingPanel.BringToFront();

            // `contentPanel` is added first, so it is at the front of the z-order. Docking then
            // lays out the Top title bar first and gives the Fill panel the space below it.
            Controls.Add(contentPanel);
            Controls.Add(titleBar);

            Shown += OnWindowShown;
            FormClosed += OnWindowClosed;
            // `SystemEvents` is static and keeps a reference to this handler, which is why
            // `OnWindowClosed` unsubscribes it.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        }

        /// <summary>
        /// Creates a borderless flat button that shows `glyph` in an icon font, with `tooltip` used
        /// as both its tooltip and its accessible name.
        /// </summary>
        private Button CreateWindowButton(string glyph, string tooltip)
        {
            Button button = new Button();
            button.Width = 52;
            button.Height = TitleBarHeight;
            button.Margin = Padding.Empty;
            button.Padding = Padding.Empty;
            // Leaving the buttons out of tab order keeps keyboard focus in the page.
            button.TabStop = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(44, 76, 69);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(12, 36, 31);
            button.BackColor = Color.Transparent;
            button.ForeColor = Color.White;
            button.Font = new Font("Segoe MDL2 Assets", 10F, FontStyle.Regular);
            button.Text = glyph;
            button.AccessibleName = tooltip;
            windowButtonTips.SetToolTip(button, tooltip);
            return button;
        }

        /// <summary>
        /// Gives a control title-bar behaviour: a left double-click toggles maximize, and a left
        /// press starts a window drag.
        /// </summary>
        private void AttachTitleBarEvents(Control control)
        {
            control.MouseDoubleClick += delegate(object sender, MouseEventArgs args)
            {
                if (args.Button == MouseButtons.Left)
                {
                    ToggleMaximize();
                }
            };
            control.MouseDown += OnTitleBarMouseDown;
        }

        /// <summary>
        /// Only single left presses start a drag. The second press of a double-click is ignored so
        /// the double-click handler can toggle instead.
        /// </summary>
        private void OnTitleBarMouseDown(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left || args.Clicks > 1)
            {
                return;
            }

            // Dragging out of the maximized state restores the normal size under the cursor,
            // keeping the cursor's relative horizontal spot clamped to 15–85%. For example, on a
            // 1920 px screen with the cursor at x=1800, the ratio 0.9375 becomes 0.85. The width
            // is 1882, so the left edge is 1800−1600=200, which is then clamped to 1920−1882=38.
            if (maximized)
            {
                Point cursor = Cursor.Position;
                Screen current = Screen.FromPoint(cursor);
                Rectangle normalBounds = CalculateRestoreBounds(current.WorkingArea);
                double relativeX = Bounds.Width <= 0
                    ? 0.5
                    : Math.Max(0.15, Math.Min(0.85, (double)(cursor.X - Bounds.Left) / Bounds.Width));
                int restoredLeft = cursor.X - (int)Math.Round(normalBounds.Width * relativeX);
                restoredLeft = Math.Max(current.WorkingArea.Left, Math.Min(
                    restoredLeft, current.WorkingArea.Right - normalBounds.Width));
                restoreBounds = new Rectangle(
                    restoredLeft,
                    current.WorkingArea.Top,
                    normalBounds.Width,
                    normalBounds.Height);
                Bounds = restoreBounds;
                maximized = false;
                UpdateMaximizeButton();
            }

            // Releasing the capture and sending a caption button-down makes the system treat the
            // press as a title-bar press and run its own window-move loop.
            ReleaseCapture();
            SendMessage(Handle, WmNcLButtonDown, new IntPtr(HtCaption), IntPtr.Zero);
        }

        /// <summary>
        /// Runs after the first show so the screen under the cursor can be used. The window opens
        /// filling that work area, and a centred restore size is computed for the first restore.
        /// </summary>
        private async void OnWindowShown(object sender, EventArgs args)
        {
            Screen screen = Screen.FromPoint(Cursor.Position);
            UpdateMinimumSize(screen.WorkingArea);
            restoreBounds = CalculateRestoreBounds(screen.WorkingArea);
            maximized = true;
            Bounds = screen.WorkingArea;
            UpdateMaximizeButton();
            await InitializeBrowser();
        }

        /// <summary>
        /// The environment uses `profilePath` as the user data folder, so cookies and storage
        /// persist there. All handlers are attached before `Navigate`, so the first navigation
        /// already reports to them.
        /// </summary>
        private async Task InitializeBrowser()
        {
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, profilePath, null);
            await browser.EnsureCoreWebView2Async(environment);
            // The default context menu, dev tools, status bar and browser accelerator keys are
            // turned off, while zoom stays available.
            browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            browser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            browser.CoreWebView2.Settings.IsZoomControlEnabled = true;
            browser.CoreWebView2.PermissionRequested += delegate(
                object permissionSender,
                CoreWebView2PermissionRequestedEventArgs permissionArgs)
            {
                // Only microphone requests are granted here; any other permission kind keeps
                // whatever state WebView2 gives it.
                if (permissionArgs.PermissionKind == CoreWebView2PermissionKind.Microphone)
                {
                    permissionArgs.State = CoreWebView2PermissionState.Allow;
                }
            };
            browser.CoreWebView2.NavigationCompleted += delegate(
                object navigationSender,
                CoreWebView2NavigationCompletedEventArgs navigationArgs)
            {
                // The loading panel is hidden only on success. After a failure it stays up behind
                // the error box.
                if (navigationArgs.IsSuccess)
                {
                    loadingPanel.Visible = false;
                    browser.Focus();
                }
                else
                {
                    ShowBrowserError("页面加载失败，请检查数据服务后重试。");
                }
            };
            browser.CoreWebView2.ProcessFailed += delegate
            {
                ShowBrowserError("窗口运行组件异常，请关闭后重新打开检查练考。");
            };
            // No popup window is ever created, because `Handled` is set in every case. http and
            // https targets go to the system's default handler through the shell, and other
            // schemes or URIs that fail to parse are dropped silently.
            browser.CoreWebView2.NewWindowRequested += delegate(
                object sender,
                CoreWebView2NewWindowRequestedEventArgs args)
            {
                try
                {
                    Uri requestedUri = new Uri(args.Uri);
                    if (requestedUri.Scheme == Uri.UriSchemeHttp ||
                        requestedUri.Scheme == Uri.UriSchemeHttps)
                    {
                        Process.Start(new ProcessStartInfo(requestedUri.AbsoluteUri)
                        {
                            UseShellExecute = true
                        });
                    }
                }
                catch
                {
                }

                args.Handled = true;
            };
            browser.CoreWebView2.WindowCloseRequested += delegate
            {
                Close();
            };
            browser.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            browser.CoreWebView2.Navigate(targetUrl);
        }

        // 前端请求静默更新：{"type":"update-package","url":...,"name":...}
        // 客户端在沙箱外下载安装包，完成后回发 {"type":"update-status",...}
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // 只接受与 targetUrl 同源的应用页面发来的消息，其他来源的页面不能触发下载
            Uri source;
            // `SchemeAndServer` compares scheme, host and port, with the host case-insensitive. A
            // page on the same host but a different port or scheme is therefore rejected.
            if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) ||
                Uri.Compare(source, new Uri(targetUrl), UriComponents.SchemeAndServer,
                    UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }
            string json;
            try
            {
                // The `try` catches any exception from reading `WebMessageAsJson`, and the message
                // is then ignored.
                json = args.WebMessageAsJson;
            }
            catch
            {
                return;
            }
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            // 字符串消息以带引号的 JSON 字面量形式传入，需先反转义
            string payload = json;
            // A string sent with `postMessage` arrives as a quoted JSON literal, while an object
            // arrives as raw JSON. Only the quoted form needs unescaping. The empty check above
            // makes the first-character access valid.
            if (payload[0] == '"' && payload.Length >= 2 && payload[payload.Length - 1] == '"')
            {
                payload = UnescapeJsonStringLiteral(payload);
            }
            // This is a plain substring test, not a check of the `type` field: any payload that
            // contains the text `update-package` anywhere goes on to field extraction.
            if (string.IsNullOrEmpty(payload) || payload.IndexOf("update-package", StringComparison.Ordinal) < 0)
            {
                return;
            }

            string url = ExtractJsonString(payload, "url");
            string name = ExtractJsonString(payload, "name");
            // Only http and https URLs are downloaded; a missing or other-scheme `url` ends
            // handling quietly, with no status message.
            if (string.IsNullOrEmpty(url) ||
                (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                 !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            // `GetInvalidFileNameChars` includes the path separators, so a bad name cannot point
            // outside the temp folder; it is replaced by the default installer name instead.
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                name = "检查练考更新包.exe";
            }

            string destination = Path.Combine(Path.GetTempPath(), name);
            // The download runs on a thread-pool thread so the UI stays responsive, and all
            // feedback to the page goes through `PostUpdateStatus`.
            ThreadPool.QueueUserWorkItem(delegate { DownloadAndLaunchUpdate(url, destination); });
        }

        /// <summary>
        /// Downloads `url` into a `.part` file beside `destination`, resuming and retrying, then
        /// checks the result and tries to start it. Every failure ends as an `error` status rather
        /// than an exception.
        /// </summary>
        private void DownloadAndLaunchUpdate(string url, string destination)
        {
            try
            {
                try
                {
                    // `Tls12` is added to the protocols already enabled, not set in their place. A
                    // platform that rejects the change is ignored.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                catch
                {
                }

                // A `.part` file left from an earlier run sets the starting offset, so an
                // interrupted download continues instead of starting over.
                string partial = destination + ".part";
                long resumeOffset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                const int maxAttempts = 5;
                // There are at most five attempts, and each one reuses whatever the partial file
                // holds by then.
                for (int attempt = 0; attempt < maxAttempts; attempt++)
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.Method = "GET";
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 30000;
                        request.UserAgent = "exam-check-updater";
                        // `AddRange` asks the server for bytes from `resumeOffset` to the end.
                        if (resumeOffset > 0)
                        {
                            request.AddRange(resumeOffset);
                        }

                        long total = 0;
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream source = response.GetResponseStream())
                        {
                            bool append = false;
                            // A 206 reply appends to the partial file. The total size is taken
                            // from the `Content-Range` text after its last slash: `bytes
                            // 1000-4999/5000` gives 5000. A `*` or an unparsable value leaves the
                            // total at 0, which turns off both progress and the size check.
                            if (response.StatusCode == HttpStatusCode.PartialContent)
                            {
                                string contentRange = response.Headers["Content-Range"] ?? "";
                                int slash = contentRange.LastIndexOf('/');
                                long rangeTotal;
                                if (slash >= 0 && long.TryParse(contentRange.Substring(slash + 1), out rangeTotal))
                                {
                                    total = rangeTotal;
                                }
                                append = true;
                            }
                            else if (response.StatusCode == HttpStatusCode.OK)
                            {
                                // A plain 200 reply means the range was ignored, so counting
                                // restarts at zero and `FileMode.Create` below truncates the
                                // partial file.
                                resumeOffset = 0;
                                total = response.ContentLength;
                            }
                            else
                            {
                                // Any other status is thrown into the retry catch below.
                                throw new InvalidOperationException("下载失败 HTTP " + (int)response.StatusCode);
                            }

                            using (FileStream output = new FileStream(
                                partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                byte[] buffer = new byte[81920];
                                long received = resumeOffset;
                                int lastReported = -1;
                                DateTime lastRead = DateTime.Now;
                                int read;
                                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    output.Write(buffer, 0, read);
                                    received += read;
                                    lastRead = DateTime.Now;
                                    if (total > 0)
                                    {
                                        // The percentage counts bytes already present. For
                                        // example, 2500 of 5000 bytes gives 50. It is capped at
                                        // 99, so the download itself never reports 100, and it is
                                        // sent only when the integer value changes.
                                        int percent = (int)Math.Min(99, (received * 100) / total);
                                        if (percent != lastReported)
                                        {
                                            lastReported = percent;
                                            PostUpdateStatus("progress", percent, null);
                                        }
                                    }
                                    if ((DateTime.Now - lastRead).TotalSeconds > 30)
                                    {
                                        throw new TimeoutException("下载停滞超过30秒，自动重试");
                                    }
                                }
                            }
                        }

                        // When the total is known, the file on disk must match it exactly.
                        // Otherwise the attempt throws and the next one resumes from the current
                        // length.
                        if (total > 0 && new FileInfo(partial).Length != total)
                        {
                            throw new InvalidOperationException("下载不完整，重试");
                        }
                        // An older file at `destination` is deleted first so the `.part` file can
                        // be renamed onto that name.
                        if (File.Exists(destination))
                        {
                            File.Delete(destination);
                        }
                        File.Move(partial, destination);
                        break;
                    }
                    catch (Exception)
                    {
                        // On the last attempt the error is rethrown to the outer catch, which
                        // reports its message to the page.
                        if (attempt >= maxAttempts - 1)
                        {
                            throw;
                        }
                        // The offset is re-read from disk before waiting. The waits grow linearly:
                        // 1.5, 3, 4.5 and then 6 seconds.
                        resumeOffset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                        Thread.Sleep(1500 * (attempt + 1));
                    }
                }

                // The file must begin with the two bytes `MZ`, or it is reported as invalid and
                // not run.
                using (FileStream check = File.OpenRead(destination))
                {
                    int first = check.ReadByte();
                    int second = check.ReadByte();
                    if (first != 'M' || second != 'Z')
                    {
                        throw new InvalidOperationException("安装包内容不合法");
                    }
                }

                // 将安装包复制到程序目录下的 _update，供计划任务执行
                string stagedExe = null;
                // The installer is copied to `_update\setup.exe` under Program Files. If the
                // folder or the copy fails, for example without write access, `stagedExe` stays
                // null and the scheduled-task path is skipped.
                try
                {
                    string updateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        "Dorvadex", "_update");
                    Directory.CreateDirectory(updateDir);
                    string stagedSetup = Path.Combine(updateDir, "setup.exe");
                    File.Copy(destination, stagedSetup, true);
                    stagedExe = stagedSetup;
                }
                catch
                {
                }
                // The task path counts as started only if `RunUpdateViaTask` sees the installer
                // process appear.
                if (stagedExe != null && RunUpdateViaTask(stagedExe))
                {
                    // 计划任务已启动安装器，不再自行启动
                    PostUpdateStatus("launched-silent", null, null);
                    System.Threading.Timer watchdog = null;
                    watchdog = new System.Threading.Timer(delegate
                    {
                        if (watchdog != null)
                        {
                            watchdog.Dispose();
                        }
                        PostUpdateStatus("error", null,
                            "自动安装未能启动（计划任务动作失效），可重试或运行安装包手动升级");
                    }, null, 60000, Timeout.Infinite);
                    return;
                }
                // The fallback starts the downloaded file through the shell with `/S`. The
                // `launched-uac` status is posted before the start is attempted.
                PostUpdateStatus("launched-uac", null, null);
                try
                {
                    Process.Start(new ProcessStartInfo(destination)
                    {
                        UseShellExecute = true,
                        Arguments = "/S"
                    });
                }
                catch (Exception startError)
                {
                    // Native error 1223 gets its own message about the cancelled authorization
                    // prompt; any other start failure reports the exception text.
                    string reason = startError is Win32Exception &&
                                    ((Win32Exception)startError).NativeErrorCode == 1223
                        ? "已取消系统授权提示，更新中止"
                        : "安装器启动失败：" + startError.Message;
                    PostUpdateStatus("error", null, reason);
                }
            }
            catch (Exception error)
            {
                PostUpdateStatus("error", null, error.Message ?? "下载失败");
            }
        }

        /// <summary>
        /// Records the PIDs of existing `setup` processes and runs the scheduled task, waiting up
        /// to 15 s for `schtasks`. It then polls for about 8 s (16 polls × 500 ms) for a new
        /// `setup` process whose image is the staged file. It returns true only when one is found,
        /// and false on any error.
        /// </summary>
        private bool RunUpdateViaTask(string stagedExe)
        {
            try
            {
                HashSet<int> baseline = new HashSet<int>();
                foreach (Process candidate in Process.GetProcessesByName("setup"))
                {
                    baseline.Add(candidate.Id);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo("schtasks", "/Run /TN " + UpdateTaskName);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process schtasks = Process.Start(startInfo))
                {
                    if (schtasks == null)
                    {
                        return false;
                    }
                    // If `schtasks` has not exited within 15 s, it is not treated as a failure,
                    // and polling still decides the result.
                    schtasks.WaitForExit(15000);
                    if (schtasks.HasExited && schtasks.ExitCode != 0)
                    {
                        return false;
                    }
                }

                string expectedExe = null;
                try
                {
                    // A full path is used so that the comparison with each candidate's module path
                    // is not thrown off by path formatting.
                    expectedExe = Path.GetFullPath(stagedExe);
                }
                catch
                {
                    expectedExe = stagedExe;
                }

                for (int attempt = 0; attempt < 16; attempt++)
                {
                    Thread.Sleep(500);
                    Process[] candidates;
                    try
                    {
                        candidates = Process.GetProcessesByName("setup");
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (Process candidate in candidates)
                    {
                        try
                        {
                            // Processes that were already running before the task started are
                            // skipped, so an unrelated `setup` cannot count as success.
                            if (baseline.Contains(candidate.Id))
                            {
                                continue;
                            }
                            bool sameImage = true;
                            try
                            {
                                // `MainModule` can fail for another user's or an elevated process;
                                // that case is handled by the `Win32Exception` catch below.
                                string candidatePath = Path.GetFullPath(candidate.MainModule.FileName);
                                sameImage = String.Equals(candidatePath, expectedExe, StringComparison.OrdinalIgnoreCase);
                            }
                            catch (Win32Exception)
                            {
                                // 无权读取模块路径时，新出现的 setup.exe 本身即视为安装器
                                sameImage = true;
                            }
                            if (sameImage)
                            {
                                return true;
                            }
                        }
                        finally
                        {
                            // Each polled `Process` is disposed whether it matched or not.
                            candidate.Dispose();
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        // 下载线程上报进度/完成状态，回发给沙箱内的前端页面
        private void PostUpdateStatus(string status, int? percent, string message)
        {
            // `BeginInvoke` needs a live window handle. A close that races past this check makes
            // `BeginInvoke` throw, and the catch below swallows it.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    // If the browser has not finished initializing, the status is dropped.
                    if (browser.CoreWebView2 == null)
                    {
                        return;
                    }
                    StringBuilder json = new StringBuilder("{\"type\":\"update-status\",\"status\":\"");
                    json.Append(EscapeJson(status)).Append("\"");
                    if (percent != null)
                    {
                        json.Append(",\"percent\":").Append(percent.Value);
                    }
                    if (!String.IsNullOrEmpty(message))
                    {
                        json.Append(",\"message\":\"").Append(EscapeJson(message)).Append("\"");
                    }
                    json.Append("}");
                    browser.CoreWebView2.PostWebMessageAsString(json.ToString());
                });
            }
            catch
            {
            }
        }

        // WebMessageAsJson 返回 JSON 字面量（带引号），反转义得到消息字符串本身
        private static string UnescapeJsonStringLiteral(string literal)
        {
            int end = literal.Length - 1;
            StringBuilder output = new StringBuilder(literal.Length);
            for (int index = 1; index < end; index++)
            {
                char current = literal[index];
                // A backslash directly before the closing quote has nothing left to escape, so it
                // is copied as it is.
                if (current == '\\' && index + 1 < end)
                {
                    index++;
                    char escaped = literal[index];
                    if (escaped == 'n')
                    {
                        output.Append('\n');
                    }
                    else if (escaped == 't')
                    {
                        output.Append('\t');
                    }
                    else if (escaped == 'r')
                    {
                        output.Append('\r');
                    }
                    else if (escaped == 'u' && index + 4 < end)
                    {
                        output.Append((char)Convert.ToInt32(literal.Substring(index + 1, 4), 16));
                        index += 4;
                    }
                    else
                    {
                        output.Append(escaped);
                    }
                    continue;
                }
                output.Append(current);
            }
            return output.ToString();
        }

        // 极简 JSON 字符串字段抽取（载文仅含 type/url/name）
        private static string ExtractJsonString(string json, string key)
        {
            // The marker must be the quoted key followed directly by a colon. With a space after
            // the colon, or a non-string value, the result is an empty string. The first match
            // anywhere in the text wins.
            string marker = "\"" + key + "\":";
            int markerIndex = json.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return "";
            }
            int index = markerIndex + marker.Length;
            if (index >= json.Length || json[index] != '"')
            {
                return "";
            }
            index++;
            StringBuilder output = new StringBuilder();
            // Reads up to the next unescaped quote, using the same escape rules as
            // `UnescapeJsonStringLiteral`. An unterminated value returns whatever was read up to
            // the end.
            for (; index < json.Length && json[index] != '"'; index++)
            {
                if (json[index] == '\\' && index + 1 < json.Length)
                {
                    index++;
                    char escaped = json[index];
                    if (escaped == 'n')
                    {
                        output.Append('\n');
                    }
                    else if (escaped == 't')
                    {
                        output.Append('\t');
                    }
                    else if (escaped == 'r')
                    {
                        output.Append('\r');
                    }
                    else if (escaped == 'u' && index + 4 < json.Length)
                    {
                        output.Append((char)Convert.ToInt32(json.Substring(index + 1, 4), 16));
                        index += 4;
                    }
                    else
                    {
                        output.Append(escaped);
                    }
                    continue;
                }
                output.Append(json[index]);
            }
            return output.ToString();
        }

        /// <summary>
        /// Escapes quotes and backslashes, turns newlines into `\n`, and drops carriage returns and
        /// tabs; null becomes empty. For example, `a"b` becomes `a\"b`.
        /// </summary>
        private static string EscapeJson(string value)
        {
            StringBuilder output = new StringBuilder();
            foreach (char character in value ?? "")
            {
                if (character == '"' || character == '\\')
                {
                    output.Append('\\');
                }
                if (character == '\n')
                {
                    output.Append("\\n");
                    continue;
                }
                if (character == '\r' || character == '\t')
                {
                    continue;
                }
                output.Append(character);
            }
            return output.ToString();
        }

        /// <summary>
        /// `BeginInvoke` posts the modal box, so the WebView2 event handler that called this
        /// returns before the box opens.
        /// </summary>
        private void ShowBrowserError(string message)
        {
            if (IsDisposed)
            {
                return;
            }
            BeginInvoke((MethodInvoker)delegate
            {
                MessageBox.Show(
                    this,
                    message,
                    "检查练考",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            });
        }

        /// <summary>
        /// Restoring reapplies the saved bounds. Maximizing saves the current bounds first, then
        /// fills the work area of the screen holding most of the window.
        /// </summary>
        private void ToggleMaximize()
        {
            if (maximized)
            {
                maximized = false;
                Bounds = restoreBounds;
            }
            else
            {
                restoreBounds = Bounds;
                FitToScreen(Screen.FromControl(this));
            }
            UpdateMaximizeButton();
        }

        /// <summary>
        /// Fills the work area rather than the whole screen, so the taskbar stays visible. The
        /// current bounds are saved only while not maximized, and a centred default is used if no
        /// usable size was ever saved.
        /// </summary>
        private void FitToScreen(Screen screen)
        {
            UpdateMinimumSize(screen.WorkingArea);
            if (!maximized && Width > 0 && Height > 0)
            {
                restoreBounds = Bounds;
            }
            if (restoreBounds.Width <= 0 || restoreBounds.Height <= 0)
            {
                restoreBounds = CalculateRestoreBounds(screen.WorkingArea);
            }
            maximized = true;
            Bounds = screen.WorkingArea;
            UpdateMaximizeButton();
        }

        private void UpdateMinimumSize(Rectangle workArea)
        {
            // For example, a 1280×480 work area gives a minimum of 720×480.
            MinimumSize = new Size(
                Math.Min(PreferredMinimumWidth, workArea.Width),
                Math.Min(PreferredMinimumHeight, workArea.Height));
        }

        /// <summary>
        /// Takes 98% of the work-area width and 96% of its height, but no less than the capped
        /// minimum and no more than the work area, then centres the result. For example, 1920×1040
        /// at the origin gives 1882×998 at (19, 21). A 600×400 area gives 600×400 at its own
        /// corner.
        /// </summary>
        private static Rectangle CalculateRestoreBounds(Rectangle workArea)
        {
            int preferredMinimumWidth = Math.Min(PreferredMinimumWidth, workArea.Width);
            int preferredMinimumHeight = Math.Min(PreferredMinimumHeight, workArea.Height);
            int width = Math.Min(
                workArea.Width,
                Math.Max(preferredMinimumWidth, (int)Math.Round(workArea.Width * 0.98)));
            int height = Math.Min(
                workArea.Height,
                Math.Max(preferredMinimumHeight, (int)Math.Round(workArea.Height * 0.96)));
            int left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            int top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
            return new Rectangle(left, top, width, height);
        }

        private void UpdateMaximizeButton()
        {
            if (maximizeButton == null)
            {
                return;
            }
            // The glyph and accessible name follow `maximized`, so this must run after every
            // change of that flag.
            maximizeButton.Text = maximized ? "\uE923" : "\uE922";
            maximizeButton.AccessibleName = maximized ? "还原" : "最大化";
        }

        /// <summary>
        /// Display-change events arrive on a system thread, so the work is marshalled to the UI
        /// thread. A maximized window refills the new work area, and a normal window is shrunk and
        /// moved to fit it. For example, restore bounds of 100,100,1600×900 on a 1280×680 area at
        /// the origin become 0,0,1280×680.
        /// </summary>
        private void OnDisplaySettingsChanged(object sender, EventArgs args)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            BeginInvoke((MethodInvoker)delegate
            {
                Screen screen = Screen.FromControl(this);
                UpdateMinimumSize(screen.WorkingArea);
                if (maximized)
                {
                    FitToScreen(screen);
                    return;
                }

                Rectangle workArea = screen.WorkingArea;
                // A restore size that was never set falls back to the preferred minimum before
                // being capped to the work area.
                int width = Math.Min(
                    restoreBounds.Width > 0 ? restoreBounds.Width : PreferredMinimumWidth,
                    workArea.Width);
                int height = Math.Min(
                    restoreBounds.Height > 0 ? restoreBounds.Height : PreferredMinimumHeight,
                    workArea.Height);
                int left = Math.Max(workArea.Left, Math.Min(restoreBounds.Left, workArea.Right - width));
                int top = Math.Max(workArea.Top, Math.Min(restoreBounds.Top, workArea.Bottom - height));
                restoreBounds = new Rectangle(left, top, width, height);
                Bounds = restoreBounds;
            });
        }

        private void OnWindowClosed(object sender, FormClosedEventArgs args)
        {
            // The static system event would otherwise keep this form alive and call into it after
            // disposal.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            browser.Dispose();
            windowButtonTips.Dispose();
            if (appIcon.Image != null)
            {
                appIcon.Image.Dispose();
            }
        }

        /// <summary>
        /// When not maximized, the default hit-test result is kept except within `ResizeBorder`
        /// pixels of a client edge. Corners are checked before sides, so a point in two bands gets
        /// the diagonal code. For example, in a 1000×700 client, (995, 3) gives top-right. When
        /// maximized, no edges resize.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            if (message.Msg == WmNcHitTest && !maximized)
            {
                // The base call runs first, so points away from the edges keep the normal result
                // already in `message.Result`.
                base.WndProc(ref message);
                Point point = PointToClient(Cursor.Position);
                bool left = point.X <= ResizeBorder;
                bool right = point.X >= ClientSize.Width - ResizeBorder;
                bool top = point.Y <= ResizeBorder;
                bool bottom = point.Y >= ClientSize.Height - ResizeBorder;

                if (left && top)
                {
                    message.Result = new IntPtr(HtTopLeft);
                    return;
                }
                if (right && top)
                {
                    message.Result = new IntPtr(HtTopRight);
                    return;
                }
                if (left && bottom)
                {
                    message.Result = new IntPtr(HtBottomLeft);
                    return;
                }
                if (right && bottom)
                {
                    message.Result = new IntPtr(HtBottomRight);
                    return;
                }
                if (left)
                {
                    message.Result = new IntPtr(HtLeft);
                    return;
                }
                if (right)
                {
                    message.Result = new IntPtr(HtRight);
                    return;
                }
                if (top)
                {
                    message.Result = new IntPtr(HtTop);
                    return;
                }
                if (bottom)
                {
                    message.Result = new IntPtr(HtBottom);
                    return;
                }
                return;
            }

            base.WndProc(ref message);
        }
    }
}
