// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2.Core): the browser core. Not the real library.
// No browser runs here. The core records what it is told (navigations, virtual-host folder mappings, posted
// messages, scripts, DevTools calls) and raises its events at once on the calling thread. A script evaluates to
// "null" and a DevTools call answers "{}". ReceiveFromPage delivers a message as the page's
// window.chrome.webview.postMessage would.
#nullable disable
namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    /// <summary>The version of the browser runtime: this library's own version.</summary>
    public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) =>
        typeof(CoreWebView2Environment).Assembly.GetName().Version!.ToString();
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
    public string Uri { get; }
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string _message;
    internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;
    public string TryGetWebMessageAsString() => _message;
}

public sealed class CoreWebView2
{
    private readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Kind)> _mappings = new();
    private readonly List<string> _posted = new(), _scripts = new(), _devTools = new();

    internal CoreWebView2() { }

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

    /// <summary>Messages posted to the page, oldest first.</summary>
    public IReadOnlyList<string> PostedMessages { get { lock (_posted) return _posted.ToArray(); } }
    /// <summary>Scripts run in the page, oldest first.</summary>
    public IReadOnlyList<string> ExecutedScripts { get { lock (_scripts) return _scripts.ToArray(); } }
    /// <summary>DevTools protocol calls as "method parameters", oldest first.</summary>
    public IReadOnlyList<string> DevToolsCalls { get { lock (_devTools) return _devTools.ToArray(); } }
    /// <summary>Virtual host names and the folders and access kinds they map to.</summary>
    public IReadOnlyDictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Kind)> VirtualHostMappings
    {
        get { lock (_mappings) return new Dictionary<string, (string, CoreWebView2HostResourceAccessKind)>(_mappings); }
    }

    /// <summary>Navigates unless a NavigationStarting handler cancels; a navigation that goes ahead completes.</summary>
    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) return;
        Source = uri;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
    }

    public void Reload() => Navigate(Source);

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        lock (_mappings) _mappings[hostName] = (folderPath, accessKind);
    }

    public void ClearVirtualHostNameToFolderMapping(string hostName)
    {
        lock (_mappings) _mappings.Remove(hostName);
    }

    public void PostWebMessageAsString(string webMessageAsString)
    {
        lock (_posted) _posted.Add(webMessageAsString);
    }

    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        lock (_scripts) _scripts.Add(javaScript);
        return Task.FromResult("null");
    }

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        lock (_devTools) _devTools.Add(methodName + " " + parametersAsJson);
        return Task.FromResult("{}");
    }

    /// <summary>Delivers a message as the page posts it (a string, as postMessage(JSON.stringify(...)) sends).</summary>
    public void ReceiveFromPage(string message) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
}
