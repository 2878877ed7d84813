/*
 * Finds the ids of Rhino objects whose user strings pass every filter in a request. The async
 * handler drops filters with a blank key, fails if none remain, and runs the document scan on a
 * thread-pool task. FetchObjectsByAttribute walks all objects and keeps an object only when
 * ObjectMatchesFilter accepts it for every filter; it stops checking an object at the first filter
 * that fails. String comparisons ignore case, and an unknown match type falls back to an existence
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.DocObjects;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Object Filter Handler - Filters Rhino objects based on user attributes.
    /// Implements the "get:objectsbyattribute" message.
    /// </summary>
    public class ObjectFilterHandler
    {
        private readonly IBridge _bridge;

        public ObjectFilterHandler(IBridge bridge)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            PanelLogger.LogInfo("ObjectFilterHandler: Initialized");
        }

        public class GetObjectsByAttributeRequest
        {
            public List<AttributeFilterDto> Filters { get; set; } = new List<AttributeFilterDto>();
        }

        public class AttributeFilterDto
        {
            public string AttributeKey { get; set; } = "";
            public string AttributeValue { get; set; }
            /// <summary>
            /// Case is ignored when matching. A null or unrecognized value is treated as "exists"
            /// by ObjectMatchesFilter.
            /// </summary>
            public string MatchType { get; set; } = "exists"; // 'exists', 'equals', 'contains', 'range'
            /// <summary>
            /// The range check needs both bounds and includes them. If MinValue is greater than
            /// MaxValue, nothing can match.
            /// </summary>
            public double? MinValue { get; set; }
            public double? MaxValue { get; set; }
        }

        public class GetObjectsByAttributeResponse
        {
            public bool Success { get; set; }
            public List<Guid> ObjectIds { get; set; } = new List<Guid>();
            /// <summary>
            /// Derived from ObjectIds on every read, so it always agrees with the list.
            /// </summary>
            public int Count => ObjectIds.Count;
            public string? Error { get; set; }
        }

        /// <summary>
        /// Handle get:objectsbyattribute request.
        /// Filters Rhino objects based on their user attributes (UserStrings).
        /// </summary>
        public async Task<GetObjectsByAttributeResponse> HandleGetObjectsByAttributeAsync(GetObjectsByAttributeRequest request)
        {
            try
            {
                PanelLogger.LogInfo("ObjectFilterHandler: Processing getobjectsbyattribute request");

                var filters = request.Filters ?? new List<AttributeFilterDto>();
                // Filters with an empty or whitespace key are dropped silently instead of failing
                // the request.
                var validFilters = filters.Where(f => !string.IsNullOrWhiteSpace(f.AttributeKey)).ToList();

                // An empty or all-blank filter list is reported as a failure rather than matching
                // every object.
                if (validFilters.Count == 0)
                {
                    PanelLogger.LogWarn("ObjectFilterHandler: No valid filters provided");
                    return new GetObjectsByAttributeResponse { Success = false, Error = "No valid filters provided" };
                }

                // The scan runs on the thread pool. ConfigureAwait(false) lets the rest of this
                // method continue on whichever thread finishes the task.
                var matchingIds = await Task.Run(() => FetchObjectsByAttribute(validFilters)).ConfigureAwait(false);

                PanelLogger.LogInfo($"ObjectFilterHandler: Found {matchingIds.Count} objects matching filters");
                return new GetObjectsByAttributeResponse { Success = true, ObjectIds = matchingIds };
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"ObjectFilterHandler: Error in HandleGetObjectsByAttributeAsync: {ex.Message}");
                return new GetObjectsByAttributeResponse { Success = false, Error = ex.Message };
            }
        }

        private List<Guid> FetchObjectsByAttribute(List<AttributeFilterDto> filters)
        {
            var matchingIds = new List<Guid>();

            var doc = RhinoDoc.ActiveDoc;
            // With no document the method returns an empty list, and the caller still reports
            // Success with zero ids.
            if (doc == null)
            {
                PanelLogger.LogWarn("ObjectFilterHandler: No active Rhino document");
                return matchingIds;
            }

            var objects = doc.Objects.GetObjectList(ObjectType.AnyObject).ToArray();
            PanelLogger.LogInfo($"ObjectFilterHandler: Scanning {objects.Length} objects in document");

            foreach (var rhinoObject in objects)
            {
                if (rhinoObject?.Attributes == null) continue;

                bool allMatch = true;
                // The filters are combined with AND. For example, "exists" on Level plus "equals"
                // Type=Wall keeps only walls that also have a Level.
                foreach (var filter in filters)
                {
                    if (!ObjectMatchesFilter(rhinoObject, filter))
                    {
                        allMatch = false;
                        break;
                    }
                }

                if (allMatch)
                {
                    matchingIds.Add(rhinoObject.Id);
                }
            }

            PanelLogger.LogInfo($"ObjectFilterHandler: Found {matchingIds.Count} matching objects");
            return matchingIds;
        }

        private bool ObjectMatchesFilter(RhinoObject rhinoObject, AttributeFilterDto filter)
        {
            string? attributeValue = rhinoObject.Attributes.GetUserString(filter.AttributeKey);
            // A null MatchType becomes "exists", and lowercasing lets values such as "EQUALS"
            // match the cases below.
            string matchType = (filter.MatchType ?? "exists").ToLowerInvariant();

            switch (matchType)
            {
                case "exists":
                    // An empty stored value counts as absent.
                    return !string.IsNullOrEmpty(attributeValue);

                case "equals":
                    // A null filter value is compared as "". A missing attribute, returned as
                    // null, never equals anything, not even "".
                    return string.Equals(attributeValue, filter.AttributeValue ?? "", StringComparison.OrdinalIgnoreCase);

                case "contains":
                    // An empty filter value matches every object that has the attribute, because
                    // IndexOf("") returns 0.
                    if (attributeValue == null || filter.AttributeValue == null) return false;
                    return attributeValue.IndexOf(filter.AttributeValue, StringComparison.OrdinalIgnoreCase) >= 0;

                case "range":
                    if (string.IsNullOrEmpty(attributeValue) || !filter.MinValue.HasValue || !filter.MaxValue.HasValue) return false;
                    // Parsing uses the invariant culture without thousands separators. So "2.5"
                    // parses and lies within [1, 3], while "2,5" fails to parse and does not
                    // match.
                    if (!double.TryParse(attributeValue, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double numValue))
                        return false;
                    return numValue >= filter.MinValue.Value && numValue <= filter.MaxValue.Value;

                default:
                    // This warning is logged again for each object that reaches this filter.
                    PanelLogger.LogWarn($"ObjectFilterHandler: Unknown match type '{filter.MatchType}', defaulting to 'exists'");
                    return !string.IsNullOrEmpty(attributeValue);
            }
        }
    }
}
