// Part of the stand-in for the browser engine (WebView2): the native browser control that the Eto
// WebView of the host wraps; its CoreWebView2 exists once EnsureCoreWebView2Async has run.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Wpf
{
    public class WebView2
    {
        public WebView2() { }

        public CoreWebView2? CoreWebView2 { get; private set; }
        public Uri? Source { get; private set; }

        /// <summary>Raised once the CoreWebView2 exists.</summary>
        public event EventHandler<object>? CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                if (Source != null) CoreWebView2.OnNavigated(Source.ToString());
                CoreWebView2InitializationCompleted?.Invoke(this, EventArgs.Empty);
            }
            return Task.CompletedTask;
        }

        /// <summary>Loads the document at the address (the CoreWebView2, once it exists, reports the navigation).</summary>
        public void Navigate(Uri source)
        {
            Source = source;
            CoreWebView2?.OnNavigated(source.ToString());
        }

        public string? ExecuteScript(string javaScript)
            => CoreWebView2?.ExecuteScriptAsync(javaScript).GetAwaiter().GetResult();
    }
}
