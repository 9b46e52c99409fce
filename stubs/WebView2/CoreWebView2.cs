// Stands in for Microsoft.Web.WebView2 so that the program runs off Windows:
// fetches the document over HTTP, runs its scripts with Jint and prints its text with System.Drawing.Printing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private const RegexOptions HtmlOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string DocumentScript = """
        var window = globalThis;
        var document = { title: __title, documentElement: { dataset: __dataset, classList: new Set() } };
        window.chrome = { webview: { postMessage: message => __postMessage(JSON.stringify(message)) } };
        window.close = () => __close();
        window.open = url => __open(String(url));
        """;
    private static readonly HttpClient Http = new();
    private readonly SynchronizationContext _context = SynchronizationContext.Current;
    private readonly List<string> _scripts = [];
    private Engine _engine = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<object> DocumentTitleChanged;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> WindowCloseRequested;

    /// <summary>
    /// None of these settings is read in this stub, unlike the real control, where a false
    /// IsWebMessageEnabled removes chrome.webview.postMessage from the page.
    /// </summary>
    public CoreWebView2Settings Settings { get; } = new();
    public string DocumentTitle { get; private set; } = string.Empty;
    internal string Source { get; private set; } = "about:blank";
    internal string DocumentText { get; private set; } = string.Empty;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        _scripts.Add(javaScript);
        return Task.FromResult(_scripts.Count.ToString(CultureInfo.InvariantCulture));
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        // The script runs synchronously in the Jint engine of the last navigation, while the real
        // control runs it in the page's browser context.
        var json = new JsonSerializer(_engine).Serialize(_engine.Evaluate(javaScript));
        return Task.FromResult(json.IsUndefined() ? "null" : json.ToString());
    }

    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
    {
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(printSettings.PrinterName))
        {
            return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
        }
        try
        {
            using var document = CreatePrintDocument(printSettings);
            document.Print();
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }
        catch (Exception)
        {
            return Task.FromResult(CoreWebView2PrintStatus.OtherError);
        }
    }

    /// <summary>
    /// The kind is ignored here, and a Windows Forms preview of the extracted text opens, where the
    /// real control shows the browser's print dialog for the rendered page.
    /// </summary>
    public void ShowPrintUI(CoreWebView2PrintDialogKind kind) =>
        new PrintPreviewDialog { Document = CreatePrintDocument(new CoreWebView2PrintSettings()) }.Show();

    /// <summary>
    /// This stub fetches the page with HttpClient and keeps only its text and a minimal document
    /// object, while the real control loads and renders a full DOM.
    /// </summary>
    internal async void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this, new(false, CoreWebView2WebErrorStatus.OperationCanceled));
            return;
        }

        var html = string.Empty;
        var isSuccess = true;
        if (uri != "about:blank")
        {
            try
            {
                using var response = await Http.GetAsync(uri);
                html = await response.Content.ReadAsStringAsync();
                isSuccess = response.IsSuccessStatusCode;
            }
            catch (HttpRequestException)
            {
                isSuccess = false;
            }
        }

        Source = uri;
        DocumentTitle = WebUtility.HtmlDecode(Regex.Match(html, "<title[^>]*>(.*?)</title>", HtmlOptions).Groups[1].Value).Trim();
        var text = Regex.Replace(html, @"<(head|title|script|style)\b.*?</\1>", string.Empty, HtmlOptions);
        text = Regex.Replace(text, @"<br\b[^>]*>|</(p|div|tr|li|h\d|table)>", "\n", RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "</t[dh]>", " "), "<[^>]*>", string.Empty));
        DocumentText = string.Join("\n", text.Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim()).Where(line => line.Length > 0));
        DocumentTitleChanged?.Invoke(this, null);
        RunScripts(html);
        NavigationCompleted?.Invoke(this, new(isSuccess));
    }

    private void RunScripts(string html)
    {
        _engine = new Engine();
        var dataset = new JsObject(_engine);
        var root = Regex.Match(html, @"<html\b[^>]*>", RegexOptions.IgnoreCase).Value;
        foreach (Match attribute in Regex.Matches(root, @"\sdata-([\w-]+)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))"))
        {
            var name = Regex.Replace(attribute.Groups[1].Value.ToLowerInvariant(), "-([a-z])", part => part.Groups[1].Value.ToUpperInvariant());
            dataset.Set(name, WebUtility.HtmlDecode(attribute.Groups["value"].Value));
        }
        _engine.SetValue("__title", DocumentTitle)
            .SetValue("__dataset", dataset)
            .SetValue("__postMessage", new Action<string>(json => Raise(() => WebMessageReceived?.Invoke(this, new(Source, json)))))
            .SetValue("__close", new Action(() => Raise(() => WindowCloseRequested?.Invoke(this, null))))
            .SetValue("__open", new Action<string>(url => Raise(() => NewWindowRequested?.Invoke(this, new(new Uri(new Uri(Source), url).AbsoluteUri)))))
            .Execute(DocumentScript);

        var inlineScripts = Regex.Matches(html, @"<script\b(?![^>]*\bsrc=)[^>]*>(.*?)</script>", HtmlOptions)
            .Cast<Match>()
            .Select(script => script.Groups[1].Value);
        foreach (var script in _scripts.Concat(inlineScripts))
        {
            try
            {
                _engine.Execute(script);
            }
            catch (Exception)
            {
                // As in a browser, an error stops only the script that threw.
            }
        }
    }

    // Like the real control, the page's requests reach the host after the script that made them.
    private void Raise(Action handler) => _context.Post(_ => handler(), null);

    /// <summary>
    /// Printing here lays out the stripped text as monospace lines, whereas the real control prints
    /// the rendered page and honours orientation, backgrounds and headers.
    /// </summary>
    private PrintDocument CreatePrintDocument(CoreWebView2PrintSettings printSettings)
    {
        static int Hundredths(double inches) => (int)Math.Round(inches * 100);
        var lines = DocumentText.Split('\n');
        var next = 0;
        var document = new PrintDocument { PrintController = new StandardPrintController() };
        if (printSettings.PrinterName is not null)
        {
            document.PrinterSettings.PrinterName = printSettings.PrinterName;
        }
        document.DefaultPageSettings.Margins = new Margins(
            Hundredths(printSettings.MarginLeft),
            Hundredths(printSettings.MarginRight),
            Hundredths(printSettings.MarginTop),
            Hundredths(printSettings.MarginBottom)
        );
        document.BeginPrint += (_, _) => next = 0;
        document.PrintPage += (_, args) =>
        {
            using var font = new Font(FontFamily.GenericMonospace, (float)(9 * printSettings.ScaleFactor));
            var bounds = args.MarginBounds;
            for (float y = bounds.Top; next < lines.Length && (y == bounds.Top || y + font.Height <= bounds.Bottom); y += font.Height)
            {
                args.Graphics.DrawString(lines[next++], font, Brushes.Black, bounds.Left, y);
            }
            args.HasMorePages = next < lines.Length;
        };
        return document;
    }
}
