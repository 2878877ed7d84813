using System;
using System.Collections.Generic;
using System.Linq;
using Normero.Core.Geometry;
using Normero.Features.Semantic.Interop;
using Rhino.Geometry;

namespace Normero.Features.SunStudy.Core
{
    public class SkyDomeVisibility
    {
        private readonly int _sampleCount;
        private readonly OptiXNative.Float3[] _directions;
        private readonly float[] _weights;
        private float[][] _visibilityCache;  // [pointIndex, sampleIndex] 0=blocked, 1=visible

        /// <summary>
        /// Directions are built once at construction; no visibility exists until Precompute runs.
        /// </summary>
        public SkyDomeVisibility(int sampleCount = 64)
        {
            _sampleCount = sampleCount;
            GenerateDomeDirections(sampleCount, out _directions, out _weights);
        }

        /// <summary>Precompute visibility per grid point per sample direction (one-time).</summary>
        public void Precompute(List<GridGenerator.GridPoint> gridPoints)
        {
            // A null or empty grid leaves the cache unset, so IsPrecomputed stays false.
            if (gridPoints == null || gridPoints.Count == 0) return;

            int pointCount = gridPoints.Count;
            _visibilityCache = new float[pointCount][];
            GridGenerator.ToFloat3Arrays(gridPoints, out var origins, out _);

            // One ray per sample direction, tiled across an N×1 launch.
            for (int sample = 0; sample < _sampleCount; sample++)
            {
                var tiledDirs = Enumerable.Repeat(_directions[sample], pointCount).ToArray();
                float[] hitDist = new float[pointCount];
                // Each sample direction is sent as one launch of one ray per point, so the total
                // launch count equals SampleCount.
                OptiXWrapper.ContextRayCast(origins, tiledDirs, 1, RayDistanceCap, hitDist);

                for (int p = 0; p < pointCount; p++)
                {
                    if (_visibilityCache[p] == null)
                        _visibilityCache[p] = new float[_sampleCount];
                    // A point is visible in a direction when its ray misses (negative distance)
                    // or reaches the 10000 cap; any nearer hit counts as fully blocked.
                    _visibilityCache[p][sample] = hitDist[p] < 0 || hitDist[p] >= RayDistanceCap ? 1f : 0f;
                }
            }
        }

        private const float RayDistanceCap = 10000f;

        /// <summary>Evaluate sun exposure (hours) at all grid points for a sun position path</summary>
        public float[] EvaluateSunPath(List<SunPosition> sunPositions, float minutesPerStep)
        {
            // This returns null, not zeros, when Precompute has not run.
            if (_visibilityCache == null) return null;

            int pointCount = _visibilityCache.Length;
            float[] result = new float[pointCount];

            var daytimePositions = sunPositions.Where(p => p.IsDaytime).ToList();

            foreach (var sun in daytimePositions)
            {
                var sunDir = new Vector3d(sun.Direction.X, sun.Direction.Y, sun.Direction.Z);

                for (int p = 0; p < pointCount; p++)
                {
                    float illumination = InterpolateVisibility(p, sunDir);
                    // Each daytime step adds its minutes scaled by the visibility fraction, which
                    // lies between 0 and 1.
                    result[p] += illumination * minutesPerStep;
                }
            }

            // Convert minutes to hours
            for (int i = 0; i < result.Length; i++)
                result[i] /= 60f;

            return result;
        }

        /// <summary>Interpolate visibility using K=3 nearest sample directions, weighted by alignment cosine</summary>
        private float InterpolateVisibility(int pointIndex, Vector3d direction)
        {
            if (_visibilityCache == null) return 0f;

            var vis = _visibilityCache[pointIndex];

            // Compute dot product with each sample direction
            var dots = new float[_sampleCount];
            for (int s = 0; s < _sampleCount; s++)
            {
                var dir = _directions[s];
                dots[s] = (float)(direction.X * dir.x + direction.Y * dir.y + direction.Z * dir.z);
            }

            // Find top 3 by dot product
            var topIndices = Enumerable.Range(0, _sampleCount)
                                       .OrderByDescending(i => dots[i])
                                       .Take(3)
                                       .ToList();

            // Weighted average using dot product as weight (clamped to positive for weighting)
            float weightSum = 0f;
            float weightedVis = 0f;

            foreach (int s in topIndices)
            {
                float w = Math.Max(0f, dots[s]);
                weightSum += w;
                weightedVis += w * vis[s];
            }

            // All three nearest samples face away from the sun, so the nearest one's visibility is
            // used as it is.
            if (weightSum <= 0f)
                return vis[topIndices[0]]; // fallback to closest

            return weightedVis / weightSum;
        }

        private void GenerateDomeDirections(int count, out OptiXNative.Float3[] directions, out float[] weights)
        {
            directions = new OptiXNative.Float3[count];
            weights = new float[count];

            // Fibonacci hemisphere sampling
            // z = cos(zenith) from ~1 down to ~0, phi advances by the golden angle
            for (int i = 0; i < count; i++)
            {
                // Worked example: with count 64, cos(zenith) runs from 0.992 down to 0.008, so
                // every sample lies strictly above the horizon.
                double theta = 1.0 - (i + 0.5) / count; // cos(zenith)
                // The step is the golden angle in radians, 3 − √5 times π, which is about 2.40
                // rad.
                double phi = i * Math.PI * (3.0 - Math.Sqrt(5.0)); // Fibonacci spiral

                double sinTheta = Math.Sqrt(Math.Max(0.0, 1.0 - theta * theta));
                double x = Math.Cos(phi) * sinTheta;
                double y = Math.Sin(phi) * sinTheta;
                double z = theta;

                directions[i] = new OptiXNative.Float3 { x = (float)x, y = (float)y, z = (float)z };
                weights[i] = 1.0f / count; // uniform weight
            }
        }

        public int SampleCount => _sampleCount;
        public int PointCount => _visibilityCache?.Length ?? 0;
        public bool IsPrecomputed => _visibilityCache != null;

        /// <summary>Return the direction vector at the given sample index.
        /// This is the authoritative definition of sample i → direction —
        /// consumers that need per-sample contributions (cosine-weighted diffuse)
        /// should use this rather than re-generating the fibonacci hemisphere.</summary>
        public Vector3d GetSampleDirection(int i)
        {
            var d = _directions[i];
            return new Vector3d(d.x, d.y, d.z);
        }

        /// <summary>Return the sample weight (unit-sum across _sampleCount samples).</summary>
        public float GetSampleWeight(int i) => _weights[i];

        /// <summary>Return the visibility (0..1) for (point, sample). 0 means blocked;
        /// 1 means unobstructed in that direction. Returns 0 when the cache hasn't been
        /// precomputed yet — the contract is 'visibility of unmapped data reads as occluded.'</summary>
        public float GetVisibility(int pointIndex, int sampleIndex)
        {
            if (_visibilityCache == null) return 0.0f;
            // Indices are not checked against the range; an out-of-range index throws.
            return _visibilityCache[pointIndex][sampleIndex];
        }
    }
}
