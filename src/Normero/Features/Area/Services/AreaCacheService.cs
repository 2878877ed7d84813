using System;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Area.Core;

namespace Normero.Features.Area.Services
{
    /// <summary>
    /// Service for caching area breakdown results.
    /// Results are cached by ObjectId and cleared when geometry changes.
    /// </summary>
    public class AreaCacheService
    {
        private static readonly object _lock = new object();
        private static AreaCacheService _instance;

        public static AreaCacheService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new AreaCacheService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Every access goes through _cacheLock, which is separate from the static lock used only
        /// for instance creation.
        /// </summary>
        private readonly Dictionary<Guid, CacheEntry> _objectCache = new Dictionary<Guid, CacheEntry>();
        private readonly object _cacheLock = new object();

        /// <summary>
        /// Maximum number of cached entries to prevent memory issues
        /// </summary>
        private const int MAX_CACHE_SIZE = 5000;

        /// <summary>
        /// Cache expiry time in minutes (optional, can be adjusted)
        /// </summary>
        private const int EXPIRY_MINUTES = 30;

        #region Public Methods

        /// <summary>
        /// Gets the count of objects currently in cache
        /// </summary>
        public int Count
        {
            get
            {
                lock (_cacheLock)
                {
                    return _objectCache.Count;
                }
            }
        }

        /// <summary>
        /// Gets a cached area breakdown for a specific object ID.
        /// Returns null if not found or cache has expired.
        /// </summary>
        /// <param name="objectId">The object ID to look up</param>
        /// <param name="geometry">Geometry for validation and hash verification</param>
        /// <returns>Cached AreaBreakdown or null if not in cache</returns>
        public AreaBreakdown GetValidEntry(Guid objectId, GeometryBase geometry)
        {
            if (geometry == null)
                return null;

            lock (_cacheLock)
            {
                if (!_objectCache.TryGetValue(objectId, out CacheEntry entry))
                {
                    return null;
                }

                // Check if expired
                if ((DateTime.Now - entry.Timestamp).TotalMinutes > EXPIRY_MINUTES)
                {
                    // Expiry is checked only on read, against the local clock. Entries older than
                    // 30 minutes that are never read again stay until eviction or Clear.
                    _objectCache.Remove(objectId);
                    return null;
                }

                // Verify geometry hasn't changed
                string geometryHash = CreateGeometryHash(geometry);
                // The hash is the type name plus the bounding box rounded to 4 decimals. An edit
                // that keeps the same type and box still hits the cache, and any mismatch drops
                // the entry.
                if (entry.GeometryHash != geometryHash)
                {
                    _objectCache.Remove(objectId);
                    return null;
                }

                return entry.Breakdown;
            }
        }

        /// <summary>
        /// Adds or updates a cached area breakdown for an object.
        /// </summary>
        /// <param name="objectId">The object ID</param>
        /// <param name="geometry">The geometry for hash calculation</param>
        /// <param name="breakdown">The area breakdown to cache</param>
        public void AddOrUpdate(Guid objectId, GeometryBase geometry, AreaBreakdown breakdown)
        {
            if (geometry == null || breakdown == null)
                return;

            lock (_cacheLock)
            {
                // Check if cache is full
                if (_objectCache.Count >= MAX_CACHE_SIZE)
                {
                    // Remove oldest entry
                    var oldestEntry = _objectCache.OrderBy(kvp => kvp.Value.Timestamp).First();
                    // At 5000 entries, the entry with the earliest timestamp is evicted. Every
                    // insert made while the cache is full sorts the whole cache. An update to an
                    // id already present also evicts another entry.
                    _objectCache.Remove(oldestEntry.Key);
                }

                // Each update resets the timestamp, which restarts the 30-minute window for that
                // id.
                _objectCache[objectId] = new CacheEntry
                {
                    Breakdown = breakdown,
                    Timestamp = DateTime.Now,
                    GeometryHash = CreateGeometryHash(geometry)
                };
            }
        }

        /// <summary>
        /// Removes an object from the cache (call when geometry changes).
        /// </summary>
        /// <param name="objectId">The object ID to remove</param>
        /// <returns>True if found and removed</returns>
        public bool Remove(Guid objectId)
        {
            lock (_cacheLock)
            {
                return _objectCache.Remove(objectId);
            }
        }

        /// <summary>
        /// Clears all cached entries.
        /// </summary>
        public void Clear()
        {
            lock (_cacheLock)
            {
                _objectCache.Clear();
            }
        }

        #endregion

        #region Private Methods

        private string CreateGeometryHash(GeometryBase geometry)
        {
            // Uses the same non-accurate box call on both store and lookup, so the two hashes stay
            // comparable. Example: "Brep|0.0000,0.0000,0.0000|10.0000,5.0000,3.0000".
            var bbox = geometry.GetBoundingBox(false);
            return $"{geometry.GetType().Name}|{bbox.Min.X:F4},{bbox.Min.Y:F4},{bbox.Min.Z:F4}|{bbox.Max.X:F4},{bbox.Max.Y:F4},{bbox.Max.Z:F4}";
        }

        #endregion

        #region Cache Entry

        /// <summary>
        /// A struct held by value in the dictionary. Replacing an entry means assigning a new one.
        /// </summary>
        private struct CacheEntry
        {
            public AreaBreakdown Breakdown;
            public DateTime Timestamp;
            public string GeometryHash;
        }

        #endregion
    }
}
