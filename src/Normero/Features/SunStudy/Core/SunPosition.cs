using System;
using Rhino.Geometry;

namespace Normero.Features.SunStudy.Core
{
    /// <summary>
    /// Position of the sun at one instant and place, as computed by <see cref="SolarCalculator"/>.
    /// Angles are in degrees; the azimuth is measured clockwise from north, and
    /// <see cref="Direction"/> is the unit vector towards the sun in a frame with x = east,
    /// y = north and z = up.
    /// </summary>
    public class SunPosition
    {
        public double Azimuth { get; set; }
        public double Elevation { get; set; }
        public Vector3d Direction { get; set; }
        /// <summary>UTC instant the position was computed for.</summary>
        public DateTime DateTime { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>The sun is above the horizon.</summary>
        public bool IsDaytime => Elevation > 0;
    }
}
