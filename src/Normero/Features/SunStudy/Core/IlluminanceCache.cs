using System;
using System.Collections.Generic;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// In-memory store for hourly illuminance
    /// results (<see cref="HourlyIlluminance.HourlyIlluminanceResult"/>) keyed by the
    /// calc-surface's <c>RhinoObject.Id</c> (a <see cref="Guid"/>).
    ///
    /// <para>
    /// <b>Thread-safety:</b> all public members take the instance lock.
    /// Callers that need an ordered view (e.g. for per-point KPI ordering)
    /// should consume the <see cref="CachedSurfaceIds"/> snapshot rather
    /// than enumerating the cache while another thread may be writing.
    /// </para>
    /// </summary>
    public sealed class IlluminanceCache
    {
        /// <summary>
        /// This is a process-wide singleton, so every caller shares one store.
        /// </summary>
        private static readonly IlluminanceCache _instance = new IlluminanceCache();
        public static IlluminanceCache Instance => _instance;

        private readonly object _lock = new object();
        private readonly Dictionary<Guid, HourlyIlluminance.HourlyIlluminanceResult> _store
            = new Dictionary<Guid, HourlyIlluminance.HourlyIlluminanceResult>();

        private IlluminanceCache() { }

        /// <summary>
        /// Number of surfaces currently cached. Useful for
        /// UI diagnostics + tests.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lock) return _store.Count;
            }
        }

        /// <summary>
        /// Insert (or overwrite) the annual illuminance matrix for a surface.
        /// Caller is responsible for Guid validity.
        /// </summary>
        public void Store(Guid surfaceId, HourlyIlluminance.HourlyIlluminanceResult result)
        {
            // Guid.Empty is rejected so that it can never be used as a key.
            if (surfaceId == Guid.Empty) {
                throw new ArgumentException("Surface id must be non-empty.", nameof(surfaceId));
            }
            lock (_lock) {
                // Writing to an existing id replaces its earlier result.
                _store[surfaceId] = result;
            }
        }

        /// <summary>
        /// Returns true and assigns <paramref name="result"/> when a surface
        /// has a cached annual series; otherwise returns false and leaves
        /// <paramref name="result"/> untouched (zero-inited).
        /// </summary>
        public bool TryGet(Guid surfaceId, out HourlyIlluminance.HourlyIlluminanceResult result)
        {
            lock (_lock) {
                return _store.TryGetValue(surfaceId, out result);
            }
        }

        /// <summary>
        /// Drop a single surface's result.
        /// </summary>
        public void Remove(Guid surfaceId)
        {
            lock (_lock) {
                _store.Remove(surfaceId);
            }
        }

        /// <summary>
        /// Clear the entire cache.
        /// </summary>
        public void Clear()
        {
            lock (_lock) {
                _store.Clear();
            }
        }

        /// <summary>
        /// Snapshot of all surface ids currently cached. Useful for UI
        /// ordering (left-to-right) without holding the lock while enumerating.
        /// </summary>
        public IReadOnlyList<Guid> CachedSurfaceIds()
        {
            lock (_lock) {
                // The copy is taken under the lock, so callers can enumerate it freely; it can go
                // stale once the lock is released.
                return new List<Guid>(_store.Keys);
            }
        }

        /// <summary>
        /// Lift a cached surface's 2D float[point, hour] → float[point][hour]
        /// float-array view.
        /// Returns null when the surface isn't cached.
        /// </summary>
        public Func<Guid, float[][]> AsIlluminanceResolver()
        {
            // The lock is held only for the lookup; the copy is built outside it, reading the
            // shared matrix array, which any later Store replaces rather than changes.
            return id => {
                HourlyIlluminance.HourlyIlluminanceResult r;
                lock (_lock) {
                    if (!_store.TryGetValue(id, out r)) return null;
                }
                var matrix = r.PerPointPerHour;
                if (matrix == null) return null;
                int pts = matrix.GetLength(0);
                int hrs = matrix.GetLength(1);
                // Each call makes a fresh jagged copy of points × 8760 floats, which is about 35
                // KB per point.
                var rows = new float[pts][];
                for (int p = 0; p < pts; p++) {
                    var line = new float[hrs];
                    for (int h = 0; h < hrs; h++) {
                        line[h] = matrix[p, h];
                    }
                    rows[p] = line;
                }
                return rows;
            };
        }
    }
}
