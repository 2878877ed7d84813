/*
 * Turns land-use targets and preset parameter dictionaries into per-plot typology settings, and
 * prepares road data for layout. Target allocation converts count and percentage targets into plot
 * counts. It then gives plot indices to size-matched targets first and deals out leftovers by
 * cycling through the targets, seeding each plot with baseSeed plus its index. Preset and road
 * parameters may arrive as plain values, JSON strings or JsonElement values, so the converters and
 * JSON parsers accept each form and fall back to defaults or null. The id cleanup is the one
 * member here that touches instance state, and it holds _stateLock while doing so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Semantic.Contracts;
using Normero.Features.Systems.Core;
using Normero.Features.Urban.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Normero.Features.Systems.Implementations
{
    /// <summary>
    /// System for the 2D SmartPlots module.
    /// </summary>
    public partial class SmartPlotsSystem : ISystem
    {
        /// <summary>
        /// Distributes typology assignments across plots according to land use targets.
        /// Each target specifies a shape, subtype, a mode (count or percentage) and an optional
        /// plot area used to prefer plots of matching size.
        /// </summary>
        private static List<PlotWithTypology> AllocateLandUseTargets(
            List<PlotWithTypology> plotsWithTypology,
            Normero.Features.Systems.Handlers.LandUseTargetDto[] targets,
            int baseSeed,
            double unitScale,
            List<string> diagnostics)
        {
            // With no targets or no plots, the input list is returned unchanged, so plots keep
            // whatever typology they already had.
            if (targets.Length == 0 || plotsWithTypology.Count == 0)
                return plotsWithTypology;

            // Percentages are applied against this count, and it is also the ceiling that the
            // trimming step works towards.
            int totalPlots = plotsWithTypology.Count;

            // Calculate how many plots each target gets
            var targetAllocations = new List<(Normero.Features.Systems.Handlers.LandUseTargetDto Target, int Count)>();
            // Despite the name, this accumulates plot-equivalents: raw count values plus
            // percentage targets already converted to plots. For example, with 10 plots, a count
            // of 2 and a 50% target give 2 + 5 = 7.
            double totalPercentage = 0;

            // First pass: calculate total for normalization
            foreach (var target in targets)
            {
                // Any mode other than "count", compared case-insensitively, is treated as a
                // percentage.
                if (target.Mode.Equals("count", StringComparison.OrdinalIgnoreCase))
                {
                    totalPercentage += target.Value;
                }
                else
                {
                    // Percentage mode: convert to a share of total plots
                    totalPercentage += (target.Value / 100.0) * totalPlots;
                }
            }

            // Second pass: assign plot counts
            foreach (var target in targets)
            {
                int plotCount;
                if (target.Mode.Equals("count", StringComparison.OrdinalIgnoreCase))
                {
                    // Count mode: distribute proportionally
                    double proportion = totalPercentage > 0 ? target.Value / totalPercentage : 1.0 / targets.Length;
                    // Count values act as weights against the mixed total rather than as absolute
                    // counts. Continuing the example, the count target gets round(2 / 7 * 10) = 3
                    // plots. The Max(1, …) floor means every count target is kept.
                    plotCount = Math.Max(1, (int)Math.Round(proportion * totalPlots));
                }
                else
                {
                    // Percentage mode: percentage of total plots
                    plotCount = (int)Math.Round(target.Value / 100.0 * totalPlots);
                }

                // Only percentage targets can reach zero here, for example 4% of 10 plots rounds
                // to 0, and those targets are dropped entirely.
                if (plotCount > 0)
                {
                    targetAllocations.Add((target, plotCount));
                }
            }

            // Ensure we don't exceed available plots
            int totalAllocated = targetAllocations.Sum(x => x.Count);
            // The trim removes one plot from each of the largest allocations in turn, never taking
            // an allocation below 1. For example, allocations 6 and 5 on 10 plots have an excess
            // of 1, so the 6 becomes 5.
            if (totalAllocated > totalPlots && targetAllocations.Count > 0)
            {
                // Trim one plot from each of the largest allocations
                int excess = totalAllocated - totalPlots;
                var largest = targetAllocations.OrderByDescending(x => x.Count).ToList();
                for (int i = 0; i < excess && i < largest.Count; i++)
                {
                    // IndexOf matches on tuple value equality, so it finds the entry in
                    // targetAllocations that corresponds to the sorted copy.
                    int idx = targetAllocations.IndexOf(largest[i]);
                    if (idx >= 0 && targetAllocations[idx].Count > 1)
                    {
                        targetAllocations[idx] = (targetAllocations[idx].Target, targetAllocations[idx].Count - 1);
                    }
                }
                totalAllocated = targetAllocations.Sum(x => x.Count);
            }

            // Pre-compute plot areas in doc units² for size matching
            double[] plotAreas = plotsWithTypology
                .Select(p => AreaMassProperties.Compute(p.Boundary)?.Area ?? 0.0)
                .ToArray();

            // Sort targets: plotArea targets first (precise designations), then most numerous
            var sortedTargets = targetAllocations
                .OrderByDescending(x => x.Target.PlotArea > 0 ? 1 : 0)  // PlotArea targets first
                .ThenBy(x => x.Target.PlotArea > 0 ? x.Target.PlotArea : double.MaxValue)  // Smaller areas first
                .ThenByDescending(x => x.Count)  // Then fill requests
                .ToList();

            // Allocate specific plot indices to each target
            var unassignedIndices = new HashSet<int>(Enumerable.Range(0, totalPlots));

            // The sort order places targets with a PlotArea first, smallest area first, then the
            // rest by descending count. Precise size requests therefore choose from the full pool
            // before general fills take plots.
            foreach (var (target, requestedCount) in sortedTargets)
            {
                // Convert target's PlotArea from meters² back to doc units² for size matching
                double targetAreaDoc = target.PlotArea > 0
                    ? target.PlotArea * unitScale * unitScale
                    : 0.0;

                List<int> selectedIndices;

                // PlotArea is in square meters and unitScale is document units per meter, so area
                // scales by its square. For example, 500 m² at unitScale 1000 gives 5e8 doc
                // units².
                if (targetAreaDoc > 0)
                {
                    // Size-aware matching: prefer plots within ±30% of target area.
                    // Warn if we can't find enough size-matched plots.
                    const double TOLERANCE = 0.30;
                    const double TOLERANCE_PERCENT = TOLERANCE * 100;

                    // This keeps only plots whose area is within 30% of the target and picks the
                    // closest first. For a 500 m² target, plots of 350 to 650 m² qualify. Plots
                    // whose boundary area could not be computed count as 0 and never match.
                    selectedIndices = unassignedIndices
                        .Select(i => (index: i, diff: Math.Abs(plotAreas[i] - targetAreaDoc)))
                        .Where(x => x.diff <= targetAreaDoc * TOLERANCE)
                        .OrderBy(x => x.diff)
                        .Take(requestedCount)
                        .Select(x => x.index)
                        .ToList();

                    // A shortfall is reported but not filled here; unmatched plots stay in the
                    // pool for later targets and the round-robin pass.
                    if (selectedIndices.Count < requestedCount)
                    {
                        diagnostics.Add(
                            $"Target {target.Shape}/{target.SubType}: requested {requestedCount} plots " +
                            $"at ~{target.PlotArea:F0}m² but only {selectedIndices.Count} matched within {TOLERANCE_PERCENT:F0}% tolerance.");
                    }
                }
                else
                {
                    // No size preference — take any unassigned plots
                    selectedIndices = unassignedIndices.Take(requestedCount).ToList();
                }

                // The typology is built once per target, and each plot then gets a copy whose only
                // difference is its seed.
                var typology = BuildTypologyFromTarget(target, baseSeed, unitScale);

                // Assign typology to selected plots
                foreach (int idx in selectedIndices)
                {
                    // Records are replaced with with-expressions rather than mutated. The seed is
                    // baseSeed plus the plot index, so baseSeed 100 gives plot 7 seed 107, which
                    // stays reproducible for the same plot order.
                    plotsWithTypology[idx] = plotsWithTypology[idx] with
                    {
                        Typology = typology with { Seed = baseSeed + idx }
                    };
                    // Removing the index here keeps later targets from reassigning a plot already
                    // given out.
                    unassignedIndices.Remove(idx);
                }

                // Log which sizes were matched
                double avgMatchDist = 0;
                if (targetAreaDoc > 0 && selectedIndices.Count > 0)
                {
                    avgMatchDist = selectedIndices.Average(i => Math.Abs(plotAreas[i] - targetAreaDoc));
                }
                // The average distance is divided back by unitScale squared so the log reports
                // square meters, matching PlotArea.
                PanelLogger.LogSmartPlotsGeo(
                    $"LandUse allocation: target={target.Shape}/{target.SubType} mode={target.Mode} value={target.Value} " +
                    $"targetArea={target.PlotArea:F0}m² requested={requestedCount} assigned={selectedIndices.Count} " +
                    $"avgMatchDist={avgMatchDist / (unitScale * unitScale):F1}m²",
                    "Allocation", "assign");
            }

            // Distribute remaining plots round-robin across user's targets.
            // This ensures every target gets buildings, not the first target absorbing all leftovers.
            if (unassignedIndices.Count > 0 && sortedTargets.Count > 0)
            {
                // The set is copied to a list first because the loop needs a stable sequence while
                // the set is cleared afterwards.
                var remaining = unassignedIndices.ToList();
                int robinIdx = 0;
                foreach (int idx in remaining)
                {
                    // Targets are dealt in the sorted order. For example, 5 leftover plots over 2
                    // targets give 3 to the first and 2 to the second.
                    var (target, _) = sortedTargets[robinIdx % sortedTargets.Count];
                    var typology = BuildTypologyFromTarget(target, baseSeed, unitScale);
                    plotsWithTypology[idx] = plotsWithTypology[idx] with
                    {
                        Typology = typology with { Seed = baseSeed + idx }
                    };
                    robinIdx++;
                }
                unassignedIndices.Clear();

                PanelLogger.LogSmartPlotsGeo(
                    $"LandUse allocation: {remaining.Count}/{totalPlots} extra plots assigned via round-robin from {sortedTargets.Count} targets",
                    "Allocation", "roundrobin");
                // If every target was dropped, sortedTargets is empty and leftover plots keep
                // their previous typology without this message.
                diagnostics.Add($"{remaining.Count} extra plots assigned by cycling through user's {sortedTargets.Count} land-use targets.");
            }

            return plotsWithTypology;
        }

        /// <summary>
        /// Extracts typology parameters from preset generation_mode.parameters dictionary.
        /// Also reads the generation_seed key used for reproducible layouts.
        /// </summary>
        private static TypologyParameters? ExtractTypologyFromPresetParams(Dictionary<string, object>? presetParams, double unitScale = 1.0)
        {
            // A null return tells the caller that no preset typology is available.
            if (presetParams == null || presetParams.Count == 0)
                return null;

            // Seed falls back to 1 when the key is absent or unconvertible, so a preset without a
            // seed still lays out the same way each time.
            int seed = presetParams.ContainsKey("generation_seed") ? SafeToInt(presetParams["generation_seed"], 1) : 1;

            // Resolve shape and sub-type from "shape"/"villa_sub_type" keys,
            // OR from "typology_id" (semantic preset format, e.g. "VIL_SD" → Villa/SemiDetached).
            string? shape = presetParams.GetValueOrDefault("shape")?.ToString();
            // An explicit "shape" entry wins. typology_id is consulted only when shape is missing
            // or empty, and it is matched by prefix.
            if (string.IsNullOrEmpty(shape) && presetParams.TryGetValue("typology_id", out var typologyIdObj) && typologyIdObj != null)
            {
                // Match on the typology ID prefix
                string typIdStr = typologyIdObj.ToString() ?? "";
                if (typIdStr.StartsWith("U_", StringComparison.OrdinalIgnoreCase)) shape = "U";
                else if (typIdStr.StartsWith("L_", StringComparison.OrdinalIgnoreCase)) shape = "L";
                else if (typIdStr.StartsWith("SIM_", StringComparison.OrdinalIgnoreCase)) shape = "Simple";
                else if (typIdStr.StartsWith("CRT_", StringComparison.OrdinalIgnoreCase)) shape = "Courtyard";
                else if (typIdStr.StartsWith("VIL_", StringComparison.OrdinalIgnoreCase)) shape = "Villa";
            }
            // An unrecognised prefix, or no usable key at all, falls back to the Simple shape.
            shape ??= "Simple";

            string? villaSubType = presetParams.GetValueOrDefault("villa_sub_type")?.ToString();
            // Unlike the shape lookup, sub-type matching needs the whole typology_id to match
            // exactly, so an id such as "VIL_XX" keeps the Townhouse default.
            if (string.IsNullOrEmpty(villaSubType) && presetParams.TryGetValue("typology_id", out var vTypologyIdObj) && vTypologyIdObj != null)
            {
                string vId = vTypologyIdObj.ToString() ?? "";
                if (vId.Equals("VIL_TH", StringComparison.OrdinalIgnoreCase)) villaSubType = "Townhouse";
                else if (vId.Equals("VIL_SD", StringComparison.OrdinalIgnoreCase)) villaSubType = "SemiDetached";
                else if (vId.Equals("VIL_DT", StringComparison.OrdinalIgnoreCase)) villaSubType = "Detached";
            }
            villaSubType ??= "Townhouse";

            int levels = SafeToInt(presetParams.GetValueOrDefault("levels"), 3);
            int levelVariance = presetParams.ContainsKey("level_variance") ? SafeToInt(presetParams["level_variance"], 0) : 0;
            // Explicit min_level and max_level override the variance range. Otherwise levels 3
            // with variance 2 gives 1 to 5, and variance 5 gives a minimum clamped to 1 and a
            // maximum of 8.
            int minLevel = presetParams.ContainsKey("min_level") ? SafeToInt(presetParams["min_level"], levels) : Math.Max(1, levels - levelVariance);
            int maxLevel = presetParams.ContainsKey("max_level") ? SafeToInt(presetParams["max_level"], levels) : levels + levelVariance;

            // Only the fallback lengths are scaled by unitScale, and the footprint by its square.
            // Values supplied in the dictionary are used as given, so they must already be in
            // document units.
            var typology = new TypologyParameters
            {
                Shape = shape,
                UnitHeight = SafeToDouble(presetParams.GetValueOrDefault("unit_height"), 3.0 * unitScale),
                MinLevel = minLevel,
                MaxLevel = maxLevel,
                Levels = levels,
                PlotCoverage = SafeToDouble(presetParams.GetValueOrDefault("plot_coverage"), 0.6),
                SetbackFront = SafeToDouble(presetParams.GetValueOrDefault("setback_front"), 3.0 * unitScale),
                SetbackSide = SafeToDouble(presetParams.GetValueOrDefault("setback_side"), 2.0 * unitScale),
                SetbackRear = SafeToDouble(presetParams.GetValueOrDefault("setback_rear"), 3.0 * unitScale),
                AptWidth = presetParams.ContainsKey("apt_width") ? SafeToDouble(presetParams["apt_width"], 0) : null,
                MinAptWidth = SafeToDouble(presetParams.GetValueOrDefault("min_apt_width"), 4.0 * unitScale),
                MaxAptWidth = SafeToDouble(presetParams.GetValueOrDefault("max_apt_width"), 7.0 * unitScale),
                MaxFootprint = SafeToDouble(presetParams.GetValueOrDefault("max_footprint"), 2000.0 * unitScale * unitScale),
                RndOffset = SafeToDouble(presetParams.GetValueOrDefault("rnd_offset"), 0.0),
                OpeningSide = presetParams.GetValueOrDefault("opening_side", "longest")?.ToString() ?? "longest",
                OpeningEdgeIndex = SafeToInt(presetParams.GetValueOrDefault("opening_edge_index"), 0),
                Seed = seed,
                VillaSubType = villaSubType,
                ColumnOffset = SafeToDouble(presetParams.GetValueOrDefault("column_offset"), 0.0),
                GroundFloorScale = SafeToDouble(presetParams.GetValueOrDefault("ground_floor_scale"), 1.2)
            };

            return typology;
        }
        /// <summary>
        /// Used to read loosely typed parameter values. Null, unsupported types and unparseable
        /// text return the given default.
        /// </summary>
        private static double SafeToDouble(object? value, double defaultValue = 0.0)
        {
            if (value == null) return defaultValue;
            if (value is double d) return d;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            // JSON numbers and numeric strings are both accepted; any other JSON kind, such as
            // true or an object, yields the default.
            if (value is System.Text.Json.JsonElement je)
            {
                if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetDouble(out double jd))
                    return jd;
                if (je.ValueKind == System.Text.Json.JsonValueKind.String && double.TryParse(je.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double jsd))
                    return jsd;
                return defaultValue;
            }
            // The text parse uses the invariant culture with NumberStyles.Float, so "3.5" parses
            // but "3,5" fails and returns the default.
            if (double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
                return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Mirrors SafeToDouble for integers. Fractional inputs are rounded with Math.Round's
        /// default to-even rule, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int SafeToInt(object? value, int defaultValue = 0)
        {
            if (value == null) return defaultValue;
            if (value is int i) return i;
            if (value is long l) return (int)l;
            if (value is double d) return (int)Math.Round(d);
            if (value is float f) return (int)Math.Round(f);
            if (value is System.Text.Json.JsonElement je)
            {
                if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt32(out int ji))
                    return ji;
                // A JSON number that is not an exact Int32, such as 3.7, is read as a double and
                // rounded, giving 4.
                if (je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetDouble(out double jd))
                    return (int)Math.Round(jd);
                if (je.ValueKind == System.Text.Json.JsonValueKind.String && int.TryParse(je.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int jsi))
                    return jsi;
                return defaultValue;
            }
            // Integer parsing rejects decimal text, so a string "3.7" returns the default rather
            // than 3 or 4.
            if (int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed))
                return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Cleans up stale entries in _generatedObjectIds that point to deleted objects
        /// or objects without SmartPlots/PlotDivision metadata.
        /// This can happen when objects are deleted manually in Rhino.
        /// </summary>
        private void CleanupStaleGeneratedIds(RhinoDoc doc)
        {
            // _generatedObjectIds is shared with other members under _stateLock, and the whole
            // check-and-rebuild runs inside the lock so nothing sees a half-rebuilt collection.
            lock (_stateLock)
            {
                var validIds = new List<System.Guid>();

                foreach (var id in _generatedObjectIds)
                {
                    var obj = doc.Objects.FindId(id);
                    // Ids whose object no longer exists in the document are dropped.
                    if (obj == null)
                    {
                        PanelLogger.LogDebug($"SmartPlotsSystem: Removing {id} from tracking (object deleted)", null);
                        continue;
                    }

                    // Check if it has valid metadata
                    var presetData = SemanticContext.Instance.GetPresetData(id, "urban", "2d");
                    var generatedBy = presetData?.Meta?.GeneratedBy?.System;
                    // An existing object stays tracked only if its urban/2d preset metadata says
                    // it was generated by smart_plots or plot_division.
                    if (generatedBy == "smart_plots" ||
                        generatedBy == "plot_division")
                    {
                        validIds.Add(id);
                    }
                    else
                    {
                        PanelLogger.LogDebug($"SmartPlotsSystem: Removing {id} from tracking (no metadata)", null);
                    }
                }

                // The collection is rewritten only when something was removed, and survivors keep
                // their original order.
                if (validIds.Count != _generatedObjectIds.Count)
                {
                    PanelLogger.LogInfo($"SmartPlotsSystem: Cleaned up {_generatedObjectIds.Count - validIds.Count} stale plot IDs", null);

                    // Rebuild the collection with only the valid IDs
                    _generatedObjectIds.Clear();
                    foreach (var id in validIds)
                    {
                        _generatedObjectIds.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Parses the roadCrossSection param, which may be a JSON string or a dictionary object.
        /// </summary>
        private static RoadCrossSectionData? ParseRoadCrossSection(object? value)
        {
            try
            {
                string? json = null;
                // The value is normalised to JSON text first. A JsonElement that is neither a
                // string nor an object leaves json null and the method returns null.
                if (value is string s)
                {
                    json = s;
                }
                else if (value is System.Text.Json.JsonElement je)
                {
                    if (je.ValueKind == System.Text.Json.JsonValueKind.String)
                        json = je.GetString();
                    else if (je.ValueKind == System.Text.Json.JsonValueKind.Object)
                        json = je.GetRawText();
                }
                else
                {
                    // Other objects are parsed from their ToString output, so only types whose
                    // text is JSON can succeed this way.
                    json = value?.ToString();
                }

                if (string.IsNullOrWhiteSpace(json)) return null;

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;

                var result = new RoadCrossSectionData();

                // totalWidth is optional; when it is missing or not a number, the result keeps its
                // default.
                if (root.TryGetProperty("totalWidth", out var twEl) && twEl.TryGetDouble(out double tw))
                    result.TotalWidth = tw;

                if (root.TryGetProperty("segments", out var segsEl) && segsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var segEl in segsEl.EnumerateArray())
                    {
                        var seg = new LaneSegmentData();
                        // GetString throws on a non-string typeId. The catch below turns that,
                        // like any malformed JSON, into a null result.
                        if (segEl.TryGetProperty("typeId", out var typeIdEl))
                            seg.TypeId = typeIdEl.GetString() ?? "";
                        if (segEl.TryGetProperty("width", out var widthEl) && widthEl.TryGetDouble(out double w))
                            seg.Width = w;
                        result.Segments.Add(seg);
                    }
                }

                // A cross-section with no segments counts as absent, so callers get null rather
                // than an empty section.
                return result.Segments.Count > 0 ? result : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Parses the roadVariationZones param, which may be a JSON string or a list object.
        /// </summary>
        private static List<RoadVariationZoneData>? ParseRoadVariationZones(object? value)
        {
            try
            {
                string? json = null;
                if (value is string s)
                {
                    json = s;
                }
                else if (value is System.Text.Json.JsonElement je)
                {
                    if (je.ValueKind == System.Text.Json.JsonValueKind.String)
                        json = je.GetString();
                    else if (je.ValueKind == System.Text.Json.JsonValueKind.Array)
                        json = je.GetRawText();
                }
                else
                {
                    json = value?.ToString();
                }

                if (string.IsNullOrWhiteSpace(json)) return null;

                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Only a top-level JSON array is accepted. An object, such as a single zone,
                // returns null.
                if (root.ValueKind != System.Text.Json.JsonValueKind.Array) return null;

                var zones = new List<RoadVariationZoneData>();
                foreach (var el in root.EnumerateArray())
                {
                    var zone = new RoadVariationZoneData();
                    if (el.TryGetProperty("id", out var idEl))
                        zone.Id = idEl.GetString() ?? "";
                    if (el.TryGetProperty("name", out var nameEl))
                        zone.Name = nameEl.GetString() ?? "";
                    if (el.TryGetProperty("length", out var lenEl) && lenEl.TryGetDouble(out double len))
                        zone.Length = len;
                    if (el.TryGetProperty("roadWidth", out var rwEl) && rwEl.TryGetDouble(out double rw))
                        zone.RoadWidth = rw;

                    // The nested crossSection is parsed the same way as in ParseRoadCrossSection,
                    // but here it is kept even when it has no segments.
                    if (el.TryGetProperty("crossSection", out var csEl))
                    {
                        var cs = new RoadCrossSectionData();
                        if (csEl.TryGetProperty("totalWidth", out var csTwEl) && csTwEl.TryGetDouble(out double csTw))
                            cs.TotalWidth = csTw;
                        if (csEl.TryGetProperty("segments", out var segsEl) && segsEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            foreach (var segEl in segsEl.EnumerateArray())
                            {
                                var seg = new LaneSegmentData();
                                if (segEl.TryGetProperty("typeId", out var typeIdEl))
                                    seg.TypeId = typeIdEl.GetString() ?? "";
                                if (segEl.TryGetProperty("width", out var widthEl) && widthEl.TryGetDouble(out double w))
                                    seg.Width = w;
                                cs.Segments.Add(seg);
                            }
                        }
                        zone.CrossSection = cs;
                    }

                    // Zones without a positive length are dropped, so a zone missing its length
                    // never takes part in curve splitting.
                    if (zone.Length > 0)
                        zones.Add(zone);
                }

                // An empty result is reported as null, the same convention as the cross-section
                // parser.
                return zones.Count > 0 ? zones : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Splits a road curve at zone boundaries. Zone lengths are in meters
        /// and converted to document units using unitScale.
        /// </summary>
        private static List<Curve> SplitCurveByZones(
            Curve roadCurve,
            List<RoadVariationZoneData> zones,
            double unitScale)
        {
            // Each early exit returns a duplicate, so callers always get curves they can modify
            // without touching the input.
            if (roadCurve.GetLength() < 0.001 || zones.Count <= 1)
                return new List<Curve> { roadCurve.DuplicateCurve() };

            // Convert zone lengths from meters to doc units
            double totalZoneLength = zones.Sum(z => z.Length) * unitScale;
            // The unitScale factor cancels in the ratios below and matters only for this near-zero
            // check. Zone lengths act as proportions of whatever length the curve actually has.
            if (totalZoneLength < 0.001)
                return new List<Curve> { roadCurve.DuplicateCurve() };

            // Calculate normalized split points
            var splitParams = new List<double>();
            double accumulated = 0;
            // A split goes after every zone except the last, so n zones give n − 1 split points.
            // For example, zones of 40 m and 60 m split the curve at 40% of its length.
            for (int i = 0; i < zones.Count - 1; i++)
            {
                accumulated += zones[i].Length * unitScale;
                double normalizedT = accumulated / totalZoneLength;
                // Clamping keeps split points off the curve ends so the first and last pieces are
                // not zero-length.
                normalizedT = Math.Max(0.001, Math.Min(0.999, normalizedT));

                if (roadCurve.NormalizedLengthParameter(normalizedT, out double curveParam))
                    splitParams.Add(curveParam);
            }

            if (splitParams.Count == 0)
                return new List<Curve> { roadCurve.DuplicateCurve() };

            // The curve is split only at parameters for which the length-to-parameter conversion
            // succeeded.
            var segments = roadCurve.Split(splitParams.ToArray());
            if (segments == null || segments.Length == 0)
                return new List<Curve> { roadCurve.DuplicateCurve() };

            var result = new List<Curve>(segments);
            // If the split yields fewer pieces than zones, the last piece is duplicated so the
            // result has at least one curve per zone.
            while (result.Count < zones.Count)
                result.Add(result.Last().DuplicateCurve());

            return result;
        }

        /// <summary>
        /// Gets the road tangent vector at or near a specific junction node.
        /// Uses proximity matching to start or end of the curve.
        /// </summary>
        private static Vector3d GetRoadTangentAtNode(Curve roadCurve, Point3d nodePosition)
        {
            // The node is matched to whichever curve end is nearer; on a tie the end point is
            // used.
            double distToStart = nodePosition.DistanceTo(roadCurve.PointAtStart);
            double distToEnd = nodePosition.DistanceTo(roadCurve.PointAtEnd);

            Vector3d tangent;
            // At the start the tangent is negated, so in both cases the vector points out of the
            // road beyond its nearer end. For a straight road passing through the node, the two
            // roads' vectors are therefore opposite.
            if (distToStart < distToEnd)
                tangent = -roadCurve.TangentAt(roadCurve.Domain.Min);
            else
                tangent = roadCurve.TangentAt(roadCurve.Domain.Max);

            // Flattening to XY makes the comparison planar. A purely vertical tangent becomes
            // zero, stays zero after Unitize, and then never tests as collinear.
            tangent.Z = 0;
            tangent.Unitize();

            return tangent;
        }

        /// <summary>
        /// Checks if two road tangent vectors are roughly collinear
        /// (within tolerance, e.g., 25° deviation from straight line).
        /// </summary>
        private static bool AreRoadsCollinear(Vector3d tangentA, Vector3d tangentB, double angleThresholdDeg = 25.0)
        {
            // Dot product → angle. Both should point AWAY from the shared node (outgoing).
            double dot = tangentA * tangentB;

            // cos(180 - angleThreshold) = -cos(angleThreshold)
            double minCos = -Math.Cos(RhinoMath.ToRadians(angleThresholdDeg));
            // With the 25° default, minCos is about −0.906, so two roads count as collinear when
            // their vectors are at least 155° apart. For example, 170° gives about −0.985 and
            // returns true, while 90° gives 0 and returns false.
            return dot <= minCos;
        }
    }
}
