/*
 * Starts the desktop shell: it creates the WebView2 environment and shows a BrowserChildForm for
 * the first command-line argument or the localhost default, logging and quitting if any of that
 * throws.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace BELROZA.POS.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // This is set before StartAsync runs, so its awaits resume on this thread once
        // Application.Run pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var context = new ApplicationContext();
        _ = StartAsync(context, args.Length > 0 ? args[0] : "http://localhost:5000/");
        Application.Run(context);
    }

    private static async Task StartAsync(ApplicationContext context, string uri)
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync();
            var form = new BrowserChildForm(environment, uri, SystemIcons.Application);
            context.MainForm = form;
            form.Show();
            await form.InitializeAsync();
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo iniciar la ventana del documento", error);
            // This makes Application.Run return, so Main ends after a failed start.
            context.ExitThread();
        }
    }
}
