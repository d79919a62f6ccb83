/*
 * Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), whose browser
 * runtime runs on Windows only. It renders no page: it shows the text of the page that
 * CoreWebView2.Navigate fetched. Only the members that MainWindow uses are here.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox pageText;

        public WebView2()
        {
            pageText = new TextBox();
            pageText.Multiline = true;
            pageText.ReadOnly = true;
            pageText.BorderStyle = BorderStyle.None;
            pageText.Dock = DockStyle.Fill;
            Controls.Add(pageText);
        }

        public Color DefaultBackgroundColor
        {
            get { return pageText.BackColor; }
            set { pageText.BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
            }
            return Task.FromResult(true);
        }

        internal void ShowPageText(string text)
        {
            pageText.Text = text;
        }
    }
}
