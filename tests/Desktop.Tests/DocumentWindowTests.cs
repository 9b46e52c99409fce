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
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace BELROZA.POS.Desktop.Tests;

// The window as Program joins it, on pages served on http://localhost:5000/ and the CUPS printers that .ci/run adds.
public sealed class DocumentWindowTests : IDisposable
{
    /// <summary>
    /// This is the same folder AppLog writes under, so the log test can read the file directly.
    /// </summary>
    private static readonly string SolvoliaFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SOLVOLIA"
    );
    private static readonly string PrinterConfigPath = Path.Combine(SolvoliaFolder, "configuracion", "impresora_ticket.txt");
    /// <summary>
    /// The map is concurrent because the listener thread reads it while tests add pages; keys are
    /// request paths such as /ticket.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Pages = new();

    static DocumentWindowTests()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:5000/");
        listener.Start();
        // One background thread answers requests one at a time and does not keep the test process
        // alive.
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                var found = Pages.TryGetValue(context.Request.Url.AbsolutePath, out var html);
                // Unknown paths answer 404 with a page titled No encontrado, which the
                // missing-document check relies on.
                var body = Encoding.UTF8.GetBytes(found ? html : "<html><title>No encontrado</title></html>");
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public DocumentWindowTests()
    {
        // A fresh context per test lets posted handlers run when PumpUntil calls DoEvents, and
        // deleting the config file starts each test with no saved printer.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        File.Delete(PrinterConfigPath);
    }

    public void Dispose()
    {
        // The list is copied first because disposing a form removes it from OpenForms, and
        // emptying it keeps preview dialogs from leaking into the next test.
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
        // Expects the page title to get the suffix " - BELROZA POS", while a title already naming
        // the product is kept as is.
        Assert.Equal("Ticket 7 - BELROZA POS", form.Text);
        Assert.Equal("Lista para imprimir en POS-80", Status(form).Text);
        Assert.Equal("Caja BELROZA POS", Load("/propio").Text);

        // Expects a navigation to another host to leave the loaded ticket ready, so direct
        // printing still succeeds.
        form.Controls.OfType<WebView2>().Single().Source = new Uri("http://localhost:5001/externo");
        Assert.Equal("Lista para imprimir en POS-80", Status(form).Text);
        Button(form, "Imprimir directo").PerformClick();
        Assert.Equal("Ticket enviado correctamente a POS-80.", Status(form).Text);

        // The 404 makes the navigation fail, so the status turns red and printing is refused.
        var missing = Load("/no-existe");
        Assert.Equal("No se pudo cargar el documento.", Status(missing).Text);
        Assert.Equal(Color.FromArgb(185, 28, 28), Status(missing).ForeColor);
        Button(missing, "Imprimir directo").PerformClick();
        Assert.Equal("Espera a que termine de cargar el ticket.", Status(missing).Text);
    }

    [Fact]
    public void SelectsTheSavedPrinterElseATicketPrinterAndSavesANewChoice()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrinterConfigPath)!);
        File.WriteAllText(PrinterConfigPath, "Desinstalada");
        // The saved name is not an installed printer, so the window is expected to fall back to
        // POS-80.
        Assert.Equal("POS-80", Toolbar(Show("/")).OfType<ToolStripComboBox>().Single().SelectedItem);

        File.WriteAllText(PrinterConfigPath, "oficina");
        var printers = Toolbar(Show("/")).OfType<ToolStripComboBox>().Single();
        // The saved "oficina" is expected to select the installed "Oficina", matching regardless
        // of case.
        Assert.Equal("Oficina", printers.SelectedItem);

        printers.SelectedItem = "POS-80";
        Assert.Equal("POS-80", File.ReadAllText(PrinterConfigPath));
    }

    [Fact]
    public void PrintsDirectlyTheCopiesThePageAsksForOnceItHasLoaded()
    {
        Pages["/copias"] = "<html data-belroza-print-copies=\"2\"><head><title>Ticket</title></head></html>";
        var form = Show("/copias");
        Button(form, "Imprimir directo").PerformClick();
        // Without InitializeAsync the page never loads, so printing is refused.
        Assert.Equal("Espera a que termine de cargar el ticket.", Status(form).Text);

        Initialize(form);
        Button(form, "Imprimir directo").PerformClick();
        PumpUntil(() => Status(form).Text.Contains("enviadas"));
        // The copy count comes from the root's data-belroza-print-copies, exposed to scripts as
        // dataset.belrozaPrintCopies.
        Assert.Equal("2 copias enviadas correctamente a POS-80.", Status(form).Text);
    }

    [Fact]
    public void PrintsWhenThePageCallsWindowPrintAndIgnoresOtherMessages()
    {
        Pages["/auto"] = "<html data-belroza-print-copies=\"9\"><body><script>window.print();</script></body></html>";
        Pages["/otro"] = "<html><body><script>window.chrome.webview.postMessage({ type: 'otro' });</script></body></html>";

        var form = Load("/auto");
        PumpUntil(() => Status(form).Text.Contains("enviadas"));
        // Expects the page's request for 9 copies to be capped at 3.
        Assert.Equal("3 copias enviadas correctamente a POS-80.", Status(form).Text);

        var other = Load("/otro");
        // The condition is never true, so this pumps a full second to let any posted message be
        // handled before checking that nothing changed.
        PumpUntil(() => false, TimeSpan.FromSeconds(1));
        Assert.Equal("Lista para imprimir en POS-80", Status(other).Text);
    }

    [Fact]
    public void OpensThePrintPreviewOnceThePageHasLoaded()
    {
        Pages["/vista"] = "<html><body>Ticket</body></html>";
        var form = Show("/vista");
        Button(form, "Vista de impresión").PerformClick();
        Assert.Equal("Espera a que termine de cargar el ticket.", Status(form).Text);
        Assert.Empty(Application.OpenForms.OfType<PrintPreviewDialog>());

        Initialize(form);
        Button(form, "Vista de impresión").PerformClick();
        Assert.Single(Application.OpenForms.OfType<PrintPreviewDialog>());
    }

    [Fact]
    public void LoadsLocalNewWindowsInPlaceAndClosesOnWindowClose()
    {
        Pages["/abre"] = "<html><head><title>Abre</title></head><body><script>window.open('destino');</script></body></html>";
        Pages["/destino"] = "<html><head><title>Destino</title></head></html>";
        Pages["/cierra"] = "<html><body><script>window.close();</script></body></html>";

        var form = Load("/abre");
        PumpUntil(() => form.Text == "Destino - BELROZA POS");
        Assert.Equal("Destino - BELROZA POS", form.Text);

        var closing = Show("/cierra");
        Initialize(closing);
        PumpUntil(() => closing.IsDisposed);
        Assert.True(closing.IsDisposed);
    }

    [Fact]
    public void WritesMessagesAndExceptionsToTheLog()
    {
        // A unique marker tells this run's lines apart, since the log is only ever appended to.
        var marker = Guid.NewGuid().ToString();
        AppLog.Write("Mensaje " + marker);
        AppLog.WriteException("Fallo " + marker, new InvalidOperationException("causa"));

        var lines = File.ReadAllLines(Path.Combine(SolvoliaFolder, "logs", "desktop.log"));
        Assert.Contains(lines, line => line.EndsWith("| Mensaje " + marker));
        // Exception text begins with the type's full name and message, which is what this match
        // relies on.
        Assert.Contains(lines, line => line.Contains("| Fallo " + marker + " | System.InvalidOperationException: causa"));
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
        // Also stops when the form is disposed, since a page that calls window.close ends the
        // window during loading.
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
        // On timeout this returns quietly and leaves the failure to the assertion that follows.
        var until = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(15));
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static ToolStripItemCollection Toolbar(Form form) => form.Controls.OfType<ToolStrip>().Single().Items;

    private static ToolStripItem Button(Form form, string text) => Toolbar(form).OfType<ToolStripButton>().Single(button => button.Text == text);

    /// <summary>
    /// The status is taken as the last label on the toolbar.
    /// </summary>
    private static ToolStripItem Status(Form form) => Toolbar(form).OfType<ToolStripLabel>().Last();
}
