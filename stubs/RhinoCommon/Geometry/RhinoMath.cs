// Part of the stand-in for the Rhino host (RhinoCommon): unit systems and numeric helpers.
namespace Rhino
{
    public enum UnitSystem
    {
        None,
        Meters,
        Feet,
    }

    public static class RhinoMath
    {
        internal const double UnsetValue = double.MinValue;
        internal const double ZeroTolerance = 1e-10;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        internal static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

        static double MetersPerUnit(UnitSystem u) => u switch
        {
            UnitSystem.Meters => 1.0,
            UnitSystem.Feet => 0.3048,
            _ => 1.0,
        };

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to || from == UnitSystem.None || to == UnitSystem.None) return 1.0;
            return MetersPerUnit(from) / MetersPerUnit(to);
        }
    }
}
