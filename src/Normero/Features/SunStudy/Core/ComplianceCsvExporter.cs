using System;
using System.Globalization;
using System.Text;
using Normero.Features.SunStudy.Core;

namespace Normero.Features.SunStudy.Core;

/// <summary>
/// Per-point EN 17037 exposure + (when available) daylight-provision CSV export,
/// designed to be dropped straight into a compliance report.
///
/// <para>Layout: a metadata header (analysis lat / lon / timestamp / reference day),
/// then one row per grid point. When the snapshot has no illuminance
/// curves cached, the daylight columns are emitted empty so the file shape
/// stays stable.</para>
///
/// <para>Schema versioning: the constant <see cref="SchemaVersion"/> is bumped
/// any time the column header changes.</para>
/// </summary>
public static class ComplianceCsvExporter
{
    /// <summary>
    /// CSV schema version. Bump when the column header changes in a
    /// backwards-incompatible way (added/removed/reordered columns).
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>
    /// Column header for the per-point compliance block.
    /// </summary>
    public const string HeaderRow =
        "surface_id,surface_name,grid_u,grid_v,position_x,position_y,position_z," +
        "sunlight_hours,en17037_tier,illuminance_median_lux," +
        "frac_daylight_hours_above_300lx,meets_daylight_provision";

    /// <summary>
    /// Build the full CSV text for a snapshot. Every grid point in every surface
    /// becomes one row. Daylight columns are blank when the surface's
    /// illuminance curves are missing from the in-memory cache.
    /// </summary>
    public static string BuildCsv(AnalysisSnapshot snapshot)
    {
        // Initial capacity only; the builder grows as rows are added.
        var sb = new StringBuilder(4096);
        var invariant = CultureInfo.InvariantCulture;

        // A null snapshot still yields a valid file with header, metadata and zero rows, with the
        // current time and coordinates 0,0 filled in.
        DateTime capturedAt = snapshot?.CapturedAt ?? DateTime.UtcNow;
        double lat = snapshot?.Config?.Latitude ?? 0;
        double lon = snapshot?.Config?.Longitude ?? 0;
        // The reference day comes from the compliance class, not the snapshot, so every export
        // shows the same day.
        DateTime referenceDay = En17037Compliance.ReferenceDayMonthDay;

        // Metadata header — lines starting with '#' are comments
        // for any pipeline that strips them.
        sb.Append("# Normero EN 17037 compliance export\r\n");
        // Invariant culture keeps '.' as the decimal separator, which keeps it from clashing with
        // the comma delimiter in locales that use a decimal comma.
        sb.Append("# schema_version=").Append(SchemaVersion.ToString(invariant)).Append("\r\n");
        sb.Append("# analysis_timestamp_utc=").Append(capturedAt.ToString("yyyy-MM-ddTHH:mm:ssZ", invariant)).Append("\r\n");
        sb.Append("# latitude=").Append(lat.ToString("F6", invariant)).Append("\r\n");
        sb.Append("# longitude=").Append(lon.ToString("F6", invariant)).Append("\r\n");
        sb.Append("# reference_day=").Append(referenceDay.ToString("yyyy-MM-dd", invariant)).Append("\r\n");
        sb.Append("# sky_source=").Append(DetectSkySource(snapshot)).Append("\r\n");
        sb.Append("# notes=strict CSV consumers should strip lines starting with '#'\r\n");

        // Header row
        sb.Append(HeaderRow).Append("\r\n");

        // The header is already written, so an empty export still has the stable column layout.
        if (snapshot == null || snapshot.Surfaces.Count == 0)
        {
            return sb.ToString();
        }

        foreach (var kvp in snapshot.Surfaces)
        {
            Guid surfaceId = kvp.Key;
            SurfaceSnapshotData s = kvp.Value;
            // Surfaces without grid points produce no rows.
            if (s.GridPoints == null || s.GridPoints.Count == 0) continue;

            // Cache lookup for illuminance — outside the per-point loop so we
            // compute the (median, fraction) derived columns once per surface.
            float[]? perPointMedian = null;
            float[]? perPointFraction = null;
            // Both derived columns are computed only when the cached curve has at least one point;
            // otherwise they stay null and the daylight cells are left blank.
            if (IlluminanceCache.Instance.TryGet(surfaceId, out var illum)
                && illum.PerPointPerHour != null
                && illum.PerPointPerHour.GetLength(0) > 0)
            {
                perPointMedian = HourlyIlluminance.PerPointMedianDaylightLux(in illum);
                // 300 lx is the threshold named in the frac_daylight_hours_above_300lx column
                // header.
                perPointFraction = HourlyIlluminance.FractionOfDaylightHoursAbove(in illum, 300f);
            }

            // Resolve the (grid_u, grid_v) coordinates. When GridU/GridV do not
            // describe the point count, fall back to the linear index.
            int gridU = s.GridU > 0 ? s.GridU : 0;
            int gridV = s.GridV > 0 ? s.GridV : 0;
            // Grid coordinates are used only when U times V equals the point count, e.g. 10 by 10
            // for 100 points; otherwise gu is the linear index and gv is 0.
            bool haveGrid = gridU > 0 && gridV > 0 && (gridU * gridV == s.GridPoints.Count);

            // Escaped once per surface, since every row of the surface repeats the name.
            string safeName = CsvEscape(s.ObjectName ?? string.Empty);
            string surfaceIdStr = surfaceId.ToString("D");
            int n = s.GridPoints.Count;

            for (int i = 0; i < n; i++)
            {
                var point = s.GridPoints[i];
                // A missing or short Values array writes 0 hours, which still produces a tier.
                float sunlight = (s.Values != null && i < s.Values.Length) ? s.Values[i] : 0f;
                En17037Level tier = En17037Compliance.ClassifySunlightExposure(sunlight);

                int gu, gv;
                if (haveGrid)
                {
                    // Row-major layout: with gridU 10, index 23 maps to gu 3 and gv 2.
                    gu = i % gridU;
                    gv = i / gridU;
                }
                else
                {
                    gu = i;
                    gv = 0;
                }

                sb.Append(surfaceIdStr).Append(',');
                sb.Append(safeName).Append(',');
                sb.Append(gu.ToString(invariant)).Append(',');
                sb.Append(gv.ToString(invariant)).Append(',');
                sb.Append(point.Position.X.ToString("F6", invariant)).Append(',');
                sb.Append(point.Position.Y.ToString("F6", invariant)).Append(',');
                sb.Append(point.Position.Z.ToString("F6", invariant)).Append(',');
                sb.Append(sunlight.ToString("F3", invariant)).Append(',');
                sb.Append(tier.ToString()).Append(',');

                // The comma is always written, so a blank cell keeps the column count fixed.
                if (perPointMedian != null && i < perPointMedian.Length)
                    sb.Append(perPointMedian[i].ToString("F2", invariant));
                sb.Append(',');

                float fraction = 0f;
                bool haveFraction = false;
                if (perPointFraction != null && i < perPointFraction.Length)
                {
                    fraction = perPointFraction[i];
                    haveFraction = true;
                    sb.Append(fraction.ToString("F4", invariant));
                }
                sb.Append(',');

                if (haveFraction)
                {
                    // A point passes at a fraction of 0.50 or more; the pass column stays blank
                    // whenever the fraction is unknown.
                    bool passes = fraction >= 0.50f;
                    sb.Append(passes ? "true" : "false");
                }

                // CRLF line endings, as RFC 4180 expects.
                sb.Append("\r\n");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Detect the sky source across the snapshot's cached illuminance entries:
    /// "none" when nothing is cached, "mixed" when EPW and synthetic entries
    /// both appear, otherwise "epw" or "synthetic".
    /// </summary>
    private static string DetectSkySource(AnalysisSnapshot? snapshot)
    {
        // "none" means no cached illuminance curve with points exists for any surface.
        if (snapshot == null || snapshot.Surfaces.Count == 0) return "none";

        bool sawEpw = false;
        bool sawSynthetic = false;
        int populated = 0;
        foreach (var kvp in snapshot.Surfaces)
        {
            if (!IlluminanceCache.Instance.TryGet(kvp.Key, out var illum)) continue;
            // Entries with empty curves are skipped so they do not affect the detected source.
            if (illum.PerPointPerHour == null || illum.PerPointPerHour.GetLength(0) == 0) continue;
            populated++;
            // Any source other than EPW counts as synthetic.
            if (illum.SkySource == HourlyIlluminance.SkySource.EPW) sawEpw = true;
            else sawSynthetic = true;
        }

        if (populated == 0) return "none";
        if (sawEpw && sawSynthetic) return "mixed";
        if (!sawEpw) return "synthetic";
        return "epw";
    }

    /// <summary>
    /// RFC-4180-style escaping: wrap the field in double-quotes if it contains a
    /// comma, quote, CR, or LF, and double any embedded quotes.
    /// </summary>
    internal static string CsvEscape(string value)
    {
        // Null and empty both become an empty field.
        if (string.IsNullOrEmpty(value)) return string.Empty;
        bool needsQuoting = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Only these four characters force quoting; other characters pass through unchanged.
            if (c == ',' || c == '"' || c == '\r' || c == '\n')
            {
                needsQuoting = true;
                break;
            }
        }
        // The common case returns the input string without copying.
        if (!needsQuoting) return value;

        var sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Embedded quotes are doubled, e.g. a"b becomes "a""b".
            if (c == '"') sb.Append('"').Append('"');
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }
}
