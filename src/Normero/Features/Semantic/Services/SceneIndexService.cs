using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetTopologySuite.Geometries;
using NetTopologySuite.Index.Strtree;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Service for indexing and querying 3D scene objects with spatial indexing.
    /// Converts Rhino/Rhino.Geometry objects into lightweight SceneObjectRecords for LLM context.
    /// </summary>
    public class SceneIndexService
    {
        /// <summary>
        /// Guards creation of the single instance. The index state below is guarded separately by
        /// _indexLock.
        /// </summary>
        private static readonly object _lock = new object();
        private static SceneIndexService? _instance;

        /// <summary>
        /// Primary store, keyed by object id, so re-indexing an id replaces its record instead of
        /// adding a second one. The spatial tree is always derived from this dictionary, and every
        /// read or write of it happens under _indexLock.
        /// </summary>
        private Dictionary<Guid, SceneObjectRecord> _objectIndex = new Dictionary<Guid, SceneObjectRecord>();
        private STRtree<SceneObjectRecord>? _spatialIndex;
        private readonly object _indexLock = new object();
        private bool _isIndexBuilt;
        /// <summary>
        /// Volatile because Clear resets it outside the lock and HasBeenIndexed reads it without
        /// one. Only IndexSceneAsync sets it; the subset, single-object and synchronous paths leave
        /// it unchanged.
        /// </summary>
        private volatile bool _indexedOnce;
        /// <summary>
        /// Set by the deferred add, update and remove methods. It is consumed by
        /// RebuildSpatialIndexIfNeeded, which each query calls first, so a run of edits costs one
        /// tree build instead of one per edit.
        /// </summary>
        private bool _spatialIndexNeedsRebuild;

        /// <summary>Gets whether the index has been built at least once in any capacity.</summary>
        public bool HasBeenIndexed => _indexedOnce;

        /// <summary>
        /// Singleton instance for easy access across the addon.
        /// </summary>
        public static SceneIndexService Instance
        {
            get
            {
                // Double-checked creation. The outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // creating an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SceneIndexService();
                        }
                    }
                }
                return _instance;
            }
        }

        private SceneIndexService() { }

        /// <summary>
        /// Indexes all visible objects in the document and builds the spatial index.
        /// Converts Rhino objects to lightweight SceneObjectRecords.
        /// </summary>
        /// <param name="doc">The Rhino document to index</param>
        /// <param name="filter">Optional filter function to exclude certain objects (e.g., non-building objects)</param>
        /// <returns>Dictionary of SceneObjectRecords indexed by object ID</returns>
        public Dictionary<Guid, SceneObjectRecord> IndexScene(RhinoDoc doc, Func<RhinoObject, bool>? filter = null)
        {
            // InvokeRequired is false on the UI thread, so this warns when the whole extraction
            // runs on the caller's UI thread. The method still goes on and indexes synchronously.
            if (!RhinoApp.InvokeRequired)
            {
                PanelLogger.LogWarn("SceneIndexService: IndexScene called synchronously from UI thread. This may cause deadlocks. Use IndexSceneAsync instead.");
            }

            // Resetting under the lock means a concurrent query sees either the old index or an
            // empty one marked not built, never a half-filled tree.
            lock (_indexLock)
            {
                _objectIndex.Clear();
                _spatialIndex = new STRtree<SceneObjectRecord>();
                _isIndexBuilt = false;
            }

            UnitSystem unitSystem = doc.ModelUnitSystem;
            // UnitScale(Meters, unit) is the factor from meters to model units. For millimeters it
            // is 1000; for meters it is exactly 1.0.
            double unitScale = unitSystem == UnitSystem.Meters ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);

            // ToList takes a snapshot of the object table before extraction starts. Deleted and
            // hidden objects are dropped before the filter runs, so the filter never sees them.
            foreach (var obj in doc.Objects.Where(obj => obj != null && !obj.IsDeleted && !obj.IsHidden).Where(obj => filter == null || filter(obj)).ToList())
            {
                var record = ExtractObjectRecord(obj, doc, unitScale);
                if (record != null)
                {
                    lock (_indexLock)
                    {
                        _objectIndex[record.ObjectId] = record;
                    }
                }
            }

            // The tree is built once after all records are stored, not once per object, because an
            // STRtree cannot accept inserts after Build.
            BuildSpatialIndex();

            lock (_indexLock)
            {
                return new Dictionary<Guid, SceneObjectRecord>(_objectIndex);
            }
        }

        /// <summary>
        /// AWAIT-SAFE version that extracts on UI thread but allows awaiting the result
        /// </summary>
        /// <returns>Dictionary of SceneObjectRecords indexed by object ID</returns>
        public async Task<Dictionary<Guid, SceneObjectRecord>> IndexSceneAsync(RhinoDoc doc, Func<RhinoObject, bool>? filter = null, CancellationToken cancellationToken = default)
        {
            if (doc == null)
            {
                PanelLogger.LogWarn("SceneIndexService: No active document");
                PanelLogger.LogToTimeoutDebugLog("IndexSceneAsync: No active document", "indexscene", "ERROR");
                return new Dictionary<Guid, SceneObjectRecord>();
            }

            var indexingStartTime = DateTime.Now;
            PanelLogger.LogToTimeoutDebugLog("IndexSceneAsync: Starting", "indexscene", "START");

            // Clear existing index (thread-safe)
            lock (_indexLock)
            {
                _objectIndex.Clear();
                _spatialIndex = new STRtree<SceneObjectRecord>();
                _isIndexBuilt = false;
            }

            // Compute unit scale
            UnitSystem unitSystem = doc.ModelUnitSystem;
            double unitScale = unitSystem == UnitSystem.Meters ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);

            PanelLogger.LogToTimeoutDebugLog($"IndexSceneAsync: Unit system: {unitSystem}, scale: {unitScale}", "indexscene", "CONFIG");
            PanelLogger.LogInfo($"SceneIndexService: Indexing scene geometry (unit system: {unitSystem}, scale: {unitScale})");

            // Extract data on UI thread but with proper async handling
            var tcsAll = new TaskCompletionSource<(List<SceneObjectRecord> records, int skippedCount)>();

            // Every RhinoObject is read inside this UI-thread callback, and the background caller
            // waits on the completion source instead. Both branches call SetResult, so the await
            // always completes, including after an exception.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var records = new List<SceneObjectRecord>();
                    int skippedCount = 0;

                    foreach (RhinoObject obj in doc.Objects)
                    {
                        // Cancellation stops the walk but still hands back the records gathered so
                        // far. They are stored before the throw further down.
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        if (obj == null || obj.IsDeleted || obj.IsHidden)
                            continue;

                        // Apply filter
                        if (filter != null && !filter(obj))
                            continue;

                        // Extract record
                        var record = ExtractObjectRecord(obj, doc, unitScale);

                        if (record != null)
                        {
                            records.Add(record);
                        }
                        else
                        {
                            skippedCount++;
                        }
                    }

                    tcsAll.SetResult((records, skippedCount));
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SceneIndexService: Error extracting scene records on UI thread: {ex.Message}");
                    // After an exception the result is an empty list with a skip count of 0, so
                    // the log cannot tell this case apart from an empty scene.
                    tcsAll.SetResult((new List<SceneObjectRecord>(), 0));
                }
            });

            var result = await tcsAll.Task;
            int totalProcessed = result.records.Count;
            int skippedCount = result.skippedCount;

            PanelLogger.LogToTimeoutDebugLog($"IndexSceneAsync: Extracted {totalProcessed} records, skipped {skippedCount}", "indexscene", "OBJECTS_FOUND");

            // Store extracted records (thread-safe)
            lock (_indexLock)
            {
                foreach (var record in result.records)
                {
                    _objectIndex[record.ObjectId] = record;
                }
            }

            // This check comes after the partial records are merged. When cancelled, the
            // dictionary holds those records, but the tree stays empty and _isIndexBuilt stays
            // false, so queries return nothing until a later build.
            cancellationToken.ThrowIfCancellationRequested();

            // Build spatial index (thread-safe)
            BuildSpatialIndex();

            var duration = (DateTime.Now - indexingStartTime).TotalSeconds;
            PanelLogger.LogToTimeoutDebugLog($"IndexSceneAsync: Completed - {totalProcessed} objects indexed, {skippedCount} skipped, total time: {duration:F2}s", "indexscene", "COMPLETE");
            PanelLogger.LogInfo($"SceneIndexService: Indexed {totalProcessed} objects, skipped {skippedCount} in {duration:F2}s");

            // Set only after the tree is built, so HasBeenIndexed never reports true for an index
            // that was cancelled or is unbuilt.
            _indexedOnce = true;

            lock (_indexLock)
            {
                return new Dictionary<Guid, SceneObjectRecord>(_objectIndex);
            }
        }

        /// <summary>
        /// Indexes only the objects whose IDs are specified in objectIds.
        /// Useful for incremental indexing when a few objects change.
        /// </summary>
        public Dictionary<Guid, SceneObjectRecord> IndexSceneSubset(RhinoDoc doc, IEnumerable<Guid> objectIds, Func<RhinoObject, bool>? filter = null, CancellationToken cancellationToken = default)
        {
            if (doc == null || objectIds == null)
            {
                return new Dictionary<Guid, SceneObjectRecord>();
            }

            // The ids are materialized once, so a lazy sequence is enumerated only a single time.
            // Duplicates and Guid.Empty are kept here, unlike in the async path.
            var targetIds = objectIds.ToList();
            if (!targetIds.Any())
            {
                return new Dictionary<Guid, SceneObjectRecord>();
            }

            // On the UI thread the objects are read directly and the records merge into the
            // existing index, which is not cleared. Only the ids listed here are replaced.
            if (!RhinoApp.InvokeRequired)
            {
                // Direct path on UI thread - safe to access Rhino objects directly
                UnitSystem unitSystem = doc.ModelUnitSystem;
                double unitScale = unitSystem == UnitSystem.Meters ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);

                var records = new List<SceneObjectRecord>();
                foreach (Guid id in targetIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // This direct path does not skip deleted or hidden objects. FindId returning
                    // null is the only lookup miss it drops.
                    RhinoObject? obj = doc.Objects.FindId(id);
                    if (obj != null && (filter == null || filter(obj)))
                    {
                        var record = ExtractObjectRecord(obj, doc, unitScale);
                        if (record != null)
                        {
                            records.Add(record);
                        }
                    }
                }

                // Store and build index
                lock (_indexLock)
                {
                    foreach (var r in records)
                    {
                        _objectIndex[r.ObjectId] = r;
                    }
                }

                BuildSpatialIndex();

                lock (_indexLock)
                {
                    return
                        new Dictionary<Guid, SceneObjectRecord>(_objectIndex);
                }
            }
            else
            {
                // Background thread - use async path and wait
                var task = IndexSceneSubsetAsync(doc, targetIds, filter, cancellationToken);
                // Off the UI thread this blocks until the UI-thread callback in the async path has
                // run. The async path clears the whole index first, so afterwards it holds only
                // this subset.
                return task.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Unlike the direct path, this replaces the entire index with records for the given ids.
        /// It drops Guid.Empty and duplicate ids first. For example, {a, a, Empty} indexes only a.
        /// </summary>
        public async Task<Dictionary<Guid, SceneObjectRecord>> IndexSceneSubsetAsync(RhinoDoc doc, IEnumerable<Guid> objectIds, Func<RhinoObject, bool>? filter = null, CancellationToken cancellationToken = default)
        {
            if (doc == null)
            {
                PanelLogger.LogWarn("SceneIndexService: No active document");
                PanelLogger.LogToTimeoutDebugLog("IndexSceneSubsetAsync: No active document", "indexscenesubset", "ERROR");
                return new Dictionary<Guid, SceneObjectRecord>();
            }

            var indexingStartTime = DateTime.Now;
            PanelLogger.LogToTimeoutDebugLog("IndexSceneSubsetAsync: Starting", "indexscenesubset", "START");

            var targetIds = objectIds?.Where(id => id != Guid.Empty).Distinct().ToList() ?? new List<Guid>();
            if (!targetIds.Any())
            {
                PanelLogger.LogWarn("SceneIndexService: No object IDs provided for subset index");
                PanelLogger.LogToTimeoutDebugLog("IndexSceneSubsetAsync: No object IDs provided", "indexscenesubset", "ERROR");
                return new Dictionary<Guid, SceneObjectRecord>();
            }

            PanelLogger.LogToTimeoutDebugLog($"IndexSceneSubsetAsync: Found {targetIds.Count} object IDs to index", "indexscenesubset", "OBJECTS_FOUND");

            // Clear previous index (thread-safe)
            lock (_indexLock)
            {
                // Clearing happens before extraction, so records for objects outside targetIds are
                // gone even if extraction later fails or is cancelled.
                _objectIndex.Clear();
                _spatialIndex = new STRtree<SceneObjectRecord>();
                _isIndexBuilt = false;
            }

            // Compute unit scale
            UnitSystem unitSystem = doc.ModelUnitSystem;
            double unitScale = unitSystem == UnitSystem.Meters ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);

            PanelLogger.LogToTimeoutDebugLog($"IndexSceneSubsetAsync: Unit system: {unitSystem}, scale: {unitScale}", "indexscenesubset", "CONFIG");
            PanelLogger.LogInfo($"SceneIndexService: Indexing {targetIds.Count} selected objects (unit system: {unitSystem}, scale: {unitScale})");

            var tcsSubset = new TaskCompletionSource<(List<SceneObjectRecord> records, int skippedCount)>();

            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    var records = new List<SceneObjectRecord>();
                    int skippedCount = 0;

                    foreach (var id in targetIds)
                    {
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        RhinoObject? obj = doc.Objects.FindId(id);
                        // Each id that cannot be indexed counts as skipped, whether it is missing,
                        // deleted, hidden, filtered out or failed extraction. As a result,
                        // extracted plus skipped equals targetIds.Count when the walk is not
                        // cancelled.
                        if (obj == null || obj.IsDeleted || obj.IsHidden)
                        {
                            skippedCount++;
                            continue;
                        }

                        if (filter != null && !filter(obj))
                        {
                            skippedCount++;
                            continue;
                        }

                        var record = ExtractObjectRecord(obj, doc, unitScale);

                        if (record != null)
                        {
                            records.Add(record);
                        }
                        else
                        {
                            skippedCount++;
                        }
                    }

                    tcsSubset.SetResult((records, skippedCount));
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"SceneIndexService: Error processing subset records on UI thread: {ex.Message}");
                    // On an exception every target id is reported as skipped and none is indexed,
                    // which keeps that sum equal to targetIds.Count.
                    tcsSubset.SetResult((new List<SceneObjectRecord>(), targetIds.Count));
                }
            });

            var result = await tcsSubset.Task;
            int totalProcessed = result.records.Count;
            int skippedCount = result.skippedCount;

            PanelLogger.LogToTimeoutDebugLog($"IndexSceneSubsetAsync: Extracted {totalProcessed} records, skipped {skippedCount}", "indexscenesubset", "PROGRESS");

            // Store extracted records (thread-safe)
            lock (_indexLock)
            {
                foreach (var record in result.records)
                {
                    _objectIndex[record.ObjectId] = record;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Build spatial index (thread-safe)
            BuildSpatialIndex();

            var duration = (DateTime.Now - indexingStartTime).TotalSeconds;
            PanelLogger.LogToTimeoutDebugLog($"IndexSceneSubsetAsync: Completed - {totalProcessed} objects indexed, {skippedCount} skipped, total time: {duration:F2}s", "indexscenesubset", "COMPLETE");
            PanelLogger.LogInfo($"SceneIndexService: Indexed {totalProcessed} selected objects, skipped {skippedCount} in {duration:F2}s");

            lock (_indexLock)
            {
                return new Dictionary<Guid, SceneObjectRecord>(_objectIndex);
            }
        }

        /// <summary>
        /// Extracts a SceneObjectRecord from a RhinoObject and its Geometry.
        /// </summary>
        /// <param name="obj">The RhinoObject to extract from</param>
        /// <param name="doc">The Rhino document (for material name lookup)</param>
        /// <param name="unitScale">Scale factor to convert document units to meters</param>
        /// <param name="userStringFilter">Optional filter for user strings</param>
        /// <returns>A SceneObjectRecord ready for LLM consumption, or null if extraction failed</returns>
        private SceneObjectRecord? ExtractObjectRecord(RhinoObject obj, RhinoDoc doc, double unitScale, Func<string, bool>? userStringFilter = null)
        {
            // A null object or geometry yields null, which the callers count as skipped instead of
            // storing.
            if (obj?.Geometry == null)
                return null;

            // Any exception thrown during extraction becomes a logged null for this object only,
            // so one bad object cannot stop a whole indexing pass.
            try
            {
                // Basic identification
                var record = new SceneObjectRecord
                {
                    ObjectId = obj.Id,
                    Name = obj.Name ?? string.Empty,
                    ObjectType = obj.ObjectType.ToString(),
                    LayerIndex = obj.Attributes.LayerIndex,
                    MaterialIndex = obj.Attributes.MaterialIndex >= 0 ? obj.Attributes.MaterialIndex : (int?)null
                };

                // Layer and material names
                Layer? layer = doc.Layers[record.LayerIndex];
                // The layer table lookup is null-checked; when it yields no layer, LayerName keeps
                // its default.
                if (layer != null)
                {
                    record.LayerName = layer.Name ?? string.Empty;
                }

                // A negative material index is stored as null, so here the material name is looked
                // up only for a real index of 0 or more.
                if (record.MaterialIndex.HasValue)
                {
                    Material? material = doc.Materials[record.MaterialIndex.Value];
                    if (material != null)
                    {
                        record.MaterialName = material.Name ?? string.Empty;
                    }
                }

                // User strings (filtered)
                NameValueCollection? userStrings = obj.Attributes.GetUserStrings();
                if (userStrings != null)
                {
                    // Only entries whose key and value are both non-empty are copied. Keys that
                    // pass userStringFilter and repeat overwrite earlier values through the
                    // indexer.
                    foreach (string? key in userStrings.AllKeys)
                    {
                        // key may be null; ensure it is a non-empty string before use
                        if (!string.IsNullOrEmpty(key))
                        {
                            if (userStringFilter == null || userStringFilter(key!))
                            {
                                string? value = userStrings.Get(key);
                                if (!string.IsNullOrEmpty(value))
                                {
                                    record.UserStrings[key!] = value!;
                                }
                            }
                        }
                    }
                }

                // Geometry-based properties
                var bbox = obj.Geometry.GetBoundingBox(true);

                // Objects with an invalid bounding box get no record at all, so every stored
                // record has a usable box for the tree envelope and the centroid.
                if (!bbox.IsValid)
                {
                    PanelLogger.LogWarn(
                        $"SceneIndexService: Invalid bounding box for object {obj?.Id}"
                    );
                    return null;
                }

                // The bounds and heights are taken straight from the geometry in model units;
                // unitScale is not applied to them. For example, Z from 2 to 5 gives MinHeight 2,
                // MaxHeight 5 and Height 3.
                record.BoundingBox = bbox;
                record.Centroid = bbox.Center;
                record.MinHeight = bbox.Min.Z;
                record.MaxHeight = bbox.Max.Z;
                record.Height = record.MaxHeight - record.MinHeight;

                record.IsThinVertical = DetectThinVerticalStructure(obj.Geometry, bbox);

                return record;
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"SceneIndexService: Error extracting record for object {obj?.Id}: {ex.Message}"
                );
                return null;
            }
        }

        /// <summary>
        /// Detects if geometry represents a thin vertical structure (common for AEC).
        /// </summary>
        private bool DetectThinVerticalStructure(GeometryBase geometry, BoundingBox bbox)
        {
            // Taken alone this check is redundant, because the only caller has already rejected
            // invalid boxes.
            if (!bbox.IsValid)
                return false;

            // The rule needs both a slenderness ratio under 0.1 and Z strictly larger than both X
            // and Y. For example, dims 0.2 × 0.3 × 4 give 0.2 / 4 = 0.05, so the result is true. A
            // wall of 0.2 × 5 × 3 is false, because Y exceeds Z.
            Vector3d dims = bbox.Max - bbox.Min;
            double maxDim = Math.Max(Math.Max(dims.X, dims.Y), dims.Z);
            double minDim = Math.Min(Math.Min(dims.X, dims.Y), dims.Z);

            // Consider it "thin vertical" if:
            // - One dimension is much smaller than others (aspect ratio > 10)
            // - The height (Z) is significantly larger than horizontal dimensions
            if (maxDim > 0 && (minDim / maxDim) < 0.1 && dims.Z > dims.X && dims.Z > dims.Y)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes approximate surface area for supported geometry types.
        /// </summary>
        private double? ComputeArea(GeometryBase geometry)
        {
            // Returns null for unsupported types and on any exception. A null area therefore means
            // unknown, never zero.
            try
            {
                switch (geometry)
                {
                    case Brep brep:
                        return brep.GetArea();
                    case Surface surface:
                        var surfaceMass = AreaMassProperties.Compute(surface);
                        return surfaceMass?.Area;
                    case Mesh mesh:
                        var meshMass = AreaMassProperties.Compute(mesh);
                        return meshMass?.Area;
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogDebug($"SceneIndexService.ComputeArea: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Computes approximate volume for closed geometry types.
        /// </summary>
        private double? ComputeVolume(GeometryBase geometry)
        {
            try
            {
                switch (geometry)
                {
                    // Volume is computed only for closed shapes, a solid Brep or a closed Mesh.
                    // Open geometry and every other type return null.
                    case Brep brep:
                        if (brep.IsSolid)
                        {
                            var mass = VolumeMassProperties.Compute(brep);
                            return mass?.Volume;
                        }

                        break;
                    case Mesh mesh:
                        if (mesh.IsClosed)
                        {
                            var meshMass = VolumeMassProperties.Compute(mesh);
                            return meshMass?.Volume;
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogDebug($"SceneIndexService.ComputeVolume: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Builds the spatial index (STRtree) from indexed objects.
        /// Call this after IndexScene() completes.
        /// </summary>
        private void BuildSpatialIndex()
        {
            // Create new STRtree (not thread-safe to modify existing tree)
            var spatialIndex = new STRtree<SceneObjectRecord>();

            lock (_indexLock)
            {
                foreach (var record in _objectIndex.Values)
                {
                    // Insert using bounding box coordinates as envelope
                    // Note: NetTopologySuite Envelope uses (minX, maxX, minY, maxY) order
                    var envelope = new Envelope(record.BoundingBox.Min.X, record.BoundingBox.Max.X, record.BoundingBox.Min.Y, record.BoundingBox.Max.Y);
                    spatialIndex.Insert(envelope, record);
                }

                // Build the tree
                spatialIndex.Build();

                _spatialIndex = spatialIndex;
                _isIndexBuilt = true;
                PanelLogger.LogInfo($"SceneIndexService: Spatial index built with {_objectIndex.Count} objects");
            }
        }

        /// <summary>
        /// Queries objects within a 3D bounding box.
        /// </summary>
        /// <param name="bbox">The bounding box to query</param>
        /// <returns>List of SceneObjectRecord objects within the bounding box</returns>
        public List<SceneObjectRecord> QueryByBoundingBox(BoundingBox bbox)
        {
            STRtree<SceneObjectRecord>? spatialIndexSnapshot;

            lock (_indexLock)
            {
                // The caller already holds _indexLock, and Monitor locks are reentrant, so the
                // nested lock inside this call does not deadlock.
                RebuildSpatialIndexIfNeeded();

                if (!_isIndexBuilt || _spatialIndex == null)
                {
                    PanelLogger.LogWarn("SceneIndexService: Spatial index not built, returning empty list");
                    return new List<SceneObjectRecord>();
                }
                // Queries run outside the lock on this reference. A rebuild assigns a new tree
                // instead of changing this one, so the snapshot stays consistent.
                spatialIndexSnapshot = _spatialIndex; // snapshot reference (tree not mutated during Query)
            }

            // Note: NetTopologySuite Envelope uses (minX, maxX, minY, maxY) order
            var envelope = new Envelope(bbox.Min.X, bbox.Max.X, bbox.Min.Y, bbox.Max.Y);

            return spatialIndexSnapshot.Query(envelope).ToList();
        }

        /// <summary>
        /// Queries objects within a radius of a point (with 3D distance check).
        /// </summary>
        /// <param name="point">The center point</param>
        /// <param name="radius">The query radius</param>
        /// <returns>List of SceneObjectRecord objects within the radius</returns>
        public List<SceneObjectRecord> QueryNeighbors(Point3d point, double radius)
        {
            STRtree<SceneObjectRecord>? spatialIndexSnapshot;

            lock (_indexLock)
            {
                RebuildSpatialIndexIfNeeded();

                if (!_isIndexBuilt || _spatialIndex == null)
                {
                    PanelLogger.LogWarn("SceneIndexService: Spatial index not built, returning empty list");
                    return new List<SceneObjectRecord>();
                }
                spatialIndexSnapshot = _spatialIndex; // snapshot reference (tree not mutated during Query)
            }

            // Create envelope around point
            var envelope = new Envelope(point.X - radius, point.X + radius, point.Y - radius, point.Y + radius);

            // Query spatial index (read-only, no lock needed)
            var candidates = spatialIndexSnapshot.Query(envelope);

            // Filter by 3D Euclidean distance
            var results = new List<SceneObjectRecord>();

            foreach (var record in candidates)
            {
                // The exact test uses the distance to the record's centroid in 3D, including Z. An
                // object whose bounds overlap the circle but whose centroid lies farther than
                // radius away is excluded.
                var distance = record.Centroid.DistanceTo(point);
                if (distance <= radius)
                {
                    results.Add(record);
                }
            }

            return results;
        }

        /// <summary>
        /// Gets a specific object record by ID.
        /// </summary>
        public SceneObjectRecord? GetRecord(Guid objectId)
        {
            lock (_indexLock)
            {
                // A missing id returns null. The record returned is the stored instance itself,
                // not a copy.
                _objectIndex.TryGetValue(objectId, out var record);
                return record;
            }
        }

        /// <summary>
        /// Gets all indexed records.
        /// </summary>
        public Dictionary<Guid, SceneObjectRecord> GetAllRecords()
        {
            lock (_indexLock)
            {
                // Returns a new dictionary, so callers can change it freely, but the records
                // inside are shared with the index.
                return new Dictionary<Guid, SceneObjectRecord>(_objectIndex);
            }
        }

        /// <summary>
        /// Clears the index.
        /// </summary>
        public void Clear()
        {
            lock (_indexLock)
            {
                _objectIndex.Clear();
                _spatialIndex = null;
                _isIndexBuilt = false;
            }
            // This is cleared after the lock is released. A concurrent IndexSceneAsync that
            // finishes in between can leave the flag out of step with the data.
            _indexedOnce = false;
        }

        /// <summary>
        /// Updates a single object, marking spatial index for rebuild.
        /// </summary>
        public void UpdateRecord(RhinoObject obj, RhinoDoc doc, double unitScale)
        {
            if (obj?.Geometry == null)
                return;

            // Extraction runs while holding _indexLock, so other index calls wait for the geometry
            // read to finish.
            lock (_indexLock)
            {
                // Re-extract record
                var record = ExtractObjectRecord(obj, doc, unitScale);

                // A failed extraction leaves any older record for this id in place; it is not
                // removed.
                if (record != null)
                {
                    _objectIndex[record.ObjectId] = record;
                    // Mark spatial index for deferred rebuild
                    _spatialIndexNeedsRebuild = true;
                }
            }
        }

        /// <summary>
        /// Adds a new object OR updates an existing one.
        /// Marks spatial index for rebuild instead of rebuilding immediately.
        /// </summary>
        public void AddOrUpdateRecordDeferred(RhinoObject obj, RhinoDoc doc)
        {
            if (obj?.Geometry == null)
                return;

            UnitSystem unitSystem = doc.ModelUnitSystem;
            double unitScale = unitSystem == UnitSystem.Meters ? 1.0 : RhinoMath.UnitScale(UnitSystem.Meters, unitSystem);

            // The unit scale is computed from the document here, unlike UpdateRecord, which takes
            // it from the caller. The stored record is the same either way.
            lock (_indexLock)
            {
                var record = ExtractObjectRecord(obj, doc, unitScale);
                if (record != null)
                {
                    _objectIndex[record.ObjectId] = record;
                    _spatialIndexNeedsRebuild = true;
                }
            }
        }

        /// <summary>
        /// Removes a record, marking spatial index for rebuild.
        /// </summary>
        public void RemoveRecordDeferred(Guid objectId)
        {
            lock (_indexLock)
            {
                // The rebuild flag is raised only when something was actually removed, so removing
                // an unknown id costs nothing.
                if (_objectIndex.Remove(objectId))
                {
                    _spatialIndexNeedsRebuild = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds spatial index only if it has been marked for rebuild.
        /// </summary>
        public void RebuildSpatialIndexIfNeeded()
        {
            lock (_indexLock)
            {
                if (_spatialIndexNeedsRebuild)
                {
                    // When the index is empty after deletions, the tree is dropped instead of
                    // built empty, and the queries then report the index as not built.
                    if (_objectIndex.Count > 0)
                    {
                        BuildSpatialIndex();
                    }
                    else
                    {
                        _spatialIndex = null;
                        _isIndexBuilt = false;
                    }
                    // The flag is cleared only after the rebuild completes, because it is still
                    // inside the lock, so a concurrent edit can never be lost between the build
                    // and the reset.
                    _spatialIndexNeedsRebuild = false;
                }
            }
        }

        /// <summary>
        /// Checks if index has any records.
        /// </summary>
        public bool HasRecords
        {
            get
            {
                lock (_indexLock)
                {
                    return _objectIndex.Count > 0;
                }
            }
        }
    }
}
