/*
 * Declares how a displayed result can be probed with a ray to read its value at the hit point.
 */
using Rhino.Geometry;

namespace Normero.Core.Domain.Interfaces
{
    public interface IInspectable
    {
        string SystemId { get; }
        
        string Units { get; }
        
        bool IsActive { get; }

        /// <summary>
        /// The nullable result lets an implementation return no value for a ray. Implementers that
        /// don't override IsDiffMode report false.
        /// </summary>
        InspectResult? Inspect(Line ray);

        // Optional Diff Hook
        bool IsDiffMode => false;
    }

    public readonly struct InspectResult
    {
        public double Value { get; }
        public Point3d HitPoint { get; }
        public bool IsInterpolated { get; }

        public InspectResult(double value, Point3d hitPoint, bool isInterpolated)
        {
            Value = value;
            HitPoint = hitPoint;
            IsInterpolated = isInterpolated;
        }
    }
}
