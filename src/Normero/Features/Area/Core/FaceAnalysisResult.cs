namespace Normero.Features.Area.Core
{
    /// <summary>
    /// Stores analysis result for a single face of a Brep
    /// Used for detailed audit logging and verification
    /// </summary>
    public class FaceAnalysisResult
    {
        /// <summary>
        /// FaceIndex is the face's position within its Brep, so results are only meaningful next to
        /// the Brep they were computed from.
        /// </summary>
        public int FaceIndex { get; set; }
        public double Area { get; set; }
        public FaceClassification Classification { get; set; }
        /// <summary>
        /// AverageNormalZ is the Z component of the face normal. Near 1 the face points up, near -1
        /// it points down, and near 0 it is vertical.
        /// </summary>
        public double AverageNormalZ { get; set; }
        public double CenterZ { get; set; }

        /// <summary>Which method was used to calculate Area</summary>
        public string AreaCalculationMethod { get; set; } = "Unknown";

        /// <summary>Reason for the classification</summary>
        public string ClassificationReason { get; set; } = "Not analyzed";

        public override string ToString()
        {
            // Area and Z are printed with two decimals and NormalZ with three. This keeps
            // near-vertical normals such as 0.004 distinguishable from zero in audit logs.
            return $"Face[{FaceIndex}]: {Classification} | Area={Area:F2} | NormalZ={AverageNormalZ:F3} | Z={CenterZ:F2} | Method={AreaCalculationMethod} | Reason={ClassificationReason}";
        }
    }
}
