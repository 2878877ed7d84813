// Part of the stand-in for the Rhino host (RhinoCommon): the Eto platform the host provides, headless.
// Handlers for the Eto controls the plug-in creates (Panel, Label, WebView, SelectFolderDialog) keep
// their values; the WebView wraps the browser engine's native control.
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Eto.Headless
{
    public class HeadlessPlatform : Platform
    {
        public HeadlessPlatform()
        {
            Add<Panel.IHandler>(() => HeadlessHandler.Create<Panel.IHandler>(null));
            Add<Label.IHandler>(() => HeadlessHandler.Create<Label.IHandler>(null));
            Add<WebView.IHandler>(() => HeadlessHandler.Create<IHeadlessWebViewHandler>(new WebViewBehaviour()));
            Add<SelectFolderDialog.IHandler>(() => HeadlessHandler.Create<ISelectFolderDialogHandler>(new SelectFolderBehaviour()));
        }

        public override string ID => "Headless";
        public override bool IsDesktop => true;

        /// <summary>
        /// Answers folder dialogs in place of a user: gets the dialog's title and start folder, returns the
        /// chosen folder or null to cancel. Without an answer every folder dialog is cancelled.
        /// </summary>
        public static Func<string?, string?, string?>? SelectFolder { get; set; }
    }

    public interface IHeadlessWebViewHandler : WebView.IHandler, IControlObjectSource { }

    public interface ISelectFolderDialogHandler : SelectFolderDialog.IHandler, CommonDialog.IHandler { }

    /// <summary>Behaviour of one handler beyond keeping property values.</summary>
    internal abstract class HandlerBehaviour
    {
        internal abstract bool TryInvoke(HeadlessHandler handler, string name, object?[]? args, out object? result);
    }

    /// <summary>A handler for any Eto handler interface: properties keep the values set, methods do nothing.</summary>
    public class HeadlessHandler : DispatchProxy
    {
        private readonly Dictionary<string, object?> _values = new()
        {
            ["Visible"] = true,
            ["Enabled"] = true,
        };

        internal HandlerBehaviour? Behaviour { get; private set; }

        internal static T Create<T>(HandlerBehaviour? behaviour) where T : class
        {
            var proxy = (T)DispatchProxy.Create(typeof(T), typeof(HeadlessHandler));
            ((HeadlessHandler)(object)proxy).Behaviour = behaviour;
            return proxy;
        }

        internal object? Get(string property) => _values.TryGetValue(property, out var v) ? v : null;
        internal void Set(string property, object? value) => _values[property] = value;

        internal Widget? Widget => Get("Widget") as Widget;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod == null) return null;
            var name = targetMethod.Name;
            if (Behaviour != null && Behaviour.TryInvoke(this, name, args, out var result)) return result;
            if (name.StartsWith("get_", StringComparison.Ordinal) && (args == null || args.Length == 0))
                return _values.TryGetValue(name.Substring(4), out var v) ? v : DefaultOf(targetMethod.ReturnType);
            if (name.StartsWith("set_", StringComparison.Ordinal) && args is { Length: 1 })
            {
                _values[name.Substring(4)] = args[0];
                return null;
            }
            return DefaultOf(targetMethod.ReturnType);
        }

        private static object? DefaultOf(Type type)
        {
            if (type == typeof(void)) return null;
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            if (type == typeof(Task)) return Task.CompletedTask;
            return null;
        }
    }

    /// <summary>
    /// The WebView: its native control is the browser engine's WebView2. Setting Url asks DocumentLoading
    /// (which may cancel), then loads the page and raises Navigated and DocumentLoaded, on the UI thread.
    /// </summary>
    internal sealed class WebViewBehaviour : HandlerBehaviour
    {
        private readonly Microsoft.Web.WebView2.Wpf.WebView2 _native = new();

        internal override bool TryInvoke(HeadlessHandler handler, string name, object?[]? args, out object? result)
        {
            result = null;
            switch (name)
            {
                case "get_ControlObject":
                    result = _native;
                    return true;
                case "set_Url":
                    Navigate(handler, args![0] as Uri);
                    return true;
                case "LoadHtml":
                    Navigate(handler, args!.Length > 1 ? args[1] as Uri : null);
                    return true;
                case "Reload":
                    Navigate(handler, handler.Get("Url") as Uri);
                    return true;
                case "ExecuteScript":
                    result = _native.ExecuteScript((string)args![0]!);
                    return true;
                case "ExecuteScriptAsync":
                    result = Task.FromResult(_native.ExecuteScript((string)args![0]!) ?? "");
                    return true;
                default:
                    return false;
            }
        }

        private void Navigate(HeadlessHandler handler, Uri? uri)
        {
            uri ??= new Uri("about:blank");
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (handler.Widget is not WebView webView || webView.IsDisposed) return;
                var callback = (WebView.ICallback)((ICallbackSource)webView).Callback;
                var loading = new WebViewLoadingEventArgs(uri, true);
                callback.OnDocumentLoading(webView, loading);
                if (loading.Cancel) return;
                handler.Set("Url", uri);
                _native.Navigate(uri);
                callback.OnNavigated(webView, new WebViewLoadedEventArgs(uri));
                callback.OnDocumentLoaded(webView, new WebViewLoadedEventArgs(uri));
            }));
        }
    }

    internal sealed class SelectFolderBehaviour : HandlerBehaviour
    {
        internal override bool TryInvoke(HeadlessHandler handler, string name, object?[]? args, out object? result)
        {
            result = null;
            if (name != "ShowDialog") return false;
            var chosen = HeadlessPlatform.SelectFolder?.Invoke(handler.Get("Title") as string, handler.Get("Directory") as string);
            if (string.IsNullOrEmpty(chosen))
            {
                result = DialogResult.Cancel;
                return true;
            }
            handler.Set("Directory", chosen);
            result = DialogResult.Ok;
            return true;
        }
    }
}
