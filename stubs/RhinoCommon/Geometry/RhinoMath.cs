// Part of the stand-in for the Rhino host (RhinoCommon): unit systems and numeric helpers.
namespace Rhino
{
    public enum UnitSystem
    {
        None = 0,
        Meters = 4,
        Feet = 9,
    }

    public static class RhinoMath
    {
        internal const double UnsetValue = -1.23432101234321e+308;
        internal const double ZeroTolerance = 2.3283064365386962890625e-10;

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
