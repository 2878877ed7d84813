using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Semantic.Core;

namespace Normero.Features.Semantic.Clustering
{
    /// <summary>
    /// RANSAC-based plane detection for identifying large horizontal and vertical surfaces
    /// These detected planes can be used as structural references for grouping scene objects
    /// 
    /// Also assigns each object to its best-fitting plane using distance and normal alignment
    /// </summary>
    public class RANSACPlaneDetection
    {
        /// <summary>
        /// Nine sampled points per object: the centroid plus the eight bounding-box corners, as
        /// added in DetectPlanes.
        /// </summary>
        private const int PointsPerObject = 9;

        /// <summary>
        /// Rejects NaN and infinite coordinates, which would poison distance sums and plane fits
        /// downstream.
        /// </summary>
        private static bool IsFinite(Point3d pt)
        {
            return !double.IsNaN(pt.X) && !double.IsNaN(pt.Y) && !double.IsNaN(pt.Z) &&
                   !double.IsInfinity(pt.X) && !double.IsInfinity(pt.Y) && !double.IsInfinity(pt.Z);
        }

        
        /// <summary>
        /// Returns the detected planes plus, for every input object, the index of its best plane,
        /// or -1 when none fits.
        /// </summary>
        public PlaneDetectionResult DetectPlanesWithAssignments(
            Dictionary<Guid, SceneObjectRecord> objects,
            ClusterConfig config)
        {
            var planes = DetectPlanes(objects, config);

            var objectPlaneIndex = new Dictionary<Guid, int>();

            foreach (var obj in objects.Values)
            {
                int assignedIndex = -1;
                double bestScore = double.MaxValue;

                // Objects with a non-finite centroid still get an entry, so every key of objects
                // appears in the result.
                if (!IsFinite(obj.Centroid))
                {
                    objectPlaneIndex[obj.ObjectId] = -1;
                    continue;
                }

                var objNormal = EstimateObjectNormal(obj);

                for (int i = 0; i < planes.Count; i++)
                {
                    var plane = planes[i];
                    var distance = Math.Abs(plane.DistanceTo(obj.Centroid));

                    // Skip invalid distances
                    if (double.IsNaN(distance) || double.IsInfinity(distance))
                        continue;
                    
                    // Only planes within the RANSAC distance threshold compete; if none qualifies
                    // the object keeps -1.
                    if (distance < config.RansacDistanceThreshold)
                    {
                        // With no usable normal estimate the object is scored as if half-aligned,
                        // so distance dominates.
                        double normalScore = 0.5;
                        if (objNormal.HasValue)
                        {
                            normalScore = Math.Abs(objNormal.Value * plane.Normal);
                        }
                        
                        // Prevent division by zero or very small normal scores
                        double safeNormalScore = Math.Max(0.1, normalScore);
                        // Distance is divided by alignment, so a misaligned plane looks farther.
                        // Example: distance 0.2 with alignment 0.5 scores 0.4; alignment 0.05 is
                        // floored to 0.1 and scores 2.0.
                        double normalizedDistance = distance / safeNormalScore;
                        
                        // Strict less-than keeps the earlier plane on ties.
                        if (normalizedDistance < bestScore)
                        {
                            bestScore = normalizedDistance;
                            assignedIndex = i;
                        }
                    }
                }

                objectPlaneIndex[obj.ObjectId] = assignedIndex;
            }


            return new PlaneDetectionResult
            {
                Planes = planes,
                ObjectPlaneIndex = objectPlaneIndex
            };
        }

        /// <summary>
        /// Detect structural planes in the scene using RANSAC algorithm
        /// </summary>
        public List<Plane> DetectPlanes(
            Dictionary<Guid, SceneObjectRecord> objects,
            ClusterConfig config)
        {
            var detectedPlanes = new List<Plane>();

            // Collect points from all objects
            var points = new List<Point3d>();
            foreach (var obj in objects.Values)
            {
                if (obj.BoundingBox.IsValid && IsFinite(obj.Centroid))
                {
                    var bbox = obj.BoundingBox;
                    if (IsFinite(bbox.Min) && IsFinite(bbox.Max))
                    {
                        // Add points from all 8 corners and center
                        points.Add(obj.Centroid);
                        points.Add(new Point3d(bbox.Min.X, bbox.Min.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Max.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Min.Z));
                        points.Add(new Point3d(bbox.Min.X, bbox.Min.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Min.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Max.X, bbox.Max.Y, bbox.Max.Z));
                        points.Add(new Point3d(bbox.Min.X, bbox.Max.Y, bbox.Max.Z));
                    }
                }
            }

            // Too few collected points returns an empty list, and the assignment step then gives
            // every object -1.
            if (points.Count < config.RansacMinPoints)
            {
                return detectedPlanes;
            }

            // RANSAC iterations
            var random = new Random(42);
            for (int iteration = 0; iteration < config.RansacIterations; iteration++)
            {
                // Select 3 random points
                var indices = new HashSet<int>();
                // The second bound stops the loop from spinning forever when fewer than three
                // points exist.
                while (indices.Count < 3 && indices.Count < points.Count)
                {
                    indices.Add(random.Next(points.Count));
                }

                if (indices.Count < 3)
                    continue;

                var sampledPoints = indices.Select(i => points[i]).ToList();

                // Fit plane through these points
                var testPlane = new Plane(sampledPoints[0], sampledPoints[1], sampledPoints[2]);

                // Collinear or coincident samples produce an invalid plane and the iteration is
                // skipped.
                if (!testPlane.IsValid)
                    continue;

                // Count inliers (points close to plane)
                var inliers = new List<Point3d>();
                foreach (var point in points)
                {
                    var distance = Math.Abs(testPlane.DistanceTo(point));
                    
                    // Skip NaN/Infinity distances
                    if (double.IsNaN(distance) || double.IsInfinity(distance))
                        continue;
                    
                    if (distance <= config.RansacDistanceThreshold)
                    {
                        inliers.Add(point);
                    }
                }

                // If we have enough inliers, refine the plane
                if (inliers.Count >= config.RansacMinPoints)
                {
                    // The plane is refit over all inliers so it is not biased by the three sampled
                    // points.
                    var refinedPlane = FitPlaneToPoints(inliers);
                    if (refinedPlane.IsValid)
                    {
                        detectedPlanes.Add(refinedPlane);
                    }
                }
            }

            // Remove duplicate planes
            return RemoveDuplicatePlanes(detectedPlanes, config.RansacDistanceThreshold);
        }

        /// <summary>
        /// Fit a plane to a set of points using PCA (Principal Component Analysis)
        /// </summary>
        private Plane FitPlaneToPoints(List<Point3d> points)
        {
            // Fewer than three points cannot define a plane; callers check IsValid on the result.
            if (points.Count < 3)
                return Plane.Unset;

            // Compute centroid
            var centroid = new Point3d(
                points.Average(p => p.X),
                points.Average(p => p.Y),
                points.Average(p => p.Z)
            );

            // Compute covariance matrix
            double xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;

            foreach (var point in points)
            {
                double dx = point.X - centroid.X;
                double dy = point.Y - centroid.Y;
                double dz = point.Z - centroid.Z;

                xx += dx * dx;
                xy += dx * dy;
                xz += dx * dz;
                yy += dy * dy;
                yz += dy * dz;
                zz += dz * dz;
            }

            // Dividing by n gives the population covariance; the scale does not change the
            // eigenvectors.
            int n = points.Count;
            xx /= n;
            xy /= n;
            xz /= n;
            yy /= n;
            yz /= n;
            zz /= n;

            // Find eigenvector corresponding to smallest eigenvalue
            // This gives us the normal to the best-fit plane
            var normal = ComputeSmallestEigenvector(xx, xy, xz, yy, yz, zz);

            // Normalize
            if (normal.Length > 1e-6)
            {
                normal.Unitize();
                return new Plane(centroid, normal);
            }

            return Plane.Unset;
        }

        /// <summary>
        /// Compute the eigenvector corresponding to the smallest eigenvalue
        /// Uses analytical method for 3x3 symmetric matrices.
        /// </summary>
        private Vector3d ComputeSmallestEigenvector(double xx, double xy, double xz, double yy, double yz, double zz)
        {
            // === Analytical eigen-decomposition of the flat covariance matrix ===
            // Matrix: [xx,xy,xz; xy,yy,yz; xz,yz,zz]

            // 1. Compute eigenvalues via the analytical cubic solution
            double p1 = xx + yy + zz;                                          // trace
            // p1, p2 and p3 are the coefficients of the characteristic cubic of the symmetric
            // covariance matrix.
            double p2 = xx * yy + xx * zz + yy * zz - xy * xy - xz * xz - yz * yz; // sum of principal minors
            double p3 = xx * yy * zz + 2 * xy * xz * yz - xx * yz * yz - yy * xz * xz - zz * xy * xy; // determinant

            // Solve for eigenvalues using the characteristic polynomial
            double q = p1 / 3.0;
            double p2q = p2 - p1 * p1 / 3.0;
            double r = -(2 * p1 * p1 * p1 - 9 * p1 * p2 + 27 * p3) / 27.0;

            // Use depressed cubic: lambda = q + 2*sqrt(-p2q/3) * cos((acos(-r/(2*(-p2q/3)^(3/2))) + k*2pi)/3)
            double em;
            double e1, e2, e3;

            // Three distinct real roots give a strictly negative discriminant; near-zero or
            // positive values are treated as repeated roots.
            if (r * r / 4.0 + p2q * p2q * p2q / 27.0 < -1e-14)
            {
                double sqrtFacQ = Math.Sqrt(-p2q / 3.0);
                double acosArg = -r / (2.0 * sqrtFacQ * sqrtFacQ * sqrtFacQ);
                // Rounding can push the argument just outside [-1, 1], where Math.Acos returns
                // NaN.
                acosArg = Math.Max(-1.0, Math.Min(1.0, acosArg)); // clamp
                double theta = Math.Acos(acosArg) / 3.0;
                double sqrtDisc = 2.0 * sqrtFacQ;

                e1 = sqrtDisc * Math.Cos(theta) + q;
                e2 = sqrtDisc * Math.Cos(theta - 2.0 * Math.PI / 3.0) + q;
                e3 = sqrtDisc * Math.Cos(theta - 4.0 * Math.PI / 3.0) + q;
            }
            else
            {
                // Fallback: repeated eigenvalues
                // Return normal along the axis with smallest variance
                if (xx <= yy && xx <= zz) return new Vector3d(1, 0, 0);
                // Repeated eigenvalues leave the normal ambiguous, so the axis of least variance
                // is used instead.
                if (yy <= xx && yy <= zz) return new Vector3d(0, 1, 0);
                return new Vector3d(0, 0, 1);
            }

            // Smallest eigenvalue
            em = Math.Min(e1, Math.Min(e2, e3));

            // 2. Compute the eigenvector for smallest eigenvalue em
            //    The eigenvector is a cross product of two rows of (A - em*I)
            double a11 = xx - em, a12 = xy, a13 = xz;
            double a21 = xy, a22 = yy - em, a23 = yz;
            double a31 = xz, a32 = yz, a33 = zz - em;

            // Choose the two rows with largest magnitude cross product for numerical stability
            Vector3d cross12 = new Vector3d(a12 * a23 - a13 * a22, a13 * a21 - a11 * a23, a11 * a22 - a12 * a21);
            Vector3d cross13 = new Vector3d(a12 * a33 - a13 * a32, a13 * a31 - a11 * a33, a11 * a32 - a12 * a31);
            Vector3d cross23 = new Vector3d(a22 * a33 - a23 * a32, a23 * a31 - a21 * a33, a21 * a32 - a22 * a31);

            // Pick the largest magnitude cross product
            double len12 = cross12.Length, len13 = cross13.Length, len23 = cross23.Length;
            Vector3d result;
            // The longest cross product comes from the least parallel row pair, which keeps
            // rounding error lowest.
            if (len12 >= len13 && len12 >= len23) result = cross12;
            else if (len13 >= len12 && len13 >= len23) result = cross13;
            else result = cross23;

            // All cross products vanish when the rows are nearly dependent; the axis fallback then
            // applies. The vector returned is not unit length, which FitPlaneToPoints handles.
            if (result.Length < 1e-12)
            {
                // Degenerate case, fallback to axis alignment
                if (xx <= yy && xx <= zz) return new Vector3d(1, 0, 0);
                if (yy <= xx && yy <= zz) return new Vector3d(0, 1, 0);
                return new Vector3d(0, 0, 1);
            }

            return result;
        }

        
        /// <summary>
        /// Treats thin boxes as flat panels and returns the axis of the thinnest side as their
        /// normal.
        /// </summary>
        private Vector3d? EstimateObjectNormal(SceneObjectRecord obj)
        {
            var bbox = obj.BoundingBox;
            if (!bbox.IsValid)
                return null;
            
            double dx = bbox.Max.X - bbox.Min.X;
            double dy = bbox.Max.Y - bbox.Min.Y;
            double dz = bbox.Max.Z - bbox.Min.Z;
            
            double minDim = Math.Min(dx, Math.Min(dy, dz));
            double maxDim = Math.Max(dx, Math.Max(dy, dz));
            
            // Degenerate boxes, and boxes whose thinnest side exceeds half the longest, have no
            // clear normal.
            if (maxDim < 1e-6 || minDim / maxDim > 0.5)
                return null;
            
            // On equal thin sides X wins over Y, and Y wins over Z.
            if (minDim == dx)
                return new Vector3d(1, 0, 0);
            if (minDim == dy)
                return new Vector3d(0, 1, 0);
            return new Vector3d(0, 0, 1);
        }

        /// <summary>
        /// Remove duplicate or very similar planes
        /// </summary>
        private List<Plane> RemoveDuplicatePlanes(List<Plane> planes, double threshold)
        {
            var uniquePlanes = new List<Plane>();

            foreach (var plane in planes)
            {
                bool isDuplicate = false;

                foreach (var existing in uniquePlanes)
                {
                    // Check if normals are similar
                    var normalDot = Math.Abs(plane.Normal * existing.Normal);
                    
                    // Check if origins are close
                    var originDistance = plane.Origin.DistanceTo(existing.Origin);

                    // Planes match when within about 18 degrees (|cos| > 0.95) and their origins
                    // lie within twice the distance threshold.
                    if (normalDot > 0.95 && originDistance < threshold * 2)
                    {
                        isDuplicate = true;
                        break;
                    }
                }

                if (!isDuplicate)
                {
                    uniquePlanes.Add(plane);
                }
            }

            return uniquePlanes;
        }
    }
}
