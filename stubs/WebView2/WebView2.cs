// Stand-in du runtime Edge WebView2 (Microsoft.Web.WebView2.WinForms) : le contrôle montre
// la page en clair dans un LinkLabel ; voir Core.cs.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly LinkLabel _page = new LinkLabel { Dock = DockStyle.Fill, TabStop = false };

        public WebView2()
        {
            BackColor = Color.White;
            Controls.Add(_page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2 == null ? null : new Uri(CoreWebView2.Source); }
            // Before EnsureCoreWebView2Async this throws NullReferenceException; the real control
            // starts its own initialization instead.
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, _page);
            return Task.CompletedTask;
        }
    }
}
