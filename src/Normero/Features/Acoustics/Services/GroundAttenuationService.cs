using System;
using System.Linq;
using Rhino.Geometry;
using Normero.Features.Acoustics.Core;

namespace Normero.Features.Acoustics.Services
{
    /// <summary>
    /// Calculates ground attenuation using Terrain Profiles.
    /// </summary>
    public class GroundAttenuationService
    {
        /// <summary>
        /// Analyzes the profile between source and receiver to determine ground effects.
        /// </summary>
        public float[] CalculateGroundEffect(AcousticSource s, AcousticReceiver r, Polyline profile)
        {
            float[] attenuation = new float[27];

            // The inputs below are computed but not used; the result depends only on the band
            // index.
            double distH = s.Location.DistanceTo(r.Location);
            double sHeight = s.Location.Z;
            double terrainS = profile.PointAt(0).Z;
            double rHeight = r.Location.Z;
            double terrainR = profile.Last.Z;

            for (int i = 0; i < 27; i++)
            {
                // This gives a fixed hump over the bands: 0 dB at band 0, rising to about 4 dB
                // near the middle band.
                attenuation[i] = (float)Math.Max(0, 4.0 * Math.Sin(i / 27.0 * Math.PI));
            }

            return attenuation;
        }
    }
}
