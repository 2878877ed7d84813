/*
 * Serves panel requests that read the active Rhino document's selection, export its visible
 * objects, set the selection, or let the user pick objects in the viewport. Each handler reads
 * RhinoDoc.ActiveDoc on every call and answers with a Success flag instead of throwing. The object
 * export walks the visible objects in batches of 100 and yields after each batch. An interactive
 * pick returns an acknowledgement at once and later sends its real result through the bridge as a
 * "selectobjects:late" message. A static flag guarded by a lock lets only one interactive pick run
 * at a time across every instance.
 */
using Rhino;
using Rhino.DocObjects;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Normero.Features.Semantic.Handlers;

/// <summary>
/// Handles scene operations such as getting selections and hover info.
/// </summary>
public class SceneObjectsHandler
{
    private readonly IBridge _bridge;
    private readonly IPanelStateManager _stateManager;
    private readonly SceneIndexService _sceneIndexService;

    public SceneObjectsHandler(IBridge bridge, IPanelStateManager stateManager)
    {
        // Both dependencies are checked here, so a null bridge or state manager fails at
        // construction rather than on the first late message.
        _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
        _stateManager = stateManager ?? throw new ArgumentNullException(nameof(stateManager));
        _sceneIndexService = SceneIndexService.Instance;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task; the request carries no fields and
    /// is ignored. Without an active document the response has Success false, an empty ObjectIds
    /// list and Count 0.
    /// </summary>
    public Task<GetSelectionResponse> HandleGetSelectionAsync(GetSelectionRequest request)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            return Task.FromResult(new GetSelectionResponse { Success = false });
        }

        // In RhinoCommon the two false arguments leave out lights and grips, so only ordinary
        // selected objects are reported, each as its Guid string.
        var objectIds = doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id.ToString()).ToList();
        return Task.FromResult(new GetSelectionResponse
        {
            Success = true,
            ObjectIds = objectIds,
            Count = objectIds.Count
        });
    }

    /// <summary>
    /// Filters and caps the document's objects, converts each one to a SceneObjectData with layer,
    /// material and filtered user strings, then returns the whole list at once. Any exception
    /// discards the partial list and yields Success false with the message.
    /// </summary>
    public async Task<GetAllSceneObjectsResponse> HandleGetAllSceneObjectsAsync(GetAllSceneObjectsRequest request)
    {
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new GetAllSceneObjectsResponse { Success = false, Error = "No active document" };
            }

            PanelLogger.LogInfo("SceneObjectsHandler: Starting to get scene objects");

            // Deleted and hidden objects are skipped, and at most 50,000 are taken, so in a larger
            // document the extra objects are left out without notice and Count reports only those
            // exported.
            var allObjects = doc.Objects
                .Where(obj => obj != null && !obj.IsDeleted && !obj.IsHidden)
                .Take(50000)
                .ToList();

            PanelLogger.LogInfo($"SceneObjectsHandler: Found {allObjects.Count} objects to process");

            var objects = new List<SceneObjectData>();

            const int batchSize = 100;

            // The loop steps i by the batch size, so 250 objects give batches starting at 0, 100
            // and 200, the last holding 50 objects, with a yield after each of the three.
            for (int i = 0; i < allObjects.Count; i += batchSize)
            {
                var batch = allObjects.Skip(i).Take(batchSize).ToList();

                foreach (var obj in batch)
                {
                    // Objects without attributes are dropped, so the final Count can be lower than
                    // the filtered total logged above.
                    if (obj?.Attributes == null) continue;

                    var objectData = new SceneObjectData
                    {
                        ObjectId = obj.Id.ToString(),
                        Name = obj.Name ?? string.Empty,
                        ObjectType = obj.ObjectType.ToString(),
                        LayerName = string.Empty,
                        MaterialName = string.Empty,
                        Attributes = new Dictionary<string, string>()
                    };

                    // The layer is looked up by the object's layer index; when no layer comes
                    // back, LayerName stays empty.
                    var layer = doc.Layers[obj.Attributes.LayerIndex];
                    if (layer != null)
                    {
                        objectData.LayerName = layer.Name ?? string.Empty;
                    }

                    // A negative material index means the object has no assigned material, so the
                    // lookup is skipped and MaterialName stays empty.
                    if (obj.Attributes.MaterialIndex >= 0)
                    {
                        var material = doc.Materials[obj.Attributes.MaterialIndex];
                        if (material != null)
                        {
                            objectData.MaterialName = material.Name ?? string.Empty;
                        }
                    }

                    var userStrings = obj.Attributes.GetUserStrings();
                    if (userStrings != null)
                    {
                        foreach (var key in userStrings.AllKeys)
                        {
                            // Only user strings prefixed "mirono:" or "plot:" are exported. The
                            // "mirono:" prefix is stripped and "plot:" is kept, so "mirono:zone"
                            // becomes "zone" while "plot:zone" stays as it is. Empty values are
                            // dropped, and a stripped key that collides with another keeps the
                            // last value written.
                            if (key != null && (key.StartsWith("mirono:") || key.StartsWith("plot:")))
                            {
                                var value = userStrings.Get(key);
                                if (!string.IsNullOrEmpty(value))
                                {
                                    // Substring(7) cuts exactly the seven characters of "mirono:",
                                    // so it must change if that prefix changes.
                                    var normalizedKey = key.StartsWith("mirono:") ? key.Substring(7) : key;
                                    objectData.Attributes[normalizedKey] = value;
                                }
                            }
                        }
                    }

                    objects.Add(objectData);
                }

                // Gives up the thread after every batch so other queued work can run before the
                // next 100 objects are converted.
                await Task.Yield();
            }

            PanelLogger.LogInfo($"SceneObjectsHandler: Successfully processed {objects.Count} objects");

            return new GetAllSceneObjectsResponse
            {
                Success = true,
                Objects = objects,
                Count = objects.Count
            };
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and returned; the stack trace is not kept.
            PanelLogger.LogError($"SceneObjectsHandler: Failed to get scene objects: {ex.Message}");
            return new GetAllSceneObjectsResponse { Success = false, Error = $"Failed to get scene objects: {ex.Message}" };
        }
    }

    /// <summary>
    /// Applies a selection sent by the panel, optionally clearing the current one first, and
    /// redraws the views.
    /// </summary>
    public async Task<SetRhinoSelectionResponse> HandleSetRhinoSelectionAsync(SetRhinoSelectionRequest request)
    {
        // Yielding first makes the call return to its caller before any document work starts.
        await Task.Yield();
        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new SetRhinoSelectionResponse { Success = false, Error = "No active document" };
            }

            // Selection changes and the redraw are queued onto Rhino's UI thread, where document
            // selection must be changed.
            RhinoApp.InvokeOnUiThread(() =>
            {
                if (request.ClearExisting)
                {
                    doc.Objects.UnselectAll();
                }

                // Strings that do not parse as a Guid are skipped silently, and no count of
                // matched objects is returned.
                foreach (var objectIdStr in request.ObjectIds)
                {
                    if (Guid.TryParse(objectIdStr, out var objectId))
                    {
                        doc.Objects.Select(objectId, true, false);
                    }
                }
                // Redraw so the viewport shows the new highlight state at once.
                doc.Views.Redraw();
            });

            // Success only means the work was handed to the UI thread; it says nothing about how
            // many IDs matched objects.
            return new SetRhinoSelectionResponse { Success = true };
        }
        catch (Exception ex)
        {
            PanelLogger.LogError($"SceneObjectsHandler: Failed to set selection: {ex.Message}");
            return new SetRhinoSelectionResponse { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Handles the request to select objects from the Rhino viewport (IMMEDIATE ACK PATTERN).
    /// Returns immediately with an acknowledgement and performs the actual selection in background.
    /// </summary>
    private static bool _isSelectionActive = false;
    /// <summary>
    /// Guards _isSelectionActive, which is static so the one-pick-at-a-time rule covers every
    /// handler instance. The flag is set only below and cleared after the late message is sent or
    /// on any error path.
    /// </summary>
    private static readonly object _selectionLock = new object();

    /// <summary>
    /// Returns an acknowledgement with IsAck true and null ObjectIds and Count, then, after a 300
    /// ms delay, runs a Rhino object pick on the UI thread and sends the outcome later as
    /// "selectobjects:late". The panel must listen for that message; Context is echoed so it can
    /// match the result to the request.
    /// </summary>
    public async Task<SelectObjectsResponse> HandleSelectObjectsAsync(SelectObjectsRequest request)
    {
        await Task.Yield();

        var ctx = request.Context ?? "";
        // The "scene" and "surface" contexts only change log wording to the [SUN-STUDY] tag; the
        // selection itself works the same way.
        var isSunStudy = ctx == "scene" || ctx == "surface";
        if (isSunStudy)
            PanelLogger.LogInfo($"[SUN-STUDY] SelectObjects request: context={ctx}, prompt={request.Prompt ?? "Select objects"}");
        else
            PanelLogger.LogInfo("SceneObjectsHandler: HandleSelectObjectsAsync (Instant Bridge Pattern)");

        try
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                return new SelectObjectsResponse { Success = false, Error = "No active document" };
            }

            // Previne múltiplas seleções simultâneas
            lock (_selectionLock)
            {
                // A second request while a pick is pending fails at once and gets no late message,
                // so the panel only ever receives the result of the first.
                if (_isSelectionActive)
                {
                    PanelLogger.LogWarn("SceneObjectsHandler: Selection already in progress, ignoring new request");
                    return new SelectObjectsResponse { Success = false, Error = "Selection already in progress" };
                }
                _isSelectionActive = true;
            }

            // Dispara em background para nos liberar IMEDIATAMENTE
            _ = Task.Run(async () =>
            {
                try
                {
                    // Atraso de 300ms antes de iniciar a seleção, sem bloquear o Main Thread
                    await Task.Delay(300);

                    // Execução no UI Thread do Rhino SEM await (Fire & Forget)
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        try
                        {
                            PanelLogger.LogInfo("SceneObjectsHandler: Starting background object selection");

                            // The getter keeps any existing selection on entry and exit, selects
                            // whole groups and not sub-objects, and accepts pressing Enter with
                            // nothing picked.
                            var getObject = new Rhino.Input.Custom.GetObject();
                            getObject.SetCommandPrompt(request.Prompt ?? "Select objects");
                            getObject.GroupSelect = true;
                            getObject.SubObjectSelect = false;
                            getObject.EnableClearObjectsOnEntry(false);
                            getObject.EnableUnselectObjectsOnExit(false);
                            getObject.DeselectAllBeforePostSelect = false;
                            getObject.AcceptNothing(true);

                            // Focus moves to the main window so the user's clicks and keys go to
                            // the viewport prompt instead of the panel.
                            RhinoApp.SetFocusToMainWindow();

                            // Minimum 1 and maximum 0 mean at least one object with no upper
                            // limit; the call stays in Rhino's getter loop until the user
                            // finishes, cancels or presses Enter.
                            var result = getObject.GetMultiple(1, 0);

                            SelectObjectsResponse finalResponse;

                            // Object gives success with IDs; Cancel, Nothing and any other result
                            // give Success false with different Error texts, all echoing
                            // request.Context.
                            if (result == Rhino.Input.GetResult.Object)
                            {
                                var selectedIds = new List<string>();
                                for (int i = 0; i < getObject.ObjectCount; i++)
                                {
                                    var objRef = getObject.Object(i);
                                    // References whose object no longer resolves are skipped, so
                                    // Count can be lower than ObjectCount.
                                    if (objRef?.Object() != null)
                                    {
                                        selectedIds.Add(objRef.ObjectId.ToString());
                                    }
                                }

                                if (isSunStudy)
                                    PanelLogger.LogInfo($"[SUN-STUDY] SelectObjects result: context={ctx}, success=true, count={selectedIds.Count}");
                                else
                                    PanelLogger.LogInfo($"SceneObjectsHandler: User selected {selectedIds.Count} objects");
                                finalResponse = new SelectObjectsResponse
                                {
                                    Success = true,
                                    ObjectIds = selectedIds,
                                    Count = selectedIds.Count,
                                    Context = request.Context
                                };
                            }
                            else if (result == Rhino.Input.GetResult.Cancel)
                            {
                                if (isSunStudy)
                                    PanelLogger.LogInfo($"[SUN-STUDY] SelectObjects result: context={ctx}, cancelled");
                                else
                                    PanelLogger.LogInfo("SceneObjectsHandler: User cancelled object selection");
                                finalResponse = new SelectObjectsResponse
                                {
                                    Success = false,
                                    Error = "Selection cancelled by user",
                                    Context = request.Context
                                };
                            }
                            else if (result == Rhino.Input.GetResult.Nothing)
                            {
                                PanelLogger.LogInfo("SceneObjectsHandler: Selection finished with no selection (Nothing)");
                                // Pressing Enter with nothing picked is reported as a failure, the
                                // same as a cancel, only with a different message.
                                finalResponse = new SelectObjectsResponse
                                {
                                    Success = false,
                                    Error = "Selection cancelled: no objects selected",
                                    Context = request.Context
                                };
                            }
                            else
                            {
                                PanelLogger.LogWarn($"SceneObjectsHandler: Unexpected selection result: {result}");
                                finalResponse = new SelectObjectsResponse
                                {
                                    Success = false,
                                    Error = $"Selection failed: {result}",
                                    Context = request.Context
                                };
                            }

                            // Envia o resultado de volta via Bridge em background
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    // The send runs on a background task so the UI thread is not
                                    // held, and the flag is cleared in finally only after the send
                                    // ends, so a request arriving during the send is still
                                    // rejected.
                                    await _bridge.SendMessageAsync("selectobjects:late", finalResponse);
                                    if (isSunStudy)
                                        PanelLogger.LogInfo($"[SUN-STUDY] Sent selectobjects:late to UI: context={ctx}, success={finalResponse.Success}, count={finalResponse.ObjectIds?.Count ?? 0}");
                                    else
                                        PanelLogger.LogInfo("SceneObjectsHandler: Sent selection results to UI via selectobjects:late");
                                }
                                catch (Exception ex)
                                {
                                    PanelLogger.LogError($"SceneObjectsHandler: Error sending late response: {ex.Message}");
                                }
                                finally
                                {
                                    // Libera o lock
                                    lock (_selectionLock)
                                    {
                                        _isSelectionActive = false;
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // Libera o lock em caso de erro
                            lock (_selectionLock)
                            {
                                // Here the flag is cleared before the error message is sent, and
                                // Context is ctx, which is an empty string when the request had
                                // none, while the normal paths echo request.Context, which may be
                                // null.
                                _isSelectionActive = false;
                            }

                            PanelLogger.LogError($"SceneObjectsHandler: Error during background object selection: {ex.Message}");
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    await _bridge.SendMessageAsync("selectobjects:late", new SelectObjectsResponse
                                    {
                                        Success = false,
                                        Error = $"Error during selection: {ex.Message}",
                                        Context = ctx
                                    });
                                }
                                catch (Exception sendEx)
                                {
                                    PanelLogger.LogError($"SceneObjectsHandler: Error sending error response: {sendEx.Message}");
                                }
                            });
                        }
                    });
                }
                catch (Exception outerEx)
                {
                    // Libera o lock em caso de erro fora do UI thread
                    lock (_selectionLock)
                    {
                        // Reached when the delay or the queueing onto the UI thread throws; a
                        // failure to send this error message is swallowed with no log.
                        _isSelectionActive = false;
                    }

                    PanelLogger.LogError($"SceneObjectsHandler: Outer error in background selection: {outerEx.Message}");
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _bridge.SendMessageAsync("selectobjects:late", new SelectObjectsResponse
                            {
                                Success = false,
                                Error = $"Error during selection: {outerEx.Message}",
                                Context = ctx
                            });
                        }
                        catch { }
                    });
                }
            });

            // Retorna o ACK em milissegundos
            return new SelectObjectsResponse
            {
                Success = true,
                IsAck = true,
                ObjectIds = null,
                Count = null,
                Context = request.Context
            };
        }
        catch (Exception ex)
        {
            // Libera o lock em caso de erro na inicialização
            lock (_selectionLock)
            {
                // Errors before the background task starts clear the flag and are returned
                // directly in this response; no late message follows.
                _isSelectionActive = false;
            }

            PanelLogger.LogError($"SceneObjectsHandler: Failed to initiate select objects: {ex.Message}");
            return new SelectObjectsResponse { Success = false, Error = $"Failed to initiate select objects: {ex.Message}" };
        }
    }

    public class GetAllSceneObjectsRequest
    {
    }

    public class GetAllSceneObjectsResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Starts as an empty list so failure responses still carry a list rather than null.
        /// </summary>
        public List<SceneObjectData> Objects { get; set; } = new();
        /// <summary>
        /// On success this equals Objects.Count, after the 50,000 cap and the attribute checks.
        /// </summary>
        public int Count { get; set; }
    }

    public class SceneObjectData
    {
        public string ObjectId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ObjectType { get; set; } = string.Empty;
        public string LayerName { get; set; } = string.Empty;
        public string MaterialName { get; set; } = string.Empty;
        /// <summary>
        /// Holds only non-empty user strings whose keys start with "mirono:" (prefix removed) or
        /// "plot:" (prefix kept).
        /// </summary>
        public Dictionary<string, string> Attributes { get; set; } = new();
    }

    public class SelectObjectsRequest
    {
        /// <summary>Optional; defaults to "Select objects" if missing.</summary>
        public string? Prompt { get; set; }
        /// <summary>
        /// Echoed back in both the acknowledgement and the late message; the values "scene" and
        /// "surface" also switch logging to the sun-study tag.
        /// </summary>
        public string? Context { get; set; }
    }

    public class SelectObjectsResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Null in the acknowledgement and in every failure; filled only by a late message whose
        /// pick succeeded.
        /// </summary>
        public List<string>? ObjectIds { get; set; }
        public int? Count { get; set; }
        
        // Nossos metadados de integração Bridge
        public bool? IsAck { get; set; }
        /// <summary>
        /// Copied from the request so a late message can be matched to the request that started it.
        /// </summary>
        public string? Context { get; set; }
    }

    public class SetRhinoSelectionRequest
    {
        /// <summary>
        /// Each entry should be a Guid string; any entry that fails to parse is ignored.
        /// </summary>
        public List<string> ObjectIds { get; set; } = new();
        /// <summary>
        /// Defaults to true, so the current selection is cleared unless the request sets this to
        /// false.
        /// </summary>
        public bool ClearExisting { get; set; } = true;
    }

    public class SetRhinoSelectionResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    public class GetSelectionRequest
    {
    }

    public class GetSelectionResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Starts empty so the no-document failure still returns a list.
        /// </summary>
        public List<string> ObjectIds { get; set; } = new();
        public int Count { get; set; }
    }
}
