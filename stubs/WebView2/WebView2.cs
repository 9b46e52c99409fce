// Stands in for Microsoft.Web.WebView2 so that the program runs off Windows:
// the control shows the loaded document's text in place of the rendered page.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly RichTextBox _page = new()
    {
        Dock = DockStyle.Fill,
        ReadOnly = true,
        BackColor = SystemColors.Window,
    };

    public WebView2() => Controls.Add(_page);

    public CoreWebView2 CoreWebView2 { get; private set; }

    public Uri Source
    {
        // Setting this before EnsureCoreWebView2Async throws here, unlike the real control, which
        // starts initialization itself.
        set => CoreWebView2.Navigate(value.AbsoluteUri);
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
    {
        if (CoreWebView2 is null)
        {
            var core = CoreWebView2 = new CoreWebView2();
            core.NavigationCompleted += (_, _) => _page.Text = core.DocumentText;
        }
        return Task.CompletedTask;
    }
}
