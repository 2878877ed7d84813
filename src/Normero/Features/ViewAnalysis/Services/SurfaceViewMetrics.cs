using System;
using Rhino.DocObjects;

namespace Normero.Features.ViewAnalysis.Services
{
  /// <summary>
  /// Per-surface summary metrics for View Exposure, persisted onto the
  /// observer object's Attributes user strings. Lets downstream consumers
  /// read max/avg view exposure off a surface without re-running the whole
  /// analysis. All write methods are best-effort -- a UI call must never
  /// crash the host because of a metrics write issue.
  /// </summary>
  public static class SurfaceViewMetrics
  {
    /// <summary>Schema version written alongside the metrics.</summary>
    public const int CurrentSchemaVersion = 1;

    // UserString keys (mirono.view.*).
    public const string MaxVisibilityPctKey = "mirono.view.max_visibility_pct";
    /// <summary>
    /// These keys are read back by ReadPerSurfaceMetrics and removed by ClearPerSurfaceMetrics.
    /// Renaming one leaves the values already stamped on objects unreadable.
    /// </summary>
    public const string AvgVisibilityPctKey = "mirono.view.avg_visibility_pct";
    public const string VisibleTargetsKey = "mirono.view.visible_targets";
    public const string AnalysisDateKey = "mirono.view.analysis_date_iso";
    public const string SchemaVersionKey = "mirono.view.schema_version";

    /// <summary>
    /// Writes the 5 mirono.view.* UserStrings onto the given object.
    /// Best-effort -- logs and swallows on failure.
    /// </summary>
    /// <param name="surface">Target object.</param>
    /// <param name="maxPct">Max per-surface visibility.</param>
    /// <param name="avgPct">Mean per-surface visibility.</param>
    /// <param name="visibleTargets">Visible target count for this observer.</param>
    /// <param name="analysisDate">Analysis date (stored as ISO 8601 round-trip).</param>
    public static void WritePerSurfaceMetrics(
      RhinoObject surface,
      float maxPct,
      float avgPct,
      int visibleTargets,
      DateTime analysisDate)
    {
      // Returns silently when there is no object or no attributes. It cannot reach the catch
      // block, which uses surface.Id.
      if (surface?.Attributes == null)
        return;

      try
      {
        // Invariant culture with three decimals keeps the stored text the same on every system
        // locale. For example, 0.7 is stored as "0.700", never "0,700".
        surface.Attributes.SetUserString(
          MaxVisibilityPctKey,
          maxPct.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        surface.Attributes.SetUserString(
          AvgVisibilityPctKey,
          avgPct.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
        surface.Attributes.SetUserString(
          VisibleTargetsKey,
          visibleTargets.ToString(System.Globalization.CultureInfo.InvariantCulture));
        surface.Attributes.SetUserString(
          AnalysisDateKey,
          (analysisDate.Kind == DateTimeKind.Utc ? analysisDate : analysisDate.ToUniversalTime())
            .ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        surface.Attributes.SetUserString(
          SchemaVersionKey,
          CurrentSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The user strings are set on the object's Attributes and then saved to the object by
        // CommitChanges.
        surface.CommitChanges();
      }
      catch (Exception ex)
      {
        Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
          $"[SurfaceViewMetrics] Failed to write metrics for object {surface.Id}: {ex.Message}");
      }
    }

    /// <summary>
    /// Reads back the 5 mirono.view.* UserStrings from an object. Returns null
    /// if MaxVisibilityPct missing (object was never stamped). AnalysisDate
    /// falls back to the current UTC time when missing or unparsable.
    /// </summary>
    public static SurfaceViewMetricsSummary ReadPerSurfaceMetrics(RhinoObject surface)
    {
      if (surface?.Attributes == null)
        return null;

      var maxStr = surface.Attributes.GetUserString(MaxVisibilityPctKey);
      // The maximum value decides whether an object counts as stamped. An object that has only the
      // other keys reads back as null.
      if (string.IsNullOrEmpty(maxStr))
        return null;

      if (!float.TryParse(maxStr, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var maxPct))
      {
        Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
          $"[SurfaceViewMetrics] Invalid max_visibility_pct on {surface.Id}: '{maxStr}'");
        // Text that is present but does not parse still produces a summary, with the maximum set
        // to 0 and a warning logged.
        maxPct = 0f;
      }

      var avgPct = 0f;
      var avgStr = surface.Attributes.GetUserString(AvgVisibilityPctKey);
      if (!string.IsNullOrEmpty(avgStr))
        float.TryParse(avgStr, System.Globalization.NumberStyles.Float,
          System.Globalization.CultureInfo.InvariantCulture, out avgPct);

      var visibleTargets = 0;
      var vtStr = surface.Attributes.GetUserString(VisibleTargetsKey);
      if (!string.IsNullOrEmpty(vtStr))
        int.TryParse(vtStr, System.Globalization.NumberStyles.Integer,
          System.Globalization.CultureInfo.InvariantCulture, out visibleTargets);

      // A missing or bad date reads back as the current UTC time, so it cannot be told apart from
      // a fresh analysis.
      var analysisDate = DateTime.UtcNow;
      var dateStr = surface.Attributes.GetUserString(AnalysisDateKey);
      if (!string.IsNullOrEmpty(dateStr) &&
          DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsedDate))
      {
        analysisDate = parsedDate;
      }

      // 0 means no version was stored, because CurrentSchemaVersion starts at 1.
      var schemaVersion = 0;
      var svStr = surface.Attributes.GetUserString(SchemaVersionKey);
      if (!string.IsNullOrEmpty(svStr))
        int.TryParse(svStr, System.Globalization.NumberStyles.Integer,
          System.Globalization.CultureInfo.InvariantCulture, out schemaVersion);

      return new SurfaceViewMetricsSummary
      {
        MaxVisibilityPct = maxPct,
        AvgVisibilityPct = avgPct,
        VisibleTargets = visibleTargets,
        AnalysisDate = analysisDate,
        SchemaVersion = schemaVersion
      };
    }

    /// <summary>
    /// Clears all 5 mirono.view.* UserStrings from the given object (set to null).
    /// Safe to call on un-stamped objects. Best-effort -- never throws.
    /// </summary>
    public static void ClearPerSurfaceMetrics(RhinoObject surface)
    {
      if (surface?.Attributes == null)
        return;

      try
      {
        var removed = false;
        var keys = new[]
        {
          MaxVisibilityPctKey,
          AvgVisibilityPctKey,
          VisibleTargetsKey,
          AnalysisDateKey,
          SchemaVersionKey
        };
        foreach (var key in keys)
        {
          // CommitChanges runs only when at least one key was actually present, so clearing an
          // object that was never stamped does not change it.
          if (!string.IsNullOrEmpty(surface.Attributes.GetUserString(key)))
          {
            surface.Attributes.SetUserString(key, null);
            removed = true;
          }
        }
        if (removed)
          surface.CommitChanges();
      }
      catch (Exception ex)
      {
        Normero.Core.Infrastructure.Services.PanelLogger.LogWarn(
          $"[SurfaceViewMetrics] Failed to clear metrics for {surface.Id}: {ex.Message}");
      }
    }
  }

  /// <summary>
  /// Parsed per-surface view summary, as read back from object UserStrings.
  /// </summary>
  public class SurfaceViewMetricsSummary
  {
    public float MaxVisibilityPct { get; set; }
    public float AvgVisibilityPct { get; set; }
    public int VisibleTargets { get; set; }
    public DateTime AnalysisDate { get; set; }
    public int SchemaVersion { get; set; }
  }
}
