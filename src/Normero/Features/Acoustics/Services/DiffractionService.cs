/*
 * Two separate helpers: one reports where the segment from source to receiver first hits an
 * obstacle mesh, and the other turns a path difference into a 27-band barrier reduction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// CPU calculation of edge diffraction using Fresnel and Maekawa models.
    /// </summary>
    public class DiffractionService
    {
        /// <summary>
        /// Detects intersection with obstacles.
        /// </summary>
        public bool IsObstructed(Point3d source, Point3d receiver, IEnumerable<Mesh> obstacles, out Point3d hitPoint)
        {
            hitPoint = Point3d.Unset;
            // The direction is the unnormalized vector from source to receiver, so ray parameter 0
            // is the source and 1 is the receiver.
            var ray = new Ray3d(source, receiver - source);
            double dist = source.DistanceTo(receiver);

            foreach (var mesh in obstacles)
            {
                double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);
                // A negative t means no hit; only hits strictly between the two ends count. The
                // first mesh in enumeration order that is hit is reported, which may not be the
                // nearest one.
                if (t > 0 && t < 1.0)
                {
                    hitPoint = ray.PointAt(t);
                    return true;
                }
            }
            return false;
        }

        public float[] CalculateDiffraction(double pathDifference)
        {
            float[] reduction = new float[27];
            // ISO 9613-2 approximation
            // Dz = 10 * log10(3 + 20*N) where N = Fresnel number ~ 2*delta/lambda
            double[] bands = { 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000 };
            // With c = 340 m/s and the 27 band centres, the wavelength at 1000 Hz is 0.34 m.
            double c = 340.0;

            for (int i = 0; i < 27; i++)
            {
                double lambda = c / bands[i];
                double N = 2 * pathDifference / lambda;
                // Example: a path difference of 0.5 m at 1000 Hz gives N ≈ 2.94 and 10·log10(61.8)
                // ≈ 17.9 dB. For N ≥ 0 the result is at least about 4.8 dB, so the clamp at 0 only
                // acts when the path difference is negative.
                reduction[i] = (float)Math.Max(0, 10 * Math.Log10(3.0 + 20.0 * N));
            }
            return reduction;
        }
    }
}
