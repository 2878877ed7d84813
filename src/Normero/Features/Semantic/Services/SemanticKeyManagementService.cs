using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Domain.Events;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Clustering;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Services
{
    /// <summary>
    /// Reads and writes the semantic keys of Rhino objects. Everything lives in the object's user
    /// strings: flat keys in the "mirono:" namespace (MironoSemanticsSchema.CoreKeys and friends)
    /// and one preset document per category and sub-category, stored as PresetData JSON under the
    /// blob key from MironoSemanticsSchema.GetCategoryBlobKey, e.g. "normero:urban:2d".
    /// </summary>
    public class SemanticKeyManagementService
    {
        private static readonly object _lock = new object();
        private static SemanticKeyManagementService _instance;

        public static SemanticKeyManagementService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SemanticKeyManagementService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Raised once per object after a preset document was written to it.
        /// </summary>
        public event EventHandler<PresetAppliedEventArgs> PresetApplied;

        /// <summary>
        /// Raised once per object after a preset document was removed from it.
        /// </summary>
        public event EventHandler<PresetRemovedEventArgs> PresetRemoved;

        private const string MironoPrefix = "mirono:";
        private const string BlobPrefix = "normero:";
        private const string MaterialRefKey = "mirono:material:ref";
        private const int BulkChunkSize = 100;

        private static readonly JsonSerializerOptions _readOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Parsed preset documents per object and blob key, together with the raw JSON they were
        /// parsed from. A cached entry is only used while the user string still holds the same
        /// text, so edits made behind the service's back are picked up on the next read.
        /// </summary>
        private readonly Dictionary<Guid, Dictionary<string, (string raw, PresetData data)>> _presetCache = new();
        private readonly object _cacheLock = new object();

        private SemanticKeyManagementService() { }

        // ========== Preset documents ==========

        /// <summary>
        /// Returns the preset document stored on the object for the category and sub-category, or
        /// null when there is none. With no sub-category the plain category key is read first and
        /// then the first sub-category key of that category the object carries.
        /// </summary>
        public PresetData? GetPresetData(Guid objectId, string category, string? subCategory = null)
        {
            if (objectId == Guid.Empty || string.IsNullOrEmpty(category)) return null;

            var obj = RhinoDoc.ActiveDoc?.Objects.FindId(objectId);
            if (obj?.Attributes == null) return null;

            var blobKey = MironoSemanticsSchema.GetCategoryBlobKey(category, subCategory);
            var raw = obj.Attributes.GetUserString(blobKey);

            if (string.IsNullOrEmpty(raw) && string.IsNullOrEmpty(subCategory))
            {
                var userStrings = obj.Attributes.GetUserStrings();
                var prefix = blobKey + ":";
                var subKey = userStrings?.AllKeys
                    .FirstOrDefault(k => k != null && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
                if (subKey != null)
                {
                    blobKey = subKey;
                    raw = userStrings[subKey];
                }
            }

            if (string.IsNullOrEmpty(raw)) return null;

            // A bake stamps the caller's metadata (provenance, parent) on "mirono:meta" after the
            // preset is written, so that string is the object's metadata when it is there.
            var metaRaw = obj.Attributes.GetUserString("mirono:meta");
            var cacheKey = raw + metaRaw;

            lock (_cacheLock)
            {
                if (_presetCache.TryGetValue(objectId, out var entries) &&
                    entries.TryGetValue(blobKey, out var cached) && cached.raw == cacheKey)
                {
                    return cached.data;
                }
            }

            var data = ParsePresetData(raw);
            if (data == null) return null;
            if (!string.IsNullOrEmpty(metaRaw))
            {
                try { data.Meta = JsonSerializer.Deserialize<PresetMetadata>(metaRaw, _readOptions) ?? data.Meta; }
                catch (JsonException) { }
            }

            lock (_cacheLock)
            {
                if (!_presetCache.TryGetValue(objectId, out var entries))
                {
                    entries = new Dictionary<string, (string raw, PresetData data)>(StringComparer.OrdinalIgnoreCase);
                    _presetCache[objectId] = entries;
                }
                entries[blobKey] = (cacheKey, data);
            }

            return data;
        }

        /// <summary>
        /// Writes the given preset document to every object under the category and sub-category.
        /// Returns false if any object could not be written.
        /// </summary>
        public bool SetPresetData(IEnumerable<Guid> objectIds, string category, PresetData presetData, string? subCategory = null)
        {
            if (objectIds == null || presetData == null || string.IsNullOrEmpty(category)) return false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;

            bool allWritten = true;
            foreach (var id in objectIds)
            {
                if (!WritePresetDocument(doc, id, category, subCategory, presetData))
                    allWritten = false;
            }
            return allWritten;
        }

        /// <summary>
        /// Applies a registry preset with the given parameter values to every object. The stored
        /// metadata (creation time, provenance) of a preset already on the object is kept.
        /// </summary>
        public (bool success, string? errorMessage) ApplyPreset(
            IEnumerable<Guid> objectIds,
            string category,
            string presetId,
            Dictionary<string, object> parameters,
            string? subCategory = null)
        {
            try
            {
                if (objectIds == null) return (false, "No object IDs provided");
                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(presetId))
                    return (false, "Category and preset ID are required");

                if (PresetRegistry.GetPreset(category, presetId, subCategory) == null)
                    return (false, $"Unknown preset '{presetId}' in category '{category}'" +
                        (string.IsNullOrEmpty(subCategory) ? "" : $", sub-category '{subCategory}'"));

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return (false, "No active document");

                var failed = new List<Guid>();
                foreach (var id in objectIds)
                {
                    var presetData = new PresetData
                    {
                        PresetId = presetId,
                        CategoryId = category,
                        SubCategory = subCategory,
                        Params = parameters != null
                            ? new Dictionary<string, object>(parameters)
                            : new Dictionary<string, object>(),
                        Meta = GetPresetData(id, category, subCategory)?.Meta
                    };

                    if (!WritePresetDocument(doc, id, category, subCategory, presetData))
                        failed.Add(id);
                }

                if (failed.Count > 0)
                    return (false, $"Failed to apply preset to {failed.Count} object(s): {string.Join(", ", failed.Take(5))}");

                return (true, null);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"SemanticKeyManagementService: ApplyPreset failed: {ex.Message}");
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Removes the preset document of the category and sub-category from every object.
        /// Objects that carry no such preset count as done; missing objects make the call fail.
        /// </summary>
        public bool RemovePresetData(List<Guid> objectIds, string category, string? subCategory = null)
        {
            if (objectIds == null || string.IsNullOrEmpty(category)) return false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;

            var blobKey = MironoSemanticsSchema.GetCategoryBlobKey(category, subCategory);
            bool allDone = true;

            foreach (var id in objectIds)
            {
                var obj = doc.Objects.FindId(id);
                if (obj?.Attributes == null)
                {
                    allDone = false;
                    continue;
                }

                if (obj.Attributes.GetUserString(blobKey) == null) continue;

                var attrs = obj.Attributes.Duplicate();
                attrs.SetUserString(blobKey, null);
                attrs.SetUserString(MironoSemanticsSchema.CoreKeys.Modified, DateTime.UtcNow.ToString("O"));
                if (!doc.Objects.ModifyAttributes(id, attrs, true))
                {
                    allDone = false;
                    continue;
                }

                InvalidateCache(id);
                PresetIndexService.Instance.RemovePresetFromIndex(id, category, subCategory);
                PresetRemoved?.Invoke(this, new PresetRemovedEventArgs
                {
                    ObjectId = id,
                    Category = category,
                    SubCategory = subCategory,
                    WasTransition = false,
                    Timestamp = DateTime.UtcNow
                });
            }

            return allDone;
        }

        /// <summary>
        /// Brings the preset index up to date for objects whose preset documents were written
        /// directly into their attributes (batch bake).
        /// </summary>
        public void BatchUpdateIndex(List<Guid> objectIds, string category, string presetId, string? subCategory = null)
        {
            if (objectIds == null) return;
            foreach (var id in objectIds)
            {
                InvalidateCache(id);
                PresetIndexService.Instance.RemovePresetFromIndex(id, category, subCategory);
                PresetIndexService.Instance.UpdateIndexForPreset(id, category, presetId, subCategory);
            }
        }

        /// <summary>
        /// Drops the parsed preset documents cached for the object.
        /// </summary>
        public void InvalidateCache(Guid objectId)
        {
            lock (_cacheLock)
            {
                _presetCache.Remove(objectId);
            }
        }

        // ========== Flat keys ==========

        /// <summary>
        /// All semantic keys ("mirono:" keys and "normero:" preset documents) of one object.
        /// </summary>
        public Dictionary<string, string> GetAllKeys(Guid objectId, RhinoDoc? doc = null)
        {
            var result = new Dictionary<string, string>();
            var obj = (doc ?? RhinoDoc.ActiveDoc)?.Objects.FindId(objectId);
            if (obj?.Attributes == null) return result;

            var userStrings = obj.Attributes.GetUserStrings();
            if (userStrings == null) return result;

            foreach (var key in userStrings.AllKeys)
            {
                if (!IsSemanticKey(key)) continue;
                var value = userStrings[key];
                if (string.IsNullOrEmpty(value)) continue;
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Union of the semantic keys of several objects. Where objects disagree on a value, the
        /// value of the first object in the list that carries the key is kept.
        /// </summary>
        public Dictionary<string, string> GetAllKeys(List<Guid> objectIds, RhinoDoc? doc = null)
        {
            var result = new Dictionary<string, string>();
            if (objectIds == null) return result;

            doc ??= RhinoDoc.ActiveDoc;
            foreach (var id in objectIds)
            {
                foreach (var kvp in GetAllKeys(id, doc))
                {
                    if (!result.ContainsKey(kvp.Key))
                        result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the key-value pairs to every object; an empty value removes the key.
        /// Unless skipComputedAttributes or replace is set, the computed attributes of the objects
        /// are refreshed from their geometry afterwards. replace marks a write of computed values
        /// themselves, which replace the stored ones and must not trigger another refresh.
        /// Returns false if any object could not be written.
        /// </summary>
        public bool SetKeys(IEnumerable<Guid> objectIds, Dictionary<string, string> keyValues, bool skipComputedAttributes = false, bool replace = false)
        {
            if (objectIds == null || keyValues == null) return false;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return false;

            var ids = objectIds.ToList();
            bool allWritten = true;

            foreach (var id in ids)
            {
                var obj = doc.Objects.FindId(id);
                if (obj?.Attributes == null)
                {
                    allWritten = false;
                    continue;
                }

                if (keyValues.Count == 0) continue;

                var attrs = obj.Attributes.Duplicate();
                foreach (var kvp in keyValues)
                {
                    if (string.IsNullOrEmpty(kvp.Key)) continue;
                    attrs.SetUserString(kvp.Key, string.IsNullOrEmpty(kvp.Value) ? null : kvp.Value);
                }

                if (!doc.Objects.ModifyAttributes(id, attrs, true))
                {
                    allWritten = false;
                    continue;
                }

                // Preset documents written as plain keys (imports, panel edits) are re-indexed.
                foreach (var key in keyValues.Keys.Where(k => k != null && k.StartsWith(BlobPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    InvalidateCache(id);
                    var category = MironoSemanticsSchema.ExtractCategoryFromBlobKey(key);
                    if (category == null) continue;
                    var subCategory = MironoSemanticsSchema.ExtractSubCategoryFromBlobKey(key);
                    PresetIndexService.Instance.RemovePresetFromIndex(id, category, subCategory);
                    var data = GetPresetData(id, category, subCategory);
                    if (data != null)
                        PresetIndexService.Instance.UpdateIndexForPreset(id, category, data.PresetId, subCategory);
                }
            }

            if (!skipComputedAttributes && !replace)
            {
                AutoComputedAttributesService.Instance.UpdateComputedAttributes(ids);
            }

            return allWritten;
        }

        /// <summary>
        /// Checks a value against the schema rules of its key. Only keys of the semantic namespace
        /// are accepted; an empty value is always valid, as it clears the key.
        /// </summary>
        public bool IsValidKeyValue(string key, string value)
        {
            if (!IsSemanticKey(key)) return false;
            if (string.IsNullOrEmpty(value)) return true;

            switch (key)
            {
                case MironoSemanticsSchema.CoreKeys.Type:
                    return MironoSemanticsSchema.ValidationRules.IsValidType(value);

                case MironoSemanticsSchema.CoreKeys.ClusterId:
                    return MironoSemanticsSchema.ValidationRules.IsValidClusterId(value);

                case MironoSemanticsSchema.CoreKeys.FloorLevel:
                    return int.TryParse(value, out _);

                case MironoSemanticsSchema.CoreKeys.Area:
                case MironoSemanticsSchema.CoreKeys.Volume:
                case MironoSemanticsSchema.CoreKeys.Height:
                case MironoSemanticsSchema.CoreKeys.Elevation:
                case MironoSemanticsSchema.CoreKeys.ContextWeight:
                case MironoSemanticsSchema.CoreKeys.VisibilityScore:
                case MironoSemanticsSchema.CoreKeys.Complexity:
                case MironoSemanticsSchema.CoreKeys.MaterialThickness:
                    return MironoSemanticsSchema.ValidationRules.IsValidNumeric(value);

                case MironoSemanticsSchema.CoreKeys.Tags:
                case MironoSemanticsSchema.CoreKeys.Neighbors:
                case MironoSemanticsSchema.RadiationKeys.PropertySet:
                case MironoSemanticsSchema.ThermalKeys.PropertySet:
                    return MironoSemanticsSchema.ValidationRules.IsValidJson(value);
            }

            if (MironoSemanticsSchema.IsCategoryBlobKey(key))
                return MironoSemanticsSchema.ValidationRules.IsValidJson(value);

            return true;
        }

        // ========== Core keys ==========

        /// <summary>
        /// Adds the schema's default core keys that an object does not have yet (existing values
        /// are kept) and then computes its geometric attributes.
        /// </summary>
        public (int initialized, int failed) InitializeCoreKeys(List<Guid> objectIds)
        {
            int initialized = 0;
            int failed = 0;

            var doc = RhinoDoc.ActiveDoc;
            if (objectIds == null) return (0, 0);
            if (doc == null) return (0, objectIds.Count);

            foreach (var id in objectIds)
            {
                if (InitializeObject(doc, id)) initialized++;
                else failed++;
            }

            return (initialized, failed);
        }

        /// <summary>
        /// Initializes the core keys of every object in the active document that has no
        /// mirono:type yet. Work runs on the UI thread in chunks; progress is reported after each
        /// chunk as (processed, total, initialized, skipped, errors).
        /// </summary>
        public async Task<(int initialized, int skipped, int errors)> InitializeAllObjectsAsync(Action<int, int, int, int, int> progress)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return (0, 0, 0);

            var ids = await RunOnUiThread(() => doc.Objects
                .Where(o => o != null && !o.IsDeleted)
                .Select(o => o.Id)
                .ToList());

            int total = ids.Count;
            int processed = 0, initialized = 0, skipped = 0, errors = 0;

            for (int start = 0; start < total; start += BulkChunkSize)
            {
                var chunk = ids.Skip(start).Take(BulkChunkSize).ToList();
                await RunOnUiThread(() =>
                {
                    foreach (var id in chunk)
                    {
                        try
                        {
                            var obj = doc.Objects.FindId(id);
                            if (obj?.Attributes == null)
                                errors++;
                            else if (!string.IsNullOrEmpty(obj.Attributes.GetUserString(MironoSemanticsSchema.CoreKeys.Type)))
                                skipped++;
                            else if (InitializeObject(doc, id))
                                initialized++;
                            else
                                errors++;
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"SemanticKeyManagementService: Initialize failed for {id}: {ex.Message}");
                            errors++;
                        }
                        processed++;
                    }
                    return true;
                });

                progress?.Invoke(processed, total, initialized, skipped, errors);
            }

            PanelLogger.LogInfo($"SemanticKeyManagementService: Bulk initialize - {initialized} initialized, {skipped} skipped, {errors} errors of {total}");
            return (initialized, skipped, errors);
        }

        private bool InitializeObject(RhinoDoc doc, Guid id)
        {
            var obj = doc.Objects.FindId(id);
            if (obj?.Attributes == null) return false;

            var attrs = obj.Attributes.Duplicate();
            bool changed = false;
            foreach (var kvp in MironoSemanticsSchema.GetDefaultKeys())
            {
                if (string.IsNullOrEmpty(kvp.Value)) continue;
                if (!string.IsNullOrEmpty(attrs.GetUserString(kvp.Key))) continue;
                attrs.SetUserString(kvp.Key, kvp.Value);
                changed = true;
            }

            if (changed && !doc.Objects.ModifyAttributes(id, attrs, true))
                return false;

            AutoComputedAttributesService.Instance.UpdateComputedAttributes(id);
            return true;
        }

        /// <summary>
        /// Counts the objects of the active document by their semantic keys.
        /// </summary>
        public SemanticDataStatistics GetStatistics()
        {
            var stats = new SemanticDataStatistics();
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return stats;

            var coreKeys = new HashSet<string>(MironoSemanticsSchema.GetAllCoreKeys());

            foreach (var obj in doc.Objects)
            {
                if (obj == null || obj.IsDeleted) continue;
                stats.TotalObjects++;

                var userStrings = obj.Attributes?.GetUserStrings();
                if (userStrings == null || userStrings.Count == 0) continue;

                var keys = userStrings.AllKeys.Where(k => k != null && !string.IsNullOrEmpty(userStrings[k])).ToList();
                if (keys.Any(IsSemanticKey)) stats.ObjectsWithMironoKeys++;
                if (keys.Any(coreKeys.Contains)) stats.ObjectsWithCoreKeys++;

                var type = userStrings[MironoSemanticsSchema.CoreKeys.Type];
                if (!string.IsNullOrEmpty(type))
                {
                    stats.ObjectsByType.TryGetValue(type, out var count);
                    stats.ObjectsByType[type] = count + 1;
                }
            }

            return stats;
        }

        // ========== Clustering ==========

        /// <summary>
        /// Writes cluster id, floor level and cluster type of each clustered object to its keys.
        /// Noise (negative cluster ids) is written as -1, the schema's "no cluster".
        /// </summary>
        public void UpdateClusteringKeys(Dictionary<Guid, ClusterAssignment> assignments)
        {
            if (assignments == null) return;

            var computed = AutoComputedAttributesService.Instance;
            foreach (var kvp in assignments)
            {
                var assignment = kvp.Value;
                if (assignment == null) continue;

                int clusterId = assignment.ClusterId >= 0 ? assignment.ClusterId : -1;
                int floorLevel = assignment.ObjectFloorLevels.TryGetValue(kvp.Key, out var level)
                    ? level
                    : assignment.FloorLevel;
                string semanticType = assignment.Type.HasValue && assignment.Type.Value != ClusterType.Unknown
                    ? assignment.Type.Value.ToString()
                    : null;

                computed.UpdateClusteringAttributes(kvp.Key, clusterId, floorLevel, semanticType);
            }
        }

        // ========== Migration ==========

        /// <summary>
        /// Converts objects that carry a climate:radiation preset into a material reference: the
        /// material id goes to mirono:material:ref, the radiation params become the object's
        /// climate:material preset (unless it already has one) and the radiation preset is removed.
        /// Returns the number of objects converted.
        /// </summary>
        public int MigrateRadiationPresetsToMaterialRefs(RhinoDoc doc)
        {
            doc ??= RhinoDoc.ActiveDoc;
            if (doc == null) return 0;

            const string climate = PresetRegistry.Categories.Climate;
            var radiationKey = MironoSemanticsSchema.GetCategoryBlobKey(climate, PresetRegistry.SubCategories.Radiation);
            var materialKey = MironoSemanticsSchema.GetCategoryBlobKey(climate, PresetRegistry.SubCategories.Material);

            int migrated = 0;
            foreach (var obj in doc.Objects.ToList())
            {
                if (obj?.Attributes == null || obj.IsDeleted) continue;

                var raw = obj.Attributes.GetUserString(radiationKey);
                if (string.IsNullOrEmpty(raw)) continue;

                var radiation = ParsePresetData(raw);
                if (radiation == null) continue;

                string? materialId = null;
                if (radiation.Params.TryGetValue("material_preset_id", out var matObj) && !string.IsNullOrWhiteSpace(matObj?.ToString()))
                    materialId = matObj.ToString();
                else if (PresetRegistry.GetPreset(climate, radiation.PresetId, PresetRegistry.SubCategories.Material) != null)
                    materialId = radiation.PresetId;

                if (materialId == null || PresetRegistry.GetPreset(climate, materialId, PresetRegistry.SubCategories.Material) == null)
                {
                    PanelLogger.LogWarn($"SemanticKeyManagementService: Radiation preset '{radiation.PresetId}' on {obj.Id} names no known material; left as is");
                    continue;
                }

                var attrs = obj.Attributes.Duplicate();
                attrs.SetUserString(MaterialRefKey, materialId);

                bool writesMaterial = string.IsNullOrEmpty(obj.Attributes.GetUserString(materialKey));
                var materialParams = new Dictionary<string, object>(radiation.Params);
                materialParams.Remove("material_preset_id");
                if (writesMaterial)
                {
                    var now = DateTime.UtcNow.ToString("O");
                    var material = new PresetData
                    {
                        PresetId = materialId,
                        CategoryId = climate,
                        SubCategory = PresetRegistry.SubCategories.Material,
                        Params = materialParams,
                        Meta = new PresetMetadata
                        {
                            CreatedAt = radiation.Meta?.CreatedAt ?? now,
                            UpdatedAt = now,
                            Version = radiation.Meta?.Version ?? "1.0",
                            GeneratedBy = radiation.Meta?.GeneratedBy,
                            InheritedFrom = radiation.PresetId
                        }
                    };
                    attrs.SetUserString(materialKey, JsonSerializer.Serialize(material));
                }

                attrs.SetUserString(radiationKey, null);
                attrs.SetUserString(MironoSemanticsSchema.CoreKeys.Modified, DateTime.UtcNow.ToString("O"));

                if (!doc.Objects.ModifyAttributes(obj.Id, attrs, true)) continue;

                InvalidateCache(obj.Id);
                var index = PresetIndexService.Instance;
                index.RemovePresetFromIndex(obj.Id, climate, PresetRegistry.SubCategories.Radiation);
                PresetRemoved?.Invoke(this, new PresetRemovedEventArgs
                {
                    ObjectId = obj.Id,
                    Category = climate,
                    SubCategory = PresetRegistry.SubCategories.Radiation,
                    WasTransition = false,
                    Timestamp = DateTime.UtcNow
                });
                if (writesMaterial)
                {
                    index.UpdateIndexForPreset(obj.Id, climate, materialId, PresetRegistry.SubCategories.Material);
                    PresetApplied?.Invoke(this, new PresetAppliedEventArgs
                    {
                        ObjectId = obj.Id,
                        Category = climate,
                        SubCategory = PresetRegistry.SubCategories.Material,
                        PresetId = materialId,
                        Parameters = materialParams.ToDictionary(p => p.Key, p => (object?)p.Value),
                        IsTransition = false,
                        Timestamp = DateTime.UtcNow
                    });
                }
                migrated++;
            }

            if (migrated > 0)
                PanelLogger.LogInfo($"SemanticKeyManagementService: Migrated {migrated} radiation preset(s) to material references");
            return migrated;
        }

        // ========== Helpers ==========

        private static bool IsSemanticKey(string? key)
        {
            return key != null &&
                (key.StartsWith(MironoPrefix, StringComparison.OrdinalIgnoreCase) ||
                 key.StartsWith(BlobPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Parses a stored preset document. Blobs that are not preset documents (no preset id) or
        /// are not valid JSON give null.
        /// </summary>
        private static PresetData? ParsePresetData(string raw)
        {
            try
            {
                var data = JsonSerializer.Deserialize<PresetData>(raw, _readOptions);
                if (data == null || string.IsNullOrEmpty(data.PresetId)) return null;
                data.Params ??= new Dictionary<string, object>();
                return data;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores one preset document on one object, stamps its metadata, updates the preset index
        /// and raises PresetApplied.
        /// </summary>
        private bool WritePresetDocument(RhinoDoc doc, Guid id, string category, string? subCategory, PresetData source)
        {
            var obj = doc.Objects.FindId(id);
            if (obj?.Attributes == null) return false;

            var now = DateTime.UtcNow.ToString("O");
            var meta = source.Meta ?? new PresetMetadata { CreatedAt = now, Version = "1.0" };
            var presetData = new PresetData
            {
                PresetId = source.PresetId,
                CategoryId = category,
                SubCategory = subCategory,
                Params = source.Params ?? new Dictionary<string, object>(),
                Meta = new PresetMetadata
                {
                    GeneratedBy = meta.GeneratedBy,
                    CreatedAt = meta.CreatedAt ?? now,
                    UpdatedAt = now,
                    Version = meta.Version ?? "1.0",
                    InheritedFrom = meta.InheritedFrom
                }
            };

            var blobKey = MironoSemanticsSchema.GetCategoryBlobKey(category, subCategory);
            var attrs = obj.Attributes.Duplicate();
            attrs.SetUserString(blobKey, JsonSerializer.Serialize(presetData));
            attrs.SetUserString(MironoSemanticsSchema.CoreKeys.Modified, now);

            if (!doc.Objects.ModifyAttributes(id, attrs, true))
            {
                PanelLogger.LogWarn($"SemanticKeyManagementService: Could not write preset '{presetData.PresetId}' to {id}");
                return false;
            }

            InvalidateCache(id);
            PresetIndexService.Instance.RemovePresetFromIndex(id, category, subCategory);
            PresetIndexService.Instance.UpdateIndexForPreset(id, category, presetData.PresetId, subCategory);

            PresetApplied?.Invoke(this, new PresetAppliedEventArgs
            {
                ObjectId = id,
                Category = category,
                SubCategory = subCategory,
                PresetId = presetData.PresetId,
                Parameters = presetData.Params.ToDictionary(p => p.Key, p => (object?)p.Value),
                IsTransition = false,
                Timestamp = DateTime.UtcNow
            });

            return true;
        }

        /// <summary>
        /// Runs the function on the Rhino UI thread (inline when already there).
        /// </summary>
        private static Task<T> RunOnUiThread<T>(Func<T> func)
        {
            if (!RhinoApp.InvokeRequired)
                return Task.FromResult(func());

            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try { tcs.SetResult(func()); }
                catch (Exception ex) { tcs.SetException(ex); }
            }));
            return tcs.Task;
        }
    }
}
