// Stand-in voor Microsoft Edge WebView2 (Microsoft.Web.WebView2.WinForms): het besturingselement toont
// alleen het adres waarop het staat; de pagina zelf is de stand-in in Microsoft.Web.WebView2.Core.
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// In this stub, setup finishes before the method returns, and the default environment is
        /// awaited synchronously. The library control completes its task only after asynchronous
        /// initialization.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return Task.FromResult(0);
            if (!IsHandleCreated) CreateHandle();
            CoreWebView2 = new CoreWebView2(environment ?? CoreWebView2Environment.CreateAsync().Result, action => { if (!IsDisposed) BeginInvoke(action); });
            CoreWebView2.NavigationCompleted += (sender, e) => { Text = CoreWebView2.Source; Invalidate(); };
            CoreWebView2.PageClosed += () => { var form = FindForm(); if (form != null) form.Close(); };
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
