using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Features.ViewAnalysis.Core;
using Normero.Features.ViewAnalysis.Services;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.ViewAnalysis.Storage
{
  // Manages persistent configuration and state for View Study analysis panel.
  // Singleton data store that the panel saves/restores form values from.
  public class ViewStudyStateManager
  {
    /// <summary>
    /// Created lazily on first access to Instance; the same object also serves as the lock for
    /// every state read and write below, so all members share one monitor.
    /// </summary>
    private static ViewStudyStateManager _instance;
    private static readonly object _lock = new object();

    public static ViewStudyStateManager Instance
    {
      get
      {
        if (_instance == null)
        {
          lock (_lock)
          {
            // Second null check inside the lock stops two threads that both saw null from each
            // building their own instance.
            if (_instance == null)
              _instance = new ViewStudyStateManager();
          }
        }
        return _instance;
      }
    }

    // Analysis config saved from the analysis panel
    private ViewStudyConfig _savedConfig;

    // Live mode state
    private bool _isLiveMode = false;
    private List<Guid> _observerIds = new List<Guid>();
    private List<Guid> _targetIds = new List<Guid>();
    private List<Guid> _obstacleIds = new List<Guid>();
    private float _invalidationRadius = 200f;
    private bool _useFaceColoring = false;
    private bool _showEdges = true;
    private float _edgeThickness = 1.0f;
    private string _edgeColor = "#80808080";
    private List<string> _observerGroupNames = new List<string>();
    private List<string> _targetGroupNames = new List<string>();
    private List<string> _obstacleGroupNames = new List<string>();

    // Last analysis results (cached for visualization updates without re-analysis)
    private List<ViewStudyResult> _lastResults = new List<ViewStudyResult>();
    private DateTime? _lastAnalysisTime;

    /// <summary>
    /// Private so the only way in is Instance. The defaults here are what GetConfig returns until
    /// the panel saves or a document rehydrates.
    /// </summary>
    private ViewStudyStateManager()
    {
      // Initialize with defaults
      _savedConfig = new ViewStudyConfig
      {
        AnalysisType = "visibility",
        ObserverHeight = 1.6f,
        ObserverType = "pedestrian",
        ObserverSamplesPerSurface = 100,
        TargetSamplesPerSurface = 100,
        TargetSpacing = 5.0,
        MaxRayDistance = 10000f,
        RayOffset = 0.001f,
        ThresholdMode = "any",
        ThresholdValue = 0f,
        UseMegaBatching = true
      };

      PanelLogger.LogInfo("ViewStudyStateManager: Initialized with default config");
    }

    /// <summary>
    /// Get saved analysis configuration.
    /// </summary>
    public ViewStudyConfig GetConfig()
    {
      // Callers get a fresh copy every time, so editing it changes nothing until SaveConfig is
      // called.
      lock (_lock)
      {
        if (_savedConfig == null)
          return new ViewStudyConfig();

        // Return a copy to prevent external modifications
        return new ViewStudyConfig
        {
          AnalysisType = _savedConfig.AnalysisType,
          ObserverHeight = _savedConfig.ObserverHeight,
          ObserverType = _savedConfig.ObserverType,
          ObserverSamplesPerSurface = _savedConfig.ObserverSamplesPerSurface,
          TargetSamplesPerSurface = _savedConfig.TargetSamplesPerSurface,
          TargetSpacing = _savedConfig.TargetSpacing,
          MaxRayDistance = _savedConfig.MaxRayDistance,
          RayOffset = _savedConfig.RayOffset,
          ThresholdMode = _savedConfig.ThresholdMode,
          ThresholdValue = _savedConfig.ThresholdValue,
          MinVisibility = _savedConfig.MinVisibility,
          MaxVisibility = _savedConfig.MaxVisibility,
          UseMegaBatching = _savedConfig.UseMegaBatching,
          CptedLowerHeight = _savedConfig.CptedLowerHeight,
          UseWeightedExposure = _savedConfig.UseWeightedExposure
        };
      }
    }

    /// <summary>
    /// Save analysis configuration from panel.
    /// </summary>
    public void SaveConfig(ViewStudyConfig config)
    {
      // A null config is logged and dropped, so the previously saved config stays as it was.
      if (config == null)
      {
        PanelLogger.LogWarn("ViewStudyStateManager: Attempted to save null config");
        return;
      }

      lock (_lock)
      {
        // Stores a copy rather than the caller's object, so later edits to the panel's instance do
        // not leak in. The field list matches GetConfig and LoadFromDoc.
        _savedConfig = new ViewStudyConfig
        {
          AnalysisType = config.AnalysisType,
          ObserverHeight = config.ObserverHeight,
          ObserverType = config.ObserverType,
          ObserverSamplesPerSurface = config.ObserverSamplesPerSurface,
          TargetSamplesPerSurface = config.TargetSamplesPerSurface,
          TargetSpacing = config.TargetSpacing,
          MaxRayDistance = config.MaxRayDistance,
          RayOffset = config.RayOffset,
          ThresholdMode = config.ThresholdMode,
          ThresholdValue = config.ThresholdValue,
          MinVisibility = config.MinVisibility,
          MaxVisibility = config.MaxVisibility,
          UseMegaBatching = config.UseMegaBatching,
          CptedLowerHeight = config.CptedLowerHeight,
          UseWeightedExposure = config.UseWeightedExposure
        };

        PanelLogger.LogInfo($"ViewStudyStateManager: Config saved (Type: {config.AnalysisType}, Observer: {config.ObserverType})");
      }
    }

    /// <summary>
    /// Check if live mode is currently active.
    /// </summary>
    public bool IsLiveMode()
    {
      lock (_lock)
      {
        return _isLiveMode;
      }
    }

    /// <summary>
    /// Save live mode state when entering/exiting Live Mode.
    /// </summary>
    public void SaveLiveModeState(
        bool isLiveMode,
        List<Guid> observerIds,
        List<Guid> targetIds,
        List<Guid> obstacleIds,
        float invalidationRadius,
        bool useFaceColoring,
        bool showEdges,
        float edgeThickness,
        string edgeColor,
        IEnumerable<string> observerGroupNames = null,
        IEnumerable<string> targetGroupNames = null,
        IEnumerable<string> obstacleGroupNames = null)
    {
      lock (_lock)
      {
        _isLiveMode = isLiveMode;
        // The lists are copied so the caller can keep changing its own selections. A null id list
        // throws here, before any later field is assigned.
        _observerIds = new List<Guid>(observerIds);
        _targetIds = new List<Guid>(targetIds);
        _obstacleIds = new List<Guid>(obstacleIds);
        _invalidationRadius = invalidationRadius;
        _useFaceColoring = useFaceColoring;
        _showEdges = showEdges;
        _edgeThickness = edgeThickness;
        _edgeColor = edgeColor;
        // Keep the original group-name strings so re-entering live mode restores them.
        if (observerGroupNames != null) _observerGroupNames = observerGroupNames.ToList();
        // A null group list leaves the earlier names in place, while an empty list replaces them.
        // ClearLiveModeState is what empties them.
        if (targetGroupNames != null) _targetGroupNames = targetGroupNames.ToList();
        if (obstacleGroupNames != null) _obstacleGroupNames = obstacleGroupNames.ToList();

        // The counts come from the caller's lists, which match the stored copies because those
        // copies were made above under the same lock.
        PanelLogger.LogInfo($"ViewStudyStateManager: Live mode state saved (Active: {isLiveMode}, Observers: {observerIds.Count}, Targets: {targetIds.Count}, groups: obs={_observerGroupNames.Count} tgt={_targetGroupNames.Count} obst={_obstacleGroupNames.Count})");
      }
    }

    /// <summary>
    /// Recorded per-category group-name strings from the last live-mode entry.
    /// Empty list = no group-resolved objects (or unavailable).
    /// </summary>
    public (List<string> Observers, List<string> Targets, List<string> Obstacles) GetLiveModeGroupNames()
    {
      lock (_lock)
      {
        return (
          new List<string>(_observerGroupNames),
          new List<string>(_targetGroupNames),
          new List<string>(_obstacleGroupNames));
      }
    }

    /// <summary>
    /// Get live mode object IDs.
    /// </summary>
    public (List<Guid> Observers, List<Guid> Targets, List<Guid> Obstacles) GetLiveModeObjects()
    {
      // Returns copies, so callers may change the lists without touching the stored selection.
      lock (_lock)
      {
        return (
          new List<Guid>(_observerIds),
          new List<Guid>(_targetIds),
          new List<Guid>(_obstacleIds)
        );
      }
    }

    /// <summary>
    /// Get live mode visualization settings.
    /// </summary>
    public (float InvalidationRadius, bool UseFaceColoring, bool ShowEdges, float EdgeThickness, string EdgeColor) GetVisualizationSettings()
    {
      lock (_lock)
      {
        return (_invalidationRadius, _useFaceColoring, _showEdges, _edgeThickness, _edgeColor);
      }
    }

    /// <summary>
    /// Clear live mode state when exiting Live Mode.
    /// </summary>
    public void ClearLiveModeState()
    {
      lock (_lock)
      {
        // Only the mode flag and the selections are cleared. Radius, colouring and edge settings
        // stay as they are for the next entry into live mode.
        _isLiveMode = false;
        _observerIds.Clear();
        _targetIds.Clear();
        _obstacleIds.Clear();
        _observerGroupNames.Clear();
        _targetGroupNames.Clear();
        _obstacleGroupNames.Clear();
        PanelLogger.LogInfo("ViewStudyStateManager: Live mode state cleared");
      }
    }

    /// <summary>
    /// Save analysis results (for visualization updates).
    /// </summary>
    public void SaveResults(List<ViewStudyResult> results)
    {
      if (results == null)
        return;

      lock (_lock)
      {
        // Arrays are cloned so later changes to the analysis output do not change the cache.
        // VisibilityValues is cloned without a null check, so a result whose VisibilityValues is
        // null throws here. EdgeBoundaryT, CellCentreValid and QualityMetrics are copied by
        // reference.
        _lastResults = results.Select(r => new ViewStudyResult
        {
          ObserverId = r.ObserverId,
          ObserverName = r.ObserverName,
          ObserverPointCount = r.ObserverPointCount,
          TargetResults = new List<TargetVisibility>(r.TargetResults),
          VisibilityValues = (float[])r.VisibilityValues.Clone(),
          GridU = r.GridU,
          GridV = r.GridV,
          AverageVisibility = r.AverageVisibility,
          VisibleTargetCount = r.VisibleTargetCount,
          TotalTargetCount = r.TotalTargetCount,
          TotalRaysCast = r.TotalRaysCast,
          AnalysisDurationMs = r.AnalysisDurationMs,
          ObserverPoints = r.ObserverPoints != null ? (float[])r.ObserverPoints.Clone() : null,
          ObserverNormals = r.ObserverNormals != null ? (float[])r.ObserverNormals.Clone() : null,
          SurfacePoints = r.SurfacePoints != null ? (float[])r.SurfacePoints.Clone() : null,
          ValidMask = r.ValidMask != null ? (bool[])r.ValidMask.Clone() : null,
          EdgeBoundaryT = r.EdgeBoundaryT,
          CellCentreValid = r.CellCentreValid,
          QualityMetrics = r.QualityMetrics
        }).ToList();

        // This is local time, whereas SaveToDoc falls back to UtcNow. WritePerSurfaceMetrics turns
        // non-UTC times into UTC.
        _lastAnalysisTime = DateTime.Now;
        PanelLogger.LogInfo($"ViewStudyStateManager: Cached {results.Count} analysis results");
      }
    }

    /// <summary>
    /// Get cached analysis results.
    /// </summary>
    public (List<ViewStudyResult> Results, DateTime? AnalysisTime) GetCachedResults()
    {
      lock (_lock)
      {
        // Deep-copies each result a second time on the way out, so the panel can recolour or
        // redraw without changing the cache. This has the same null rule for VisibilityValues as
        // SaveResults.
        var results = _lastResults.Select(r => new ViewStudyResult
        {
          ObserverId = r.ObserverId,
          ObserverName = r.ObserverName,
          ObserverPointCount = r.ObserverPointCount,
          TargetResults = new List<TargetVisibility>(r.TargetResults),
          VisibilityValues = (float[])r.VisibilityValues.Clone(),
          GridU = r.GridU,
          GridV = r.GridV,
          AverageVisibility = r.AverageVisibility,
          VisibleTargetCount = r.VisibleTargetCount,
          TotalTargetCount = r.TotalTargetCount,
          TotalRaysCast = r.TotalRaysCast,
          AnalysisDurationMs = r.AnalysisDurationMs,
          ObserverPoints = r.ObserverPoints != null ? (float[])r.ObserverPoints.Clone() : null,
          ObserverNormals = r.ObserverNormals != null ? (float[])r.ObserverNormals.Clone() : null,
          SurfacePoints = r.SurfacePoints != null ? (float[])r.SurfacePoints.Clone() : null,
          ValidMask = r.ValidMask != null ? (bool[])r.ValidMask.Clone() : null,
          EdgeBoundaryT = r.EdgeBoundaryT,
          CellCentreValid = r.CellCentreValid,
          QualityMetrics = r.QualityMetrics
        }).ToList();

        return (results, _lastAnalysisTime);
      }
    }

    /// <summary>
    /// Clear cached analysis results.
    /// </summary>
    public void ClearResults()
    {
      lock (_lock)
      {
        _lastResults.Clear();
        _lastAnalysisTime = null;
        PanelLogger.LogInfo("ViewStudyStateManager: Cached results cleared");
      }
    }

    /// <summary>
    /// Get complete state snapshot for panel display.
    /// </summary>
    public ViewStudyStateSnapshot GetStateSnapshot()
    {
      // GetConfig takes the same lock again. This works because Monitor locks are re-entrant on
      // the same thread.
      lock (_lock)
      {
        return new ViewStudyStateSnapshot
        {
          Config = GetConfig(),
          IsLiveMode = _isLiveMode,
          ObserverCount = _observerIds.Count,
          TargetCount = _targetIds.Count,
          ObstacleCount = _obstacleIds.Count,
          InvalidationRadius = _invalidationRadius,
          UseFaceColoring = _useFaceColoring,
          ShowEdges = _showEdges,
          EdgeThickness = _edgeThickness,
          EdgeColor = _edgeColor,
          CachedResultCount = _lastResults.Count,
          LastAnalysisTime = _lastAnalysisTime
        };
      }
    }

    /// <summary>
    /// Whether there is anything worth persisting -- i.e. the last analysis
    /// actually produced observer results. Caller uses this to decide whether
    /// to write to RhinoDoc UserData or clear that snapshot.
    /// </summary>
    public bool HasPersistableData()
    {
      lock (_lock)
      {
        // An analysis that returned an empty list counts as nothing to persist, the same as no
        // analysis at all.
        return _lastResults.Count > 0;
      }
    }

    /// <summary>
    /// Rehydrate config + cached results from a RhinoDoc's persisted snapshot.
    /// No-op when the doc has no view-analysis snapshot.
    /// </summary>
    public void LoadFromDoc(Rhino.RhinoDoc doc)
    {
      if (doc == null)
        return;

      // The snapshot is read outside the lock so the document read does not block the panel.
      // Warnings are not used.
      var (snapshot, warnings) = ViewStudyPersistence.LoadSnapshots(doc);
      if (snapshot == null)
        return;

      lock (_lock)
      {
        // A snapshot with no config keeps the config already in memory, but the results below are
        // still replaced.
        if (snapshot.Config != null)
        {
          _savedConfig = new ViewStudyConfig
          {
            AnalysisType = snapshot.Config.AnalysisType,
            ObserverHeight = snapshot.Config.ObserverHeight,
            ObserverType = snapshot.Config.ObserverType,
            ObserverSamplesPerSurface = snapshot.Config.ObserverSamplesPerSurface,
            TargetSamplesPerSurface = snapshot.Config.TargetSamplesPerSurface,
            TargetSpacing = snapshot.Config.TargetSpacing,
            MaxRayDistance = snapshot.Config.MaxRayDistance,
            RayOffset = snapshot.Config.RayOffset,
            ThresholdMode = snapshot.Config.ThresholdMode,
            ThresholdValue = snapshot.Config.ThresholdValue,
            MinVisibility = snapshot.Config.MinVisibility,
            MaxVisibility = snapshot.Config.MaxVisibility,
            UseMegaBatching = snapshot.Config.UseMegaBatching,
            CptedLowerHeight = snapshot.Config.CptedLowerHeight,
            UseWeightedExposure = snapshot.Config.UseWeightedExposure
          };
        }

        // Results are taken in whatever order the snapshot dictionary gives, not necessarily the
        // order they were analysed.
        _lastResults = snapshot.Results.Values.ToList();
        _lastAnalysisTime = snapshot.CapturedAt;
      }

      PanelLogger.LogInfo($"ViewStudyStateManager: Rehydrated from doc " +
        $"({snapshot.Results.Count} observers, captured {snapshot.CapturedAt:u})");
    }

    /// <summary>
    /// Persist the current config + cached results to the given RhinoDoc's
    /// UserData so the next save/reopen rehydrates cleanly. Called on
    /// RhinoDoc.BeginSaveDocument. When there is no cached
    /// data the snapshot UserData is cleared instead.
    /// </summary>
    public void SaveToDoc(Rhino.RhinoDoc doc)
    {
      // The early return on an empty cache clears the document's stored snapshot. OnDocumentSaved
      // checks HasPersistableData first, so that path is only reached through other callers.
      if (doc == null)
        return;

      // Snapshot the inner data under the lock, then write to the doc outside
      // it -- the doc write can be heavy and we mustn't hold up settings calls.
      ViewStudyConfig savedConfig;
      List<ViewStudyResult> cachedResults;
      DateTime capturedAt;
      // Cache + visibility-config UserData, but NOT the observer/target/obstacle
      // guid lists -- Live mode stays session-only.
      lock (_lock)
      {
        if (_lastResults.Count == 0)
        {
          ViewStudyPersistence.ClearSnapshots(doc);
          return;
        }
        // The config reference is shared rather than copied. SaveConfig and LoadFromDoc swap in a
        // new object instead of changing it, so the snapshot still sees a consistent config.
        savedConfig = _savedConfig;
        cachedResults = _lastResults.ToList();
        // If results exist without a timestamp, the save time is used as the capture time.
        capturedAt = _lastAnalysisTime ?? DateTime.UtcNow;
      }

      var snapshot = new ViewAnalysisSnapshot
      {
        CapturedAt = capturedAt,
        Config = savedConfig
      };

      foreach (var result in cachedResults)
      {
        // Results whose ObserverId is not a GUID are dropped from the snapshot without a message.
        // A repeated id keeps the last result.
        if (Guid.TryParse(result.ObserverId, out var observerId))
          snapshot.Results[observerId] = result;
      }

      // Only the current slot is written here; the stored baseline slot is kept as it is.
      ViewStudyPersistence.SaveSnapshots(doc, snapshot, ViewStudyPersistence.LoadSnapshots(doc).Baseline);
      // Stamping runs after the snapshot is written, so a stamping failure cannot stop the
      // snapshot being saved.
      StampPerSurfaceMetrics(doc, snapshot);
    }

    /// <summary>
    /// Best-effort per-surface summary stamp onto each observer object -- makes
    /// max/avg view exposure readable without re-running the sweep. Skips
    /// observers whose object is gone; never throws.
    /// </summary>
    private static void StampPerSurfaceMetrics(Rhino.RhinoDoc doc, ViewAnalysisSnapshot snapshot)
    {
      try
      {
        var stamped = 0;
        foreach (var kvp in snapshot.Results)
        {
          var observerId = kvp.Key;
          var result = kvp.Value;
          // An observer deleted since the analysis is not found, so it is skipped rather than
          // treated as an error.
          var obj = doc.Objects.FindId(observerId);
          if (obj == null)
            continue;

          // Starting at 0 means an empty or all-negative value array is stamped as 0. For example,
          // values {0.2, 0.7, 0.4} give a maximum of 0.7.
          var maxVisibility = 0f;
          if (result.VisibilityValues != null && result.VisibilityValues.Length > 0)
          {
            for (int i = 0; i < result.VisibilityValues.Length; i++)
            {
              var v = result.VisibilityValues[i];
              if (v > maxVisibility)
                maxVisibility = v;
            }
          }

          SurfaceViewMetrics.WritePerSurfaceMetrics(
            obj,
            maxVisibility,
            result.AverageVisibility,
            result.VisibleTargetCount,
            snapshot.CapturedAt);
          stamped++;
        }

        if (stamped > 0)
          PanelLogger.LogInfo($"ViewStudyStateManager: Stamped per-surface view metrics on {stamped} objects");
      }
      catch (Exception ex)
      {
        PanelLogger.LogWarn($"ViewStudyStateManager: StampPerSurfaceMetrics failed: {ex.Message}");
      }
    }

    /// <summary>
    /// Clear all state (reset).
    /// </summary>
    public void Reset()
    {
      lock (_lock)
      {
        // Unlike the constructor, this resets to a bare ViewStudyConfig, not the panel defaults.
        // Group names and visualisation settings are kept.
        _savedConfig = new ViewStudyConfig();
        _isLiveMode = false;
        _observerIds.Clear();
        _targetIds.Clear();
        _obstacleIds.Clear();
        _lastResults.Clear();
        _lastAnalysisTime = null;
        PanelLogger.LogInfo("ViewStudyStateManager: All state reset");
      }
    }
  }

  /// <summary>
  /// Snapshot of current state for external inspection.
  /// </summary>
  public class ViewStudyStateSnapshot
  {
    /// <summary>
    /// Instances built by GetStateSnapshot replace Config with a copy. The initialiser only matters
    /// for snapshots made elsewhere.
    /// </summary>
    public ViewStudyConfig Config { get; set; } = new ViewStudyConfig();
    public bool IsLiveMode { get; set; }
    public int ObserverCount { get; set; }
    public int TargetCount { get; set; }
    public int ObstacleCount { get; set; }
    public float InvalidationRadius { get; set; }
    public bool UseFaceColoring { get; set; }
    public bool ShowEdges { get; set; }
    public float EdgeThickness { get; set; }
    public string EdgeColor { get; set; } = "#80808080";
    public int CachedResultCount { get; set; }
    public DateTime? LastAnalysisTime { get; set; }
  }
}
