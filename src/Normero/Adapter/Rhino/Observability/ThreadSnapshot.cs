using System;
using System.Threading;
using Normero.Core.Observability;

namespace Normero.Adapter.Rhino.Observability
{
    /// <summary>
    /// Snapshot of the UI thread for UiThreadWatchdog while the thread is frozen. The runtime
    /// offers no way to read another thread's managed stack, so the snapshot names the thread.
    /// </summary>
    public static class ThreadSnapshot
    {
        private static int _managedThreadId = -1;
        private static string? _name;

        /// <summary>
        /// Called on the UI thread (plug-in load): records that thread and hands the snapshotter
        /// to UiThreadWatchdog.
        /// </summary>
        public static void Register()
        {
            _name = Thread.CurrentThread.Name;
            _managedThreadId = Environment.CurrentManagedThreadId;
            UiThreadWatchdog.SetStackSnapshotter(Capture);
        }

        /// <summary>Null for a thread other than the registered one.</summary>
        private static string? Capture(int managedThreadId) =>
            managedThreadId == _managedThreadId ? $"managed thread {managedThreadId} '{_name}'" : null;
    }
}
