// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms), compiled in only
// where Edge's WebView2 runtime does not exist. It renders nothing; see CoreWebView2.cs.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Color DefaultBackgroundColor { get; set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }
}
