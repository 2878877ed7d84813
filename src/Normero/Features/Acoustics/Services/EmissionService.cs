/*
 * Computes a per-meter road sound power spectrum from flow, speed and heavy-vehicle ratio, and
 * splits a curve into evenly spaced road point sources. The two methods are independent: each
 * source from DiscretizeCurve carries a fresh 27-band array left at zero.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Normero.Features.Acoustics.Core;
using Normero.Features.Acoustics.Models;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Calculates acoustic power (Lw) based on emission models (Cnossos-EU).
    /// Discretizes Curves into AcousticSource points.
    /// </summary>
    public class EmissionService
    {
        public EmissionService() { }

        public float[] CalculateRoadEmission(AcousticAttributes attrs)
        {
            // The surface argument is fixed; only flow, speed and heavy-vehicle ratio come from
            // the attributes.
            return CnossosEuEmission.ComputeLwPerMeter(
                attrs.RoadFlow, 
                attrs.RoadSpeed, 
                attrs.HeavyVehicleRatio, 
                "dense");
        }

        /// <summary>
        /// Slices a Rhino Curve into a series of AcousticSource points.
        /// </summary>
        public List<AcousticSource> DiscretizeCurve(Curve curve, double maxSegmentLength = 2.0)
        {
            var sources = new List<AcousticSource>();
            if (curve == null || !curve.IsValid) return sources;

            double len = curve.GetLength();
            // Example: a 9 m curve with a 2 m maximum gives ceil(4.5) = 5 segments. A curve of
            // zero length still yields one source.
            int count = (int)System.Math.Max(1, System.Math.Ceiling(len / maxSegmentLength));

            for (int i = 0; i < count; i++)
            {
                // With count 5, t takes the values 0.1, 0.3, 0.5, 0.7 and 0.9. These are spaced
                // evenly in the normalized parameter, so the points are equally spaced along the
                // curve only where its parameterization is uniform.
                double t = (double)i / count + (0.5 / count); // Center of segment
                double s = curve.Domain.ParameterAt(t);
                Point3d pt = curve.PointAt(s);
                Vector3d tan = curve.TangentAt(s);

                // Each source id is the hash code of a new Guid.
                sources.Add(new AcousticSource(
                    System.Guid.NewGuid().GetHashCode(),
                    pt,
                    tan,
                    new float[27],
                    AcousticSourceType.Road
                ));
            }

            return sources;
        }
    }
}
