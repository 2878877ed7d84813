using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using Rhino.Geometry;
using static Normero.Core.Geometry.GridGenerator;
using Normero.Core.Infrastructure.Services;
using Normero.Features.SunStudy.Core;
using Normero.Features.SunStudy.Handlers;

namespace Normero.Features.SunStudy.Services
{
    /// <summary>
    /// Document-embedded persistence for SunStudy snapshots (OUT_1 + OUT_2).
    ///
    /// Safeguards:
    ///   1. Versioned embed keys.
    ///   2. Schema-version gate on read — older serializers bail on unknown versions.
    ///   3. Soft size guard around <c>SetString</c> — refuses to embed when payload
    ///      exceeds <see cref="MaxPayloadBytes"/>.
    ///
    /// Compression is gzip-in-base64 over UTF-8 JSON.
    ///
    /// Format choice: the embed lives in <c>doc.Strings</c> under a versioned key. Rhino
    /// serializes strings natively into the .3dm tables — there is no external file
    /// involved, no orphan cleanup, no path-resolution concerns. The cost is that bulky
    /// data (gzipped or not) lives inside the .3dm directly.
    ///
    /// Plugin-instance scope: <see cref="SunStudyDocEventsService"/> wires
    /// doc-open / doc-save events and feeds the manager. Hydration runs on
    /// <c>RhinoDoc.EndOpenDocument</c>; embed runs on <c>RhinoDoc.BeginSaveDocument</c>.
    /// </summary>
    public static class SunStudyPersistence
    {
        /// <summary>
        /// Schema version of the JSON payload. Bump on incompatible shape changes;
        /// older serializers will refuse to load newer payloads (and vice versa) rather
        /// than silently mis-parsing or propagating garbage into the panel's
        /// height-color mesh.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Document string-table keys for slot 1 and slot 2.
        /// Suffixed with the schema version so multiple coexisting versions don't collide.
        /// </summary>
        public const string Slot1Key = "mirono.sunstudy.snapshot1.v1";
        /// <summary>
        /// Must stay in step with CurrentSchemaVersion; a key for a new version leaves older-key
        /// strings unread but still in the doc.
        /// </summary>
        public const string Slot2Key = "mirono.sunstudy.snapshot2.v1";

        /// <summary>
        /// Soft cap on the encoded payload size (5 MB).
        /// </summary>
        public const int MaxPayloadBytes = 5 * 1024 * 1024;

        // ──────────────────────────────────────────────
        // Save: snapshot1 + snapshot2 → two doc strings (each gzip+base64)
        // ──────────────────────────────────────────────

        /// <summary>
        /// Persists both snapshot slots into the document's string table. CapturedAt
        /// timestamps + Config + surface grids are all preserved per slot independently —
        /// slot 1 and slot 2 coexist in the doc as a pair, mirroring the in-memory A/B model.
        /// </summary>
        public static void SaveSnapshots(
            RhinoDoc? doc,
            AnalysisSnapshot? slot1,
            AnalysisSnapshot? slot2)
        {
            // With no doc the call does nothing and logs nothing.
            if (doc == null) return;
            try
            {
                // Slots are written one after another; if slot 2 throws, slot 1 is already updated
                // and the pair can hold different captures.
                WriteSlot(doc, Slot1Key, slot1, "slot1");
                WriteSlot(doc, Slot2Key, slot2, "slot2");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"[SunStudyPersistence] SaveSnapshots failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Hydrates both slots from the document. Returns <c>(null, null)</c> when no
        /// embed exists or on any failure. Designed to be called from
        /// <c>RhinoDoc.EndOpenDocument</c>.
        /// </summary>
        public static (AnalysisSnapshot? Slot1, AnalysisSnapshot? Slot2) LoadSnapshots(RhinoDoc? doc)
        {
            if (doc == null) return (null, null);
            try
            {
                // An exception here discards both slots, including a slot 1 that had read fine; a
                // bad decode or schema mismatch returns null for that slot only.
                var s1 = ReadSlot(doc, Slot1Key, "slot1");
                var s2 = ReadSlot(doc, Slot2Key, "slot2");
                return (s1, s2);
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"[SunStudyPersistence] LoadSnapshots failed: {ex.Message}");
                return (null, null);
            }
        }

        /// <summary>
        /// Clears both slot strings (e.g. on Clear from the panel, or before a fresh
        /// analysis pass when we want to ensure no stale embed survives).
        /// </summary>
        public static void ClearSnapshots(RhinoDoc? doc)
        {
            if (doc == null) return;
            try
            {
                // Delete is called for each key even when that key was never set.
                doc.Strings.Delete(Slot1Key);
                doc.Strings.Delete(Slot2Key);
                PanelLogger.LogInfo(
                    "[SunStudyPersistence] Cleared persisted snapshots from doc");
            }
            catch (Exception ex)
            {
                PanelLogger.LogError(
                    $"[SunStudyPersistence] ClearSnapshots failed: {ex.Message}");
            }
        }

        // ──────────────────────────────────────────────
        // Wire-format: AnalysisSnapshot ↔ JSON ↔ gzip+base64
        // ──────────────────────────────────────────────

        private static void WriteSlot(RhinoDoc doc, string key, AnalysisSnapshot? slot, string slotLabel)
        {
            // A null slot deletes the key so an old capture cannot come back on the next load.
            if (slot == null)
            {
                doc.Strings.Delete(key);
                return;
            }

            string json = SerializeToJson(slot);
            string encoded = GzipBase64Encode(json);

            // The size is measured on the base64 text, which is ASCII, so the byte count equals
            // its length; base64 adds about a third to the gzip size.
            int byteCount = Encoding.UTF8.GetByteCount(encoded);
            // The check is strictly greater: a payload of exactly 5,242,880 bytes is still
            // written.
            if (byteCount > MaxPayloadBytes)
            {
                PanelLogger.LogWarn(
                    $"[SunStudyPersistence] {slotLabel} payload {byteCount / 1024} KB exceeds " +
                    $"{MaxPayloadBytes / 1024} KB limit — skipping doc persistence to avoid " +
                    $"corruption. In-memory state is unaffected.");
                // The old value is deleted so an oversized new capture does not leave a stale one
                // behind in the doc.
                doc.Strings.Delete(key);
                return;
            }

            doc.Strings.SetString(key, encoded);
            PanelLogger.LogInfo(
                $"[SunStudyPersistence] Persisted {slotLabel}: {slot.Surfaces.Count} " +
                $"surfaces, {byteCount / 1024} KB (raw JSON {Encoding.UTF8.GetByteCount(json) / 1024} KB).");
        }

        private static AnalysisSnapshot? ReadSlot(RhinoDoc doc, string key, string slotLabel)
        {
            var encoded = doc.Strings.GetValue(key);
            // Both a missing key and an empty string mean the slot was never stored.
            if (string.IsNullOrEmpty(encoded)) return null;

            // Null here covers bad base64, bad gzip and a broken stream, all treated as "discard".
            string? json = GzipBase64Decode(encoded);
            if (json == null)
            {
                PanelLogger.LogWarn(
                    $"[SunStudyPersistence] {slotLabel} gzip/base64 decode failed — discarding");
                return null;
            }

            // Deserialize reports its own reasons through the callback, tagged with the slot
            // label.
            return Deserialize(json, msg =>
                PanelLogger.LogWarn($"[SunStudyPersistence] {slotLabel}: {msg}"));
        }

        // ──────────────────────────────────────────────
        // Codec: gzip + base64 over UTF-8 JSON.
        // ──────────────────────────────────────────────

        /// <summary>
        /// JSON codec — exposed so callers can round-trip without touching Rhino's
        /// doc-string APIs. Format is intentionally lean: one root object with
        /// <c>schemaVersion</c>, <c>capturedAtUtcIso</c>, <c>config</c>,
        /// and a <c>surfaces</c> array.
        /// </summary>
        public static string SerializeToJson(AnalysisSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            var dto = ToPersisted(snapshot);
            return JsonSerializer.Serialize(dto, JsonOptions);
        }

        /// <summary>
        /// Inverse of <see cref="SerializeToJson"/>. Returns null on parse failure or
        /// schema-version mismatch (we never propagate bad data into the panel's mesh).
        /// </summary>
        public static AnalysisSnapshot? Deserialize(string json, Action<string>? logWarn = null)
        {
            // Whitespace-only input is rejected here, before it can reach the parser as a
            // JsonException.
            if (string.IsNullOrWhiteSpace(json))
            {
                logWarn?.Invoke("empty JSON payload");
                return null;
            }

            PersistedSnapshotV1? dto;
            try
            {
                // Only JsonException is caught; other exceptions go up to LoadSnapshots, which
                // then drops both slots.
                dto = JsonSerializer.Deserialize<PersistedSnapshotV1>(json, JsonOptions);
            }
            catch (JsonException ex)
            {
                logWarn?.Invoke($"JSON parse failed: {ex.Message}");
                return null;
            }

            // The literal JSON "null" parses without error to a null DTO.
            if (dto == null)
            {
                logWarn?.Invoke("deserialized to null");
                return null;
            }
            // Exact match only: payloads newer or older than this build are both refused.
            if (dto.SchemaVersion != CurrentSchemaVersion)
            {
                logWarn?.Invoke($"schema version mismatch (got {dto.SchemaVersion}, expected {CurrentSchemaVersion}) — skipping");
                return null;
            }

            return FromPersisted(dto);
        }

        internal static string GzipBase64Encode(string text)
        {
            byte[] raw = Encoding.UTF8.GetBytes(text);
            using var output = new MemoryStream();
            // The gzip stream must be disposed before ToArray, or the final block and trailer are
            // missing; leaveOpen keeps output readable after that.
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzip.Write(raw, 0, raw.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }

        internal static string? GzipBase64Decode(string encoded)
        {
            try
            {
                byte[] compressed = Convert.FromBase64String(encoded);
                using var input = new MemoryStream(compressed);
                using var gzip = new GZipStream(input, CompressionMode.Decompress);
                using var reader = new StreamReader(gzip, Encoding.UTF8);
                return reader.ReadToEnd();
            }
            catch
            {
                return null;
            }
        }

        // ──────────────────────────────────────────────
        // Conversion: AnalysisSnapshot ↔ PersistedSnapshotV1 DTO
        // ──────────────────────────────────────────────

        private static PersistedSnapshotV1 ToPersisted(AnalysisSnapshot src)
        {
            // Dates are written with "O" so the Kind and offset round-trip through ParseIsoUtc
            // using RoundtripKind.
            var dto = new PersistedSnapshotV1
            {
                SchemaVersion = CurrentSchemaVersion,
                CapturedAtUtcIso = src.CapturedAt.ToString("O"),
                Config = src.Config == null ? null : new PersistedConfigV1
                {
                    Latitude = src.Config.Latitude,
                    Longitude = src.Config.Longitude,
                    Timezone = src.Config.Timezone,
                    AnalysisDateUtcIso = src.Config.AnalysisDate?.ToString("O"),
                    StartDateUtcIso = src.Config.StartDate?.ToString("O"),
                    EndDateUtcIso = src.Config.EndDate?.ToString("O"),
                    StartHour = src.Config.StartHour,
                    EndHour = src.Config.EndHour,
                    AnalysisPeriod = src.Config.AnalysisPeriod,
                    GridResolutionU = src.Config.GridResolutionU,
                    GridResolutionV = src.Config.GridResolutionV,
                    TargetSpacing = src.Config.TargetSpacing,
                    MinutesPerStep = src.Config.MinutesPerStep,
                    MinHours = src.Config.MinHours,
                    MaxHours = src.Config.MaxHours,
                    SkyDomeSamples = src.Config.SkyDomeSamples,
                },
                Surfaces = new List<PersistedSurfaceV1>(src.Surfaces.Count),
            };

            foreach (var kvp in src.Surfaces)
            {
                var sSrc = kvp.Value;
                var sDto = new PersistedSurfaceV1
                {
                    ObjectId = sSrc.ObjectId.ToString(),
                    ObjectName = sSrc.ObjectName,
                    GridU = sSrc.GridU,
                    GridV = sSrc.GridV,
                    Route = sSrc.Route,
                    Values = sSrc.Values == null ? Array.Empty<float>() : (float[])sSrc.Values.Clone(),
                    GridPoints = new List<PersistedGridPointV1>(sSrc.GridPoints.Count),
                    // Flatten the SunStudyResult summary block.
                    SummaryMaxHours         = sSrc.SummaryResult?.MaxSunlightHours ?? 0f,
                    SummaryMinHours         = sSrc.SummaryResult?.MinSunlightHours ?? 0f,
                    SummaryAvgHours         = sSrc.SummaryResult?.AverageSunlightHours ?? 0f,
                    SummaryGridPointCount   = sSrc.SummaryResult?.GridPointCount ?? 0,
                    SummarySunPositionCount = sSrc.SummaryResult?.SunPositionCount ?? 0,
                    SummaryTotalRaysCast    = sSrc.SummaryResult?.TotalRaysCast ?? 0,
                    SummaryDurationMs       = sSrc.SummaryResult?.AnalysisDurationMs ?? 0L,
                };

                foreach (GridPoint gp in sSrc.GridPoints)
                {
                    sDto.GridPoints.Add(new PersistedGridPointV1
                    {
                        Px = gp.Position.X, Py = gp.Position.Y, Pz = gp.Position.Z,
                        Nx = gp.Normal.X, Ny = gp.Normal.Y, Nz = gp.Normal.Z,
                        Index = gp.Index, U = gp.U, V = gp.V,
                        Valid = gp.IsValid,
                    });
                }

                dto.Surfaces.Add(sDto);
            }

            return dto;
        }

        private static AnalysisSnapshot FromPersisted(PersistedSnapshotV1 dto)
        {
            var result = new AnalysisSnapshot
            {
                CapturedAt = ParseIsoUtc(dto.CapturedAtUtcIso) ?? DateTime.UtcNow,
            };

            if (dto.Config != null)
            {
                result.Config = new SunStudyConfig
                {
                    Latitude = dto.Config.Latitude,
                    Longitude = dto.Config.Longitude,
                    Timezone = dto.Config.Timezone,
                    AnalysisDate = ParseIsoUtc(dto.Config.AnalysisDateUtcIso),
                    StartDate = ParseIsoUtc(dto.Config.StartDateUtcIso),
                    EndDate = ParseIsoUtc(dto.Config.EndDateUtcIso),
                    StartHour = dto.Config.StartHour,
                    EndHour = dto.Config.EndHour,
                    AnalysisPeriod = dto.Config.AnalysisPeriod ?? "day",
                    GridResolutionU = dto.Config.GridResolutionU,
                    GridResolutionV = dto.Config.GridResolutionV,
                    TargetSpacing = dto.Config.TargetSpacing,
                    MinutesPerStep = dto.Config.MinutesPerStep,
                    MinHours = dto.Config.MinHours,
                    MaxHours = dto.Config.MaxHours,
                    SkyDomeSamples = dto.Config.SkyDomeSamples,
                };
            }

            if (dto.Surfaces != null)
            {
                foreach (var sDto in dto.Surfaces)
                {
                    // Surfaces with an id that is not a GUID are dropped without a log.
                    if (!Guid.TryParse(sDto.ObjectId, out Guid objId)) continue;

                    var sData = new SurfaceSnapshotData
                    {
                        ObjectId = objId,
                        ObjectName = sDto.ObjectName ?? "",
                        GridU = sDto.GridU,
                        GridV = sDto.GridV,
                        Route = sDto.Route,
                        Values = sDto.Values == null ? Array.Empty<float>() : (float[])sDto.Values.Clone(),
                        GridPoints = new List<GridPoint>(sDto.GridPoints?.Count ?? 0),
                        // Rehydrate the SunStudyResult summary block.
                        SummaryResult = new SunStudyResult
                        {
                            ObjectId                = objId.ToString(),
                            ObjectName              = sDto.ObjectName ?? "",
                            MaxSunlightHours        = sDto.SummaryMaxHours,
                            MinSunlightHours        = sDto.SummaryMinHours,
                            AverageSunlightHours    = sDto.SummaryAvgHours,
                            GridPointCount          = sDto.SummaryGridPointCount,
                            SunPositionCount        = sDto.SummarySunPositionCount,
                            TotalRaysCast           = sDto.SummaryTotalRaysCast,
                            AnalysisDurationMs      = sDto.SummaryDurationMs,
                        },
                    };

                    if (sDto.GridPoints != null)
                    {
                        foreach (var gpDto in sDto.GridPoints)
                        {
                            sData.GridPoints.Add(new GridPoint
                            {
                                Position = new Point3d(gpDto.Px, gpDto.Py, gpDto.Pz),
                                Normal = new Vector3d(gpDto.Nx, gpDto.Ny, gpDto.Nz),
                                Index = gpDto.Index,
                                U = gpDto.U,
                                V = gpDto.V,
                                IsValid = gpDto.Valid,
                            });
                        }
                    }

                    // Keyed by GUID: a repeated id in the payload keeps the last entry.
                    result.Surfaces[objId] = sData;
                }
            }

            return result;
        }

        private static DateTime? ParseIsoUtc(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return null;
            // A null provider means the current culture; RoundtripKind keeps UTC and offset
            // markers from "O" output.
            return DateTime.TryParse(iso, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;
        }

        // Single shared options instance — JsonSerializer caches the meta-data per
        // type per option-set, so reusing one saves real time on bulk reads.
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };
    }

    // ──────────────────────────────────────────────
    // Persistence DTOs — internal shape on the wire, decoupled from the runtime
    // AnalysisSnapshot so the schema can evolve without breaking the panel's
    // in-memory data structures.
    // ──────────────────────────────────────────────

    /// <summary>
    /// Versioned root payload.
    /// </summary>
    public class PersistedSnapshotV1
    {
        /// <summary>
        /// The default only applies when the field is absent from the JSON; an absent version then
        /// passes the schema gate as current.
        /// </summary>
        [JsonPropertyName("schemaVersion")]   public int SchemaVersion { get; set; } = SunStudyPersistence.CurrentSchemaVersion;
        [JsonPropertyName("capturedAtUtcIso")] public string? CapturedAtUtcIso { get; set; }
        [JsonPropertyName("config")]          public PersistedConfigV1? Config { get; set; }
        [JsonPropertyName("surfaces")]        public List<PersistedSurfaceV1> Surfaces { get; set; } = new();
    }

    public class PersistedConfigV1
    {
        [JsonPropertyName("lat")]    public double Latitude { get; set; }
        [JsonPropertyName("lon")]    public double Longitude { get; set; }
        [JsonPropertyName("tz")]     public double Timezone { get; set; }
        [JsonPropertyName("analysisDate")] public string? AnalysisDateUtcIso { get; set; }
        [JsonPropertyName("startDate")]    public string? StartDateUtcIso { get; set; }
        [JsonPropertyName("endDate")]      public string? EndDateUtcIso { get; set; }
        [JsonPropertyName("startHour")]    public double StartHour { get; set; }
        /// <summary>
        /// Missing endHour reads as 24.0; a missing startHour reads as 0, which gives a full-day
        /// window.
        /// </summary>
        [JsonPropertyName("endHour")]      public double EndHour { get; set; } = 24.0;
        [JsonPropertyName("period")]       public string? AnalysisPeriod { get; set; } = "day";
        [JsonPropertyName("gridU")]        public int GridResolutionU { get; set; }
        [JsonPropertyName("gridV")]        public int GridResolutionV { get; set; }
        [JsonPropertyName("spacing")]      public double TargetSpacing { get; set; }
        /// <summary>
        /// WhenWritingNull leaves out null MinHours and MaxHours, and they read back as null.
        /// </summary>
        [JsonPropertyName("minutesPerStep")] public float MinutesPerStep { get; set; }
        [JsonPropertyName("minHours")]     public float? MinHours { get; set; }
        [JsonPropertyName("maxHours")]     public float? MaxHours { get; set; }
        [JsonPropertyName("skyDomeSamples")] public int SkyDomeSamples { get; set; }
    }

    public class PersistedSurfaceV1
    {
        /// <summary>
        /// An empty id fails Guid.TryParse on load, so that surface is skipped.
        /// </summary>
        [JsonPropertyName("id")]    public string ObjectId { get; set; } = "";
        [JsonPropertyName("name")]  public string? ObjectName { get; set; }
        [JsonPropertyName("gridU")] public int GridU { get; set; }
        [JsonPropertyName("gridV")] public int GridV { get; set; }
        [JsonPropertyName("route")] public int Route { get; set; }
        [JsonPropertyName("values")] public float[] Values { get; set; } = Array.Empty<float>();
        [JsonPropertyName("gridPoints")] public List<PersistedGridPointV1> GridPoints { get; set; } = new();

        // SunStudyResult summary block.
        [JsonPropertyName("sMax")]   public float SummaryMaxHours { get; set; }
        [JsonPropertyName("sMin")]   public float SummaryMinHours { get; set; }
        [JsonPropertyName("sAvg")]   public float SummaryAvgHours { get; set; }
        [JsonPropertyName("sPts")]   public int   SummaryGridPointCount { get; set; }
        [JsonPropertyName("sSun")]   public int   SummarySunPositionCount { get; set; }
        [JsonPropertyName("sRays")]  public int   SummaryTotalRaysCast { get; set; }
        [JsonPropertyName("sMs")]    public long  SummaryDurationMs { get; set; }
    }

    /// <summary>
    /// Compact grid-point DTO (10 fields per point) with short JSON property names.
    /// </summary>
    public class PersistedGridPointV1
    {
        [JsonPropertyName("px")] public double Px { get; set; }
        [JsonPropertyName("py")] public double Py { get; set; }
        [JsonPropertyName("pz")] public double Pz { get; set; }
        [JsonPropertyName("nx")] public double Nx { get; set; }
        [JsonPropertyName("ny")] public double Ny { get; set; }
        [JsonPropertyName("nz")] public double Nz { get; set; }
        [JsonPropertyName("i")]  public int Index { get; set; }
        [JsonPropertyName("u")]  public double U { get; set; }
        [JsonPropertyName("v")]  public double V { get; set; }
        /// <summary>
        /// Defaults to true so a point without "ok" loads as valid.
        /// </summary>
        [JsonPropertyName("ok")] public bool Valid { get; set; } = true;
    }
}
