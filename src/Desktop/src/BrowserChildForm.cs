/*
 * Shows a locally served document in a WebView2 window and prints it straight to a printer picked
 * from a toolbar. The constructor builds the toolbar and chooses a printer. InitializeAsync must
 * then be awaited: it sets up the browser, hooks navigation and message events, injects a script
 * that turns the page's window.print into a web message, and only then navigates. The Print
 * button, Ctrl+P and that message all lead to PrintDirectAsync. It is gated by the shared
 * _printing and _documentReady flags and sends one PrintAsync call per copy. The chosen printer
 * name is kept in a text file and restored the next time the window opens.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BELROZA.POS.Desktop;

internal sealed class BrowserChildForm : Form
{
    /// <summary>
    /// Only absolute http or https URIs on a loopback host with this port count as in-app pages.
    /// Every other navigation is cancelled and handed to the system browser.
    /// </summary>
    private const int Port = 5000;
    /// <summary>
    /// The file holds nothing but the printer name as plain text. It is trimmed when read back.
    /// </summary>
    private static readonly string PrinterConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SOLVOLIA",
        "configuracion",
        "impresora_ticket.txt"
    );

    private readonly CoreWebView2Environment _environment;
    private readonly string _uri;
    private readonly WebView2 _webView;
    private readonly ToolStripComboBox _printerCombo;
    private readonly ToolStripButton _directPrintButton;
    private readonly ToolStripButton _printPreviewButton;
    private readonly ToolStripLabel _statusLabel;
    /// <summary>
    /// Set to false when each allowed navigation starts and to the success flag when it completes.
    /// Direct printing and the preview both refuse to run while it is false.
    /// </summary>
    private bool _documentReady;
    /// <summary>
    /// Stops a second print run from starting while one is in progress. It is reset in the finally
    /// block of PrintDirectAsync.
    /// </summary>
    private bool _printing;

    internal BrowserChildForm(
        CoreWebView2Environment environment,
        string uri,
        Icon icon,
        string? title = null,
        int width = 900,
        int height = 780
    )
    {
        _environment = environment;
        _uri = uri;
        Text = string.IsNullOrWhiteSpace(title) ? "BELROZA POS - Documento" : title.Trim();
        StartPosition = FormStartPosition.CenterParent;
        // Clamped into 520–1500 by 560–1100, so a requested 300x2000 becomes 520x1100.
        Size = new Size(Math.Clamp(width, 520, 1500), Math.Clamp(height, 560, 1100));
        MinimumSize = new Size(520, 560);
        Icon = icon;
        KeyPreview = true;

        var toolbar = new ToolStrip
        {
            Dock = DockStyle.Top,
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(8, 5, 8, 5),
            AutoSize = true,
            BackColor = Color.FromArgb(247, 248, 250),
            RenderMode = ToolStripRenderMode.System,
        };
        toolbar.Items.Add(new ToolStripLabel("Impresora:"));
        _printerCombo = new ToolStripComboBox
        {
            AutoSize = false,
            Width = 285,
            DropDownStyle = ComboBoxStyle.DropDownList,
            ToolTipText = "Impresora que recibirá los tickets",
        };
        // Setting SelectedItem inside LoadInstalledPrinters also raises this event, so the printer
        // picked at startup is written to the config file at once.
        _printerCombo.SelectedIndexChanged += (_, _) => SaveSelectedPrinter();
        toolbar.Items.Add(_printerCombo);
        toolbar.Items.Add(new ToolStripSeparator());
        _directPrintButton = new ToolStripButton("Imprimir directo")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = "Envía el ticket directamente a la impresora seleccionada",
        };
        _directPrintButton.Click += async (_, _) => await PrintDirectAsync();
        toolbar.Items.Add(_directPrintButton);
        _printPreviewButton = new ToolStripButton("Vista de impresión")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            ToolTipText = "Abre la vista de impresión para elegir opciones manualmente",
        };
        _printPreviewButton.Click += (_, _) => ShowPrintPreview();
        toolbar.Items.Add(_printPreviewButton);
        toolbar.Items.Add(new ToolStripSeparator());
        _statusLabel = new ToolStripLabel("Preparando documento...")
        {
            ForeColor = Color.FromArgb(71, 85, 105),
            Alignment = ToolStripItemAlignment.Right,
            TextAlign = ContentAlignment.MiddleRight,
        };
        toolbar.Items.Add(_statusLabel);

        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
        };

        // The fill view is added before the toolbar so that docking gives the toolbar the top
        // strip and the view the space that remains.
        Controls.Add(_webView);
        Controls.Add(toolbar);
        KeyDown += OnKeyDown;
        // Runs last because it may disable _directPrintButton and write to _statusLabel, and both
        // must already exist.
        LoadInstalledPrinters();
    }

    /// <summary>
    /// Must be awaited after construction and before the form is used. Web messages stay enabled
    /// because the injected print bridge depends on them.
    /// </summary>
    internal async Task InitializeAsync()
    {
        await _webView.EnsureCoreWebView2Async(_environment);
        var core = _webView.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsWebMessageEnabled = true;
        // Lets the page close this form by calling window.close.
        core.WindowCloseRequested += (_, _) => Close();
        core.WebMessageReceived += OnWebMessageReceived;

        // Loopback pages and about:blank load here and mark the document as not ready. Anything
        // else is cancelled and passed to OpenExternalUri.
        core.NavigationStarting += (_, args) =>
        {
            if (IsAllowedLocalUri(args.Uri) || string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
            {
                _documentReady = false;
                SetStatus("Cargando documento...");
                return;
            }

            args.Cancel = true;
            OpenExternalUri(args.Uri);
        };
        core.NavigationCompleted += (_, args) =>
        {
            // A navigation that NavigationStarting cancelled for an external link does not reset
            // the ready flag. It still ends here with OperationCanceled, and this check keeps the
            // page already loaded printable.
            if (_documentReady && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }
            _documentReady = args.IsSuccess;
            SetStatus(
                args.IsSuccess ? GetPrinterStatusText() : "No se pudo cargar el documento.",
                args.IsSuccess
                    ? Color.FromArgb(22, 101, 52)
                    : Color.FromArgb(185, 28, 28)
            );
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            var title = core.DocumentTitle?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(title))
            {
                // Appends the app name unless the title already contains it, so "Ticket 12"
                // becomes "Ticket 12 - BELROZA POS".
                Text = title.Contains("BELROZA POS", StringComparison.OrdinalIgnoreCase)
                    ? title
                    : title + " - BELROZA POS";
            }
        };
        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled stops a popup window. Local targets load in this same
            // view instead.
            args.Handled = true;
            if (IsAllowedLocalUri(args.Uri))
            {
                _webView.Source = new Uri(args.Uri);
                return;
            }

            OpenExternalUri(args.Uri);
        };

        // Runs before the page's own scripts in each new document, and only when the web message
        // bridge exists. The page's print call then posts a message that carries the copies
        // attribute clamped to 1–3: "5" gives 3, and "abc" parses to NaN, which gives 1. The added
        // class lets the page's CSS detect that it is hosted here.
        _ = await core.AddScriptToExecuteOnDocumentCreatedAsync(
            """
            (() => {
                if (!window.chrome?.webview?.postMessage) return;
                window.print = () => {
                    const parsedCopies = Number.parseInt(
                        document.documentElement.dataset.belrozaPrintCopies || '1',
                        10
                    );
                    const copies = Number.isFinite(parsedCopies)
                        ? Math.min(3, Math.max(1, parsedCopies))
                        : 1;
                    window.chrome.webview.postMessage({
                        type: 'print_current_document',
                        copies,
                    });
                };
                document.documentElement.classList.add('belroza-documento-nativo');
            })();
            """
        );
        // Navigation starts only after the handlers and the script are registered, so the first
        // document already has them.
        _webView.Source = new Uri(_uri);
    }

    private void LoadInstalledPrinters()
    {
        // Sorted case-insensitively in the current culture, which is also the order shown in the
        // combo box.
        var installedPrinters = PrinterSettings.InstalledPrinters
            .Cast<string>()
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _printerCombo.Items.Clear();
        foreach (var printerName in installedPrinters)
        {
            _printerCombo.Items.Add(printerName);
        }

        // With no printers, direct printing stays disabled. The preview button remains available.
        if (installedPrinters.Count == 0)
        {
            _printerCombo.Enabled = false;
            _directPrintButton.Enabled = false;
            SetStatus(
                "Windows no reportó impresoras instaladas.",
                Color.FromArgb(185, 28, 28)
            );
            return;
        }

        // Selection order: the saved name (case-insensitive), then the first name that looks like
        // a ticket printer, then the Windows default printer, then the first name in the list.
        var savedPrinter = ReadSavedPrinter();
        var selected = installedPrinters.FirstOrDefault(printer =>
            string.Equals(printer, savedPrinter, StringComparison.OrdinalIgnoreCase)
        ) ?? installedPrinters.FirstOrDefault(IsLikelyTicketPrinter);
        var defaultPrinter = new PrinterSettings().PrinterName;
        selected ??= installedPrinters.FirstOrDefault(printer =>
            string.Equals(printer, defaultPrinter, StringComparison.OrdinalIgnoreCase)
        );
        selected ??= installedPrinters[0];
        _printerCombo.SelectedItem = selected;
    }

    /// <summary>
    /// A plain substring check on the lowercased name, so "Office 8020" also matches because it
    /// contains "80".
    /// </summary>
    private static bool IsLikelyTicketPrinter(string printerName)
    {
        var normalized = printerName.ToLowerInvariant();
        return new[] { "nextep", "58", "80", "pos", "ticket", "thermal", "receipt" }
            .Any(normalized.Contains);
    }

    /// <summary>
    /// A missing file or a read error gives null. Null matches no installed printer, so selection
    /// falls through to the next rule.
    /// </summary>
    private static string? ReadSavedPrinter()
    {
        try
        {
            return File.Exists(PrinterConfigPath)
                ? File.ReadAllText(PrinterConfigPath).Trim()
                : null;
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo leer la impresora guardada", error);
            return null;
        }
    }

    /// <summary>
    /// Writes the file on every selection change. An empty selection is skipped, so a saved name is
    /// never overwritten with blank text.
    /// </summary>
    private void SaveSelectedPrinter()
    {
        var printerName = GetSelectedPrinter();
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrinterConfigPath)!);
            File.WriteAllText(PrinterConfigPath, printerName);
            SetStatus(GetPrinterStatusText(), Color.FromArgb(22, 101, 52));
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo guardar la impresora seleccionada", error);
        }
    }

    private string? GetSelectedPrinter() => _printerCombo.SelectedItem?.ToString()?.Trim();

    private string GetPrinterStatusText()
    {
        var printerName = GetSelectedPrinter();
        return string.IsNullOrWhiteSpace(printerName)
            ? "Selecciona una impresora."
            : $"Lista para imprimir en {printerName}";
    }

    /// <summary>
    /// Messages whose source is not a local page are logged and dropped. Only the type
    /// print_current_document (case-insensitive) triggers anything, and other types are ignored
    /// without logging.
    /// </summary>
    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (!IsAllowedLocalUri(args.Source))
        {
            AppLog.Write($"Mensaje rechazado en documento | origen={args.Source}");
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            var type = root.TryGetProperty("type", out var typeElement)
                ? typeElement.GetString() ?? string.Empty
                : string.Empty;
            if (!string.Equals(type, "print_current_document", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int? requestedCopies = null;
            // The count is used only when it is a JSON number that fits an Int32. A value such as
            // 2.5 leaves it null, and PrintDirectAsync then reads the page attribute itself.
            if (root.TryGetProperty("copies", out var copiesElement)
                && copiesElement.ValueKind == JsonValueKind.Number
                && copiesElement.TryGetInt32(out var copies))
            {
                requestedCopies = Math.Clamp(copies, 1, 3);
            }

            // Posted to the UI message loop so this handler returns before printing starts. The
            // task is discarded, which is why PrintDirectAsync handles its own exceptions.
            BeginInvoke(new Action(() => _ = PrintDirectAsync(requestedCopies)));
        }
        catch (JsonException error)
        {
            AppLog.WriteException("Mensaje inválido recibido desde documento", error);
        }
    }

    private async Task PrintDirectAsync(int? requestedCopies = null)
    {
        // The checks run in order: busy, loaded, printer chosen. The first two only update the
        // status, while a missing printer shows a dialog.
        if (_printing)
        {
            SetStatus("Ya existe una impresión en proceso.", Color.FromArgb(161, 98, 7));
            return;
        }
        if (!_documentReady || _webView.CoreWebView2 is null)
        {
            SetStatus("Espera a que termine de cargar el ticket.", Color.FromArgb(161, 98, 7));
            return;
        }

        var printerName = GetSelectedPrinter();
        if (string.IsNullOrWhiteSpace(printerName))
        {
            MessageBox.Show(
                this,
                "Selecciona primero la impresora térmica en la parte superior del ticket.",
                "BELROZA POS",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
            return;
        }

        // The flag is set before the copies read is awaited, so a request that arrives during that
        // await is rejected as busy.
        _printing = true;
        // An explicit count from the message wins. Otherwise the page attribute is read, and
        // either value is clamped to 1–3.
        var copies = Math.Clamp(requestedCopies ?? await ReadConfiguredCopiesAsync(), 1, 3);
        _directPrintButton.Enabled = false;
        _printerCombo.Enabled = false;
        SetStatus(
            copies == 1
                ? $"Enviando a {printerName}..."
                : $"Enviando {copies} copias a {printerName}...",
            Color.FromArgb(30, 64, 175)
        );

        try
        {
            // Zero margins, no header or footer, backgrounds on and scale 1, so the page prints as
            // laid out.
            var settings = _environment.CreatePrintSettings();
            settings.PrinterName = printerName;
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.ScaleFactor = 1.0;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;
            settings.MarginTop = 0;
            settings.MarginBottom = 0;
            settings.MarginLeft = 0;
            settings.MarginRight = 0;

            var status = await _webView.CoreWebView2.PrintAsync(settings);
            // Each extra copy is a separate PrintAsync call with the same settings. The loop stops
            // at the first failure: with 3 copies and a failed second, one copy has already
            // printed and the status reports the failure.
            for (var copyIndex = 2; copyIndex <= copies
                && status == CoreWebView2PrintStatus.Succeeded; copyIndex++)
            {
                status = await _webView.CoreWebView2.PrintAsync(settings);
            }

            switch (status)
            {
                case CoreWebView2PrintStatus.Succeeded:
                    SetStatus(
                        copies == 1
                            ? $"Ticket enviado correctamente a {printerName}."
                            : $"{copies} copias enviadas correctamente a {printerName}.",
                        Color.FromArgb(22, 101, 52)
                    );
                    AppLog.Write(
                        "Impresión directa completada | impresora=" + printerName +
                        $" | copias={copies} | {_uri}"
                    );
                    break;
                case CoreWebView2PrintStatus.PrinterUnavailable:
                    SetStatus(
                        $"La impresora {printerName} no está disponible.",
                        Color.FromArgb(185, 28, 28)
                    );
                    AppLog.Write(
                        $"Impresora no disponible | impresora={printerName} | {_uri}"
                    );
                    MessageBox.Show(
                        this,
                        "Windows no pudo utilizar la impresora:\n\n" + printerName +
                        "\n\nComprueba que esté encendida, conectada y sin trabajos " +
                        "detenidos. También puedes elegir otra impresora en la parte superior.",
                        "BELROZA POS",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    break;
                default:
                    SetStatus(
                        "Windows no pudo completar la impresión.",
                        Color.FromArgb(185, 28, 28)
                    );
                    AppLog.Write(
                        $"Error de impresión WebView2 | estado={status} | " +
                        $"impresora={printerName} | {_uri}"
                    );
                    MessageBox.Show(
                        this,
                        "La impresión no pudo completarse. Pulsa “Vista de impresión” para " +
                        "probar mediante el diálogo de Windows o revisa la cola de la impresora.",
                        "BELROZA POS",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    break;
            }
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo imprimir directamente el documento", error);
            SetStatus("Error al enviar el ticket a la impresora.", Color.FromArgb(185, 28, 28));
            MessageBox.Show(
                this,
                "No se pudo enviar el ticket a la impresora seleccionada. " +
                "Revisa la conexión, el controlador y la cola de impresión de Windows.",
                "BELROZA POS",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }
        finally
        {
            _printing = false;
            // Controls come back only if printers exist, matching what LoadInstalledPrinters
            // disabled.
            _directPrintButton.Enabled = _printerCombo.Items.Count > 0;
            _printerCombo.Enabled = _printerCombo.Items.Count > 0;
        }
    }

    /// <summary>
    /// Returns 1 when there is no browser core, when the result is neither a number nor a numeric
    /// string, or when the call throws. The string branch accepts a quoted integer such as "2".
    /// </summary>
    private async Task<int> ReadConfiguredCopiesAsync()
    {
        try
        {
            if (_webView.CoreWebView2 is null) return 1;
            var serialized = await _webView.CoreWebView2.ExecuteScriptAsync(
                "Number.parseInt(document.documentElement.dataset.belrozaPrintCopies || '1', 10)"
            );
            using var document = JsonDocument.Parse(serialized);
            if (document.RootElement.ValueKind == JsonValueKind.Number
                && document.RootElement.TryGetInt32(out var parsed))
            {
                return Math.Clamp(parsed, 1, 3);
            }
            if (document.RootElement.ValueKind == JsonValueKind.String
                && int.TryParse(document.RootElement.GetString(), out var stringParsed))
            {
                return Math.Clamp(stringParsed, 1, 3);
            }
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo leer el número de copias del ticket", error);
        }
        return 1;
    }

    /// <summary>
    /// Opens the browser print dialog so the user can pick options. The copies attribute and the
    /// saved printer are not applied here.
    /// </summary>
    private void ShowPrintPreview()
    {
        try
        {
            if (_webView.CoreWebView2 is null || !_documentReady)
            {
                SetStatus("Espera a que termine de cargar el ticket.", Color.FromArgb(161, 98, 7));
                return;
            }
            _webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            AppLog.Write($"Vista de impresión abierta | {_uri}");
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo abrir la vista de impresión", error);
            MessageBox.Show(
                this,
                "No se pudo abrir la vista de impresión. Revisa que WebView2 esté actualizado.",
                "BELROZA POS",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );
        }
    }

    /// <summary>
    /// Called from the print flow and the printer-selection code. When used off the UI thread it
    /// re-posts itself there with BeginInvoke. Without a color it uses the default slate tone.
    /// </summary>
    private void SetStatus(string text, Color? color = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetStatus(text, color)));
            return;
        }
        _statusLabel.Text = text;
        _statusLabel.ForeColor = color ?? Color.FromArgb(71, 85, 105);
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        // Ctrl+P starts a direct print and suppresses the key so nothing else handles it.
        if (args.Control && args.KeyCode == Keys.P)
        {
            _ = PrintDirectAsync();
            args.SuppressKeyPress = true;
            args.Handled = true;
        }
    }

    private static bool IsAllowedLocalUri(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && uri.IsLoopback && uri.Port == Port;
    }

    /// <summary>
    /// Only http and https links reach the shell; other schemes, such as file or mailto, are
    /// dropped without notice. Launch failures are logged and do not reach the user.
    /// </summary>
    private static void OpenExternalUri(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }
        try
        {
            _ = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
                {
                    UseShellExecute = true,
                }
            );
        }
        catch (Exception error)
        {
            AppLog.WriteException("No se pudo abrir un enlace externo desde una ventana secundaria", error);
        }
    }
}
