using System;
using System.Runtime.InteropServices;

namespace Normero.Adapter.Rhino.Observability
{
    /// <summary>
    /// A fault in native code (a renderer or solver library) ends the process before any managed
    /// handler runs. The guard makes sure such a fault leaves a core dump: it raises this process's
    /// core-file size limit to the hard limit (Linux). Installed once per process.
    /// </summary>
    public static class NativeExceptionGuard
    {
        private const int RLIMIT_CORE = 4;

        private static readonly object _lock = new object();
        private static bool _installed;

        [StructLayout(LayoutKind.Sequential)]
        private struct RLimit
        {
            public ulong Current;
            public ulong Maximum;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int getrlimit(int resource, out RLimit limit);

        [DllImport("libc", SetLastError = true)]
        private static extern int setrlimit(int resource, ref RLimit limit);

        public static void Install()
        {
            lock (_lock)
            {
                if (_installed || !OperatingSystem.IsLinux())
                {
                    return;
                }
                try
                {
                    if (getrlimit(RLIMIT_CORE, out var limit) == 0 && limit.Current < limit.Maximum)
                    {
                        limit.Current = limit.Maximum;
                        setrlimit(RLIMIT_CORE, ref limit);
                    }
                }
                catch
                {
                    // No libc to call: native faults end the process as before.
                }
                _installed = true;
            }
        }
    }
}
