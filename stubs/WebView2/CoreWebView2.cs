// Part of the stand-in for the browser engine (WebView2): the CoreWebView2 members the bridge uses,
// plus the page side: what the bridge sends reaches the static hooks below, and whoever plays the
// page posts its messages with PostWebMessageFromPage.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly SynchronizationContext? _context;
        private readonly Dictionary<string, (string Folder, CoreWebView2HostResourceAccessKind Access)> _virtualHosts = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _documentCreatedScripts = new();
        private static CoreWebView2? _current;

        internal CoreWebView2()
        {
            _context = SynchronizationContext.Current;
            _current = this;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void AddHostObjectToScript(string name, object rawObject)
        {
            if (!Settings.AreHostObjectsAllowed) throw new InvalidOperationException("Host objects are not allowed (Settings.AreHostObjectsAllowed is false).");
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => MessagePostedToPage?.Invoke(this, webMessageAsJson);

        /// <summary>Hands the script to the page; the stand-in page returns no value ("null").</summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ScriptSentToPage?.Invoke(this, javaScript);
            return Task.FromResult("null");
        }

        /// <summary>Keeps the script; it is handed to the page at the start of every later navigation.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            lock (_documentCreatedScripts) _documentCreatedScripts.Add(javaScript);
            return Task.FromResult(Guid.NewGuid().ToString("N"));
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            lock (_virtualHosts) _virtualHosts[hostName] = (folderPath, accessKind);
        }

        public void Navigate(string uri) => OnNavigated(uri);

        /// <summary>A document has loaded: runs the document-created scripts, then raises NavigationCompleted.</summary>
        internal void OnNavigated(string uri)
        {
            Source = uri;
            string[] scripts;
            lock (_documentCreatedScripts) scripts = _documentCreatedScripts.ToArray();
            foreach (var s in scripts) ScriptSentToPage?.Invoke(this, s);
            Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown)));
        }

        /// <summary>Events reach the host later on the thread that created the CoreWebView2 (the UI thread), as in a browser.</summary>
        private void Raise(Action raise)
        {
            if (_context == null) raise();
            else _context.Post(_ => raise(), null);
        }

        // ---- the page side (stand-in only) ----

        /// <summary>The most recently created CoreWebView2 (the one the panel's page runs in).</summary>
        public static CoreWebView2? Current => _current;

        /// <summary>Raised with each JSON message the host posts to the page (PostWebMessageAsJson).</summary>
        public static event Action<CoreWebView2, string>? MessagePostedToPage;

        /// <summary>Raised with each script the host runs in the page (ExecuteScriptAsync and document-created scripts).</summary>
        public static event Action<CoreWebView2, string>? ScriptSentToPage;

        /// <summary>The page posts a JSON message (chrome.webview.postMessage): raised as WebMessageReceived on the UI thread.</summary>
        public void PostWebMessageFromPage(string webMessageAsJson)
            => Raise(() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, webMessageAsJson)));
    }

    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        Deny = 0,
        Allow = 1,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _json;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            _json = json;
        }

        public string Source { get; }
        public string WebMessageAsJson => _json;

        /// <summary>The message when the page posted a string; throws when it posted other JSON.</summary>
        public string TryGetWebMessageAsString()
        {
            var doc = System.Text.Json.JsonDocument.Parse(_json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.String)
                throw new ArgumentException("The web message is not a string.");
            return doc.RootElement.GetString() ?? "";
        }
    }
}
