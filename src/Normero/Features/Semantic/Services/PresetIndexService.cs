/*
 * Keeps an in-memory index from preset keys (category, subcategory and preset id) to object ids in
 * the active Rhino document, so lookups by preset can skip scanning every object. A lazily created
 * singleton subscribes to document add, delete, undelete and replace events when enabled, then
 * rebuilds the index in chunks queued one at a time on the UI thread. Two dictionaries are kept in
 * step under one lock: a forward map from key to object ids and a reverse map from object id to
 * keys, so removing an object touches only its own keys. Other code can also push single preset
 * changes through the update and remove methods. Lookups fall back to a full document scan when
 * the index is disabled or a rebuild does not finish in time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Services
{
    public class PresetIndexService : IDisposable
    {
        /// <summary>
        /// Guards singleton creation and the Enable/Disable transitions; the dictionaries have
        /// their own lock, _indexLock.
        /// </summary>
        private static readonly object _lock = new object();
        public static readonly object IndexUpdateLock = new object();

        private static PresetIndexService _instance;
        private bool _isEnabled = false;
        public bool IsEnabled =>     _isEnabled   ;

        // Chunked rebuild state (1.1)
        private const int RebuildChunkSize = 250;
        /// <summary>
        /// A non-null list means a chunked rebuild is in progress: the first chunk call snapshots
        /// the document's objects here and later calls continue from _rebuildOffset.
        /// </summary>
        private List<Rhino.DocObjects.RhinoObject> _rebuildObjects;
        private int _rebuildOffset;
        /// <summary>
        /// Document the snapshot came from, compared with the active document between chunks to
        /// detect a switch.
        /// </summary>
        private Rhino.RhinoDoc _rebuildDoc;
        /// <summary>
        /// Volatile because a command thread polls it in FindObjectsByPreset while the UI thread
        /// clears it at the end of a rebuild.
        /// </summary>
        private volatile bool _isRebuilding;
        /// <summary>
        /// Upper bound a command-thread lookup waits for a rebuild before scanning the document
        /// instead.
        /// </summary>
        private const int RebuildWaitTimeoutMs = 5000;
        public static PresetIndexService Instance
        {
            get
            {
                // Double-checked locking: the unlocked test skips the lock once the instance
                // exists, and the second test inside the lock stops two threads that both saw null
                // from each creating one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PresetIndexService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Forward index: lowercased "category:subcategory:presetid" key to the ids of objects
        /// carrying that preset. Empty sets are removed, so a present key always has at least one
        /// id.
        /// </summary>
        private readonly Dictionary<string, HashSet<Guid>> _presetIndex = new Dictionary<string, HashSet<Guid>>();
        /// <summary>
        /// Reverse index: object id to the keys it is filed under, which lets deletion and updates
        /// remove an object without scanning every forward bucket.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<string>> _objectToIndices = new Dictionary<Guid, HashSet<string>>();
        private readonly object _indexLock = new object();

        /// <summary>
        /// Private constructor so Instance is the only way to obtain the service.
        /// </summary>
        private PresetIndexService() { }

        public void Enable()
        {
            lock (_lock)
            {
                // Enable is idempotent, and with no active document it returns without subscribing
                // or setting _isEnabled, so the caller has to call it again once a document is
                // open.
                if (_isEnabled) return;
                if (RhinoDoc.ActiveDoc == null) return;

                RhinoDoc.AddRhinoObject += OnObjectAdded;
                RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
                // An undeleted object is indexed again from its current attributes, so it reuses
                // the add handler.
                RhinoDoc.UndeleteRhinoObject += OnObjectAdded;
                RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
                _isEnabled = true;
                // Chunked rebuild: one UI thread invocation per chunk, yields between chunks (1.1)
                Rhino.RhinoApp.InvokeOnUiThread(new Action(RebuildIndexChunked)); 
                PanelLogger.LogInfo("PresetIndexService: Enabled; index building in background.");
            }
        }

        /// <summary>
        /// Runs one chunk per UI-thread invocation. The first call, when no snapshot exists, takes
        /// the object list and clears both maps; each call then indexes up to RebuildChunkSize
        /// objects and requeues itself. For 600 objects the calls cover 0–250, 250–500 and 500–600,
        /// finishing on the third.
        /// </summary>
        private void RebuildIndexChunked()
        {
            Rhino.RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return;

            if (_rebuildObjects == null)
            {
                try
                {
                    _isRebuilding = true;
                    _rebuildDoc = doc;
                    _rebuildObjects = doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject).ToList();
                    _rebuildOffset = 0;
                    // Clearing before the first chunk means lookups during the rebuild see only
                    // the objects indexed so far.
                    lock (_indexLock) { _presetIndex.Clear(); _objectToIndices.Clear(); }
                    PanelLogger.LogInfo($"PresetIndexService: Starting chunked index rebuild ({_rebuildObjects.Count} objects, chunk size {RebuildChunkSize}).");
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError("PresetIndexService: RebuildIndexChunked failed to get object list: " + ex.Message);
                    _isRebuilding = false;
                    _rebuildObjects = null;
                    return;
                }
            }

            int start = _rebuildOffset;
            int end = Math.Min(start + RebuildChunkSize, _rebuildObjects.Count);
            for (int i = start; i < end; i++)
            {
                // Each object's failure is logged and skipped so one bad object does not stop the
                // rebuild.
                try { UpdateIndexForObject(_rebuildObjects[i], false); }
                catch (Exception ex) { PanelLogger.LogError("PresetIndexService: UpdateIndexForObject failed: " + ex.Message); }
            }
            _rebuildOffset = end;

            // Completion is checked before the document-change test, so the final chunk always
            // finishes even if the active document changed meanwhile.
            if (_rebuildOffset >= _rebuildObjects.Count)
            {
                _isRebuilding = false;
                PanelLogger.LogInfo("PresetIndexService: Chunked index rebuild complete.");
                _rebuildObjects = null;
                _rebuildDoc = null;
                return;
            }

            // On a document switch the remaining objects are dropped; entries already added from
            // the old document stay in the maps.
            if (Rhino.RhinoDoc.ActiveDoc != _rebuildDoc)
            {
                _isRebuilding = false;
                PanelLogger.LogInfo("PresetIndexService: Active document changed; cancelling chunked rebuild.");
                _rebuildObjects = null;
                _rebuildDoc = null;
                return;
            }

            // Requeuing rather than looping lets the UI thread handle other work between chunks.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(RebuildIndexChunked));
        }

        /// <summary>
        /// Unsubscribes the same four handlers Enable attached, drops any rebuild snapshot and
        /// empties both maps; it does nothing when already disabled.
        /// </summary>
        public void Disable()
        {
            lock (_lock)
            {
                if (!_isEnabled) return;
                RhinoDoc.AddRhinoObject -= OnObjectAdded;
                RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
                RhinoDoc.UndeleteRhinoObject -= OnObjectAdded;
                RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
                _rebuildObjects = null;
                _rebuildDoc = null;
                _isRebuilding = false;
                lock (_indexLock) { _presetIndex.Clear(); _objectToIndices.Clear(); }
                _isEnabled = false;
                PanelLogger.LogInfo("PresetIndexService: Disabled.");
            }
        }

        /// <summary>
        /// Rebuilds the index from scratch by scanning the whole document. Prefer Enable() for normal use (chunked). Use from command threads when synchronous rebuild is required.
        /// </summary>
        public void RebuildIndex(Rhino.RhinoDoc doc)
        {
            // Holds _indexLock for the whole scan; UpdateIndexForObject takes it again, which C#
            // monitors allow on the same thread. It does not check _isEnabled or touch the chunked
            // rebuild state.
            lock (_indexLock)
            {
                _presetIndex.Clear();
                _objectToIndices.Clear();

                foreach (var obj in doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject))
                {
                    UpdateIndexForObject(obj);
                }
            }
        }
        
        /// <summary>
        /// With isDeletion the object's id is purged from every bucket; otherwise its keys are
        /// recomputed from its user strings and diffed against the keys recorded in the reverse
        /// index.
        /// </summary>
        private void UpdateIndexForObject(Rhino.DocObjects.RhinoObject obj, bool isDeletion = false)
        {
            var id = obj.Id;

            if (isDeletion)
            {
                // Proactive removal using the reverse-index
                lock (_indexLock)
                {
                    // Fast path: only the buckets listed for this id are visited, and buckets left
                    // empty are dropped.
                    if (_objectToIndices.TryGetValue(id, out var keys))
                    {
                        foreach (var key in keys)
                        {
                            if (_presetIndex.TryGetValue(key, out var ids))
                            {
                                ids.Remove(id);
                                if (ids.Count == 0) _presetIndex.Remove(key);
                            }
                        }
                        _objectToIndices.Remove(id);
                    }
                    else
                    {
                        // Object not in reverse-index, but might be in forward index if reverse was lost
                        foreach (var kvp in _presetIndex) kvp.Value.Remove(id);
                        // Empty buckets are collected into a list first because removing from a
                        // dictionary while enumerating it would throw.
                        foreach (var key in _presetIndex.Where(kvp => kvp.Value.Count == 0).Select(kvp => kvp.Key).ToList()) _presetIndex.Remove(key);
                    }
                }
                return;
            }

            // --- Build the set of keys this object SHOULD have ---
            var newKeys = new HashSet<string>();
            
            // Check if it's a curve, brep or mesh
            if (obj.ObjectType == ObjectType.Curve || obj.ObjectType == ObjectType.Brep || obj.ObjectType == ObjectType.Mesh)
            {
                // Only curves, breps and meshes reach here; other object types end with an empty
                // key set, which removes any reverse entry they had.
                var userStrings = obj.Attributes.GetUserStrings();
                if (userStrings != null)
                {
                    foreach (var key in userStrings.AllKeys)
                    {
                        // Each user-string key with the "normero:" prefix is parsed by the schema
                        // helpers into a category and subcategory; keys without a category are
                        // ignored.
                        if (key != null && key.StartsWith("normero:"))
                        {
                            var category = MironoSemanticsSchema.ExtractCategoryFromBlobKey(key);
                            var subCategory = MironoSemanticsSchema.ExtractSubCategoryFromBlobKey(key);

                            if (category != null)
                            {
                                // The preset id comes from SemanticKeyManagementService, not the
                                // user string itself, and an object with no preset data for that
                                // category yields no key.
                                var presetData = SemanticKeyManagementService.Instance.GetPresetData(id, category, subCategory);
                                if (presetData != null)
                                {
                                    newKeys.Add(GetKey(category, presetData.PresetId, subCategory));
                                }
                            }
                        }
                    }
                }
            }

            // --- Atomically Add/Remove using the reverse-index for efficiency ---
            lock (_indexLock)
            {
                // Object already indexed: only the difference is applied, leaving keys present in
                // both sets untouched.
                if (_objectToIndices.TryGetValue(id, out var oldKeys))
                {
                    // Remove keys that are in the old set but not in the new one
                    foreach (var oldKey in oldKeys)
                    {
                        if (!newKeys.Contains(oldKey) && _presetIndex.TryGetValue(oldKey, out var ids))
                        {
                            ids.Remove(id);
                            if (ids.Count == 0) _presetIndex.Remove(oldKey);
                        }
                    }

                    // Add keys that are in the new set but not in the old one
                    foreach (var newKey in newKeys)
                    {
                        if (!oldKeys.Contains(newKey))
                        {
                            // Buckets are created on first use and removed when emptied, keeping
                            // the no-empty-bucket rule.
                            if (!_presetIndex.ContainsKey(newKey)) _presetIndex[newKey] = new HashSet<Guid>();
                            _presetIndex[newKey].Add(id);
                        }
                    }
                }
                else if (newKeys.Count > 0)
                {
                    // If it's not in the reverse index, it's an addition
                    foreach (var newKey in newKeys)
                    {
                        if (!_presetIndex.ContainsKey(newKey)) _presetIndex[newKey] = new HashSet<Guid>();
                        _presetIndex[newKey].Add(id);
                    }
                }

                // The new key set replaces the reverse entry, and an object with no keys loses its
                // entry entirely.
                if (newKeys.Count > 0) _objectToIndices[id] = newKeys;
                else _objectToIndices.Remove(id);
            }
        }

        /// <summary>
        /// Builds the lowercased key shared by every index operation. For category "Wall", no
        /// subcategory and preset "P1" it returns "wall::p1"; a null category or preset becomes an
        /// empty segment, and a blank subcategory is treated like null.
        /// </summary>
        private string GetKey(string category, string presetId, string subCategory)
        {
            var cat = category?.ToLowerInvariant() ?? "";
            var preset = presetId?.ToLowerInvariant() ?? "";
            var sub = string.IsNullOrWhiteSpace(subCategory) ? "" : subCategory.ToLowerInvariant();
            return $"{cat}:{sub}:{preset}";
        }

        /// <summary>
        /// Applies one preset change directly to both maps without reading the object's user
        /// strings. It does nothing while the service is disabled, and removal leaves other keys of
        /// the object in place.
        /// </summary>
        public void UpdateIndexForPreset(Guid objectId, string category, string presetId, string subCategory, bool isRemoval = false)
        {
            if (!_isEnabled) return;

            string key = GetKey(category, presetId, subCategory);
            lock (_indexLock)
            {
                if (isRemoval)
                {
                    if (_presetIndex.TryGetValue(key, out var ids))
                    {
                        ids.Remove(objectId);
                        if (ids.Count == 0) _presetIndex.Remove(key);
                    }

                    if (_objectToIndices.TryGetValue(objectId, out var keys))
                    {
                        keys.Remove(key);
                        if (keys.Count == 0) _objectToIndices.Remove(objectId);
                    }
                }
                else
                {
                    if (!_presetIndex.ContainsKey(key)) _presetIndex[key] = new HashSet<Guid>();
                    _presetIndex[key].Add(objectId);

                    if (!_objectToIndices.ContainsKey(objectId)) _objectToIndices[objectId] = new HashSet<string>();
                    _objectToIndices[objectId].Add(key);
                }
            }
        }

        /// <summary>
        /// Removes every key of the object under one category and subcategory, whatever its preset
        /// id. With category "Wall" and no subcategory the prefix is "wall::", which matches
        /// "wall::p1" and "wall::p2" but not "wall:ext:p1".
        /// </summary>
        public void RemovePresetFromIndex(Guid objectId, string category, string subCategory)
        {
            if (!_isEnabled) return;

            lock (_indexLock)
            {
                var cat = category?.ToLowerInvariant() ?? "";
                var sub = string.IsNullOrWhiteSpace(subCategory) ? "" : subCategory.ToLowerInvariant();
                var prefix = $"{cat}:{sub}:";
                
                var keysToRemove = new List<string>();

                if (_objectToIndices.TryGetValue(objectId, out var indices))
                {
                    foreach (var index in indices)
                    {
                        if (index.StartsWith(prefix))
                        {
                            if (_presetIndex.TryGetValue(index, out var ids))
                            {
                                ids.Remove(objectId);
                                if (ids.Count == 0) keysToRemove.Add(index);
                            }
                            // Every matching key is queued for removal from the object's reverse
                            // set, while its bucket is dropped only if it ended up empty; a key
                            // queued twice is harmless because both removals tolerate a missing
                            // entry.
                            keysToRemove.Add(index);
                        }
                    }

                    // Removal is deferred to this loop because changing indices while enumerating
                    // it would throw.
                    foreach (var index in keysToRemove)
                    {
                        if (_presetIndex.ContainsKey(index) && _presetIndex[index].Count == 0) _presetIndex.Remove(index);
                        indices.Remove(index);
                    }

                    if (indices.Count == 0) _objectToIndices.Remove(objectId);
                }
                else
                {
                    // Fallback if not in reverse-index
                    var presetKeysToRemove = new List<string>();
                    // Without a reverse entry every bucket matching the prefix is searched, and
                    // empty ones are collected for removal after the loop.
                    foreach (var kvp in _presetIndex)
                    {
                        if (kvp.Key.StartsWith(prefix))
                        {
                            kvp.Value.Remove(objectId);
                            if (kvp.Value.Count == 0) presetKeysToRemove.Add(kvp.Key);
                        }
                    }
                    foreach(var key in presetKeysToRemove) _presetIndex.Remove(key);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the matching ids. A disabled index goes straight to the slow scan, and
        /// during a rebuild the behaviour depends on the calling thread.
        /// </summary>
        public IEnumerable<Guid> FindObjectsByPreset(string category, string presetId, string subCategory = null)
        {
            if (!_isEnabled) return FindObjectsByPresetSlowScan(category, presetId, subCategory);

            // If rebuild in progress: wait when on command thread, else use current (partial) index (1.1)
            if (_isRebuilding)
            {
                // Off the UI thread the caller polls every 50 ms for up to RebuildWaitTimeoutMs.
                // The UI thread cannot wait this way because the rebuild chunks run on it, so
                // blocking would stop them from ever finishing.
                if (Rhino.RhinoApp.InvokeRequired)
                {
                    var wait = System.Diagnostics.Stopwatch.StartNew();
                    while (_isRebuilding && wait.ElapsedMilliseconds < RebuildWaitTimeoutMs)
                        System.Threading.Thread.Sleep(50);
                    if (_isRebuilding)
                    {
                        PanelLogger.LogWarn("PresetIndexService: Rebuild timeout - falling back to slow scan");
                        return FindObjectsByPresetSlowScan(category, presetId, subCategory);
                    }
                }
                else
                {
                    PanelLogger.LogDebug("PresetIndexService: FindObjectsByPreset called from UI thread during rebuild - using current partial index");
                }
            }

            var key = GetKey(category, presetId, subCategory);
            PanelLogger.LogInfo($"PresetIndexService: Using index to find preset '{presetId}' in category '{category}', subcategory '{subCategory}' (key: '{key}')");
            
            lock (_indexLock)
            {
                if (_presetIndex.TryGetValue(key, out var ids))
                {
                    PanelLogger.LogInfo($"PresetIndexService: Found {ids.Count} objects in index");
                    // The set is copied while the lock is held so the caller can enumerate the
                    // result while the index keeps changing.
                    return ids.ToList();
                }
                else
                {
                    PanelLogger.LogInfo($"PresetIndexService: No objects found in index for key '{key}'");
                    return Enumerable.Empty<Guid>();
                }
            }
        }

        /// <summary>
        /// Asks SemanticKeyManagementService about every object in the active document. Unlike the
        /// index, it looks at every object type and compares PresetId case-sensitively with the
        /// requested id.
        /// </summary>
        private IEnumerable<Guid> FindObjectsByPresetSlowScan(string category, string presetId, string subCategory)
        {
            PanelLogger.LogWarn($"PresetIndexService: Falling back to slow document scan for preset '{presetId}' in category '{category}', subcategory '{subCategory ?? ""}'.");
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null) return Enumerable.Empty<Guid>();
            
            var matchingIds = new List<Guid>();
            var allObjects = doc.Objects.GetObjectList(Rhino.DocObjects.ObjectType.AnyObject);
            // Count() enumerates the object list once just for this log line, before the main loop
            // enumerates it again.
            PanelLogger.LogInfo($"PresetIndexService: Scanning {allObjects.Count()} objects...");
            
            int objectsWithPreset = 0;
            foreach (var obj in allObjects)
            {
                var presetData = SemanticKeyManagementService.Instance.GetPresetData(obj.Id, category, subCategory);
                if (presetData != null) 
                {
                    objectsWithPreset++;
                    if (presetData.PresetId == presetId) 
                    {
                        PanelLogger.LogInfo($"PresetIndexService: Found matching object {obj.Id} with PresetId='{presetData.PresetId}'");
                        matchingIds.Add(obj.Id);
                    }
                }
            }
            PanelLogger.LogInfo($"PresetIndexService: Scan complete - checked {objectsWithPreset} objects with preset data, found {matchingIds.Count} matches");
            return matchingIds;
        }

        // --- Event Handlers ---
        private void OnObjectAdded(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            // Added and undeleted objects go through the non-deletion path, which indexes them
            // from their current attributes.
            UpdateIndexForObject(e.TheObject);
        }

        private void OnObjectDeleted(object sender, Rhino.DocObjects.RhinoObjectEventArgs e)
        {
            UpdateIndexForObject(e.TheObject, isDeletion: true);
        }

        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            // A replacement is handled as removing the old object and then indexing the new one,
            // so the new attributes fully decide the keys even when both objects share an id.
            UpdateIndexForObject(e.OldRhinoObject, isDeletion: true);
            UpdateIndexForObject(e.NewRhinoObject);
        }

        private void OnObjectAttributesChanged(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e)
        {
            // Re-derives the object's keys from its current attributes through the same diffing
            // path.
            UpdateIndexForObject(e.RhinoObject);
        }

        public void Dispose()
        {
            // Only disables the service; the singleton instance stays, so Enable can be called
            // again later.
            Disable();
        }
    }
}
