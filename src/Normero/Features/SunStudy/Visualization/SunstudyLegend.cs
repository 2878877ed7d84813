using Rhino.Geometry;
using System;
using Normero.Core.Geometry;

namespace Normero.Features.SunStudy.Visualization
{
    /// <summary>
    /// Creates a color legend for sunlight visualization.
    /// Can be added as viewport-space geometry or standalone mesh.
    /// </summary>
    public static class SunStudyLegend
    {
        public class LegendConfig
        {
            public Point3d Position { get; set; } = new Point3d(0, 0, 0);
            public double Width { get; set; } = 10.0;
            public double Height { get; set; } = 1.0;
            public int Steps { get; set; } = 20;
            public string Title { get; set; } = "Sunlight Hours";
            public System.Drawing.Color MinColor { get; set; } = System.Drawing.Color.FromArgb(250, 250, 240);
            public System.Drawing.Color MidColor { get; set; } = System.Drawing.Color.FromArgb(255, 190, 0);
            public System.Drawing.Color MaxColor { get; set; } = System.Drawing.Color.FromArgb(255, 102, 0);
            public double MinValue { get; set; } = 0.0;
            public double MaxValue { get; set; } = 12.0;
        }

        /// <summary>
        /// Creates a color legend mesh for sunlight hours visualization.
        /// </summary>
        public static Mesh CreateLegendMesh(LegendConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // Create the gradient bar
            var legendMesh = new Mesh();

            // Steps must be positive. Zero gives an infinite step width and NaN positions.
            double stepWidth = config.Width / config.Steps;
            var basePoint = config.Position;

            // Create vertices for the gradient bar
            for (int i = 0; i <= config.Steps; i++)
            {
                double normalized = (double)i / config.Steps;
                double x = basePoint.X + i * stepWidth;

                // Bottom edge
                legendMesh.Vertices.Add(new Point3d(x, basePoint.Y, basePoint.Z));
                // Top edge
                legendMesh.Vertices.Add(new Point3d(x, basePoint.Y + config.Height, basePoint.Z));

                // Add color (gradient along the width)
                var color = HeatmapPresets.ColorFromValue(normalized, 0.0, 1.0,
                                                  new[] { config.MinColor, config.MidColor, config.MaxColor });
                legendMesh.VertexColors.Add(color);
                legendMesh.VertexColors.Add(color);
            }

            // Create faces
            for (int i = 0; i < config.Steps; i++)
            {
                int baseIdx = i * 2;
                // This ordering makes each quad go bottom-left, top-left, top-right, bottom-right.
                // For example, step 0 uses vertices 0, 1, 3 and 2.
                legendMesh.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 3, baseIdx + 2);
            }

            legendMesh.Normals.ComputeNormals();
            // Compact runs after all vertices and colors are added, and each vertex gets exactly
            // one color.
            legendMesh.Compact();

            return legendMesh;
        }

        /// <summary>
        /// Creates text labels for the legend (min, mid, max values).
        /// </summary>
        public static TextDot[] CreateLegendLabels(LegendConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var labels = new TextDot[5];
            var basePoint = config.Position;

            // Create labels at 0%, 25%, 50%, 75%, 100%
            for (int i = 0; i <= 4; i++)
            {
                double normalized = i / 4.0;
                double x = basePoint.X + normalized * config.Width;
                // Labels sit a fixed 0.5 model units below the bar, whatever its Height is.
                double y = basePoint.Y - 0.5; // Below the legend

                // The labels split the value range into quarters. With the defaults 0 to 12 they
                // read 0.0h, 3.0h, 6.0h, 9.0h and 12.0h.
                double value = config.MinValue + normalized * (config.MaxValue - config.MinValue);
                string labelText = $"{value:F1}h";

                labels[i] = new TextDot(labelText, new Point3d(x, y, basePoint.Z));
            }

            return labels;
        }

        /// <summary>
        /// Creates a title label for the legend.
        /// </summary>
        public static TextDot CreateLegendTitle(LegendConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var basePoint = config.Position;
            double centerX = basePoint.X + config.Width / 2;
            double topY = basePoint.Y + config.Height + 0.5; // Above the legend

            return new TextDot(config.Title, new Point3d(centerX, topY, basePoint.Z));
        }

        /// <summary>
        /// Gets the color for a specific sunlight value using the legend configuration.
        /// </summary>
        public static System.Drawing.Color GetColorForValue(double value, LegendConfig config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            return HeatmapPresets.ColorFromValue(value, config.MinValue, config.MaxValue,
                                          new[] { config.MinColor, config.MidColor, config.MaxColor });
        }

        /// <summary>
        /// Creates a complete legend (mesh + labels + title) for sunlight visualization.
        /// </summary>
        public static void CreateCompleteLegend(LegendConfig config, 
            out Mesh legendMesh, out TextDot[] labels, out TextDot title)
        {
            legendMesh = CreateLegendMesh(config);
            labels = CreateLegendLabels(config);
            title = CreateLegendTitle(config);
        }
    }
}
