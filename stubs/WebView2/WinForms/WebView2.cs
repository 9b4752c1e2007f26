// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.WinForms): the browser control for Windows Forms.
// Not the real library. EnsureCoreWebView2Async creates the recording core at once; the control passes on the
// messages its core receives from the page.
#nullable disable
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class CoreWebView2CreationProperties
{
    public string UserDataFolder { get; set; }
}

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; }
    public CoreWebView2CreationProperties CreationProperties { get; set; }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 == null)
        {
            CoreWebView2 = new CoreWebView2();
            CoreWebView2.WebMessageReceived += (_, e) => WebMessageReceived?.Invoke(this, e);
        }
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        CoreWebView2 = null;
        base.Dispose(disposing);
    }
}
