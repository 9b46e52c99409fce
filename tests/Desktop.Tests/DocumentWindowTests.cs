using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace BELROZA.POS.Desktop.Tests;

// The window as Program joins it, on pages served on http://localhost:5000/ and the CUPS printers that .ci/run adds.
public sealed class DocumentWindowTests : IDisposable
{
    private static readonly string SolvoliaFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SOLVOLIA"
    );
    private static readonly string PrinterConfigPath = Path.Combine(SolvoliaFolder, "configuracion", "impresora_ticket.txt");
    private static readonly ConcurrentDictionary<string, string> Pages = new();

    static DocumentWindowTests()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:5000/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var found = Pages.TryGetValue(context.Request.Url.AbsolutePath, out var html);
                var body = Encoding.UTF8.GetBytes(found ? html : "<html><title>No encontrado</title></html>");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public DocumentWindowTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        File.Delete(PrinterConfigPath);
    }

    public void Dispose()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
        {
            form.Dispose();
        }
    }

    [Fact]
    public void OpensTheDocumentWithItsTitleAndStatus()
    {
        Pages["/ticket"] = "<html><head><title>Ticket 7</title></head><body>Total 3,50</body></html>";
        Pages["/propio"] = "<html><head><title>Caja BELROZA POS</title></head></html>";

        var form = Load("/ticket");
        Assert.Equal("Ticket 7 - BELROZA POS", form.Text);
        Assert.Equal("Lista para imprimir en POS-80", Status(form).Text);
        Assert.Equal("Caja BELROZA POS", Load("/propio").Text);

        var missing = Load("/no-existe");
        Assert.Equal("No se pudo cargar el documento.", Status(missing).Text);
        Assert.Equal(Color.FromArgb(185, 28, 28), Status(missing).ForeColor);
        Button(missing, "Imprimir directo").PerformClick();
        Assert.Equal("Espera a que termine de cargar el ticket.", Status(missing).Text);
    }

    private static BrowserChildForm Show(string path)
    {
        var environment = CoreWebView2Environment.CreateAsync().GetAwaiter().GetResult();
        var form = new BrowserChildForm(environment, "http://localhost:5000" + path, SystemIcons.Application);
        form.Show();
        return form;
    }

    private static void Initialize(BrowserChildForm form)
    {
        var initializing = form.InitializeAsync();
        PumpUntil(() => form.IsDisposed || (initializing.IsCompleted && Status(form).Text != "Cargando documento..."));
    }

    private static BrowserChildForm Load(string path)
    {
        var form = Show(path);
        Initialize(form);
        return form;
    }

    private static void PumpUntil(Func<bool> done, TimeSpan? limit = null)
    {
        var until = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(15));
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static ToolStripItemCollection Toolbar(Form form) => form.Controls.OfType<ToolStrip>().Single().Items;

    private static ToolStripItem Button(Form form, string text) => Toolbar(form).OfType<ToolStripButton>().Single(button => button.Text == text);

    private static ToolStripItem Status(Form form) => Toolbar(form).OfType<ToolStripLabel>().Last();
}
