using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Normero.Core.Infrastructure.Services
{
    /// <summary>
    /// Serves the panel's web UI on loopback and tells the panel and the bridge where it is.
    /// The web app is built apart from the plug-in; the page served here is a blank page that
    /// stands in for it.
    /// </summary>
    public class UIServerManager
    {
        /// <summary>
        /// Port reported until the server has started.
        /// </summary>
        private const int DefaultPort = 3000;

        private const string BlankPage =
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Normero</title></head><body></body></html>";

        private static readonly Lazy<UIServerManager> _instance = new Lazy<UIServerManager>(() => new UIServerManager());
        public static UIServerManager Instance => _instance.Value;

        private readonly object _lock = new object();
        private readonly TaskCompletionSource<bool> _started =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private HttpListener? _listener;

        private UIServerManager() { }

        public int Port { get; private set; } = DefaultPort;

        public string AppUrl => $"http://localhost:{Port}/";

        /// <summary>
        /// True when the UI is loaded from another machine rather than served here.
        /// </summary>
        public bool IsRemoteMode => !new Uri(AppUrl).IsLoopback;

        /// <summary>
        /// Completes when the first start attempt has finished (Port is then final).
        /// </summary>
        public Task WhenStarted => _started.Task;

        /// <summary>
        /// Starts serving on a free loopback port; a second call while running does nothing.
        /// A failure is logged and leaves Port at its default.
        /// </summary>
        public Task StartAsync()
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return _started.Task;
                }
                try
                {
                    int port = GetFreeLoopbackPort();
                    var listener = new HttpListener();
                    listener.Prefixes.Add($"http://localhost:{port}/");
                    listener.Start();
                    _listener = listener;
                    Port = port;
                    _ = Task.Run(() => ServeAsync(listener));
                    PanelLogger.LogInfo($"UIServerManager: Serving UI at {AppUrl}");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError("UIServerManager: Could not start UI server: " + ex.Message);
                }
                _started.TrySetResult(true);
                return _started.Task;
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_listener == null)
                {
                    return;
                }
                try
                {
                    _listener.Stop();
                    _listener.Close();
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn("UIServerManager: Error stopping UI server: " + ex.Message);
                }
                _listener = null;
                PanelLogger.LogInfo("UIServerManager: UI server stopped");
            }
        }

        private static int GetFreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Answers every request with the page until the listener is stopped.
        /// </summary>
        private static async Task ServeAsync(HttpListener listener)
        {
            var body = Encoding.UTF8.GetBytes(BlankPage);
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch
                {
                    // Stopped.
                    return;
                }
                try
                {
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    PanelLogger.LogWarn("UIServerManager: Error serving request: " + ex.Message);
                }
                finally
                {
                    try { context.Response.Close(); } catch { }
                }
            }
        }
    }
}
