// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 control, Windows only): it holds a page of the
// headless Chromium behind CoreWebView2Environment and, like any renderer stand-in, paints nothing itself.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    // Called on the UI thread: the page raises its events there.
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        => CoreWebView2 ??= await CoreWebView2.CreateAsync(environment, SynchronizationContext.Current ?? new SynchronizationContext());
}
