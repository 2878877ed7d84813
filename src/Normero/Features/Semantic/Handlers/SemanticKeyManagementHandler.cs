/*
 * Turns bridge requests from the panel into calls on the semantic key service, the preset registry
 * and the Rhino document, and wraps each outcome in a typed response carrying Success, Error and
 * counts. HandleSemanticKeysAsync maps an operation name to one of the per-action handlers, and
 * the others are called directly. Handlers that take object ids parse the strings into Guids and
 * drop any that fail, then run the change, and for several writes they ask the selection
 * coordinator to refresh so the panel reads the new document state. Failures are caught inside the
 * handlers, logged and returned as Success = false rather than thrown. Applying the urban plot
 * preset also queues a second pass on the UI thread that computes plot metrics and writes them
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;
using Normero.Features.Semantic.Services;
using Normero.Features.Urban.Services;
using Normero.Features.Area.Storage;
using Normero.Core.Infrastructure.Bridge;
using Normero.Core.Infrastructure.Services;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Domain.Services;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Handles SemanticKeyManagement bridge actions
    /// Calls SemanticKeyManagementService directly for GetAllKeys, SetKeys, DeleteKeys, InitializeCoreKeys, and BulkInitialize actions
    /// </summary>
    public class SemanticKeyManagementHandler
    {
        /// <summary>
        /// Bridge used to push progress events during bulk initialization and the deferred
        /// appendcorekeys:complete message. Progress is only sent when this is the concrete
        /// RhinoBridge.
        /// </summary>
        private readonly IBridge _bridge;
        private readonly IPanelStateManager _stateManager;
        /// <summary>
        /// Shared singleton taken from SemanticKeyManagementService.Instance, so every handler
        /// instance reads and writes object keys and preset data through the same service.
        /// </summary>
        private readonly SemanticKeyManagementService _keyService;

        public SemanticKeyManagementHandler(IBridge bridge, IPanelStateManager stateManager)
        {
            // Both dependencies are required. A null bridge or state manager throws
            // ArgumentNullException at construction rather than failing later inside a handler.
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
            _keyService = SemanticKeyManagementService.Instance;
        }

        /// <summary>
        /// Handles getallkeys bridge action
        /// </summary>
        public Task<GetAllKeysResponse> HandleGetAllKeysAsync(GetAllKeysRequest request)
        {
            try
            {
                // A null id list is treated like an empty one, so both end in the same 'No object
                // IDs provided' failure instead of a NullReferenceException.
                var objectIds = request.ObjectIds ?? new List<string>();
                
                if (!objectIds.Any())
                {
                    return Task.FromResult(new GetAllKeysResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // keyValues is assigned on both branches below. Which overload runs depends on how
                // many ids parsed, not how many were sent: ["abc", one valid id] parses to one
                // Guid and takes the single-object path, while a list where every string fails to
                // parse reaches the multi-object overload with an empty list.
                Dictionary<string, string> keyValues;
                // The active document is read once and passed to whichever overload runs. It is
                // not null-checked here.
                var doc = RhinoDoc.ActiveDoc;

                // For single object, get keys directly
                if (guids.Count == 1)
                {
                    keyValues = _keyService.GetAllKeys(guids[0], doc);
                }
                else
                {
                    // For multiple objects, get union of keys
                    keyValues = _keyService.GetAllKeys(guids, doc);
                }

                // Count reports the number of ids that parsed as Guids. This can be lower than the
                // number the request sent, because unparsable strings were dropped without a
                // message.
                return Task.FromResult(new GetAllKeysResponse
                {
                    Success = true,
                    SemanticData = keyValues,
                    Count = guids.Count
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get all keys: {ex.Message}");
                return Task.FromResult(new GetAllKeysResponse
                {
                    Success = false,
                    Error = $"Failed to get keys: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles setkeys bridge action
        /// </summary>
        public Task<SetKeysResponse> HandleSetKeysAsync(SetKeysRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                // A missing key map is normalized to empty, so the check below reports 'No
                // key-value pairs provided' rather than throwing.
                var keyValues = request.KeyValues ?? new Dictionary<string, string>();

                // Ids are checked before key-values, so a request missing both gets the id error.
                if (!objectIds.Any())
                {
                    return Task.FromResult(new SetKeysResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                if (!keyValues.Any())
                {
                    return Task.FromResult(new SetKeysResponse
                    {
                        Success = false,
                        Error = "No key-value pairs provided"
                    });
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // Validate key-value pairs
                var invalidPairs = new List<string>();
                // Every pair is validated before anything is written, so one bad pair rejects the
                // whole request and no object is touched. If both pairs in {"a":"1","b":"x"} fail
                // validation, the error reads 'Invalid key-value pairs: a=1, b=x'.
                foreach (var kvp in keyValues)
                {
                    if (!_keyService.IsValidKeyValue(kvp.Key, kvp.Value))
                    {
                        invalidPairs.Add($"{kvp.Key}={kvp.Value}");
                    }
                }

                if (invalidPairs.Any())
                {
                    return Task.FromResult(new SetKeysResponse
                    {
                        Success = false,
                        Error = $"Invalid key-value pairs: {string.Join(", ", invalidPairs)}"
                    });
                }

                // Use skipComputedAttributes: true for UI edits to prevent overwriting user changes
                var success = _keyService.SetKeys(guids, keyValues, skipComputedAttributes: true);

                // Notify UI to refresh after bake so that selection/sync uses the new document state
                if (success)
                {
                    // The null-conditional call skips the refresh when no selection coordinator is
                    // registered. A write that reports failure never triggers a refresh.
                    ServiceLocator.SelectionCoordinator?.RequestRefresh();
                }

                // UpdatedObjects is the count of parsed ids and UpdatedKeys echoes the request
                // keys. Neither is read back from the document, so they describe what was
                // attempted. If no id parsed, SetKeys still runs with an empty list and the
                // outcome is whatever the service returns for it.
                return Task.FromResult(new SetKeysResponse
                {
                    Success = success,
                    Message = success ? "Keys updated successfully" : "Failed to update keys",
                    UpdatedObjects = guids.Count,
                    UpdatedKeys = keyValues.Keys.ToArray()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to set keys: {ex.Message}");
                return Task.FromResult(new SetKeysResponse
                {
                    Success = false,
                    Error = $"Failed to set keys: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles initializecorekeys bridge action
        /// </summary>
        public Task<InitializeCoreKeysResponse> HandleInitializeCoreKeysAsync(InitializeCoreKeysRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();

                if (!objectIds.Any())
                {
                    return Task.FromResult(new InitializeCoreKeysResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // The service reports how many objects it initialized and how many failed. These
                // two counts drive both the refresh and the Success flag below.
                var (initialized, failed) = _keyService.InitializeCoreKeys(guids);

                // A refresh is requested when anything changed, even if some objects failed. For 5
                // initialized and 2 failed, the panel refreshes, Success is false and the message
                // reads 'Initialized 5 objects, 2 failed'.
                if (initialized > 0)
                    ServiceLocator.SelectionCoordinator?.RequestRefresh();
                // TotalObjects counts parsed ids, so unparsable strings appear in neither the
                // initialized nor the failed count.
                return Task.FromResult(new InitializeCoreKeysResponse
                {
                    Success = failed == 0,
                    Message = $"Initialized {initialized} objects, {failed} failed",
                    InitializedObjects = initialized,
                    FailedObjects = failed,
                    TotalObjects = guids.Count
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to initialize core keys: {ex.Message}");
                return Task.FromResult(new InitializeCoreKeysResponse
                {
                    Success = false,
                    Error = $"Failed to initialize core keys: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles bulkinitialize bridge action
        /// </summary>
        public async Task<BulkInitializeResponse> HandleBulkInitializeAsync(BulkInitializeRequest request)
        {
            // Unlike the other handlers, this one really awaits. InitializeAllObjectsAsync covers
            // the whole document without an id list and calls the callback below with running
            // totals in the order processed, total, initialized, skipped, errors.
            try
            {
                // Initialize all objects using Area storage
                var (initialized, skipped, errors) = await _keyService.InitializeAllObjectsAsync(
                    (processed, total, init, skip, err) =>
                    {
                        // Send progress update to UI
                        try
                        {
                            // Progress events go out only when the bridge is the concrete
                            // RhinoBridge; other IBridge implementations receive only the final
                            // response. The send task is not awaited, so the callback returns
                            // without waiting for delivery.
                            if (_bridge is RhinoBridge rhinoBridge)
                            {
                                // progress is a whole percentage truncated toward zero: 37
                                // processed of 150 gives 24.67, cast to 24. A total of 0 yields 0
                                // instead of dividing by zero.
                                rhinoBridge.SendEventAsync("bulkInitializeProgress", new
                                {
                                    processed = processed,
                                    total = total,
                                    initialized = init,
                                    skipped = skip,
                                    errors = err,
                                    progress = total > 0 ? (int)((double)processed / total * 100) : 0
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown while starting the send is logged and swallowed,
                            // so a progress failure does not abort the initialization itself.
                            PanelLogger.LogError($"Failed to send progress update: {ex.Message}");
                        }
                    });

                // Skipped objects do not affect Success. Only a non-zero error count makes the
                // response fail.
                return new BulkInitializeResponse
                {
                    Success = errors == 0,
                    Message = $"Bulk initialization complete: {initialized} initialized, {skipped} skipped, {errors} errors",
                    InitializedObjects = initialized,
                    SkippedObjects = skipped,
                    ErrorObjects = errors
                };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to bulk initialize: {ex.Message}");
                return new BulkInitializeResponse
                {
                    Success = false,
                    Error = $"Failed to bulk initialize: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Handles getschema bridge action
        /// </summary>
        public Task<GetSchemaResponse> HandleGetSchemaAsync(GetSchemaRequest request)
        {
            try
            {
                // A missing category falls back to "core". The category only affects CategoryKeys;
                // the other arrays come from the full core key list.
                var category = request.Category ?? "core";

                // ComputedKeys and EditableKeys split the same core key list by IsComputedKey, so
                // each core key lands in exactly one of them. KeyDisplayNames is built with
                // ToDictionary, which throws if GetAllCoreKeys yields a key twice; the catch below
                // would then report the schema request as failed.
                var schemaInfo = new GetSchemaResponse.SchemaInfo
                {
                    CoreKeys = MironoSemanticsSchema.GetAllCoreKeys().ToArray(),
                    CategoryKeys = MironoSemanticsSchema.GetCategoryKeys(category).ToArray(),
                    DefaultKeys = MironoSemanticsSchema.GetDefaultKeys(),
                    ComputedKeys = MironoSemanticsSchema.GetAllCoreKeys().Where(k => MironoSemanticsSchema.IsComputedKey(k)).ToArray(),
                    EditableKeys = MironoSemanticsSchema.GetAllCoreKeys().Where(k => !MironoSemanticsSchema.IsComputedKey(k)).ToArray(),
                    KeyDisplayNames = MironoSemanticsSchema.GetAllCoreKeys().ToDictionary(k => k, k => MironoSemanticsSchema.GetKeyDisplayName(k))
                };

                return Task.FromResult(new GetSchemaResponse
                {
                    Success = true,
                    Schema = schemaInfo
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get schema: {ex.Message}");
                return Task.FromResult(new GetSchemaResponse
                {
                    Success = false,
                    Error = $"Failed to get schema: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles getselectedobjectids bridge action
        /// </summary>
        public Task<GetSelectedObjectIdsResponse> HandleGetSelectedObjectIdsAsync(GetSelectedObjectIdsRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // With no active document the response still carries an empty ObjectIds list, as
                // does the catch path, so callers can always iterate it.
                if (doc == null)
                {
                    return Task.FromResult(new GetSelectedObjectIdsResponse
                    {
                        Success = false,
                        Error = "No active document",
                        ObjectIds = new List<string>()
                    });
                }

                // The two false arguments exclude lights and grips. Hidden objects are then
                // filtered out, so a selected but hidden object is not reported.
                var selectedObjects = doc.Objects.GetSelectedObjects(false, false)
                    .Where(obj => obj != null && !obj.IsHidden)
                    .ToList();

                var objectIds = selectedObjects
                    .Select(obj => obj.Id.ToString())
                    .ToList();

                return Task.FromResult(new GetSelectedObjectIdsResponse
                {
                    Success = true,
                    ObjectIds = objectIds,
                    Count = objectIds.Count
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get selected object IDs: {ex.Message}");
                return Task.FromResult(new GetSelectedObjectIdsResponse
                {
                    Success = false,
                    Error = $"Failed to get selected object IDs: {ex.Message}",
                    ObjectIds = new List<string>()
                });
            }
        }

        /// <summary>
        /// Handles getstatistics bridge action
        /// </summary>
        public Task<GetStatisticsResponse> HandleGetStatisticsAsync(GetStatisticsRequest request)
        {
            try
            {
                // Coverage is a percentage of objects carrying any mirono key. For example, 30 of
                // 120 objects gives 25.0, and an empty document gives 0 rather than NaN.
                var stats = _keyService.GetStatistics();

                // Counts are copied unchanged from the service; only Coverage is derived here.
                var statsInfo = new GetStatisticsResponse.StatisticsInfo
                {
                    TotalObjects = stats.TotalObjects,
                    ObjectsWithMironoKeys = stats.ObjectsWithMironoKeys,
                    ObjectsWithCoreKeys = stats.ObjectsWithCoreKeys,
                    ObjectsByType = stats.ObjectsByType,
                    Coverage = stats.TotalObjects > 0 ? (double)stats.ObjectsWithMironoKeys / stats.TotalObjects * 100 : 0
                };

                return Task.FromResult(new GetStatisticsResponse
                {
                    Success = true,
                    Statistics = statsInfo
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get statistics: {ex.Message}");
                return Task.FromResult(new GetStatisticsResponse
                {
                    Success = false,
                    Error = $"Failed to get statistics: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles deletekeys bridge action
        /// </summary>
        public Task<DeleteKeysResponse> HandleDeleteKeysAsync(DeleteKeysRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                // A null list becomes empty, so it hits the 'No keys specified for deletion' check
                // below.
                var keysToRemove = request.KeysToRemove ?? new List<string>();

                if (!objectIds.Any())
                {
                    return Task.FromResult(new DeleteKeysResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                if (!keysToRemove.Any())
                {
                    return Task.FromResult(new DeleteKeysResponse
                    {
                        Success = false,
                        Error = "No keys specified for deletion"
                    });
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // Delete keys by setting them to empty string (since UserString deletion requires setting to empty)
                var keyValues = keysToRemove.ToDictionary(k => k, k => "");

                // Deletion reuses the SetKeys path with skipComputedAttributes, so it follows the
                // same service rules as an edit. The ToDictionary above throws on a repeated key
                // name, so ["a","a"] ends in the catch with 'Failed to delete keys' and nothing is
                // written.
                var success = _keyService.SetKeys(guids, keyValues, skipComputedAttributes: true);

                if (success)
                    ServiceLocator.SelectionCoordinator?.RequestRefresh();
                // AffectedObjects counts parsed ids and DeletedKeys echoes the request. Neither
                // reflects which keys actually existed on the objects.
                return Task.FromResult(new DeleteKeysResponse
                {
                    Success = success,
                    Message = success ? "Keys deleted successfully" : "Failed to delete keys",
                    AffectedObjects = guids.Count,
                    DeletedKeys = keysToRemove.ToArray()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to delete keys: {ex.Message}");
                return Task.FromResult(new DeleteKeysResponse
                {
                    Success = false,
                    Error = $"Failed to delete keys: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles exportsemanticdata bridge action
        /// </summary>
        public Task<ExportSemanticDataResponse> HandleExportSemanticDataAsync(ExportSemanticDataRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();

                // If no objectIds specified, export all objects with semantic data
                if (!objectIds.Any())
                {
                    var doc = RhinoDoc.ActiveDoc;
                    // The document is only required when enumerating all objects. An explicit id
                    // list skips this check and goes straight to key lookup.
                    if (doc == null)
                    {
                        return Task.FromResult(new ExportSemanticDataResponse
                        {
                            Success = false,
                            Error = "No active document"
                        });
                    }

                    // Every non-deleted object is listed, with or without keys. The loop below
                    // drops objects that have no keys, so the export only contains objects that
                    // carry data.
                    objectIds = doc.Objects
                        .Where(obj => obj != null && !obj.IsDeleted)
                        .Select(obj => obj.Id.ToString())
                        .ToList();
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // Get all semantic data
                var exportData = new Dictionary<string, Dictionary<string, string>>();
                // Output keys use Guid.ToString(), the lowercase hyphenated form, so ids given in
                // other accepted formats, such as with braces, come back normalized. A repeated id
                // writes the same entry twice and is counted once.
                foreach (var guid in guids)
                {
                    var keys = _keyService.GetAllKeys(guid);
                    if (keys.Any())
                    {
                        exportData[guid.ToString()] = keys;
                    }
                }

                // The JSON is an object keyed by object id, and each value maps key names to
                // string values; it is indented for readability. HandleImportSemanticDataAsync
                // reads the same shape back.
                var jsonString = System.Text.Json.JsonSerializer.Serialize(exportData, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

                // ExportedObjects is the number of objects that had at least one key, which can be
                // less than the number of ids examined.
                return Task.FromResult(new ExportSemanticDataResponse
                {
                    Success = true,
                    JsonData = jsonString,
                    ExportedObjects = exportData.Count,
                    Message = $"Exported semantic data for {exportData.Count} objects"
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to export semantic data: {ex.Message}");
                return Task.FromResult(new ExportSemanticDataResponse
                {
                    Success = false,
                    Error = $"Failed to export: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles importsemanticdata bridge action
        /// </summary>
        public Task<ImportSemanticDataResponse> HandleImportSemanticDataAsync(ImportSemanticDataRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(request.JsonData))
                {
                    return Task.FromResult(new ImportSemanticDataResponse
                    {
                        Success = false,
                        Error = "No JSON data provided"
                    });
                }

                // Malformed JSON, or any value that is not a JSON string such as a number or a
                // nested object, makes Deserialize throw. The whole import then fails in the outer
                // catch before a single object is written.
                var importData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(request.JsonData);
                // A literal null or {} is rejected here with the same message.
                if (importData == null || !importData.Any())
                {
                    return Task.FromResult(new ImportSemanticDataResponse
                    {
                        Success = false,
                        Error = "Invalid or empty JSON data"
                    });
                }

                int imported = 0;
                int skipped = 0;
                int errors = 0;

                // Each entry is handled on its own, and its outcome lands in exactly one counter.
                // Take three entries: one whose key is not a Guid, one that names no object in the
                // document, and one that is written. The result is 1 imported, 1 skipped, 1 error,
                // and Success is false.
                foreach (var kvp in importData)
                {
                    try
                    {
                        if (!Guid.TryParse(kvp.Key, out var guid))
                        {
                            errors++;
                            continue;
                        }

                        // The active document is re-read for every entry. If there is none, each
                        // entry counts as an error rather than aborting the loop.
                        var doc = RhinoDoc.ActiveDoc;
                        if (doc == null)
                        {
                            errors++;
                            continue;
                        }

                        // An id with no matching object counts as skipped, not as an error, so
                        // such entries do not by themselves make the import fail.
                        var obj = doc.Objects.FindId(guid);
                        if (obj == null)
                        {
                            skipped++;
                            continue;
                        }

                        // Without OverwriteExisting, any object that already carries at least one
                        // key is skipped whole, and imported keys are not merged into it.
                        if (!request.OverwriteExisting)
                        {
                            var existingKeys = _keyService.GetAllKeys(guid);
                            if (existingKeys.Any())
                            {
                                skipped++;
                                continue;
                            }
                        }

                        // The imported map for this object goes through SetKeys with computed
                        // attributes skipped, the same path as a panel edit; a false return counts
                        // as an error.
                        if (_keyService.SetKeys(new[] { guid }, kvp.Value, skipComputedAttributes: true))
                        {
                            imported++;
                        }
                        else
                        {
                            errors++;
                        }
                    }
                    catch
                    {
                        // Per-entry exceptions are counted without being logged, so one bad entry
                        // does not stop the remaining entries.
                        errors++;
                    }
                }

                // Skipped entries do not make the import fail; only errors do.
                return Task.FromResult(new ImportSemanticDataResponse
                {
                    Success = errors == 0,
                    Message = $"Import complete: {imported} imported, {skipped} skipped, {errors} errors",
                    ImportedObjects = imported,
                    SkippedObjects = skipped,
                    ErrorObjects = errors
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to import semantic data: {ex.Message}");
                return Task.FromResult(new ImportSemanticDataResponse
                {
                    Success = false,
                    Error = $"Failed to import: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles updatecomputedattributes bridge action
        /// </summary>
        public Task<UpdateComputedAttributesResponse> HandleUpdateComputedAttributesAsync(UpdateComputedAttributesRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();

                if (!objectIds.Any())
                {
                    return Task.FromResult(new UpdateComputedAttributesResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                // Convert string IDs to Guid
                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                // Update computed attributes directly using service
                var updated = AutoComputedAttributesService.Instance.UpdateComputedAttributes(guids);

                // Success requires every parsed id to be updated: with 4 parsed ids and 3 updated,
                // FailedObjects is 1 and Success is false. Unparsable strings were dropped before
                // this count, so they are not reported as failures. UpdatedKeys lists every
                // computed core key in the schema, not the keys that actually changed.
                return Task.FromResult(new UpdateComputedAttributesResponse
                {
                    Success = updated == guids.Count,
                    Message = $"Updated {updated} objects, {guids.Count - updated} failed",
                    UpdatedObjects = updated,
                    FailedObjects = guids.Count - updated,
                    UpdatedKeys = MironoSemanticsSchema.GetAllCoreKeys().Where(k => MironoSemanticsSchema.IsComputedKey(k)).ToArray()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to update computed attributes: {ex.Message}");
                return Task.FromResult(new UpdateComputedAttributesResponse
                {
                    Success = false,
                    Error = $"Failed to update computed attributes: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles the main semantickeys handler action
        /// </summary>
        public async Task<object> HandleSemanticKeysAsync(SemanticKeysRequest request)
        {
            try
            {
                PanelLogger.LogInfo($"SemanticKeyManagementHandler: Handling semantickeys operation: {request.Operation}");

                // Route to appropriate sub-handler based on operation
                switch (request.Operation?.ToLowerInvariant())
                {
                    // The operation name is lower-cased with the invariant culture before
                    // matching, so "SetKeys" and "setkeys" select the same case. A null Operation
                    // matches no case and falls to default. Each case builds a fresh typed request
                    // that copies only the fields that handler reads.
                    case "getallkeys":
                        return await HandleGetAllKeysAsync(new GetAllKeysRequest { ObjectIds = request.ObjectIds });

                    case "setkeys":
                        return await HandleSetKeysAsync(new SetKeysRequest
                        {
                            ObjectIds = request.ObjectIds,
                            KeyValues = request.KeyValues
                        });

                    case "deletekeys":
                        return await HandleDeleteKeysAsync(new DeleteKeysRequest
                        {
                            ObjectIds = request.ObjectIds,
                            KeysToRemove = request.KeysToRemove
                        });

                    case "initializecorekeys":
                        return await HandleInitializeCoreKeysAsync(new InitializeCoreKeysRequest
                        {
                            ObjectIds = request.ObjectIds
                        });

                    case "bulkinitialize":
                        // Bulk initialization takes no ids and walks the whole document, so
                        // nothing from the request is forwarded.
                        return await HandleBulkInitializeAsync(new BulkInitializeRequest());

                    case "exportsemanticdata":
                        return await HandleExportSemanticDataAsync(new ExportSemanticDataRequest
                        {
                            ObjectIds = request.ObjectIds
                        });

                    case "importsemanticdata":
                        // A missing OverwriteExisting flag means false, so by default objects that
                        // already have keys are skipped.
                        return await HandleImportSemanticDataAsync(new ImportSemanticDataRequest
                        {
                            JsonData = request.JsonData,
                            OverwriteExisting = request.OverwriteExisting ?? false
                        });

                    case "updatecomputedattributes":
                        return await HandleUpdateComputedAttributesAsync(new UpdateComputedAttributesRequest
                        {
                            ObjectIds = request.ObjectIds
                        });

                    case "getschema":
                        return await HandleGetSchemaAsync(new GetSchemaRequest());

                    case "getstatistics":
                        return await HandleGetStatisticsAsync(new GetStatisticsRequest());

                    case "getselectedobjectids":
                        return await HandleGetSelectedObjectIdsAsync(new GetSelectedObjectIdsRequest());

                    case "getpresetregistry":
                        return await HandleGetPresetRegistryAsync(new GetPresetRegistryRequest());

                    case "applypreset":
                        return await HandleApplyPresetAsync(new ApplyPresetRequest
                        {
                            ObjectIds = request.ObjectIds,
                            Category = request.Category,
                            SubCategory = request.SubCategory,
                            PresetId = request.PresetId,
                            Parameters = request.Parameters
                        });

                    case "updatepresetparams":
                        return await HandleUpdatePresetParamsAsync(new UpdatePresetParamsRequest
                        {
                            ObjectIds = request.ObjectIds,
                            Category = request.Category,
                            SubCategory = request.SubCategory,
                            PresetId = request.PresetId,
                            Parameters = request.Parameters
                        });

                    case "removepreset":
                        return await HandleRemovePresetAsync(new RemovePresetRequest
                        {
                            ObjectIds = request.ObjectIds,
                            Category = request.Category,
                            SubCategory = request.SubCategory
                        });

                    case "transformpreset":
                        // TargetSubCategory defaults to "3d", the only value
                        // HandleTransformPresetAsync accepts.
                        return await HandleTransformPresetAsync(new TransformPresetRequest
                        {
                            ObjectIds = request.ObjectIds,
                            TargetSubCategory = request.TargetSubCategory ?? "3d"
                        });

                    case "migratematerialrefs":
                        return await HandleMigrateMaterialRefsAsync(new MigrateMaterialRefsRequest());

                    case "classifygeometry":
                        return await HandleClassifyGeometryAsync(new ClassifyGeometryRequest
                        {
                            ObjectIds = request.ObjectIds
                        });

                    case "changepreset":
                        return await HandleChangePresetAsync(new ChangePresetRequest
                        {
                            ObjectIds = request.ObjectIds,
                            Category = request.Category,
                            SubCategory = request.SubCategory,
                            PresetId = request.PresetId
                        });

                    // Unknown names get an anonymous object with lowercase success and error
                    // fields rather than one of the typed responses. HandleGetPresetDataAsync,
                    // HandleGetPlotEdgeCountAsync, HandleGetCurveLengthAsync,
                    // HandleSelectObjectsByPresetAsync, HandleGetSemanticPresetsAsync,
                    // HandleSaveSemanticPresetsAsync, HandleSaveSemanticDataAsync and
                    // HandleAppendCoreKeysAsync have no case here and are not reachable through
                    // this switch.
                    default:
                        return new
                        {
                            success = false,
                            error = $"Unknown operation: {request.Operation}. Supported operations: getallkeys, setkeys, deletekeys, initializecorekeys, bulkinitialize, exportsemanticdata, importsemanticdata, updatecomputedattributes, getschema, getstatistics, getselectedobjectids, getpresetregistry, applypreset, updatepresetparams, removepreset, transformpreset, migratematerialrefs, classifygeometry, changepreset"
                        };
                }
            }
            catch (Exception ex)
            {
                // Sub-handlers catch their own failures, so this path covers exceptions raised
                // outside them, such as while logging or building a sub-request. It returns the
                // same anonymous shape as the default case.
                PanelLogger.LogError($"Failed to handle semantickeys operation '{request.Operation}': {ex.Message}");

                return new
                {
                    success = false,
                    error = $"Failed to handle operation '{request.Operation}': {ex.Message}"
                };
            }
        }

        // Preset Engine handlers

        private static readonly object _registryLock = new object();
        /// <summary>
        /// Holds the serialized registry, shared by every handler instance. Only
        /// HandleGetPresetRegistryAsync assigns it, under _registryLock, so a successful build
        /// happens at most once per process and later calls get the same string. If a build throws,
        /// the field stays null and the next call tries again.
        /// </summary>
        private static string? _cachedRegistryJson = null;

        /// <summary>
        /// Maximum number of objects allowed in a single preset operation (matching block assignment limit)
        /// </summary>
        private const int MaxPresetBatchSize = 5000;

        /// <summary>
        /// Handles getpresetregistry bridge action
        /// Returns the complete preset registry as JSON
        /// </summary>
        public Task<GetPresetRegistryResponse> HandleGetPresetRegistryAsync(GetPresetRegistryRequest request)
        {
            try
            {
                // The check and the build happen under one lock, so concurrent first calls cannot
                // both build. The returns inside the block release the lock on exit.
                lock (_registryLock)
                {
                    if (_cachedRegistryJson != null)
                    {
                        return Task.FromResult(new GetPresetRegistryResponse
                        {
                            Success = true,
                            RegistryJson = _cachedRegistryJson
                        });
                    }

                    // Build registry object
                    var categories = PresetRegistry.GetAllCategories();
                    // The shape is {categories, subcategories: {category: [subcategory…]},
                    // presets: {category: {subcategory: [preset…]}}}. The two inner dictionaries
                    // are created here and fetched back by cast right after, so the loop can fill
                    // them in place.
                    var registryObj = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["categories"] = categories,
                        ["subcategories"] = new System.Collections.Generic.Dictionary<string, object>(),
                        ["presets"] = new System.Collections.Generic.Dictionary<string, object>()
                    };

                    var subCategories = (System.Collections.Generic.Dictionary<string, object>)registryObj["subcategories"];
                    var presets = (System.Collections.Generic.Dictionary<string, object>)registryObj["presets"];

                    foreach (var category in categories)
                    {
                        var subCats = PresetRegistry.GetSubCategoriesForCategory(category);
                        subCategories[category] = subCats;

                        var categoryPresets = new System.Collections.Generic.Dictionary<string, object>();
                        foreach (var subCat in subCats)
                        {
                            var categoryPresetList = PresetRegistry.GetPresetsForCategory(category, subCat);
                            // Each preset is flattened to an anonymous object. Geometry types
                            // become their enum names, and parameter types become lower-case enum
                            // names, so Number becomes "number". A missing Validation serializes
                            // as null.
                            categoryPresets[subCat] = categoryPresetList.Select(p => new
                            {
                                id = p.Id,
                                category = p.Category,
                                subCategory = p.SubCategory,
                                name = p.Name,
                                description = p.Description,
                                applicableGeometryTypes = p.ApplicableGeometryTypes.Select(gt => gt.ToString()).ToArray(),
                                requireClosed = p.RequireClosed,
                                requirePlanar = p.RequirePlanar,
                                parameters = p.Parameters.Select(param => new
                                {
                                    key = param.Key,
                                    name = param.Name,
                                    type = param.Type.ToString().ToLowerInvariant(),
                                    defaultValue = param.DefaultValue,
                                    enumOptions = param.EnumOptions,
                                    isComputed = param.IsComputed,
                                    computedDescription = param.ComputedDescription,
                                    validation = param.Validation != null ? new
                                    {
                                        required = param.Validation.Required,
                                        minValue = param.Validation.MinValue,
                                        maxValue = param.Validation.MaxValue,
                                        units = param.Validation.Units
                                    } : null
                                }).ToArray()
                            }).ToArray();
                        }
                        presets[category] = categoryPresets;
                    }

                    // CamelCase applies to property names only. Dictionary keys such as category
                    // and subcategory ids are written exactly as the registry returns them,
                    // because System.Text.Json uses a separate policy for dictionary keys.
                    _cachedRegistryJson = System.Text.Json.JsonSerializer.Serialize(registryObj, new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = false,
                        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                    });

                    return Task.FromResult(new GetPresetRegistryResponse
                    {
                        Success = true,
                        RegistryJson = _cachedRegistryJson
                    });
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get preset registry: {ex.Message}");
                return Task.FromResult(new GetPresetRegistryResponse
                {
                    Success = false,
                    Error = $"Failed to get preset registry: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles applypreset bridge action
        /// Applies a preset to one or more Rhino objects
        /// </summary>
        public Task<ApplyPresetResponse> HandleApplyPresetAsync(ApplyPresetRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                var category = request.Category ?? "";
                var presetId = request.PresetId ?? "";

                PanelLogger.LogInfo($"[PRESET] ApplyPreset request: category={category}, presetId={presetId}, objectCount={objectIds.Count}");

                // Guard: block oversized batches (matching block assignment limit)
                if (objectIds.Count > MaxPresetBatchSize)
                {
                    // The limit is checked on the raw list, before parsing, so 5001 strings are
                    // rejected even if some would not parse.
                    PanelLogger.LogWarn($"[PRESET] ApplyPreset rejected: {objectIds.Count} objects exceeds limit of {MaxPresetBatchSize}");
                    return Task.FromResult(new ApplyPresetResponse
                    {
                        Success = false,
                        Error = $"Too many objects ({objectIds.Count}). Maximum is {MaxPresetBatchSize}."
                    });
                }

                // Guard: no objects specified — require explicit selection from UI
                if (!objectIds.Any())
                {
                    PanelLogger.LogWarn("[PRESET] ApplyPreset rejected: no object IDs provided");
                    return Task.FromResult(new ApplyPresetResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                // Guard: missing category/preset
                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(presetId))
                {
                    PanelLogger.LogWarn($"[PRESET] ApplyPreset rejected: category or preset ID missing");
                    return Task.FromResult(new ApplyPresetResponse
                    {
                        Success = false,
                        Error = "Category and preset ID are required"
                    });
                }

                // Convert string IDs to Guid
                var guids = new List<Guid>();
                // Each bad id is logged as a warning before being skipped, so a partial batch can
                // still go ahead with the ids that parsed.
                foreach (var id in objectIds)
                {
                    if (Guid.TryParse(id, out var guid))
                    {
                        guids.Add(guid);
                    }
                    else
                    {
                        PanelLogger.LogWarn($"[PRESET] ApplyPreset: skipping invalid object ID '{id}'");
                    }
                }

                if (!guids.Any())
                {
                    return Task.FromResult(new ApplyPresetResponse
                    {
                        Success = false,
                        Error = "No valid object IDs"
                    });
                }

                // Convert parameters from JsonElement to object
                var parameters = request.Parameters;
                var paramObj = new System.Collections.Generic.Dictionary<string, object>();
                if (parameters != null)
                {
                    foreach (var kvp in parameters)
                    {
                        // Numbers become double, so an integer 3 is stored as 3.0. Arrays and
                        // objects are kept as their raw JSON text. A JSON null yields null and is
                        // dropped below, so sending null here leaves the key out rather than
                        // clearing it, unlike in HandleUpdatePresetParamsAsync.
                        var valueObj = kvp.Value.ValueKind switch
                        {
                            System.Text.Json.JsonValueKind.Number => (object)kvp.Value.GetDouble(),
                            System.Text.Json.JsonValueKind.True => (object)true,
                            System.Text.Json.JsonValueKind.False => (object)false,
                            System.Text.Json.JsonValueKind.String => (object)(kvp.Value.GetString() ?? ""),
                            System.Text.Json.JsonValueKind.Null => (object?)null,
                            _ => (object)kvp.Value.GetRawText()
                        };
                        if (valueObj != null)
                        {
                            paramObj[kvp.Key] = valueObj;
                        }
                    }
                }

                var subCategory = request.SubCategory;
                // The service receives the parsed ids, the converted params and a subCategory that
                // may be null. It returns a success flag and an optional error message.
                var result = _keyService.ApplyPreset(guids, category, presetId, paramObj, subCategory);

                // Both outcomes are logged with the category and preset id. The failure log falls
                // back to "unknown" when the service gives no message.
                if (result.success)
                {
                    PanelLogger.LogInfo($"[PRESET] ApplyPreset success: applied to {guids.Count} objects, category={category}, presetId={presetId}");
                }
                else
                {
                    PanelLogger.LogWarn($"[PRESET] ApplyPreset failed: {result.errorMessage ?? "unknown"}, category={category}, presetId={presetId}");
                }

                var response = new ApplyPresetResponse
                {
                    Success = result.success
                };
                
                // AppliedCount is all parsed ids on success and 0 otherwise. Error is copied from
                // the service message on both outcomes, so a success response can carry one if the
                // service returned it.
                response.AppliedCount = result.success ? guids.Count : 0;
                response.Message = result.success ? "Preset applied successfully" : "Failed to apply preset";
                response.Error = result.errorMessage;

                // For the urban plot preset path, spatial and development metrics are
                // computed on the UI thread and written back after the response is returned.
                if (result.success)
                {
                    // The queued delegate captures category, presetId, subCategory and guids from
                    // this call. Nothing it computes reaches this response.
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            var doc = RhinoDoc.ActiveDoc;
                            if (doc == null) return;

                            // The match is exact and case-sensitive, so a subcategory of "2D" or
                            // none skips the metric pass, though the refresh below still runs.
                            if (category == "urban" && presetId == "plots" && subCategory == "2d")
                            {
                                PanelLogger.LogDebug($"SemanticKeyHandler: Calculating lazy metrics for {guids.Count} plots");
                                foreach (var id in guids)
                                {
                                    var rhinoObj = doc.Objects.FindId(id);
                                    // Objects that are missing, that are not curves, or whose
                                    // curves are open are skipped without a message.
                                    if (rhinoObj?.Geometry is not Curve curve || !curve.IsClosed) continue;

                                    // A null result leaves this plot's stored preset unchanged and
                                    // nothing is cached for it.
                                    var spatialMetrics = CalculateMetricsForCurve(curve, id, doc);
                                    if (spatialMetrics != null)
                                    {
                                        UrbanMetricsService.Instance.CacheMetrics(id, spatialMetrics);

                                        // Metrics are merged into a copy of what the first
                                        // ApplyPreset stored. If no preset data can be read back,
                                        // the metrics are cached but not written.
                                        var existingData = _keyService.GetPresetData(id, category, subCategory);
                                        if (existingData != null)
                                        {
                                            var updatedParams = new System.Collections.Generic.Dictionary<string, object>(existingData.Params);
                                            MergeMetricsIntoParams(updatedParams, spatialMetrics);

                                            // Development metrics are applied last, so any key
                                            // they share with the spatial metrics overwrites the
                                            // spatial value.
                                            var devMetrics = ComputeDevelopmentMetrics(curve, id, doc);
                                            if (devMetrics != null)
                                                foreach (var kv in devMetrics.ToDictionary())
                                                    updatedParams[kv.Key] = kv.Value;

                                            // Each plot is re-applied on its own because each now
                                            // has its own parameter set. This is a second write of
                                            // the same preset for that object.
                                            _keyService.ApplyPreset(new[] { id }, category, presetId, updatedParams, subCategory);
                                        }
                                    }
                                }
                            }

                            // The refresh runs for every successful apply, whether or not the
                            // metric pass matched.
                            ServiceLocator.SelectionCoordinator?.RequestRefresh();
                        }
                        catch (Exception ex)
                        {
                            // Errors here cannot reach the client, which already has its response,
                            // so they are only logged.
                            PanelLogger.LogError($"SemanticKeyHandler: Background task error: {ex.Message}");
                        }
                    });
                }

                return Task.FromResult(response);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[PRESET] ApplyPreset exception: {ex.Message}");
                return Task.FromResult(new ApplyPresetResponse
                {
                    Success = false,
                    Error = $"Failed to apply preset: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles getpresetdata bridge action
        /// Retrieves stored preset data for a Rhino object
        /// </summary>
        public Task<GetPresetDataResponse> HandleGetPresetDataAsync(GetPresetDataRequest request)
        {
            try
            {
                var objectId = request.ObjectId;
                var category = request.Category ?? "";
                var subCategory = request.SubCategory;

                // Both the id and the category must be non-empty. subCategory is optional and
                // passed through as given, null included.
                if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(category))
                {
                    return Task.FromResult(new GetPresetDataResponse
                    {
                        Success = false,
                        Error = "Object ID and category are required"
                    });
                }

                if (!Guid.TryParse(objectId, out var guid))
                {
                    return Task.FromResult(new GetPresetDataResponse
                    {
                        Success = false,
                        Error = "Invalid object ID format"
                    });
                }

                var presetData = _keyService.GetPresetData(guid, category, subCategory);

                if (presetData == null)
                {
                    return Task.FromResult(new GetPresetDataResponse
                    {
                        Success = false,
                        Error = "Preset data not found"
                    });
                }

                // Serialized with camelCase property names. The client receives it as a JSON
                // string inside the response rather than as a nested object.
                var json = System.Text.Json.JsonSerializer.Serialize(presetData, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                });

                return Task.FromResult(new GetPresetDataResponse
                {
                    Success = true,
                    PresetDataJson = json
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to get preset data: {ex.Message}");
                return Task.FromResult(new GetPresetDataResponse
                {
                    Success = false,
                    Error = $"Failed to get preset data: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles updatepresetparams bridge action
        /// Merges incremental params into existing preset data (used by debounced slider edits)
        /// </summary>
        public Task<UpdatePresetParamsResponse> HandleUpdatePresetParamsAsync(UpdatePresetParamsRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                var category = request.Category ?? "";
                var presetId = request.PresetId ?? "";
                var subCategory = request.SubCategory;

                // Convert Dictionary<string, JsonElement> to native values
                var incomingParams = new System.Collections.Generic.Dictionary<string, object?>();
                if (request.Parameters != null)
                {
                    // Values are converted before the request is validated, with the same mapping
                    // as HandleApplyPresetAsync except that nulls are kept, because here a null
                    // marks a parameter for removal.
                    foreach (var kvp in request.Parameters)
                    {
                        var valueObj = kvp.Value.ValueKind switch
                        {
                            System.Text.Json.JsonValueKind.Number => (object?)kvp.Value.GetDouble(),
                            System.Text.Json.JsonValueKind.True => (object?)true,
                            System.Text.Json.JsonValueKind.False => (object?)false,
                            System.Text.Json.JsonValueKind.String => (object?)(kvp.Value.GetString() ?? ""),
                            System.Text.Json.JsonValueKind.Null => (object?)null,
                            _ => (object?)kvp.Value.GetRawText()
                        };
                        incomingParams[kvp.Key] = valueObj;
                    }
                }

                if (!objectIds.Any())
                {
                    return Task.FromResult(new UpdatePresetParamsResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                if (string.IsNullOrEmpty(category) || string.IsNullOrEmpty(presetId))
                {
                    return Task.FromResult(new UpdatePresetParamsResponse
                    {
                        Success = false,
                        Error = "Category and preset ID are required"
                    });
                }

                // Convert string IDs to Guid
                var guids = new List<Guid>();
                foreach (var id in objectIds)
                {
                    if (Guid.TryParse(id, out var guid))
                    {
                        guids.Add(guid);
                    }
                    else
                    {
                        PanelLogger.LogWarn($"[PRESET] UpdatePresetParams: skipping invalid object ID '{id}'");
                    }
                }

                if (!guids.Any())
                {
                    return Task.FromResult(new UpdatePresetParamsResponse
                    {
                        Success = false,
                        Error = "No valid object IDs"
                    });
                }

                // Merge params: read existing → overlay incoming → write back
                var updatedGuids = new List<Guid>();
                // Merge example: stored {height: 12, floors: 4} with incoming {height: 15, floors:
                // null, color: "red"} gives {height: 15, color: "red"}. An object with no stored
                // preset starts from an empty map, so only the incoming non-null values are
                // applied to it.
                foreach (var guid in guids)
                {
                    var existingData = _keyService.GetPresetData(guid, category, subCategory);
                    var mergedParams = existingData?.Params != null
                        ? new System.Collections.Generic.Dictionary<string, object>(existingData.Params)
                        : new System.Collections.Generic.Dictionary<string, object>();

                    // Overlay incoming params (null values remove the param)
                    foreach (var kvp in incomingParams)
                    {
                        if (kvp.Value == null)
                            mergedParams.Remove(kvp.Key);
                        else
                            mergedParams[kvp.Key] = kvp.Value;
                    }

                    var singleId = new[] { guid };
                    // Objects are applied one at a time because each carries its own merged map. A
                    // failure on one does not stop the rest.
                    var applyResult = _keyService.ApplyPreset(singleId, category, presetId, mergedParams, subCategory);
                    if (applyResult.success)
                        updatedGuids.Add(guid);
                }

                // Any single success makes the whole request succeed: 2 of 3 updated gives Success
                // true and 'Updated 2 of 3 objects'. The failed ids are not named in the response.
                bool success = updatedGuids.Any();
                var response = new UpdatePresetParamsResponse
                {
                    Success = success
                };
                // UpdatedCount counts objects the service actually applied. AppliedCount in
                // HandleApplyPresetAsync is derived differently: it counts all parsed ids.
                response.UpdatedCount = success ? updatedGuids.Count : 0;
                response.Message = success
                    ? $"Updated {updatedGuids.Count} of {guids.Count} objects"
                    : "Failed to update parameters";

                // Notify UI to refresh after geometry rebuild
                if (success)
                {
                    ServiceLocator.SelectionCoordinator?.RequestRefresh();
                }

                return Task.FromResult(response);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to update preset parameters: {ex.Message}");
                return Task.FromResult(new UpdatePresetParamsResponse
                {
                    Success = false,
                    Error = $"Failed to update preset parameters: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles getplotedgecount bridge action
        /// Returns the number of segments for closed curves
        /// </summary>
        public Task<GetPlotEdgeCountResponse> HandleGetPlotEdgeCountAsync(GetPlotEdgeCountRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                if (!objectIds.Any())
                {
                    return Task.FromResult(new GetPlotEdgeCountResponse { Success = false, Error = "No object IDs provided" });
                }

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new GetPlotEdgeCountResponse { Success = false, Error = "No active document" });
                }

                var results = new List<PlotEdgeCountResult>();

                // One result is added per input string, in request order, so the results line up
                // with the ids sent. Unparsable ids, missing objects, non-curves and invalid
                // curves all report 0.
                foreach (var idStr in objectIds)
                {
                    if (!Guid.TryParse(idStr, out var guid))
                    {
                        results.Add(new PlotEdgeCountResult { ObjectId = idStr, SegmentCount = 0 });
                        continue;
                    }

                    var rhinoObj = doc.Objects.FindId(guid);
                    if (rhinoObj?.Geometry is not Curve curve || !curve.IsValid)
                    {
                        results.Add(new PlotEdgeCountResult { ObjectId = idStr, SegmentCount = 0 });
                        continue;
                    }

                    // The count is the length of the array DuplicateSegments returns, such as 4
                    // for a closed rectangle polyline; a null array counts as 0.
                    var segments = curve.DuplicateSegments();
                    int segmentCount = segments?.Length ?? 0;
                    
                    results.Add(new PlotEdgeCountResult { ObjectId = idStr, SegmentCount = segmentCount });
                }

                return Task.FromResult(new GetPlotEdgeCountResponse { Success = true, Results = results });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"GetPlotEdgeCount failed: {ex.Message}");
                return Task.FromResult(new GetPlotEdgeCountResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Handles getcurvelength bridge action
        /// Returns the length of curves
        /// </summary>
        public Task<GetCurveLengthResponse> HandleGetCurveLengthAsync(GetCurveLengthRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                if (!objectIds.Any())
                {
                    return Task.FromResult(new GetCurveLengthResponse { Success = false, Error = "No object IDs provided" });
                }

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new GetCurveLengthResponse { Success = false, Error = "No active document" });
                }

                var results = new List<CurveLengthResult>();

                // Same one-result-per-id shape as the edge count, with 0.0 for any id that does
                // not resolve to a valid curve.
                foreach (var idStr in objectIds)
                {
                    if (!Guid.TryParse(idStr, out var guid))
                    {
                        results.Add(new CurveLengthResult { ObjectId = idStr, Length = 0.0 });
                        continue;
                    }

                    var rhinoObj = doc.Objects.FindId(guid);
                    if (rhinoObj?.Geometry is not Curve curve || !curve.IsValid)
                    {
                        results.Add(new CurveLengthResult { ObjectId = idStr, Length = 0.0 });
                        continue;
                    }

                    // GetLength measures in the document's model units.
                    var length = curve.GetLength();
                    results.Add(new CurveLengthResult { ObjectId = idStr, Length = length });
                }

                return Task.FromResult(new GetCurveLengthResponse { Success = true, Results = results });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"GetCurveLength failed: {ex.Message}");
                return Task.FromResult(new GetCurveLengthResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Handles removepreset bridge action
        /// Removes preset data from Rhino objects
        /// </summary>
        public Task<RemovePresetResponse> HandleRemovePresetAsync(RemovePresetRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                var category = request.Category ?? "";
                var subCategory = request.SubCategory;

                if (!objectIds.Any())
                {
                    return Task.FromResult(new RemovePresetResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                if (string.IsNullOrEmpty(category))
                {
                    return Task.FromResult(new RemovePresetResponse
                    {
                        Success = false,
                        Error = "Category is required"
                    });
                }

                // Convert string IDs to Guid
                var guids = new List<Guid>();
                foreach (var id in objectIds)
                {
                    if (Guid.TryParse(id, out var guid))
                    {
                        guids.Add(guid);
                    }
                    else
                    {
                        PanelLogger.LogWarn($"[PRESET] RemovePreset: skipping invalid object ID '{id}'");
                    }
                }

                if (!guids.Any())
                {
                    return Task.FromResult(new RemovePresetResponse
                    {
                        Success = false,
                        Error = "No valid object IDs"
                    });
                }

                // RemovedCount is every parsed id when the service reports success and 0
                // otherwise. subCategory may be null and is passed through unchanged.
                var success = _keyService.RemovePresetData(guids, category, subCategory);

                return Task.FromResult(new RemovePresetResponse
                {
                    Success = success,
                    RemovedCount = success ? guids.Count : 0,
                    Message = success ? "Preset removed successfully" : "Failed to remove preset"
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to remove preset: {ex.Message}");
                return Task.FromResult(new RemovePresetResponse
                {
                    Success = false,
                    Error = $"Failed to remove preset: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Transforms a 2D urban plot preset to a 3D variant.
        /// For each object: reads its 2D preset, transforms it, and applies it under 3d.
        /// </summary>
        public Task<TransformPresetResponse> HandleTransformPresetAsync(TransformPresetRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                // The target is trimmed and lower-cased before the check, so " 3D " is accepted as
                // "3d" and any other value is rejected.
                var targetSubCategory = (request.TargetSubCategory ?? "3d").Trim().ToLowerInvariant();

                if (objectIds.Count == 0)
                    return Task.FromResult(new TransformPresetResponse { Success = false, Error = "No object IDs provided" });
                if (targetSubCategory != "3d")
                    return Task.FromResult(new TransformPresetResponse { Success = false, Error = "Only target subcategory '3d' is supported (2d → 3d evolution)" });

                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                if (guids.Count == 0)
                    return Task.FromResult(new TransformPresetResponse { Success = false, Error = "No valid object IDs" });

                int transformedCount = 0;
                foreach (var guid in guids)
                {
                    // The source is always the urban 2d preset. Objects without one, or whose
                    // preset has no params, are skipped without a message.
                    var presetData = _keyService.GetPresetData(guid, "urban", "2d");
                    if (presetData?.Params == null) continue;

                    // The transform is asked for a Brep variant, and a null result skips the
                    // object. The result supplies its own preset id, params and subcategory, and
                    // its category, with "urban" used when the category is missing.
                    var transformed = PresetRegistry.TransformPresetForGeometryType(presetData, MironoGeometryKind.Brep);
                    if (transformed != null)
                    {
                        var applyResult = _keyService.ApplyPreset(new[] { guid }, transformed.CategoryId ?? "urban", 
                            transformed.PresetId, transformed.Params, transformed.SubCategory);
                        if (applyResult.success)
                            transformedCount++;
                    }
                }

                if (transformedCount > 0)
                    ServiceLocator.SelectionCoordinator?.RequestRefresh();

                // Success is true even when nothing was transformed. The message then says no
                // object had a transformable 2D preset.
                return Task.FromResult(new TransformPresetResponse
                {
                    Success = true,
                    TransformedCount = transformedCount,
                    Message = transformedCount > 0
                        ? $"Transformed preset for {transformedCount} object(s)"
                        : "No objects had a transformable 2D preset"
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to transform preset: {ex.Message}");
                return Task.FromResult(new TransformPresetResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// One-shot migration: converts old mirono:preset.category="radiation" objects
        /// to use mirono:material:ref instead.
        /// </summary>
        public Task<MigrateMaterialRefsResponse> HandleMigrateMaterialRefsAsync(MigrateMaterialRefsRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // The active document is passed on without a null check. The returned count only
                // feeds the message, and zero still counts as success.
                int migrated = _keyService.MigrateRadiationPresetsToMaterialRefs(doc);
                return Task.FromResult(new MigrateMaterialRefsResponse
                {
                    Success = true,
                    MigratedCount = migrated,
                    Message = migrated > 0
                        ? $"Migrated {migrated} radiation preset(s) to material references."
                        : "No objects needed migration."
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Migration failed: {ex.Message}");
                return Task.FromResult(new MigrateMaterialRefsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Handles classifygeometry bridge action
        /// Returns semantic classification for each object (semantics-only; no geometry re-interpretation)
        /// </summary>
        public Task<ClassifyGeometryResponse> HandleClassifyGeometryAsync(ClassifyGeometryRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                if (!objectIds.Any())
                {
                    return Task.FromResult(new ClassifyGeometryResponse
                    {
                        Success = false,
                        Error = "No object IDs provided"
                    });
                }

                // The document is needed before parsing here, because ids are resolved to
                // RhinoObjects for the classifier.
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new ClassifyGeometryResponse
                    {
                        Success = false,
                        Error = "No active document"
                    });
                }

                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                if (guids.Count == 0)
                {
                    return Task.FromResult(new ClassifyGeometryResponse
                    {
                        Success = false,
                        Error = "No valid object IDs"
                    });
                }

                var classifier = GeometryClassifierService.Instance;
                // Ids that parse but name no object in the document are dropped before
                // classification. Classifications can therefore be shorter than the id list, and
                // callers should match entries by ObjectId.
                var objects = guids
                    .Select(g => doc.Objects.FindId(g))
                    .Where(obj => obj != null)
                    .ToList();

                // The null-forgiving operator only silences the compiler; the Where above already
                // removed nulls.
                var classifications = classifier.ClassifyMany(objects!, doc);

                // Each classifier result is copied field by field into the response type, with the
                // Guid turned into its string form.
                var classificationInfos = classifications.Select(c => new ClassifyGeometryResponse.GeometryClassificationInfo
                {
                    ObjectId = c.ObjectId.ToString(),
                    ObjectTypeName = c.ObjectTypeName,
                    GeometryClassName = c.GeometryClassName,
                    SemanticClass = c.SemanticClass,
                    RecommendedPresetId = c.RecommendedPresetId,
                    RecommendedCategory = c.RecommendedCategory,
                    RecommendedSubCategory = c.RecommendedSubCategory,
                    IsClosed = c.IsClosed,
                    IsPlanar = c.IsPlanar,
                    HexId = c.HexId
                }).ToList();

                return Task.FromResult(new ClassifyGeometryResponse
                {
                    Success = true,
                    Classifications = classificationInfos
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to classify geometry: {ex.Message}");
                return Task.FromResult(new ClassifyGeometryResponse
                {
                    Success = false,
                    Error = $"Failed to classify geometry: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Handles changepreset bridge action: apply preset with default params
        /// </summary>
        public Task<ChangePresetResponse> HandleChangePresetAsync(ChangePresetRequest request)
        {
            try
            {
                var objectIds = request.ObjectIds ?? new List<string>();
                var category = request.Category ?? "";
                var subCategory = request.SubCategory;
                var presetId = request.PresetId ?? "";

                // All three inputs are checked in one test, so the error does not say which one is
                // missing.
                if (!objectIds.Any() || string.IsNullOrEmpty(category) || string.IsNullOrEmpty(presetId))
                {
                    return Task.FromResult(new ChangePresetResponse
                    {
                        Success = false,
                        Error = "ObjectIds, Category, and PresetId are required"
                    });
                }

                var guids = objectIds
                    .Select(id => Guid.TryParse(id, out var g) ? g : (Guid?)null)
                    .Where(g => g.HasValue)
                    .Select(g => g!.Value)
                    .ToList();

                if (guids.Count == 0)
                {
                    return Task.FromResult(new ChangePresetResponse
                    {
                        Success = false,
                        Error = "No valid object IDs"
                    });
                }

                // Get default params for the preset
                var defaultParams = PresetRegistry.GetPresetDefaultParams(category, presetId, subCategory);
                // Both lookups run every time, but defaultParams is only used when GetPreset
                // returns null.
                var preset = PresetRegistry.GetPreset(category, presetId, subCategory);

                // Convert Dictionary<string, string> to Dictionary<string, object>
                // Use parameter definition types to ensure proper conversion
                // NOTE: Computed attributes (IsComputed = true) are NOT included here -
                // they will be filled in by the service from geometry/context
                var parameters = new System.Collections.Generic.Dictionary<string, object>();
                if (preset != null)
                {
                    foreach (var param in preset.Parameters)
                    {
                        // Skip computed attributes - they should not have defaults
                        if (param.IsComputed)
                        {
                            continue;
                        }
                        
                        // A missing default becomes an empty string, so every non-computed
                        // parameter gets a value. For Number, "2.5" gives 2.5 and an unparsable
                        // value gives 0.0. For Integer, "abc" gives 0. Boolean is true only for
                        // "true" in any casing, so "yes" or "" gives false. Enum and Text stay as
                        // strings.
                        var defaultValue = param.DefaultValue ?? "";

                        // Convert default string value to proper type based on parameter definition
                        object? convertedValue = param.Type switch
                        {
                            ParameterType.Number => double.TryParse(defaultValue, out var numVal) ? numVal : 0.0,
                            ParameterType.Integer => int.TryParse(defaultValue, out var intVal) ? intVal : 0,
                            ParameterType.Boolean => defaultValue.Equals("true", StringComparison.OrdinalIgnoreCase),
                            _ => defaultValue // Enum/Text as string
                        };
                        if (convertedValue != null)
                        {
                            parameters[param.Key] = convertedValue;
                        }
                    }
                }
                else
                {
                    // Fallback to defaultParams if preset not found (shouldn't happen)
                    foreach (var kvp in defaultParams)
                    {
                        parameters[kvp.Key] = kvp.Value;
                    }
                }

                // No stored params are read first, so the map sent holds only defaults. The call
                // covers all parsed ids in one batch.
                var applyResult = _keyService.ApplyPreset(guids, category, presetId, parameters, subCategory);
                bool success = applyResult.success;
                var result = applyResult.errorMessage;

                // On failure the service message is returned if there is one, and no refresh is
                // requested.
                if (!success)
                {
                    return Task.FromResult(new ChangePresetResponse
                    {
                        Success = false,
                        Error = result ?? "Failed to apply preset"
                    });
                }

                ServiceLocator.SelectionCoordinator?.RequestRefresh();

                return Task.FromResult(new ChangePresetResponse
                {
                    Success = true,
                    AppliedCount = guids.Count
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to change preset: {ex.Message}");
                return Task.FromResult(new ChangePresetResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Handles selectobjectsbypreset bridge action
        /// Selects all Rhino objects that have a specific preset
        /// </summary>
        public Task<SelectObjectsByPresetResponse> HandleSelectObjectsByPresetAsync(SelectObjectsByPresetRequest request)
        {
            try
            {
                // Category and subcategory default to urban and 2d, so a request with only a
                // preset id searches urban 2d objects. The preset id itself has no default.
                var category = request.Category ?? "urban";
                var subCategory = request.SubCategory ?? "2d";
                var presetId = request.PresetId;

                if (string.IsNullOrEmpty(presetId))
                {
                    return Task.FromResult(new SelectObjectsByPresetResponse
                    {
                        Success = false,
                        Error = "PresetId is required",
                        SelectedCount = 0,
                        ObjectIds = new List<string>()
                    });
                }

                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new SelectObjectsByPresetResponse
                    {
                        Success = false,
                        Error = "No active document",
                        SelectedCount = 0,
                        ObjectIds = new List<string>()
                    });
                }

                // Find all objects with this preset via O(1) index lookup
                var guids = PresetIndexService.Instance.FindObjectsByPreset(category, presetId, subCategory).ToList();

                // An empty index result returns success without touching the current selection,
                // because the deselect below only runs once something was found.
                if (!guids.Any())
                {
                    return Task.FromResult(new SelectObjectsByPresetResponse
                    {
                        Success = true,
                        Message = $"No objects found with preset '{presetId}'",
                        SelectedCount = 0,
                        ObjectIds = new List<string>()
                    });
                }

                // Deselect all first
                doc.Objects.UnselectAll();

                // Select the found objects
                int selectedCount = 0;
                // Entries the index holds but the document cannot find, or has deleted, are
                // skipped. For 3 indexed ids with one deleted, SelectedCount is 2 while ObjectIds
                // still lists all 3.
                foreach (var guid in guids)
                {
                    var rhinoObject = doc.Objects.FindId(guid);
                    if (rhinoObject != null && !rhinoObject.IsDeleted)
                    {
                        rhinoObject.Select(true);
                        selectedCount++;
                    }
                }

                // One redraw after all selection changes updates the viewports once for the whole
                // batch.
                doc.Views.Redraw();

                return Task.FromResult(new SelectObjectsByPresetResponse
                {
                    Success = true,
                    Message = $"Selected {selectedCount} objects with preset '{presetId}'",
                    SelectedCount = selectedCount,
                    ObjectIds = guids.Select(id => id.ToString()).ToList()
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to select objects by preset: {ex.Message}");
                return Task.FromResult(new SelectObjectsByPresetResponse
                {
                    Success = false,
                    Error = $"Failed to select objects: {ex.Message}",
                    SelectedCount = 0,
                    ObjectIds = new List<string>()
                });
            }
        }

        /// <summary>
        /// Returns a copy of existingParams with spatial metrics merged in. Metrics are computed
        /// only when exactly one plot id is given and it resolves to a closed curve. For several
        /// ids, no document or any other geometry, the copy comes back unchanged; the caller's
        /// dictionary is never modified.
        /// </summary>
        private Dictionary<string, object> CalculateUrbanMetricsForManualPlots(List<Guid> guids, Dictionary<string, object> existingParams)
        {
            // Copy existing params — geometric metrics (area, perimeter, width, depth,
            // aspect_ratio, compactness, orientation) are computed by UrbanPresetHandler.
            // Here we only compute spatial topology metrics that require scene context.
            var parameters = new Dictionary<string, object>(existingParams);
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return parameters;

            if (guids.Count == 1)
            {
                var plotId = guids[0];
                var rhinoObj = doc.Objects.FindId(plotId);
                if (rhinoObj?.Geometry is Curve plotCurve && plotCurve.IsClosed)
                {
                    var spatialMetrics = CalculateMetricsForCurve(plotCurve, plotId, doc);

                    if (spatialMetrics != null)
                    {
                        MergeMetricsIntoParams(parameters, spatialMetrics);
                    }
                    else
                    {
                        // Fallback: no blocks / neighbors within search radius
                        parameters["spatial_note"] = "Draw near roads and within a superplot for full metrics";
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Calculate urban metrics for a manually drawn plot (spatial context only)
        /// </summary>
        private UrbanMetrics? CalculateMetricsForCurve(Curve curve, Guid objectId, RhinoDoc doc)
        {
            // Two spatial queries gather context: road curves near the plot, and neighboring plots
            // near it. Both are found through SceneIndexService and confirmed by their stored
            // urban 2d preset id. Any exception returns null, which callers treat as no metrics.
            try
            {
                var nearbyRoadCurves = new List<Curve>();
                // Inflate grows the box by the amount on every side, Z included. A plot spanning
                // 0..20 in X and 0..30 in Y gives a query box of -50..70 by -50..80.
                var boundingBox = curve.GetBoundingBox(true);
                boundingBox.Inflate(50); // 50m search radius
                
                // Search for roads within bounding box using Spatial Index
                var nearbyRecords = SceneIndexService.Instance.QueryByBoundingBox(boundingBox);
                foreach (var record in nearbyRecords)
                {
                    var kvData = _keyService.GetPresetData(record.ObjectId, "urban", "2d");
                    // Only objects whose urban 2d preset id is "roads" count, and only when their
                    // geometry is a curve. Other objects inside the box are ignored.
                    if (kvData?.PresetId == "roads")
                    {
                        var rhinoObj = doc.Objects.FindId(record.ObjectId);
                        if (rhinoObj?.Geometry is Curve roadCurve)
                        {
                            nearbyRoadCurves.Add(roadCurve);
                        }
                    }
                }

                // Find neighboring plot IDs (simplified — skip actual curve lookup)
                var neighborIds = new List<Guid>();
                var neighborBBox = curve.GetBoundingBox(true);
                // The neighbor box uses a much tighter margin than the road search, 5 on every
                // side, so only plots returned for that tighter box are counted. The plot itself
                // is excluded by id.
                neighborBBox.Inflate(5);
                var nearbyPlots = SceneIndexService.Instance.QueryByBoundingBox(neighborBBox);
                foreach (var record in nearbyPlots)
                {
                    if (record.ObjectId == objectId) continue;
                    
                    // Just check if it's a plot via index record or KV lookup
                    var kvData = _keyService.GetPresetData(record.ObjectId, "urban", "2d");
                    if (kvData?.PresetId == "plots")
                    {
                        neighborIds.Add(record.ObjectId);
                    }
                }

                // The road curves, the neighbor ids and the document tolerance go to
                // UrbanMetricsService, which produces the metrics object. Neighbors are passed as
                // ids only.
                return UrbanMetricsService.Instance.Calculate(
                    curve,
                    nearbyRoadCurves,
                    neighborIds,
                    doc.ModelAbsoluteTolerance);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"Failed to calculate urban metrics: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Merges calculated urban metrics into the parameters dictionary
        /// </summary>
        private void MergeMetricsIntoParams(Dictionary<string, object> parameters, UrbanMetrics metrics)
        {
            // The seven metric keys are always overwritten. Orientation and Position are stored as
            // their enum names, the others as the values the metrics object holds.
            parameters["compactness"] = metrics.Compactness;
            parameters["aspect_ratio"] = metrics.AspectRatio;
            parameters["orientation"] = metrics.Orientation.ToString();
            parameters["position"] = metrics.Position.ToString();
            parameters["accessibility_score"] = metrics.AccessibilityScore;
            parameters["frontage_length"] = metrics.Frontage;
            parameters["neighbor_count"] = metrics.NeighborCount;
            
            // Auto-suggest setbacks based on position
            if (metrics.Position == PlotPosition.Corner)
            {
                // setback_front is only suggested when absent, so an existing value survives: a
                // plot already at 4.0 keeps 4.0 even on a corner. Positions other than Corner and
                // MidBlock add no setback.
                if (!parameters.ContainsKey("setback_front"))
                    parameters["setback_front"] = 7.0; // Larger setback for corners
            }
            else if (metrics.Position == PlotPosition.MidBlock)
            {
                if (!parameters.ContainsKey("setback_front"))
                    parameters["setback_front"] = 5.0; // Standard setback
            }
        }

        /// <summary>
        /// Compute development metrics (FSI, far_area, coverage, etc.) for a NATIVE 2D plot
        /// by spatially finding Rhino Brep objects within it.
        /// </summary>
        private PlotComputeMetrics? ComputeDevelopmentMetrics(
            Rhino.Geometry.Curve plotCurve,
            Guid plotId,
            RhinoDoc doc)
        {
            try
            {
                // Scans every object in the document and keeps Breps that stand at least 1.0 tall,
                // skipping masses tagged as generated by smart_plots_blocks. It counts those whose
                // box center falls inside the plot curve and passes their footprints to
                // PlotMetricsCalculator with no blocks. Returns null on any exception, and the
                // apply path then writes spatial metrics only.
                double tol = doc.ModelAbsoluteTolerance;
                var worldXY = Plane.WorldXY;

                var manualBreps = new List<ManualBrepInfo>();

                // Find all Brep objects in the document that are whole buildings (Height >= 1.0)
                // Child masses generated by smart plots are skipped.
                // Basic spatial check: their footprint center is on the plot
                var bbox = plotCurve.GetBoundingBox(true);
                foreach (var obj in doc.Objects)
                {
                    if (obj == null || obj.IsDeleted) continue;
                    if (obj.Geometry is not Brep brep) continue;

                    // Check 3D preset to see if it's a child mass region.
                    var meta = _keyService.GetPresetData(obj.Id, "urban", "3d");
                    // A Brep is skipped only if it has a stored urban 3d preset and its
                    // GeneratedBy system equals "smart_plots_blocks". Breps without that tag are
                    // treated as buildings.
                    if (meta != null && meta.Meta?.GeneratedBy?.System == "smart_plots_blocks")
                    {
                        // It's a child mass of a Smart Plot, skip to avoid double-counting area
                        continue;
                    }

                    var bb = brep.GetBoundingBox(true);
                    // Height is the bounding-box Z extent, so a Brep spanning Z 0..0.5 is skipped
                    // by the test below, while one spanning 3..12 has height 9.
                    double height = bb.Max.Z - bb.Min.Z;

                    // Skip thin slices (likely mass regions or floor slices < 1m)
                    if (height < 1.0) continue;

                    var centroid = new Point3d((bb.Min.X + bb.Max.X) / 2, (bb.Min.Y + bb.Max.Y) / 2, 0);

                    // Check if centroid (ignoring Z) is within plot bounding box and inside the plot curve
                    var testPoint = new Point3d(centroid.X, centroid.Y, bbox.Min.Z);
                    // The test point sits at the plot box's minimum Z, so in effect the 3D box
                    // test compares only X and Y. Non-strict Contains accepts points on the box
                    // boundary.
                    if (bbox.Contains(testPoint, false))
                    {
                        // The box test is a cheap pre-filter, and the curve test in the world XY
                        // plane is exact within tolerance. Only Inside counts, so a center lying
                        // on the boundary is excluded.
                        if (plotCurve.Contains(testPoint, worldXY, tol) == PointContainment.Inside)
                        {
                            // The footprint is the box's XY area, not the true outline: a 10 by 20
                            // box gives 200 even for an L-shaped building.
                            double footprintArea = (bb.Max.X - bb.Min.X) * (bb.Max.Y - bb.Min.Y);
                            
                            // Store floor_height if it exists
                            double.TryParse(obj.Attributes.GetUserString("mirono:floor_height") ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double floorHeight);
                            
                            // floor_height is parsed with the invariant culture. A missing or
                            // unparsable value leaves it at 0, because TryParse sets its out value
                            // to 0 on failure.
                            manualBreps.Add(new ManualBrepInfo 
                            { 
                                ObjectId = obj.Id, 
                                FootprintArea = footprintArea,
                                Height = height,
                                Centroid = centroid,
                                FloorHeight = floorHeight
                            });
                        }
                    }
                }

                // Pass empty list for blocks since we are dealing with native manual breps
                var emptyBlocks = new List<BlockBrep>();

                // Only the plot curve and the manual Breps carry data; the remaining arguments are
                // fixed values. The result is what the apply path merges into the plot's params
                // via ToDictionary.
                return PlotMetricsCalculator.Compute(
                    plotCurve, emptyBlocks, manualBreps,
                    null,
                    0.0, 0.0,
                    1.0,
                    null, null);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ComputeDevelopmentMetrics: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Handles getsemanticpresets bridge action
        /// Loads the semantic preset library from the Rhino document
        /// </summary>
        public Task<GetSemanticPresetsResponse> HandleGetSemanticPresetsAsync(GetSemanticPresetsRequest request)
        {
            try
            {
                // The library JSON is loaded from document state and returned as is, without being
                // parsed here.
                var presetsJson = DocumentStateManager.Instance.LoadSemanticPresetLibraryJson();
                return Task.FromResult(new GetSemanticPresetsResponse
                {
                    Success = true,
                    PresetsJson = presetsJson
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"HandleGetSemanticPresetsAsync: {ex.Message}");
                return Task.FromResult(new GetSemanticPresetsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Handles savesemanticpresets bridge action
        /// Saves the semantic preset library to the Rhino document
        /// </summary>
        public Task<SaveSemanticPresetsResponse> HandleSaveSemanticPresetsAsync(SaveSemanticPresetsRequest request)
        {
            try
            {
                // Null or empty JSON is rejected. Any non-empty text is saved without validation
                // in this handler.
                if (string.IsNullOrEmpty(request.PresetsJson))
                {
                    return Task.FromResult(new SaveSemanticPresetsResponse
                    {
                        Success = false,
                        Error = "Presets JSON is empty"
                    });
                }

                DocumentStateManager.Instance.SaveSemanticPresetLibraryJson(request.PresetsJson);
                return Task.FromResult(new SaveSemanticPresetsResponse
                {
                    Success = true
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"HandleSaveSemanticPresetsAsync: {ex.Message}");
                return Task.FromResult(new SaveSemanticPresetsResponse
                {
                    Success = false,
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Handles savesemantickeys bridge action
        /// </summary>
        public Task<SaveSemanticDataResponse> HandleSaveSemanticDataAsync(SaveSemanticDataRequest request)
        {
            try
            {
                // A null or empty map is rejected before the selection is touched.
                if (request.SemanticData == null || request.SemanticData.Count == 0)
                {
                    return Task.FromResult(new SaveSemanticDataResponse
                    {
                        Success = false,
                        Error = "No semantic data provided",
                        AppliedCount = 0
                    });
                }

                // Apply the semantic data to the current selection
                SelectionKeySyncService.Instance.ApplySemanticDataToSelection(request.SemanticData);

                // AppliedCount is the number of entries in SemanticData, not the number of
                // selected objects that received them.
                return Task.FromResult(new SaveSemanticDataResponse
                {
                    Success = true,
                    AppliedCount = request.SemanticData.Count
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"HandleSaveSemanticDataAsync: {ex.Message}");
                return Task.FromResult(new SaveSemanticDataResponse
                {
                    Success = false,
                    Error = ex.Message,
                    AppliedCount = 0
                });
            }
        }

        /// <summary>
        /// Handles appendcorekeys bridge action
        /// NON-DESTRUCTIVE: Only sets mirono:type if it doesn't already exist
        /// </summary>
        public Task<AppendCoreKeysResponse> HandleAppendCoreKeysAsync(AppendCoreKeysRequest request)
        {
            // Run entirely on a background thread — no UI block
            _ = Task.Run(async () =>
            {
                try
                {
                    // A fixed 500 ms wait runs before any work, and the caller already has its
                    // response by then.
                    await Task.Delay(500);

                    // The completion source carries the count from the UI-thread delegate back to
                    // this background task. Every path in the delegate calls TrySetResult, so the
                    // await below completes once the delegate has run.
                    var tcs = new TaskCompletionSource<int>();
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            var doc = RhinoDoc.ActiveDoc;
                            if (doc == null) { tcs.TrySetResult(0); return; }

                            var typeValue = request.TypeValue ?? "undefined";
                            // A blank value, or the literal text "null", is stored as "undefined",
                            // so mirono:type is never written empty.
                            if (string.IsNullOrWhiteSpace(typeValue) || typeValue == "null")
                                typeValue = "undefined";

                            // Objects come from the selection as it is when the delegate runs, not
                            // when the request arrived, with lights, grips and hidden objects
                            // excluded.
                            var selected = doc.Objects
                                .GetSelectedObjects(includeLights: false, includeGrips: false)
                                .Where(obj => obj != null && !obj.IsHidden)
                                .ToList();

                            int count = 0;
                            foreach (var obj in selected)
                            {
                                if (obj?.Attributes == null) continue;
                                var existing = obj.Attributes.GetUserString("mirono:type");
                                // Objects that already have a non-empty mirono:type are left alone.
                                // This is what keeps the action non-destructive.
                                if (string.IsNullOrEmpty(existing))
                                {
                                    // The attributes are duplicated, the copy is changed and then
                                    // committed with ModifyAttributes, and only calls that return
                                    // true are counted. For 5 selected objects where 2 already
                                    // have a type, 3 are written and the count is 3.
                                    var attrs = obj.Attributes.Duplicate();
                                    attrs.SetUserString("mirono:type", typeValue);
                                    if (doc.Objects.ModifyAttributes(obj.Id, attrs, true))
                                        count++;
                                }
                            }
                            if (count > 0)
                                ServiceLocator.SelectionCoordinator?.RequestRefresh();
                            tcs.TrySetResult(count);
                        }
                        catch (Exception ex)
                        {
                            PanelLogger.LogError($"HandleAppendCoreKeysAsync UI thread: {ex.Message}");
                            tcs.TrySetResult(0);
                        }
                    });

                    // The real count reaches the client only through the appendcorekeys:complete
                    // message below. If anything in this background task throws, the error is
                    // logged and no completion message is sent.
                    int applied = await tcs.Task;

                    await _bridge.SendMessageAsync("appendcorekeys:complete",
                        new AppendCoreKeysResponse { Success = true, AppliedCount = applied });
                }
                catch (Exception ex)
                {
                    PanelLogger.LogError($"HandleAppendCoreKeysAsync background: {ex.Message}");
                }
            });

            // Return immediately — work continues in background
            return Task.FromResult(new AppendCoreKeysResponse { Success = true, AppliedCount = 0 });
        }
    }
}
