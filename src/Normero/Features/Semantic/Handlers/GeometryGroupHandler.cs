/*
 * Reads and writes geometry group membership, which is stored on each Rhino object as one
 * comma-separated user string under GroupKey. The get handler scans every object, hidden and
 * locked ones included, and keeps only 3D geometry. It inverts the tags into a name-sorted list of
 * groups with their object ids, plus the ids of all 3D objects. The set handler inverts the
 * request the other way, into a per-object set of names. It rewrites or clears existing tags in
 * one pass over the document, then tags the remaining listed objects by id. Both handlers run
 * synchronously and return an already completed Task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Semantic.Handlers
{
    public class GeometryGroupHandler
    {
        private readonly IBridge _bridge;
        /// <summary>
        /// Key of the user string on object attributes. Its value holds group names joined by
        /// commas, such as "Roof,Walls".
        /// </summary>
        private const string GroupKey = "mirono:group";

        public GeometryGroupHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            PanelLogger.LogInfo("GeometryGroupHandler: Initialized");
        }

        public Task<GetGeometryGroupsResponse> HandleGetGeometryGroupsAsync(GetGeometryGroupsRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new GetGeometryGroupsResponse { Success = false, Error = "No active document." });
                }

                // Case-insensitive, so "roof" and "Roof" merge into one group, kept under the
                // spelling of whichever object is met first.
                var groupMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                var allObjectIds = new List<string>();
                // Includes hidden, locked and normal objects, so group lists do not depend on
                // visibility or lock state. Grips are excluded.
                var enumerator = new ObjectEnumeratorSettings
                {
                    IncludeGrips = false,
                    HiddenObjects = true,
                    ActiveObjects = true,
                    NormalObjects = true,
                    LockedObjects = true
                };

                // Iterates over an array snapshot of the object list rather than the live
                // enumeration.
                foreach (var rhinoObject in doc.Objects.GetObjectList(enumerator).ToArray())
                {
                    if (rhinoObject?.Attributes == null || rhinoObject.Geometry == null) continue;
                    // Objects that are not 3D are neither listed in AllObjectIds nor counted as
                    // group members, even when they carry a tag.
                    if (!Is3DGeometry(rhinoObject.Geometry)) continue;

                    allObjectIds.Add(rhinoObject.Id.ToString());

                    var groupVal = rhinoObject.Attributes.GetUserString(GroupKey);
                    if (string.IsNullOrWhiteSpace(groupVal)) continue;

                    // Names are trimmed and empty pieces are dropped, so " Walls, ,Roof" yields
                    // Walls and Roof. A value that repeats a name, such as "A,a", adds this
                    // object's id to that group twice.
                    foreach (var g in groupVal.Split(',').Select(g => g.Trim()).Where(g => !string.IsNullOrEmpty(g)))
                    {
                        if (!groupMap.TryGetValue(g, out var ids))
                        {
                            ids = new List<string>();
                            groupMap[g] = ids;
                        }
                        ids.Add(rhinoObject.Id.ToString());
                    }
                }

                // Groups are sorted by name with the default string comparison.
                var groups = groupMap
                    .Select(kvp => new GeometryGroupDto { Name = kvp.Key, ObjectIds = kvp.Value })
                    .OrderBy(g => g.Name)
                    .ToList();

                PanelLogger.LogInfo($"GeometryGroupHandler: Found {groups.Count} groups, {allObjectIds.Count} total 3D objects");

                return Task.FromResult(new GetGeometryGroupsResponse
                {
                    Success = true,
                    Groups = groups,
                    AllObjectIds = allObjectIds
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("GeometryGroupHandler: GetGeometryGroups error: " + ex.Message);
                return Task.FromResult(new GetGeometryGroupsResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Makes the request the complete set of group tags: tagged 3D objects missing from it lose
        /// their tag, and listed objects get exactly the listed names.
        /// </summary>
        public Task<SetGeometryGroupsResponse> HandleSetGeometryGroupsAsync(SetGeometryGroupsRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    return Task.FromResult(new SetGeometryGroupsResponse { Success = false, Error = "No active document." });
                }

                // A null Groups list is treated as empty, which makes the first pass below clear
                // the tag from every tagged 3D object.
                var groups = request.Groups ?? new List<GeometryGroupDto>();
                // Inverts the request into a map from object id to a set of names. Ids that fail
                // to parse as a GUID are skipped. A name given twice for one object, in any case,
                // counts once.
                var assignments = new Dictionary<Guid, HashSet<string>>();

                foreach (var group in groups)
                {
                    foreach (var objIdStr in group.ObjectIds)
                    {
                        if (!Guid.TryParse(objIdStr, out var objGuid)) continue;

                        if (!assignments.TryGetValue(objGuid, out var set))
                        {
                            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            assignments[objGuid] = set;
                        }
                        set.Add(group.Name);
                    }
                }

                // First pass: update all tagged objects
                var enumerator = new ObjectEnumeratorSettings
                {
                    IncludeGrips = false,
                    HiddenObjects = true,
                    ActiveObjects = true,
                    NormalObjects = true,
                    LockedObjects = true
                };

                // A snapshot array is used here too, because objects are committed while the loop
                // runs. Only objects that already carry a tag are handled in this pass; untagged
                // objects wait for the second pass.
                foreach (var rhinoObject in doc.Objects.GetObjectList(enumerator).ToArray())
                {
                    if (rhinoObject?.Attributes == null) continue;

                    var existingVal = rhinoObject.Attributes.GetUserString(GroupKey);
                    if (string.IsNullOrEmpty(existingVal)) continue;

                    // Listed names are sorted and joined, so {Walls, Roof} becomes "Roof,Walls".
                    // The object is written and committed only when that string differs ordinally
                    // from the stored one. Removing the id leaves only not-yet-handled objects for
                    // the second pass.
                    if (assignments.TryGetValue(rhinoObject.Id, out var groupSet))
                    {
                        var newVal = string.Join(",", groupSet.OrderBy(n => n));
                        if (existingVal != newVal)
                        {
                            rhinoObject.Attributes.SetUserString(GroupKey, newVal);
                            rhinoObject.CommitChanges();
                        }
                        assignments.Remove(rhinoObject.Id);
                    }
                    else if (rhinoObject.Geometry != null && Is3DGeometry(rhinoObject.Geometry))
                    {
                        // A tagged 3D object that the request does not list loses its tag. A
                        // tagged object that is not 3D keeps its tag, matching the get handler,
                        // which never reports such objects.
                        rhinoObject.Attributes.SetUserString(GroupKey, null);
                        rhinoObject.CommitChanges();
                    }
                }

                // Second pass: assigned objects that had no tag yet — look up by Id
                int missingCount = 0;
                // The remaining entries are requested ids whose objects were not handled in the
                // first pass, either because they had no tag or because the enumeration did not
                // return them. FindId fetches each one directly, and no 3D check is applied here.
                foreach (var kvp in assignments)
                {
                    var showObj = doc.Objects.FindId(kvp.Key);
                    if (showObj?.Attributes == null)
                    {
                        // An id with no matching object is counted and reported as a warning, not
                        // treated as a failure.
                        missingCount++;
                        continue;
                    }

                    var newVal = string.Join(",", kvp.Value.OrderBy(n => n));
                    showObj.Attributes.SetUserString(GroupKey, newVal);
                    showObj.CommitChanges();
                }

                // Notify if some objects no longer exist in the document
                var warnings = new List<string>();
                if (missingCount > 0)
                {
                    var warnMsg = $"{missingCount} object(s) no longer exist in the document and were skipped.";
                    PanelLogger.LogWarn("GeometryGroupHandler: " + warnMsg);
                    warnings.Add(warnMsg);
                }

                // By this point assignments.Count is the number of ids handled by the second pass,
                // missing ones included.
                PanelLogger.LogInfo($"GeometryGroupHandler: Set {groups.Count} groups ({assignments.Count} new assignments, {missingCount} missing)");

                // Warnings stays null unless at least one id was missing.
                return Task.FromResult(new SetGeometryGroupsResponse
                {
                    Success = true,
                    Warnings = warnings.Count > 0 ? warnings : null
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("GeometryGroupHandler: SetGeometryGroups error: " + ex.Message);
                return Task.FromResult(new SetGeometryGroupsResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// Only these four geometry types count as 3D. Curves, points and any other type are left
        /// out of listing, counting and tag clearing.
        /// </summary>
        private static bool Is3DGeometry(GeometryBase geometry)
            => geometry is Rhino.Geometry.Brep
                || geometry is Rhino.Geometry.Surface
                || geometry is Rhino.Geometry.Mesh
                || geometry is Rhino.Geometry.Extrusion;

        // Request/Response DTOs
        public class GetGeometryGroupsRequest { }

        public class GetGeometryGroupsResponse
        {
            public bool Success { get; set; }
            /// <summary>
            /// Groups and AllObjectIds are set only on success, and Error only on failure.
            /// </summary>
            public List<GeometryGroupDto>? Groups { get; set; }
            public List<string>? AllObjectIds { get; set; }
            public string? Error { get; set; }
        }

        public class SetGeometryGroupsRequest
        {
            public List<GeometryGroupDto> Groups { get; set; }
        }

        public class SetGeometryGroupsResponse
        {
            public bool Success { get; set; }
            public string? Error { get; set; }
            public List<string>? Warnings { get; set; }
        }

        public class GeometryGroupDto
        {
            /// <summary>
            /// Defaults to an empty name and an empty id list, so a DTO that omits these fields
            /// still iterates without null checks.
            /// </summary>
            public string Name { get; set; } = "";
            public List<string> ObjectIds { get; set; } = new();
        }
    }
}
