using System;
using System.Globalization;
using Normero.Core.Infrastructure.Services;
using Rhino.DocObjects;

namespace Normero.Features.SunStudy.Services
{
    /// <summary>
    /// Read/write helpers for the per-surface analysis metrics we persist as Rhino UserStrings on each
    /// analysed <see cref="RhinoObject"/>. These UserStrings ride along with the object through File >
    /// Save/Open, so downstream consumers — InfoBox widget, Export report — can read
    /// the metrics without re-running the analysis handler.
    /// </summary>
    public static class SurfaceSunMetrics
    {
        /// <summary>Current schema version — bump when the key set changes so readers can handle old docs.</summary>
        public const int CurrentSchemaVersion = 1;

        public const string MaxHoursKey = "mirono.sun.max_hours";
        public const string En17037TierKey = "mirono.sun.en17037_tier";
        public const string ReferenceDayKey = "mirono.sun.reference_day_iso";
        public const string SchemaVersionKey = "mirono.sun.schema_version";

        /// <summary>
        /// Writes per-surface metrics onto the analysed <see cref="RhinoObject"/>. Values are stored as
        /// invariant-culture strings so they round-trip through any locale. File retains these across
        /// save/reload, so the InfoBox and Export can read after the session that analysed it has closed.
        /// </summary>
        public static void WritePerSurfaceMetrics(
            RhinoObject surface,
            float maxHours,
            string en17037Tier,
            DateTime referenceDay)
        {
            if (surface?.Attributes == null) return;

            try
            {
                surface.Attributes.SetUserString(MaxHoursKey,
                    maxHours.ToString("0.000", CultureInfo.InvariantCulture));
                // A null tier is stored as "NonCompliant", matching the default used on read.
                surface.Attributes.SetUserString(En17037TierKey, en17037Tier ?? "NonCompliant");
                surface.Attributes.SetUserString(ReferenceDayKey,
                    referenceDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                surface.Attributes.SetUserString(SchemaVersionKey,
                    CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture));

                // Commit so the attribute change is stored on the document object.
                surface.CommitChanges();
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn(
                    $"[SurfaceSunMetrics] Failed to write metrics for object {surface.Id}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the metrics back off a surface. Returns <c>null</c> when the surface carries no
        /// Normero analysis data (either never analysed or attributes stripped). Partial reads are
        /// tolerated — missing or invalid values fall back to safe defaults (Max Hours = 0, Tier = NonCompliant).
        /// </summary>
        public static SurfaceSunMetricsSummary ReadPerSurfaceMetrics(RhinoObject surface)
        {
            if (surface?.Attributes == null) return null;

            var rawMax = surface.Attributes.GetUserString(MaxHoursKey);
            // The max-hours key alone decides whether metrics exist. When it is missing the result
            // is null, even if the other keys are present.
            if (string.IsNullOrEmpty(rawMax)) return null;

            float maxHours;
            if (!float.TryParse(rawMax, NumberStyles.Float, CultureInfo.InvariantCulture, out maxHours))
            {
                PanelLogger.LogWarn(
                    $"[SurfaceSunMetrics] Invalid max_hours on {surface.Id}: '{rawMax}'");
                // Text that is present but unparsable yields 0 rather than null, so the caller
                // still receives a summary.
                maxHours = 0f;
            }

            var tier = surface.Attributes.GetUserString(En17037TierKey) ?? "NonCompliant";

            var rawDay = surface.Attributes.GetUserString(ReferenceDayKey);
            // A missing or unparsable day falls back to the current UTC time, so ReferenceDay on
            // its own cannot tell a stored day from a fallback.
            DateTime refDay = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(rawDay)
                && DateTime.TryParse(rawDay, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                refDay = parsed;
            }

            // A missing or unparsable version is read as 0, below CurrentSchemaVersion.
            int version = 0;
            var rawVer = surface.Attributes.GetUserString(SchemaVersionKey);
            if (!string.IsNullOrEmpty(rawVer))
            {
                int.TryParse(rawVer, NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
            }

            return new SurfaceSunMetricsSummary
            {
                MaxHours = maxHours,
                En17037Tier = tier,
                ReferenceDay = refDay,
                SchemaVersion = version,
            };
        }

        /// <summary>
        /// Removes previously written per-surface metrics. Useful when a user explicitly clears the
        /// heatmap visualisation and expects the cached numbers to go away with them. No-op when nothing
        /// was written.
        /// </summary>
        public static void ClearPerSurfaceMetrics(RhinoObject surface)
        {
            if (surface?.Attributes == null) return;

            try
            {
                bool dirty = false;
                foreach (var key in new[] { MaxHoursKey, En17037TierKey, ReferenceDayKey, SchemaVersionKey })
                {
                    // Only keys that hold a value are removed. When none do, nothing is committed,
                    // so calling this on a clean object leaves the document untouched.
                    if (!string.IsNullOrEmpty(surface.Attributes.GetUserString(key)))
                    {
                        // Setting a null value removes the key from the attributes.
                        surface.Attributes.SetUserString(key, null);
                        dirty = true;
                    }
                }

                if (dirty) surface.CommitChanges();
            }
            catch (Exception ex)
            {
                PanelLogger.LogWarn(
                    $"[SurfaceSunMetrics] Failed to clear metrics for {surface.Id}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Lightweight summary of a surface's persisted analysis metrics — exposed to any consumer
    /// (InfoBox widget, Export) that needs the raw numbers without running the analysis.
    /// </summary>
    public class SurfaceSunMetricsSummary
    {
        public float MaxHours { get; set; }
        public string En17037Tier { get; set; } = "NonCompliant";
        public DateTime ReferenceDay { get; set; }
        public int SchemaVersion { get; set; }
    }
}
