// Stands in for Microsoft.Web.WebView2 so that the program runs off Windows:
// the environment, settings, event arguments and enums that BELROZA POS Desktop uses.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    /// <summary>
    /// This always succeeds here, while the real call fails when no WebView2 runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync() => Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    public bool IsWebMessageEnabled { get; set; }
}

public class CoreWebView2PrintSettings
{
    public string PrinterName { get; set; }
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double ScaleFactor { get; set; } = 1.0;
    public bool ShouldPrintBackgrounds { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
}

/// <summary>
/// Only Portrait exists here; the real enum also has Landscape.
/// </summary>
public enum CoreWebView2PrintOrientation { Portrait }

public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

public enum CoreWebView2PrintDialogKind { Browser }

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

/// <summary>
/// Only two of the real enum's many values appear here.
/// </summary>
public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus = CoreWebView2WebErrorStatus.Unknown) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}
