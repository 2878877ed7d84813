using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Climate.Services
{
    /// <summary>
    /// Implements caching for computed radiation results to speed up repeated interactive use.
    /// </summary>
    public class RadiationCacheManager
    {
        private readonly Dictionary<string, object> _cache = new();
        private readonly object _lock = new();

        public T GetOrCompute<T>(List<Guid> objectIds, List<Point3d> points, string boundaryHash, string resultType, Func<T> computeFunc)
        {
            string cacheKey = GenerateCacheKey(objectIds, points, boundaryHash, resultType);
            
            lock (_lock)
            {
                if (_cache.TryGetValue(cacheKey, out object? cached))
                {
                    return (T)cached;
                }

                // The compute runs inside the lock, which keeps callers waiting during long
                // computations but stops the same key from being computed twice.
                T result = computeFunc();
                // Null results are never stored, so they are computed again on every call.
                if (result != null)
                {
                    _cache[cacheKey] = result;
                }

                return result;
            }
        }

        /// <summary>
        /// The key uses a hash rather than the full data. Object ids are combined with XOR, so
        /// their order does not matter, but an id repeated twice cancels out. Points contribute
        /// their count plus every point in order.
        /// </summary>
        private string GenerateCacheKey(List<Guid> objectIds, List<Point3d> points, string boundaryHash, string resultType)
        {
            // Simple hash of sets
            int oHash = 0;
            foreach (var guid in objectIds.OrderBy(g => g)) oHash ^= guid.GetHashCode();
            
            int pHash = points.Count;
            foreach (var p in points) pHash = unchecked(pHash * 31 + p.GetHashCode());

            return $"{resultType}_{oHash}_{pHash}_{boundaryHash}";
        }

        public void InvalidateAll()
        {
            lock (_lock)
            {
                _cache.Clear();
            }
        }
    }
}
