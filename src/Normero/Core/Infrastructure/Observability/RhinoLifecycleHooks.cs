/*
 * Sets up process-wide hooks at most once: it subscribes to Rhino's closing event, then installs
 * ActivityEnricher and RhinoDocObserver, all under one lock with a static flag so later Install
 * calls return at once.
 */
using System;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Observability;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
namespace Normero.Core.Infrastructure.Observability;
public static class RhinoLifecycleHooks
{
    private static bool _installed;
    private static readonly object _lock = new object();
    public static void Install(PlugIn plugIn)
    {
        lock (_lock)
        {
            if (_installed)
            {
                return;
            }
            try
            {
                RhinoApp.Closing += OnRhinoClosing;
            }
            catch
            {
            }
            ActivityEnricher.Install();
            RhinoDocObserver.Install();
            _installed = true;
        }
    }
    private static void OnRhinoClosing(object sender, EventArgs e)
    {
        try
        {
            SessionManager.MarkCleanShutdown(0);
            // Calls MarkCleanShutdown first, then blocks on ShutdownAsync because this event
            // handler is synchronous; any exception from either is swallowed.
            SessionManager.ShutdownAsync().GetAwaiter().GetResult();
        }
        catch
        {
        }
    }
}
