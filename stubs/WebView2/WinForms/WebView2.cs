/*
 * Stand-in for the WebView2 browser (Microsoft.Web.WebView2.WinForms): a plain control that owns
 * one stand-in CoreWebView2. It draws no page; it shows the background colour and the address of
 * the page it has loaded.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private string address = "";

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment);
                CoreWebView2.NavigationStarting += (sender, args) => { address = args.Uri; Invalidate(); };
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, address, Font, new Point(12, 12), ForeColor);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
