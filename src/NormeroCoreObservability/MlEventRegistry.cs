/*
 * Holds a fixed, in-code table that maps ML event names to the schema each event must carry: its
 * component, the input and output keys it requires, and optional context and quality keys. The
 * table is built once, when the static class is first used, and none of the members below alter
 * it. TryGet finds a schema by exact ordinal match on the event name, and KnownEventNames exposes
 * the table's keys for enumeration. On a miss, TryGet returns false and leaves schema as null
 * despite its non-nullable type. MlEventSchema is the record stored as each value; its two
 * optional lists default to null when not given.
 */
namespace Normero.Core.Observability;

/// <summary>Schema declaration for one ML event.</summary>
public sealed record MlEventSchema(
    string Component,
    IReadOnlyList<string> RequiredInputs,
    IReadOnlyList<string> RequiredOutputs,
    IReadOnlyList<string>? OptionalContext = null,
    IReadOnlyList<string>? OptionalQuality = null);

/// <summary>
/// Canonical registry of ML event names + their input/output/quality schema.
/// A downstream training dataset reads
/// <c>(module, version, inputs_hash, outputs_hash, quality_metrics)</c>
/// straight from the matching <see cref="MlEventSchema"/>.
/// </summary>
public static class MlEventRegistry
{
    /// <summary>
    /// StringComparer.Ordinal makes names case-sensitive, so "Wind.Sim.Completed" would not match
    /// "wind.sim.completed". The [key] = entries use the indexer setter, so a repeated name would
    /// silently replace the earlier schema instead of throwing. Every entry here supplies both
    /// optional lists.
    /// </summary>
    private static readonly Dictionary<string, MlEventSchema> _schemas = new(StringComparer.Ordinal)
    {
        ["typology.feasibility.accepted"] = new MlEventSchema(
            Component: "smartplots.typology",
            RequiredInputs:  new[] { "plot_area_m2", "far_max", "height_cap_m", "setback_n_m", "setback_s_m", "orientation_deg" },
            RequiredOutputs: new[] { "chosen_typology_id", "score", "pareto_rank" },
            OptionalContext: new[] { "climate_zone", "city_id" },
            OptionalQuality: new[] { "runtime_ms" }),

        ["smartplots.optimize.result"] = new MlEventSchema(
            Component: "smartplots.optimize",
            RequiredInputs:  new[] { "target_metrics", "weights", "generations" },
            RequiredOutputs: new[] { "pareto_front_size", "runtime_ms", "seed" },
            OptionalContext: new[] { "climate_zone", "city_id" },
            OptionalQuality: new[] { "convergence_gen", "hypervolume" }),

        ["sunstudy.run.completed"] = new MlEventSchema(
            Component: "sunstudy",
            RequiredInputs:  new[] { "timeframe", "latitude", "grid_resolution_m", "mesh_count" },
            RequiredOutputs: new[] { "hours_sunlight_avg", "hours_sunlight_min", "hours_sunlight_max" },
            OptionalContext: new[] { "gpu_device", "climate_zone" },
            OptionalQuality: new[] { "runtime_ms", "gpu_scene_upload_ms" }),

        ["viewstudy.run.completed"] = new MlEventSchema(
            Component: "viewstudy",
            RequiredInputs:  new[] { "viewer_count", "target_mesh_count", "fov_deg", "quality" },
            RequiredOutputs: new[] { "visibility_avg", "visibility_p50", "visibility_p95" },
            OptionalContext: new[] { "gpu_device" },
            OptionalQuality: new[] { "runtime_ms" }),

        ["wind.sim.completed"] = new MlEventSchema(
            Component: "wind.simulation",
            RequiredInputs:  new[] { "wind_rose_sectors", "domain_bbox_m", "cell_size_m", "epw_station", "steps" },
            RequiredOutputs: new[] { "converged", "glups_avg", "peak_velocity_ms" },
            OptionalContext: new[] { "gpu_device", "climate_zone" },
            OptionalQuality: new[] { "runtime_ms", "convergence_step" }),

        ["area.calculation.completed"] = new MlEventSchema(
            Component: "area",
            RequiredInputs:  new[] { "level_ref_count", "slab_ref_count", "rule_count" },
            RequiredOutputs: new[] { "row_count", "total_gfa_m2" },
            OptionalContext: new[] { "city_id" },
            OptionalQuality: new[] { "runtime_ms" }),
    };

    /// <summary>Lookup the registered schema for an ML event name (exact, case-sensitive).</summary>
    public static bool TryGet(string eventName, out MlEventSchema schema) =>
        _schemas.TryGetValue(eventName, out schema!);

    /// <summary>Read-only enumeration of every registered event name.</summary>
    public static IReadOnlyCollection<string> KnownEventNames => _schemas.Keys;
}
