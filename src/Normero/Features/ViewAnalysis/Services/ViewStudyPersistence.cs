/*
 * Stores up to two view-analysis snapshots as text entries in a Rhino document's string table and
 * reads them back. On save, each snapshot becomes a versioned DTO, which is serialized to compact
 * JSON, gzip-compressed and base64-encoded. The result is written under a fixed key, or the key is
 * removed when the snapshot is null or too large. Loading runs the same path in reverse: base64
 * and gzip decode, JSON parse, schema-version check, then conversion back to runtime objects. Any
 * failing step yields null for that slot. The save, load and clear entry points catch exceptions
 * and log them through PanelLogger instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Normero.Core.Infrastructure.Services;
using Normero.Features.ViewAnalysis.Core;
using Rhino;

namespace Normero.Features.ViewAnalysis.Services
{
    /// <summary>
    /// Persists the latest view-analysis outcome (and its baseline) into
    /// <see cref="RhinoDoc.Strings"/> so that saving a .3dm and reopening
    /// it still yields the study summary. Two slots: current and baseline.
    ///
    /// JSON payload (<c>PersistedViewStudyV1</c>) contains:
    ///   * Per-observer summary stats (name, grid, avg %, max %, obs pts, etc.)
    ///   * The scenario config (analysis type, samples, thresholds, …).
    ///
    /// What we deliberately DO NOT persist:
    ///   * Per-point <c>VisibilityValues</c> arrays.
    ///   * Mesh heatmap colours or point-cloud geometry.
    ///
    /// A base64 safety guard refuses to persist a slot above 5 MB and logs
    /// a warning instead.
    /// </summary>
    public static class ViewStudyPersistence
    {
        /// <summary>
        /// Every DTO is written with this value, and it is the only value Deserialize accepts.
        /// Raising it makes payloads already stored in documents load as null, because there is no
        /// migration path.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// LoadSnapshots returns this slot as Current and Slot2Key as Baseline. Changing either
        /// string leaves snapshots in existing documents unreachable.
        /// </summary>
        public const string Slot1Key = "mirono.view.snapshot1.v1";
        public const string Slot2Key = "mirono.view.snapshot2.v1";
        /// <summary>
        /// Checked against the UTF-8 byte count of the base64 text, which is after compression
        /// rather than the raw JSON. Because base64 output is ASCII, this equals its character
        /// count.
        /// </summary>
        public const int MaxPayloadBytes = 5 * 1024 * 1024; // 5 MB — soft cap

        // -- Save / load surface ---------------------------------------

        /// <summary>
        /// Persist the current pair of slots into the doc. Pass
        /// <c>null</c> for either to clear that slot. Idempotent —
        /// replaces the bytes under the well-known keys.
        /// </summary>
        public static void SaveSnapshots(RhinoDoc doc, ViewAnalysisSnapshot slot1, ViewAnalysisSnapshot slot2)
        {
            // A null document is ignored silently, with nothing logged.
            if (doc == null) return;
            // One try covers both writes. If slot2 throws, slot1 has already been written and
            // stays written, and the error is only logged.
            try
            {
                WriteSlot(doc, Slot1Key, slot1, "slot1");
                WriteSlot(doc, Slot2Key, slot2, "slot2");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[ViewStudyPersistence] SaveSnapshots failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Load both slots from the doc. Schema-version mismatches and
        /// malformed payloads return <c>null</c> per slot.
        /// </summary>
        public static (ViewAnalysisSnapshot Current, ViewAnalysisSnapshot Baseline) LoadSnapshots(RhinoDoc doc)
        {
            if (doc == null) return (null, null);
            try
            {
                // Missing or undecodable slots come back as null without throwing. An exception
                // thrown by the document itself reaches the catch, which discards both slots even
                // if the first read succeeded.
                var current = ReadSlot(doc, Slot1Key, "slot1");
                var baseline = ReadSlot(doc, Slot2Key, "slot2");
                return (current, baseline);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[ViewStudyPersistence] LoadSnapshots failed: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// Remove both keys from the doc.
        /// </summary>
        public static void ClearSnapshots(RhinoDoc doc)
        {
            if (doc == null) return;
            try
            {
                // Both keys are deleted without first checking that they exist.
                doc.Strings.Delete(Slot1Key);
                doc.Strings.Delete(Slot2Key);
                PanelLogger.LogInfo("[ViewStudyPersistence] Cleared persisted snapshots from doc");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError($"[ViewStudyPersistence] ClearSnapshots failed: {ex.Message}");
            }
        }

        // -- Internals --------------------------------------------------

        private static void WriteSlot(RhinoDoc doc, string key, ViewAnalysisSnapshot slot, string slotLabel)
        {
            // A null snapshot removes the key instead of leaving it alone, so saving null actively
            // erases a previously stored study.
            if (slot == null)
            {
                doc.Strings.Delete(key);
                return;
            }

            var json = SerializeToJson(slot);
            var b64 = GzipBase64Encode(json);
            // The size check runs on the final encoded text. For example, a 6 MB base64 string is
            // over the 5 MB cap and is logged as 6144 KB against a 5120 KB limit, because of
            // integer division by 1024.
            var byteCount = Encoding.UTF8.GetByteCount(b64);
            if (byteCount > MaxPayloadBytes)
            {
                PanelLogger.LogWarn(
                    $"[ViewStudyPersistence] {slotLabel} payload {byteCount / 1024} KB exceeds " +
                    $"{MaxPayloadBytes / 1024} KB limit — skipping doc persistence to avoid corruption. " +
                    $"In-memory state is unaffected.");
                // The key is deleted on overflow so that an older, smaller snapshot is not left
                // behind and later loaded as if it were the current result.
                doc.Strings.Delete(key);
                return;
            }

            doc.Strings.SetString(key, b64);
            PanelLogger.LogInfo(
                $"[ViewStudyPersistence] Persisted {slotLabel}: {slot.Results.Count} observers, " +
                $"{byteCount / 1024} KB (raw JSON {Encoding.UTF8.GetByteCount(json) / 1024} KB).");
        }

        private static ViewAnalysisSnapshot ReadSlot(RhinoDoc doc, string key, string slotLabel)
        {
            // A null or empty value is treated as "nothing stored" and produces no warning.
            var value = doc.Strings.GetValue(key);
            if (string.IsNullOrEmpty(value)) return null;

            // GzipBase64Decode signals corrupt base64 or gzip data by returning null rather than
            // throwing.
            var json = GzipBase64Decode(value);
            if (json == null)
            {
                PanelLogger.LogWarn($"[ViewStudyPersistence] {slotLabel} gzip/base64 decode failed — discarding");
                return null;
            }

            // Parse failures and schema mismatches are reported through the callback with the slot
            // label prefixed, so the log shows which slot was discarded.
            return Deserialize(json, msg => PanelLogger.LogWarn($"[ViewStudyPersistence] {slotLabel}: {msg}"));
        }

        public static string SerializeToJson(ViewAnalysisSnapshot snapshot)
        {
            // Unlike the slot methods, this public method throws on null.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var dto = ToPersisted(snapshot);
            return JsonSerializer.Serialize(dto, JsonOptions);
        }

        public static ViewAnalysisSnapshot Deserialize(string json,
            Action<string> logWarn = null)
        {
            // Whitespace-only input counts as empty and is rejected before the parser runs.
            if (string.IsNullOrWhiteSpace(json))
            {
                logWarn?.Invoke("empty JSON payload");
                return null;
            }

            PersistedViewStudyV1 dto;
            try
            {
                // Only JsonException is caught here. Other exception types propagate to the
                // caller; from ReadSlot they reach the catch in LoadSnapshots.
                dto = JsonSerializer.Deserialize<PersistedViewStudyV1>(json, JsonOptions);
            }
            catch (JsonException jex)
            {
                logWarn?.Invoke($"JSON parse failed: {jex.Message}");
                return null;
            }

            if (dto == null)
            {
                logWarn?.Invoke("deserialized to null");
                return null;
            }

            // A payload that lacks schemaVersion keeps the DTO initializer value of 1 and
            // therefore passes this check.
            if (dto.SchemaVersion != CurrentSchemaVersion)
            {
                logWarn?.Invoke($"schema version mismatch (got {dto.SchemaVersion}, expected {CurrentSchemaVersion}) — skipping");
                return null;
            }

            return FromPersisted(dto);
        }

        // -- GZip + Base64 helpers -------------------------------------

        internal static string GzipBase64Encode(string text)
        {
            // The text is encoded as UTF-8 to match the StreamReader encoding used in
            // GzipBase64Decode.
            var raw = Encoding.UTF8.GetBytes(text);
            using var ms = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing
            // the GZipStream at the end of this using flushes the gzip trailer, so ToArray must
            // come after it, or the output would be truncated.
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw, 0, raw.Length);
            return Convert.ToBase64String(ms.ToArray());
        }

        internal static string GzipBase64Decode(string encoded)
        {
            try
            {
                // Invalid base64 and corrupt gzip data both land in the bare catch and become
                // null.
                var bytes = Convert.FromBase64String(encoded);
                using var ms = new MemoryStream(bytes);
                using var gz = new GZipStream(ms, CompressionMode.Decompress);
                using var sr = new StreamReader(gz, Encoding.UTF8);
                return sr.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }

        // -- DTO ↔ runtime conversion ----------------------------------

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Copies only summary fields and the config. The per-point arrays are read here only to
        /// compute the maximum.
        /// </summary>
        private static PersistedViewStudyV1 ToPersisted(ViewAnalysisSnapshot src)
        {
            var dto = new PersistedViewStudyV1
            {
                SchemaVersion = CurrentSchemaVersion,
                CapturedAtUtcIso = src.CapturedAt.ToString("O"),
                Config = src.Config == null ? null : new PersistedViewConfigV1
                {
                    AnalysisType = src.Config.AnalysisType,
                    ObserverHeight = src.Config.ObserverHeight,
                    ObserverType = src.Config.ObserverType,
                    ObserverSamplesPerSurface = src.Config.ObserverSamplesPerSurface,
                    TargetSamplesPerSurface = src.Config.TargetSamplesPerSurface,
                    TargetSpacing = src.Config.TargetSpacing,
                    MaxRayDistance = src.Config.MaxRayDistance,
                    RayOffset = src.Config.RayOffset,
                    ThresholdMode = src.Config.ThresholdMode,
                    ThresholdValue = src.Config.ThresholdValue,
                    MinVisibility = src.Config.MinVisibility,
                    MaxVisibility = src.Config.MaxVisibility,
                    UseMegaBatching = src.Config.UseMegaBatching,
                    CptedLowerHeight = src.Config.CptedLowerHeight,
                    UseWeightedExposure = src.Config.UseWeightedExposure
                },
                Surfaces = new List<PersistedViewSurfaceV1>(src.Results.Count)
            };

            // Each observer key is written as its string form, and FromPersisted parses it back as
            // a Guid.
            foreach (var kvp in src.Results)
            {
                var r = kvp.Value;
                // Pick up max-% from the per-point VisibilityValues so the
                // summary can be shown without the heavy arrays.
                float maxPctForDto = 0f;
                // The maximum starts at 0, so a null or empty array, or one with no positive
                // value, stores 0. For values {12.5, 40, 7}, the loop leaves 40.
                if (r.VisibilityValues != null && r.VisibilityValues.Length > 0)
                {
                    for (int vi = 0; vi < r.VisibilityValues.Length; vi++)
                        if (r.VisibilityValues[vi] > maxPctForDto) maxPctForDto = r.VisibilityValues[vi];
                }
                // Every surface entry receives the snapshot's capture time, in round-trip "O"
                // format.
                dto.Surfaces.Add(new PersistedViewSurfaceV1
                {
                    ObserverId = kvp.Key.ToString(),
                    ObserverName = r.ObserverName,
                    GridU = r.GridU,
                    GridV = r.GridV,
                    ObserverPointCount = r.ObserverPointCount,
                    AvgVisibilityPct = r.AverageVisibility,
                    MaxVisibilityPct = maxPctForDto,
                    VisibleTargetCount = r.VisibleTargetCount,
                    TotalTargetCount = r.TotalTargetCount,
                    TotalRaysCast = r.TotalRaysCast,
                    AnalysisDurationMs = r.AnalysisDurationMs,
                    AnalysisDateUtcIso = src.CapturedAt.ToString("O")
                });
            }

            return dto;
        }

        private static ViewAnalysisSnapshot FromPersisted(PersistedViewStudyV1 dto)
        {
            var result = new ViewAnalysisSnapshot
            {
                CapturedAt = ParseIsoUtc(dto.CapturedAtUtcIso) ?? DateTime.UtcNow
            };

            // When the payload had no config, for example because it was omitted as null on write,
            // result.Config is left untouched.
            if (dto.Config != null)
            {
                result.Config = new ViewStudyConfig
                {
                    AnalysisType = dto.Config.AnalysisType ?? "visibility",
                    ObserverHeight = dto.Config.ObserverHeight,
                    ObserverType = dto.Config.ObserverType ?? "pedestrian",
                    ObserverSamplesPerSurface = dto.Config.ObserverSamplesPerSurface,
                    TargetSamplesPerSurface = dto.Config.TargetSamplesPerSurface,
                    TargetSpacing = dto.Config.TargetSpacing,
                    MaxRayDistance = dto.Config.MaxRayDistance,
                    RayOffset = dto.Config.RayOffset,
                    ThresholdMode = dto.Config.ThresholdMode ?? "any",
                    ThresholdValue = dto.Config.ThresholdValue,
                    MinVisibility = dto.Config.MinVisibility,
                    MaxVisibility = dto.Config.MaxVisibility,
                    UseMegaBatching = dto.Config.UseMegaBatching,
                    CptedLowerHeight = dto.Config.CptedLowerHeight,
                    UseWeightedExposure = dto.Config.UseWeightedExposure
                };
            }

            if (dto.Surfaces != null)
            {
                foreach (var s in dto.Surfaces)
                {
                    // Entries whose id is not a valid Guid are skipped without logging, so the
                    // restored observer count can be lower than the count that was stored.
                    if (!Guid.TryParse(s.ObserverId, out var observerId)) continue;
                    var view = new ViewStudyResult
                    {
                        ObserverId = observerId.ToString(),
                        ObserverName = s.ObserverName ?? "",
                        ObserverPointCount = s.ObserverPointCount,
                        GridU = s.GridU, GridV = s.GridV,
                        AverageVisibility = s.AvgVisibilityPct,
                        VisibleTargetCount = s.VisibleTargetCount,
                        TotalTargetCount = s.TotalTargetCount,
                        TotalRaysCast = s.TotalRaysCast,
                        AnalysisDurationMs = s.AnalysisDurationMs,
                        // Per-point values are not persisted; restored results carry an empty array.
                        VisibilityValues = System.Array.Empty<float>()
                    };
                    // Assigning through the indexer means a duplicate id replaces the earlier
                    // entry, and the last one in the list wins.
                    result.Results[observerId] = view;
                }
            }

            return result;
        }

        /// <summary>
        /// Human-readable summary of a snapshot.
        /// </summary>
        public static string Summarize(ViewAnalysisSnapshot snapshot)
        {
            // Returns an empty string rather than "0 observers" for a null or empty snapshot.
            if (snapshot == null || snapshot.Results.Count == 0) return "";
            var observers = snapshot.Results.Count;
            // For two observers with 100 and 50 total targets and averages of 30 and 50, the
            // summary reads "2 observers, 150 targets, avg 40%".
            var targets = snapshot.Results.Values.Sum(r => r.TotalTargetCount);
            var avgPct = snapshot.Results.Values.Select(r => r.AverageVisibility).DefaultIfEmpty(0f).Average();
            return $"{observers} observer{(observers == 1 ? "" : "s")}, {targets} target{(targets == 1 ? "" : "s")}, " +
                   $"avg {avgPct:F0}%";
        }

        private static DateTime? ParseIsoUtc(string iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // RoundtripKind preserves the Kind recorded by the "O" format, so a UTC timestamp
            // comes back as UTC. The null provider means the current culture is used for parsing.
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var dt)) return null;
            return dt;
        }
    }

    // -- Persisted DTOs ------------------------------------------------

    /// <summary>Top-level under Strings key <c>mirono.view.snapshot{1|2}.v1</c>.</summary>
    public class PersistedViewStudyV1
    {
        /// <summary>
        /// JSON property names are part of the stored format. Renaming any of them here or below
        /// makes existing payloads read that field as its default.
        /// </summary>
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
        [JsonPropertyName("capturedAtUtcIso")] public string CapturedAtUtcIso { get; set; }
        [JsonPropertyName("config")] public PersistedViewConfigV1 Config { get; set; }
        /// <summary>
        /// The initializer covers an absent property, but an explicit JSON null still sets the list
        /// to null, which is why FromPersisted checks for it.
        /// </summary>
        [JsonPropertyName("surfaces")] public List<PersistedViewSurfaceV1> Surfaces { get; set; } = new();
    }

    public class PersistedViewConfigV1
    {
        [JsonPropertyName("analysisType")] public string AnalysisType { get; set; } = "visibility";
        /// <summary>
        /// These defaults apply only when the property is missing from the JSON, because
        /// ToPersisted always writes every non-null value.
        /// </summary>
        [JsonPropertyName("observerHeight")] public float ObserverHeight { get; set; } = 1.6f;
        [JsonPropertyName("observerType")] public string ObserverType { get; set; } = "pedestrian";
        [JsonPropertyName("observerSamples")] public int ObserverSamplesPerSurface { get; set; } = 100;
        [JsonPropertyName("targetSamples")] public int TargetSamplesPerSurface { get; set; } = 100;
        [JsonPropertyName("targetSpacing")] public double TargetSpacing { get; set; } = 5.0;
        [JsonPropertyName("maxRayDistance")] public float MaxRayDistance { get; set; } = 10_000f;
        [JsonPropertyName("rayOffset")] public float RayOffset { get; set; } = 0.001f;
        [JsonPropertyName("thresholdMode")] public string ThresholdMode { get; set; } = "any";
        [JsonPropertyName("thresholdValue")] public float ThresholdValue { get; set; } = 0f;
        /// <summary>
        /// Nullable bounds are left out of the JSON when null, because of the WhenWritingNull
        /// option, and come back as null.
        /// </summary>
        [JsonPropertyName("minVisibility")] public float? MinVisibility { get; set; }
        [JsonPropertyName("maxVisibility")] public float? MaxVisibility { get; set; }
        [JsonPropertyName("useMegaBatching")] public bool UseMegaBatching { get; set; } = true;
        [JsonPropertyName("cptedLowerHeight")] public float CptedLowerHeight { get; set; } = 0.61f;
        [JsonPropertyName("useWeightedExposure")] public bool UseWeightedExposure { get; set; } = false;
    }

    public class PersistedViewSurfaceV1
    {
        /// <summary>
        /// Holds the observer Guid in text form. An empty or malformed value causes FromPersisted
        /// to drop the entry.
        /// </summary>
        [JsonPropertyName("id")] public string ObserverId { get; set; } = "";
        [JsonPropertyName("name")] public string ObserverName { get; set; }
        [JsonPropertyName("gridU")] public int GridU { get; set; }
        [JsonPropertyName("gridV")] public int GridV { get; set; }
        /// <summary>
        /// The short names keep each per-observer entry small, which helps the payload stay under
        /// MaxPayloadBytes.
        /// </summary>
        [JsonPropertyName("pts")] public int ObserverPointCount { get; set; }
        [JsonPropertyName("avgPct")] public float AvgVisibilityPct { get; set; }
        [JsonPropertyName("maxPct")] public float MaxVisibilityPct { get; set; }
        [JsonPropertyName("visTgt")] public int VisibleTargetCount { get; set; }
        [JsonPropertyName("totTgt")] public int TotalTargetCount { get; set; }
        [JsonPropertyName("rays")] public int TotalRaysCast { get; set; }
        [JsonPropertyName("durMs")] public long AnalysisDurationMs { get; set; }
        [JsonPropertyName("analysisDateUtcIso")] public string AnalysisDateUtcIso { get; set; }
    }
}
