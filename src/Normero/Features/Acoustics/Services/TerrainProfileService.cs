/*
 * Builds ground elevation profiles between points for the acoustic calculation. GetProfile returns
 * one Rhino polyline sampled along the horizontal projection of a segment. ExtractProfilesBatch
 * builds one TerrainProfileData for every source–receiver pair, in source-major order. It tries a
 * native ray cast first, then closest-point sampling on the mesh, and finally flat zero-height
 * profiles. All three batch paths use the same sample positions, distances and Sigma, so their
 * results line up. ToNative pins each profile's arrays for native code and returns handles that
 * must be passed to FreeNativeHandles once the pointers are no longer used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Acoustics.Core;
using Normero.Features.Semantic.Interop;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Extracts terrain elevation profiles between source-receiver pairs.
    /// Replaces flat-ground assumption (z=0) with realistic terrain heights.
    /// </summary>
    public class TerrainProfileService
    {
        /// <summary>
        /// Measures the terrain profile along a segment.
        /// Uses the closest point on the terrain mesh if provided, otherwise z=0 at regular intervals.
        /// </summary>
        public Polyline GetProfile(Point3d start, Point3d end, Mesh terrain, int sampleCount = 20)
        {
            var pts = new List<Point3d>();
            Vector3d dir = end - start;
            // Dropping Z makes the profile follow the horizontal projection, and totalDist becomes
            // the horizontal distance.
            dir.Z = 0;
            double totalDist = dir.Length;
            dir.Unitize();

            // The loop runs inclusively, so the polyline has sampleCount + 1 points including both
            // ends; the default gives 21 points.
            for (int i = 0; i <= sampleCount; i++)
            {
                double t = (double)i / sampleCount;
                // The sample keeps start.Z; only its X and Y survive, because the Z is replaced
                // below.
                Point3d p = start + (dir * (totalDist * t));
                
                double elevation = 0;
                if (terrain != null)
                {
                    // ClosestPoint finds the nearest mesh point in 3D, not the point directly
                    // below, so on steep terrain the Z can come from a spot offset horizontally
                    // from p.
                    Point3d closest = terrain.ClosestPoint(p);
                    elevation = closest.Z;
                }
                
                pts.Add(new Point3d(p.X, p.Y, elevation));
            }

            return new Polyline(pts);
        }

        /// <summary>
        /// Extracts terrain profiles for all source-receiver pairs in a batch.
        /// Uses GPU-accelerated RT_TerrainCast when available (OptiX RTX path).
        /// Falls back to Mesh.ClosestPoint per sample when GPU path is unavailable.
        /// </summary>
        public List<TerrainProfileData> ExtractProfilesBatch(
            List<Point3d> sources,
            List<Point3d> receivers,
            Mesh terrain,
            int samplesPerProfile = 20)
        {
            // Empty input returns before any logging or native call.
            if (sources.Count == 0 || receivers.Count == 0)
                return new List<TerrainProfileData>();

            // Example: 10 sources, 50 receivers and 20 samples give 500 profiles and 10,000 rays.
            int totalProfiles = sources.Count * receivers.Count;
            int totalRays = totalProfiles * samplesPerProfile;

            PanelLogger.LogInfo($"TerrainProfileService: Extracting {totalProfiles} profiles ({totalRays} rays, {samplesPerProfile} samples/profile)");

            // --- GPU path: try RT_TerrainCast ---
            var gpuProfiles = TryGpuExtraction(sources, receivers, samplesPerProfile);
            // Null means the native path failed; on success the terrain mesh argument is not used
            // at all.
            if (gpuProfiles != null)
            {
                PanelLogger.LogInfo($"TerrainProfileService: GPU extraction succeeded ({gpuProfiles.Count} profiles)");
                return gpuProfiles;
            }

            // --- CPU fallback ---
            if (terrain == null)
            {
                // Without a mesh, and with the native path failed, every profile gets zero
                // elevation.
                PanelLogger.LogInfo("TerrainProfileService: No terrain mesh and no GPU — returning flat profiles");
                return BuildFlatProfiles(sources, receivers, samplesPerProfile);
            }

            PanelLogger.LogInfo("TerrainProfileService: Using CPU fallback (Mesh.ClosestPoint)");
            return CpuExtraction(sources, receivers, terrain, samplesPerProfile);
        }

        /// <summary>
        /// Attempts GPU-accelerated terrain profile extraction via RT_TerrainCast.
        /// Returns null if the GPU path is unavailable or fails.
        /// </summary>
        private List<TerrainProfileData> TryGpuExtraction(
            List<Point3d> sources,
            List<Point3d> receivers,
            int samplesPerProfile)
        {
            // Any exception during ray building, the native call or conversion becomes null, which
            // sends the caller to the CPU or flat path.
            try
            {
                int totalProfiles = sources.Count * receivers.Count;
                int totalRays = totalProfiles * samplesPerProfile;

                // Build ray arrays: for each profile, samplesPerProfile rays along the path.
                // Each ray starts just above the highest object of the document going downward,
                // so terrain of any height and unit lies below it.
                float top = (float)(Rhino.RhinoDoc.ActiveDoc?.Objects.Select(o => o.Geometry.GetBoundingBox(true).Max.Z).DefaultIfEmpty(0.0).Max() ?? 0.0) + 1f;
                // Rays are written source by source, then receiver by receiver, then sample by
                // sample; the read-back loop below must walk in the same order.
                var rayOrigins = new OptiXNative.Float3[totalRays];
                int rayIdx = 0;

                for (int sIdx = 0; sIdx < sources.Count; sIdx++)
                {
                    for (int rIdx = 0; rIdx < receivers.Count; rIdx++)
                    {
                        var src = sources[sIdx];
                        var rec = receivers[rIdx];

                        for (int s = 0; s < samplesPerProfile; s++)
                        {
                            // Samples run from t = 0 to t = 1 inclusive, so with 20 samples the
                            // step is 1/19, and a single sample sits at the midpoint. This grid
                            // differs from GetProfile's, which has sampleCount + 1 points.
                            double t = samplesPerProfile > 1 ? (double)s / (samplesPerProfile - 1) : 0.5;
                            // Only X and Y are interpolated; the Z of the source and receiver
                            // plays no part.
                            float x = (float)(src.X + t * (rec.X - src.X));
                            float y = (float)(src.Y + t * (rec.Y - src.Y));

                            rayOrigins[rayIdx] = new OptiXNative.Float3
                            {
                                x = x,
                                y = y,
                                z = top  // Start high; terrain_closesthit will snap to surface
                            };
                            rayIdx++;
                        }
                    }
                }

                var outElevations = new float[totalRays];
                // The output array is sized to one elevation per ray; any nonzero return code
                // gives up on this path.
                int rc = OptiXWrapper.TerrainCast(rayOrigins, outElevations);
                if (rc != 0)
                {
                    PanelLogger.LogInfo($"TerrainProfileService: RT_TerrainCast returned {rc}, falling back to CPU");
                    return null;
                }

                // Convert raw elevations into TerrainProfileData
                var profiles = new List<TerrainProfileData>(totalProfiles);
                // The index is reset so that the elevations are read back in the order the origins
                // were written.
                rayIdx = 0;

                for (int sIdx = 0; sIdx < sources.Count; sIdx++)
                {
                    for (int rIdx = 0; rIdx < receivers.Count; rIdx++)
                    {
                        var src = sources[sIdx];
                        var rec = receivers[rIdx];

                        double dx = rec.X - src.X;
                        double dy = rec.Y - src.Y;
                        // The distance is horizontal only: a source at (0,0) and a receiver at
                        // (30,40) give 50, so with 20 samples HorizontalDist[s] = s/19 · 50.
                        double horizontalDist = Math.Sqrt(dx * dx + dy * dy);

                        var profile = new TerrainProfileData
                        {
                            NumSamples = samplesPerProfile,
                            HorizontalDist = new float[samplesPerProfile],
                            Elevation = new float[samplesPerProfile],
                            Sigma = new float[samplesPerProfile]
                        };

                        for (int s = 0; s < samplesPerProfile; s++)
                        {
                            double t = samplesPerProfile > 1 ? (double)s / (samplesPerProfile - 1) : 0.5;
                            profile.HorizontalDist[s] = (float)(t * horizontalDist);
                            float elev = outElevations[rayIdx];
                            // A miss comes back as -1 and is stored as 0; real terrain below 0 keeps
                            // its height.
                            profile.Elevation[s] = elev != -1f ? elev : 0f;  // -1 miss → 0 (flat)
                            // All three batch paths store the same Sigma constant for every
                            // sample.
                            profile.Sigma[s] = 20000f;  // Default grassland
                            rayIdx++;
                        }

                        profiles.Add(profile);
                    }
                }

                return profiles;
            }
            catch (Exception ex)
            {
                // Only the message is logged; returning null passes control to the fallback.
                PanelLogger.LogInfo($"TerrainProfileService: GPU extraction failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// CPU fallback using Mesh.ClosestPoint per sample (original implementation).
        /// </summary>
        private List<TerrainProfileData> CpuExtraction(
            List<Point3d> sources,
            List<Point3d> receivers,
            Mesh terrain,
            int samplesPerProfile)
        {
            var profiles = new List<TerrainProfileData>();

            for (int sIdx = 0; sIdx < sources.Count; sIdx++)
            {
                for (int rIdx = 0; rIdx < receivers.Count; rIdx++)
                {
                    var src = sources[sIdx];
                    var rec = receivers[rIdx];

                    double dx = rec.X - src.X;
                    double dy = rec.Y - src.Y;
                    double horizontalDist = Math.Sqrt(dx * dx + dy * dy);

                    var profile = new TerrainProfileData
                    {
                        NumSamples = samplesPerProfile,
                        HorizontalDist = new float[samplesPerProfile],
                        Elevation = new float[samplesPerProfile],
                        Sigma = new float[samplesPerProfile]
                    };

                    for (int s = 0; s < samplesPerProfile; s++)
                    {
                        double t = samplesPerProfile > 1 ? (double)s / (samplesPerProfile - 1) : 0.5;
                        // Each sample is placed at z = 0 and the nearest mesh point is taken in
                        // 3D, so the elevation can come from a point that is not directly above or
                        // below the sample.
                        var sample3d = new Point3d(src.X + t * (rec.X - src.X), src.Y + t * (rec.Y - src.Y), 0);

                        var closest = terrain.ClosestPoint(sample3d);
                        profile.HorizontalDist[s] = (float)(t * horizontalDist);
                        profile.Elevation[s] = (float)closest.Z;
                        profile.Sigma[s] = 20000f;
                    }

                    profiles.Add(profile);
                }
            }

            return profiles;
        }

        /// <summary>
        /// Builds flat (z=0) profiles for all pairs — no terrain mesh available.
        /// </summary>
        private List<TerrainProfileData> BuildFlatProfiles(
            List<Point3d> sources,
            List<Point3d> receivers,
            int samplesPerProfile)
        {
            // Same sample positions and distances as the other paths, with elevation fixed at 0.
            var profiles = new List<TerrainProfileData>();

            for (int sIdx = 0; sIdx < sources.Count; sIdx++)
            {
                for (int rIdx = 0; rIdx < receivers.Count; rIdx++)
                {
                    var src = sources[sIdx];
                    var rec = receivers[rIdx];

                    double dx = rec.X - src.X;
                    double dy = rec.Y - src.Y;
                    double horizontalDist = Math.Sqrt(dx * dx + dy * dy);

                    var profile = new TerrainProfileData
                    {
                        NumSamples = samplesPerProfile,
                        HorizontalDist = new float[samplesPerProfile],
                        Elevation = new float[samplesPerProfile],
                        Sigma = new float[samplesPerProfile]
                    };

                    for (int s = 0; s < samplesPerProfile; s++)
                    {
                        double t = samplesPerProfile > 1 ? (double)s / (samplesPerProfile - 1) : 0.5;
                        profile.HorizontalDist[s] = (float)(t * horizontalDist);
                        profile.Elevation[s] = 0f;
                        profile.Sigma[s] = 20000f;
                    }

                    profiles.Add(profile);
                }
            }

            return profiles;
        }

        /// <summary>
        /// Helper to convert a list of TerrainProfileData into native structures accepted by OptiX.
        /// The arrays are pinned; the caller must release the returned handles with FreeNativeHandles.
        /// </summary>
        internal static (TerrainProfileNative[] natives, List<System.Runtime.InteropServices.GCHandle> handles)
            ToNative(List<TerrainProfileData> profiles)
        {
            // Three handles are added per profile, in the order horizontal distance, elevation,
            // sigma, and natives[i] corresponds to profiles[i].
            var handles = new List<System.Runtime.InteropServices.GCHandle>();
            var natives = new TerrainProfileNative[profiles.Count];

            for (int i = 0; i < profiles.Count; i++)
            {
                var p = profiles[i];
                // A pinned handle stops the garbage collector from moving the array, so the
                // address taken from it stays valid until the handle is freed.
                var hHorizontal = System.Runtime.InteropServices.GCHandle.Alloc(p.HorizontalDist, System.Runtime.InteropServices.GCHandleType.Pinned);
                var hElevation = System.Runtime.InteropServices.GCHandle.Alloc(p.Elevation, System.Runtime.InteropServices.GCHandleType.Pinned);
                var hSigma = System.Runtime.InteropServices.GCHandle.Alloc(p.Sigma, System.Runtime.InteropServices.GCHandleType.Pinned);

                handles.Add(hHorizontal);
                handles.Add(hElevation);
                handles.Add(hSigma);

                // NumSamples is copied from the property rather than from an array length; the
                // builders in this class keep the two equal.
                natives[i] = new TerrainProfileNative
                {
                    NumSamples = p.NumSamples,
                    HorizontalDist = hHorizontal.AddrOfPinnedObject(),
                    Elevation = hElevation.AddrOfPinnedObject(),
                    Sigma = hSigma.AddrOfPinnedObject()
                };
            }

            return (natives, handles);
        }

        /// <summary>
        /// Frees all pinned GCHandles returned by ToNative.
        /// </summary>
        public static void FreeNativeHandles(List<System.Runtime.InteropServices.GCHandle> handles)
        {
            // Once these handles are freed, the pointers stored in the native structs must not be
            // used again.
            foreach (var h in handles)
            {
                if (h.IsAllocated)
                    h.Free();
            }
        }
    }

    /// <summary>
    /// Terrain profile data for a single source-receiver pair.
    /// </summary>
    public class TerrainProfileData
    {
        /// <summary>
        /// The arrays start empty rather than null; NumSamples is set separately, and the builders
        /// here make it match the array lengths.
        /// </summary>
        public int NumSamples { get; set; }
        public float[] HorizontalDist { get; set; } = Array.Empty<float>();
        public float[] Elevation { get; set; } = Array.Empty<float>();
        public float[] Sigma { get; set; } = Array.Empty<float>();
    }
}
