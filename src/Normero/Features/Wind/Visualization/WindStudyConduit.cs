using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Core.Geometry;
using Normero.Core.Infrastructure;

namespace Normero.Features.Wind.Visualization
{
    /// <summary>
    /// Rhino display conduit for wind simulation results.
    /// Renders wind velocity data as:
    ///   - Heatmap surface/slice (colored mesh by wind speed)
    ///   - Velocity arrows (oriented arrows showing flow direction and magnitude)
    ///   - Streamlines (3D polylines following the flow field)
    ///   - Particle traces (particle positions with trails)
    /// </summary>
    public class WindStudyConduit : Rhino.Display.DisplayConduit, Normero.Core.Domain.Interfaces.IInspectable
    {
        // ---- Heatmap geometry ----
        private Mesh? _heatmapMesh;
        private float[]? _heatmapValues; // velocity magnitudes per mesh vertex
        private readonly object _lock = new object();

        // ---- Arrow geometry ----
        private List<Line> _arrows = new();
        private List<Color> _arrowColors = new();
        public float ArrowScale { get; set; } = 1.0f;
        public int ArrowThickness { get; set; } = 2;
        public Color ArrowColor { get; set; } = Color.FromArgb(180, 40, 40, 40);

        // ---- Streamlines ----
        private List<Polyline> _streamlines = new();
        public int StreamlineThickness { get; set; } = 2;
        public Color StreamlineColor { get; set; } = Color.FromArgb(200, 0, 100, 200);
        private List<List<Color>> _streamlineColors = new();

        // ---- Particle traces ----
        private List<Point3d> _particlePoints = new();
        private List<Color> _particleColors = new();
        private List<Line> _particleTrails = new();
        private List<Color> _trailColors = new();
        private PointCloud? _cachedParticleCloud;

        // ---- Additional slice rendering ----
        private List<(Mesh mesh, float height)> _additionalSlices = new();

        // ---- Domain boundary ----
        private bool _showDomainBox;
        private Box _domainBox = Box.Empty;
        public Color DomainBoxColor { get; set; } = Color.FromArgb(140, 100, 180, 255);
        public int DomainBoxThickness { get; set; } = 1;

        // ---- Bounding box ----
        private BoundingBox _boundingBox = BoundingBox.Empty;

        // Keep original domain info for scaling
        private int _nx, _ny;
        private float _physDx;
        private float _originX, _originY, _originZ;

        // ---- Adaptive upsampling (WP 3.4) ----
        /// <summary>User-facing: maximum side length for upsampled heatmap mesh.</summary>
        public int MaxUpsampledDimension { get; set; } = 800;

        /// <summary>When true, heatmaps are upsampled with the smoother bicubic filter instead of bilinear.</summary>
        public bool PublicationQuality { get; set; }

        /// <summary>Cached upsample dimensions — avoid re-rebuilding mesh when only colors change.</summary>
        private int _cachedUpNx, _cachedUpNy;
        private float _cachedPhysDx, _cachedOriginX, _cachedOriginY, _cachedOriginZ;

        /// <summary>
        /// Reusable upsample buffer — allocated once per mesh size, reused across slice changes.
        /// </summary>
        private float[]? _upsampleBuffer;

        /// <summary>
        /// Stores the PREVIOUS upsampled values for color interpolation (WP 4.4).
        /// </summary>
        private float[]? _prevUpsampledValues;

        /// <summary>Current upsampled values (before interpolation starts).</summary>
        private float[]? _currUpsampledValues;

        /// <summary>Palette and min/max queried for interpolation.</summary>
        private Color[]? _interpPalette;
        private float _interpMin, _interpMax;

        /// <summary>UTC ticks when the last color update completed.</summary>
        private long _lastUpdateTicks;

        /// <summary>Duration in ticks over which to interpolate from old → new colors.</summary>
        private const long INTERP_DURATION_TICKS = 10_000_000; // 1 second

        /// <summary>
        /// Gets whether the conduit is currently enabled and has geometry.
        /// </summary>
        public bool IsActive => Enabled && _heatmapMesh != null;

        public string SystemId => "wind";
        public string Units => "m/s";

        /// <summary>
        /// Configure the domain boundary box for visualization.
        /// Call after SetDomainInfo or SetHeatmapFromSlice to position the box correctly.
        /// </summary>
        /// <param name="show">Whether to draw the domain boundary box.</param>
        /// <param name="nx">Grid dimension X (required when show=true).</param>
        /// <param name="ny">Grid dimension Y (required when show=true).</param>
        /// <param name="nz">Grid dimension Z (required when show=true).</param>
        /// <param name="physDx">Physical spacing between grid cells.</param>
        /// <param name="originX">Domain origin X coordinate.</param>
        /// <param name="originY">Domain origin Y coordinate.</param>
        /// <param name="originZ">Domain origin Z coordinate.</param>
        public void SetDomainBoundary(bool show, int nx = 0, int ny = 0, int nz = 0, float physDx = 0, float originX = 0, float originY = 0, float originZ = 0)
        {
            lock (_lock)
            {
                _showDomainBox = show;
                if (show && nx > 0 && ny > 0 && nz > 0 && physDx > 0)
                {
                    var corner1 = new Point3d(originX, originY, originZ);
                    var corner2 = new Point3d(originX + nx * physDx, originY + ny * physDx, originZ + nz * physDx);
                    _domainBox = new Box(new BoundingBox(corner1, corner2));
                }
                UpdateBoundingBox();
            }
        }

        public void SetDomainInfo(int nx, int ny, float physDx, float originX, float originY, float originZ)
        {
            lock (_lock)
            {
                _nx = nx; _ny = ny; _physDx = physDx;
                _originX = originX; _originY = originY; _originZ = originZ;
            }
        }

        // ---- Upsampling with boundary guard (WP 3.3) ----

        /// <summary>
        /// Bilinear upsample a 2D scalar field by an integer factor.
        /// Returns the original array if factor ≤ 1.
        /// </summary>
        private static float[] BilinearUpsample(float[] src, int nx, int ny, int factor)
        {
            if (factor <= 1) return src;
            // Upsampling by factor f keeps every source sample and adds f-1 points between
            // neighbours, so 10 samples with f=4 become (10-1)*4+1 = 37.
            int newNx = (nx - 1) * factor + 1;
            int newNy = (ny - 1) * factor + 1;
            var dst = new float[newNx * newNy];
            BilinearUpsampleInPlace(src, nx, ny, factor, dst);
            return dst;
        }

        /// <summary>
        /// Bilinear upsample writing into a pre-allocated destination buffer.
        /// The lower cell index is clamped so the last row/column blends fully into the boundary value.
        /// </summary>
        private static void BilinearUpsampleInPlace(float[] src, int nx, int ny, int factor, float[] dst)
        {
            if (factor <= 1) { Array.Copy(src, dst, src.Length); return; }
            int newNx = (nx - 1) * factor + 1;
            int newNy = (ny - 1) * factor + 1;
            float invFactor = 1.0f / factor;

            for (int j = 0; j < newNy; j++)
            {
                float srcY = j * invFactor;
                // The lower index is capped at ny-2 so that j1 never leaves the grid. On the last
                // row this gives j0 = ny-2 and fy = 1, so the row takes the boundary value
                // exactly. This needs ny >= 2.
                int j0 = Math.Min((int)srcY, ny - 2);
                int j1 = j0 + 1;
                float fy = srcY - j0;
                float fyInv = 1.0f - fy;
                int dstBase = j * newNx;

                for (int i = 0; i < newNx; i++)
                {
                    float srcX = i * invFactor;
                    // Same cap in X. For nx=10 and f=4, the last column i=36 gives srcX=9, i0=8
                    // and fx=1, so it reads src[9] and never src[10].
                    int i0 = Math.Min((int)srcX, nx - 2);
                    int i1 = i0 + 1;
                    float fx = srcX - i0;
                    float fxInv = 1.0f - fx;

                    dst[dstBase + i] =
                        src[i0 + j0 * nx] * fxInv * fyInv +
                        src[i1 + j0 * nx] * fx    * fyInv +
                        src[i0 + j1 * nx] * fxInv * fy +
                        src[i1 + j1 * nx] * fx    * fy;
                }
            }
        }

        /// <summary>
        /// Bicubic upsample using the Mitchell-Netravali filter for smoother shading.
        /// Slower than bilinear but produces much smoother gradients
        /// for publication-quality images.
        /// </summary>
        private static void BicubicUpsampleInPlace(float[] src, int nx, int ny, int factor, float[] dst)
        {
            if (factor <= 1) { Array.Copy(src, dst, src.Length); return; }
            int newNx = (nx - 1) * factor + 1;
            int newNy = (ny - 1) * factor + 1;
            float invFactor = 1.0f / factor;

            for (int j = 0; j < newNy; j++)
            {
                float srcY = j * invFactor;
                // There is no cap here: the 4x4 taps reach from j1-1 to j1+2, and each tap is
                // clamped on its own below. On the last row j1 = ny-1 and fy = 0.
                int j1 = (int)srcY;
                float fy = srcY - j1;
                int dstBase = j * newNx;

                for (int i = 0; i < newNx; i++)
                {
                    float srcX = i * invFactor;
                    int i1 = (int)srcX;
                    float fx = srcX - i1;

                    // Separable 4x4 Mitchell-Netravali kernel
                    float val = 0;
                    for (int m = -1; m <= 2; m++)
                    {
                        // With B = C = 1/3 the kernel weights add up to 1 for any fraction.
                        // Because the kernel can go negative, results may slightly overshoot or
                        // undershoot the source range.
                        float wy = MitchellKernel(fy - m);
                        // Clamping repeats the edge samples for taps outside the grid, so the
                        // kernel never reads outside src.
                        int jj = Math.Clamp(j1 + m, 0, ny - 1);
                        for (int n = -1; n <= 2; n++)
                        {
                            float wx = MitchellKernel(fx - n);
                            int ii = Math.Clamp(i1 + n, 0, nx - 1);
                            val += src[ii + jj * nx] * wx * wy;
                        }
                    }

                    dst[dstBase + i] = val;
                }
            }
        }

        /// <summary>
        /// Mitchell-Netravali cubic kernel at x. B = 1/3, C = 1/3.
        /// </summary>
        private static float MitchellKernel(float x)
        {
            const float B = 1f / 3f;
            const float C = 1f / 3f;
            float ax = MathF.Abs(x);
            // The kernel has support |x| < 2. That is why the loops take taps at offsets -1..2
            // only.
            if (ax >= 2f) return 0f;
            float ax2 = ax * ax;
            float ax3 = ax2 * ax;
            if (ax < 1f)
                return ((12f - 9f * B - 6f * C) * ax3 + (-18f + 12f * B + 6f * C) * ax2 + (6f - 2f * B)) * (1f / 6f);
            else
                return ((-B - 6f * C) * ax3 + (6f * B + 30f * C) * ax2 + (-12f * B - 48f * C) * ax + (8f * B + 24f * C)) * (1f / 6f);
        }

        /// <summary>
        /// Compute adaptive upsample factor: 4 if the upsampled dims fit within MaxUpsampledDimension,
        /// else 2 if they fit, else 1 (no upsampling). A non-positive limit always yields 4.
        /// </summary>
        private int AdaptiveUpsampleFactor(int nx, int ny)
        {
            int maxDim = MaxUpsampledDimension;
            // A limit of zero or less disables the size check and always uses the largest factor.
            if (maxDim <= 0) return 4;
            // This tries f=4 and then f=2. For a 300x300 grid with the default limit of 800: f=4
            // gives 1197 (too large) and f=2 gives 599, so 2 is chosen.
            for (int f = 4; f >= 2; f /= 2)
            {
                int newNx = (nx - 1) * f + 1;
                int newNy = (ny - 1) * f + 1;
                if (newNx <= maxDim && newNy <= maxDim) return f;
            }
            return 1;
        }

        public void SetHeatmapFromSlice(float[] values, int nx, int ny,
            float physDx, float originX, float originY, float originZ,
            float? minVal = null, float? maxVal = null,
            Color[]? palette = null)
        {
            // A length mismatch or null input is ignored silently and the current heatmap stays as
            // it is.
            if (values == null || values.Length != nx * ny) return;

            // ---- WP 3.4: Adaptive upsampling (reusable buffer) ----
            int factor = AdaptiveUpsampleFactor(nx, ny);

            int upNx = factor > 1 ? (nx - 1) * factor + 1 : nx;
            int upNy = factor > 1 ? (ny - 1) * factor + 1 : ny;
            int upCount = upNx * upNy;

            // Reusable buffer: avoids reallocating on every slice change.
            if (_upsampleBuffer == null || _upsampleBuffer.Length != upCount)
                _upsampleBuffer = new float[upCount];

            if (factor <= 1)
                Array.Copy(values, _upsampleBuffer, values.Length);
            else if (PublicationQuality)
                BicubicUpsampleInPlace(values, nx, ny, factor, _upsampleBuffer);
            else
                BilinearUpsampleInPlace(values, nx, ny, factor, _upsampleBuffer);

            // This palette is used both for the new colors and for the fade drawn later.
            var useP = palette ?? HeatmapPresets.Wind;

            // ---- Check mesh cache ----
            bool needsNew;
            lock (_lock)
            {
                // Reusing the mesh requires the same vertex count and the same placement. Origin
                // is compared with a 0.001 tolerance and spacing with 1e-6, so float noise does
                // not force a rebuild. The !(... < ...) form also treats NaN as changed.
                needsNew = _heatmapMesh == null || !_heatmapMesh.IsValid
                    || _cachedUpNx != upNx || _cachedUpNy != upNy
                    || !(Math.Abs(_cachedPhysDx - physDx) < 1e-6f)
                    || !(Math.Abs(_cachedOriginX - originX) < 0.001f)
                    || !(Math.Abs(_cachedOriginY - originY) < 0.001f)
                    || !(Math.Abs(_cachedOriginZ - originZ) < 0.001f)
                    || _heatmapMesh.Vertices.Count != upCount;
            }

            // Fast path: only the vertex colors change, and the fade from the previous values is
            // set up here.
            if (!needsNew)
            {
                // ---- WP 4.4: Color interpolation (fast path — no vertex allocation) ----
                float lo = minVal ?? 0f;
                // With no maximum given, the scale runs from 0 (or minVal) to the largest
                // upsampled value.
                float hi = maxVal ?? _upsampleBuffer.Max();
                // An empty or inverted range is widened to one unit, so the color lookup never
                // divides by zero.
                if (hi <= lo) hi = lo + 1f;

                lock (_lock)
                {
                    if (_heatmapMesh != null && _heatmapMesh.Vertices.Count == upCount)
                    {
                        // Save previous colors for interpolation
                        if (_currUpsampledValues != null && _currUpsampledValues.Length == upCount)
                        {
                            if (_prevUpsampledValues == null || _prevUpsampledValues.Length != upCount)
                                _prevUpsampledValues = new float[upCount];
                            Array.Copy(_currUpsampledValues, _prevUpsampledValues, upCount);
                        }
                        // Save new values and buffer
                        if (_currUpsampledValues == null || _currUpsampledValues.Length != upCount)
                            _currUpsampledValues = new float[upCount];
                        Array.Copy(_upsampleBuffer, _currUpsampledValues, upCount);
                        _interpPalette = useP;
                        _interpMin = lo;
                        _interpMax = hi;
                        // A nonzero tick stamp is what turns on the fade in PostDrawObjects.
                        _lastUpdateTicks = DateTime.UtcNow.Ticks;

                        // Set target colors directly from buffer (skip alloc+copy)
                        for (int i = 0; i < upCount; i++)
                        {
                            var c = HeatmapPresets.ColorFromValue(_upsampleBuffer[i], lo, hi, useP);
                            _heatmapMesh.VertexColors.SetColor(i, c);
                        }

                        // Inspect reads these upsampled values, indexed by mesh vertex.
                        _heatmapValues = (float[])_upsampleBuffer.Clone();
                    }
                }
            }
            else
            {
                // ---- Full mesh rebuild: dimensions or extent changed ----
                float actualSpacing = factor > 1 ? physDx / factor : physDx;

                var verts = new Point3d[upCount];
                float z = originZ;
                for (int j = 0; j < upNy; j++)
                    for (int i = 0; i < upNx; i++)
                    {
                        int idx = i + j * upNx;
                        verts[idx] = new Point3d(originX + i * actualSpacing, originY + j * actualSpacing, z);
                    }

                // Build colored mesh from the upsampled values
                var mesh = HeatmapPresets.Build(
                    verts, null, upNx, upNy,
                    _upsampleBuffer, useP, minVal, maxVal, false);

                // If the build fails, the old mesh and caches are left in place.
                if (mesh == null) return;

                lock (_lock)
                {
                    // The old mesh is disposed while the lock is held, so PostDrawObjects cannot
                    // take it while it is being replaced.
                    _heatmapMesh?.Dispose();
                    _heatmapMesh = mesh;
                    _heatmapValues = (float[])_upsampleBuffer.Clone();
                    _currUpsampledValues = (float[])_upsampleBuffer.Clone();
                    _lastUpdateTicks = 0;
                    _nx = nx; _ny = ny; _physDx = physDx;
                    _originX = originX; _originY = originY; _originZ = originZ;
                    // The cache key is stored only after a successful rebuild. The next call with
                    // the same layout then takes the fast path.
                    _cachedUpNx = upNx; _cachedUpNy = upNy;
                    _cachedPhysDx = physDx;
                    _cachedOriginX = originX; _cachedOriginY = originY; _cachedOriginZ = originZ;
                    UpdateBoundingBox();
                }
            }
        }

        /// <summary>
        /// Set heatmap from comfort class values (integer 0-5).
        /// </summary>
        public void SetComfortHeatmap(int[] comfortClasses,
            int nx, int ny, float physDx, float originX, float originY, float originZ)
        {
            if (comfortClasses == null || comfortClasses.Length != nx * ny) return;

            // Convert int classes to floats for the heatmap
            float[] valuesF = new float[comfortClasses.Length];
            for (int i = 0; i < comfortClasses.Length; i++)
                valuesF[i] = comfortClasses[i];

            SetHeatmapFromSlice(
                valuesF, nx, ny, physDx, originX, originY, originZ,
                minVal: 0f, maxVal: 5f,
                palette: HeatmapPresets.WindComfort);
        }

        // ---- Arrow rendering ----

        /// <summary>
        /// Set velocity arrows from a 2D slice of wind vectors.
        /// Arrows are oriented along the velocity direction and colored by magnitude.
        /// </summary>
        public void SetArrowsFromSlice(
            float[] vx, float[] vy, float[] vz,
            int nx, int ny, float physDx,
            float originX, float originY, float originZ,
            int subsample = 4, Color[]? palette = null)
        {
            if (vx == null || vy == null || vz == null) return;
            // Only vx is checked against nx*ny. vy and vz are assumed to have the same length.
            if (vx.Length != nx * ny) return;

            var lines = ListPool<Line>.Rent();
            var colors = ListPool<Color>.Rent();
            float maxSpeed = 0f;

            // Find max speed for scaling
            for (int i = 0; i < vx.Length; i++)
            {
                float speed = MathF.Sqrt(vx[i] * vx[i] + vy[i] * vy[i] + vz[i] * vz[i]);
                if (speed > maxSpeed) maxSpeed = speed;
            }
            // The rented lists are dropped here without being returned. The previous arrows stay
            // displayed.
            if (maxSpeed < 1e-6f) return; // all zero

            // Sampling starts half a stride in from the edge, so the arrows are centred in their
            // blocks. With subsample=4 this means indices 2, 6, 10, and so on. The stride must be
            // positive.
            for (int j = subsample / 2; j < ny; j += subsample)
            {
                for (int i = subsample / 2; i < nx; i += subsample)
                {
                    int idx = i + j * nx;
                    float speed = MathF.Sqrt(
                        vx[idx] * vx[idx] + vy[idx] * vy[idx] + vz[idx] * vz[idx]);
                    if (speed < 0.01f) continue; // skip dead zones

                    var pt = new Point3d(
                        originX + i * physDx,
                        originY + j * physDx,
                        originZ);

                    // Arrow direction from velocity components
                    float arrowLen = ArrowScale * physDx * 2.0f * (speed / maxSpeed);
                    var dir = new Vector3d(vx[idx], vy[idx], vz[idx]);
                    dir.Unitize();
                    var end = pt + dir * arrowLen;

                    lines.Add(new Line(pt, end));

                    // Color by speed using palette
                    var c = HeatmapPresets.ColorFromValue(speed, 0, maxSpeed,
                        palette ?? HeatmapPresets.Wind);
                    colors.Add(c);
                }
            }

            lock (_lock)
            {
                // Swap rented lists, return old ones to pool
                var oldLines = _arrows;
                var oldColors = _arrowColors;
                _arrows = lines;
                _arrowColors = colors;
                UpdateBoundingBox();
                ListPool<Line>.Return(oldLines);
                ListPool<Color>.Return(oldColors);
            }
        }

        // ---- Streamline rendering ----

        /// <summary>
        /// Set streamlines from pre-computed 3D polylines.
        /// Each polyline represents a flow path through the domain.
        /// </summary>
        public void SetStreamlines(List<Polyline>? streamlines)
        {
            lock (_lock)
            {
                var oldSl = _streamlines;
                var oldCl = _streamlineColors;
                // The caller's list is copied, so changing it later does not affect what is drawn.
                _streamlines = streamlines != null ? new List<Polyline>(streamlines) : ListPool<Polyline>.Rent();
                // A new, empty color list is set. This makes every streamline fall back to
                // StreamlineColor until colored ones are added.
                _streamlineColors = ListPool<List<Color>>.Rent();
                UpdateBoundingBox();
                ListPool<Polyline>.Return(oldSl);
                ListPool<List<Color>>.Return(oldCl);
            }
        }

        /// <summary>
        /// Add a single streamline from x,y,z coordinate arrays.
        /// </summary>
        public void AddStreamline(float[] x, float[] y, float[] z, int pointCount)
        {
            if (x == null || y == null || z == null || pointCount < 2) return;

            var polyline = new Polyline(pointCount);
            for (int i = 0; i < pointCount; i++)
                polyline.Add(new Point3d(x[i], y[i], z[i]));

            lock (_lock)
            {
                _streamlines.Add(polyline);
                // An empty color list keeps _streamlineColors index-aligned with _streamlines and
                // makes the line draw in StreamlineColor.
                _streamlineColors.Add(new List<Color>()); // default: uniform color
                UpdateBoundingBox();
            }
        }

        /// <summary>
        /// Add a colored streamline with per-point speed values for heatmap coloring.
        /// </summary>
        public void AddColoredStreamline(
            float[] x, float[] y, float[] z,
            float[] speeds, int pointCount,
            float maxSpeed, Color[]? palette = null)
        {
            if (x == null || y == null || z == null || pointCount < 2) return;

            var useP = palette ?? HeatmapPresets.Wind;
            var polyline = new Polyline(pointCount);
            var colorList = new List<Color>(pointCount);

            for (int i = 0; i < pointCount; i++)
            {
                polyline.Add(new Point3d(x[i], y[i], z[i]));
                float spd = speeds != null && i < speeds.Length ? speeds[i] : 0f;
                // A non-positive maximum falls back to a 0..10 scale.
                colorList.Add(HeatmapPresets.ColorFromValue(spd, 0, maxSpeed > 0 ? maxSpeed : 10f, useP));
            }

            lock (_lock)
            {
                _streamlines.Add(polyline);
                _streamlineColors.Add(colorList);
                UpdateBoundingBox();
            }
        }

        // ---- Additional slices ----

        /// <summary>
        /// Add an additional heatmap slice at a specific height.
        /// Used for showing horizontal cross-sections at multiple levels.
        /// </summary>
        public void AddSliceAt(float[] values, int nx, int ny, float physDx,
            float originX, float originY, float sliceZ,
            float? minVal = null, float? maxVal = null,
            Color[]? palette = null)
        {
            if (values == null || values.Length != nx * ny) return;

            var verts = new Point3d[nx * ny];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    verts[i + j * nx] = new Point3d(
                        originX + i * physDx,
                        originY + j * physDx,
                        sliceZ); // horizontal slice at given height

            var mesh = HeatmapPresets.Build(verts, null, nx, ny, values,
                palette ?? HeatmapPresets.Wind, minVal, maxVal, false);
            if (mesh == null) return;

            lock (_lock)
            {
                // Slices only accumulate. Each mesh is kept until ClearAdditionalSlices or Clear
                // disposes it.
                _additionalSlices.Add((mesh, sliceZ));
                UpdateBoundingBox();
            }
        }

        // ---- Particle rendering ----

        /// <summary>
        /// Update particle positions and speeds for trace rendering.
        /// Particles are colored by their local wind speed.
        /// Trail segments show the recent path history with a fade effect.
        /// </summary>
        public void SetParticles(float[] posX, float[] posY, float[] posZ,
            float[] speeds, int particleCount, float maxSpeed,
            float[]? trailX = null, float[]? trailY = null, float[]? trailZ = null,
            int trailLen = 0, Color[]? palette = null)
        {
            if (posX == null || posY == null || posZ == null) return;

            var useP = palette ?? HeatmapPresets.Wind;
            var points = ListPool<Point3d>.Rent(particleCount);
            var colors = ListPool<Color>.Rent(particleCount);
            var trails = ListPool<Line>.Rent();
            var trailColorsList = ListPool<Color>.Rent();

            // A non-positive maximum falls back to 0..10, as for colored streamlines.
            float speedRange = maxSpeed > 0 ? maxSpeed : 10f;

            for (int p = 0; p < particleCount; p++)
            {
                float spd = speeds != null ? speeds[p] : 0f;
                // A negative speed marks a particle as dead. It is then left out of the points,
                // colors and trails.
                if (spd < 0) continue; // dead particle

                points.Add(new Point3d(posX[p], posY[p], posZ[p]));
                colors.Add(HeatmapPresets.ColorFromValue(spd, 0, speedRange, useP));

                // Build trail segments from trail history
                if (trailX != null && trailY != null && trailZ != null && trailLen > 1)
                {
                    var pColor = HeatmapPresets.ColorFromValue(spd, 0, speedRange, useP);
                    for (int t = 0; t < trailLen - 1; t++)
                    {
                        // The trail arrays are stored step-major: step t of particle p is at
                        // t*particleCount + p.
                        int idx1 = t * particleCount + p;
                        int idx2 = (t + 1) * particleCount + p;
                        if (idx2 >= trailX.Length) break;
                        // A Z value below -1e9 marks an unused trail slot, and the segment
                        // touching it is skipped.
                        if (trailZ[idx1] < -1e9f || trailZ[idx2] < -1e9f) continue;

                        var p1 = new Point3d(trailX[idx1], trailY[idx1], trailZ[idx1]);
                        var p2 = new Point3d(trailX[idx2], trailY[idx2], trailZ[idx2]);

                        // Skip lines where endpoints are absurdly far apart
                        if (p1.DistanceTo(p2) > 500.0) continue;

                        trails.Add(new Line(p1, p2));

                        // Fade trail opacity along the trail history
                        int alpha = 200 - (t * 200 / trailLen);
                        trailColorsList.Add(Color.FromArgb(Math.Max(40, alpha), pColor));
                    }
                }
            }

            // Create point cloud for GPU-friendly rendering
            PointCloud? cloud = null;
            if (points.Count > 0)
            {
                // The cloud is built once per update, so drawing does not rebuild it every frame.
                cloud = new PointCloud(points);
                for (int i = 0; i < colors.Count && i < cloud.Count; i++)
                    cloud[i].Color = colors[i];
            }

            lock (_lock)
            {
                var oldPts = _particlePoints;
                var oldCol = _particleColors;
                var oldTr  = _particleTrails;
                var oldTC  = _trailColors;
                _particlePoints = points;
                _particleColors = colors;
                _particleTrails = trails;
                _trailColors = trailColorsList;
                _cachedParticleCloud = cloud;
                UpdateBoundingBox();
                ListPool<Point3d>.Return(oldPts);
                ListPool<Color>.Return(oldCol);
                ListPool<Line>.Return(oldTr);
                ListPool<Color>.Return(oldTC);
            }
        }

        // ---- Clear methods ----

        public void ClearArrows()
        {
            lock (_lock)
            {
                ListPool<Line>.Return(_arrows);
                ListPool<Color>.Return(_arrowColors);
                _arrows = ListPool<Line>.Rent();
                _arrowColors = ListPool<Color>.Rent();
            }
        }

        public void ClearStreamlines()
        {
            lock (_lock)
            {
                ListPool<Polyline>.Return(_streamlines);
                ListPool<List<Color>>.Return(_streamlineColors);
                _streamlines = ListPool<Polyline>.Rent();
                _streamlineColors = ListPool<List<Color>>.Rent();
            }
        }

        public void ClearParticles()
        {
            lock (_lock)
            {
                ListPool<Point3d>.Return(_particlePoints);
                ListPool<Color>.Return(_particleColors);
                ListPool<Line>.Return(_particleTrails);
                ListPool<Color>.Return(_trailColors);
                _particlePoints = ListPool<Point3d>.Rent();
                _particleColors = ListPool<Color>.Rent();
                _particleTrails = ListPool<Line>.Rent();
                _trailColors = ListPool<Color>.Rent();
                _cachedParticleCloud = null;
            }
        }

        public void ClearAdditionalSlices()
        {
            lock (_lock)
            {
                var old = _additionalSlices;
                _additionalSlices = new List<(Mesh, float)>();
                // Old slice meshes are disposed only after the field points to a new list.
                foreach (var s in old) s.mesh.Dispose();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _heatmapMesh?.Dispose(); _heatmapMesh = null; _heatmapValues = null;

                ListPool<Line>.Return(_arrows);
                ListPool<Color>.Return(_arrowColors);
                ListPool<Polyline>.Return(_streamlines);
                ListPool<List<Color>>.Return(_streamlineColors);
                ListPool<Point3d>.Return(_particlePoints);
                ListPool<Color>.Return(_particleColors);
                ListPool<Line>.Return(_particleTrails);
                ListPool<Color>.Return(_trailColors);
                _arrows = ListPool<Line>.Rent(); _arrowColors = ListPool<Color>.Rent();
                _streamlines = ListPool<Polyline>.Rent(); _streamlineColors = ListPool<List<Color>>.Rent();
                _particlePoints = ListPool<Point3d>.Rent(); _particleColors = ListPool<Color>.Rent();
                _particleTrails = ListPool<Line>.Rent(); _trailColors = ListPool<Color>.Rent();
                _cachedParticleCloud = null;

                var old = _additionalSlices;
                _additionalSlices = new List<(Mesh, float)>();
                foreach (var s in old) s.mesh.Dispose();

                _showDomainBox = false;
                _domainBox = Box.Empty;
                _boundingBox = BoundingBox.Empty;
            }
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_lock)
            {
                // An empty box is not reported, so an empty conduit does not change the viewport
                // extents.
                if (_boundingBox.IsValid) e.IncludeBoundingBox(_boundingBox);
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            // Snapshot state under lock; meshes that may be disposed are drawn under lock, the rest outside
            Mesh? mesh;
            List<Line> arrows;
            List<Color> arrowCols;
            List<Polyline> slines;
            List<List<Color>> slCols;
            List<Line> trails;
            List<Color> trailColors;
            PointCloud? particleCloud;
            bool domainBox;
            Box boxCopy;

            // Interpolation state (WP 4.4)
            float[]? interpPrev = null;
            float[]? interpCurr = null;
            Color[]? interpPalette = null;
            float interpMinV = 0, interpMaxV = 1;
            long interpTicks = 0;

            lock (_lock)
            {
                mesh = _heatmapMesh;
                arrows = new List<Line>(_arrows);
                arrowCols = new List<Color>(_arrowColors);
                slines = new List<Polyline>(_streamlines);
                slCols = new List<List<Color>>(_streamlineColors);
                trails = new List<Line>(_particleTrails);
                trailColors = new List<Color>(_trailColors);
                particleCloud = _cachedParticleCloud;
                domainBox = _showDomainBox;
                boxCopy = _domainBox;
                interpPrev = _prevUpsampledValues;
                interpCurr = _currUpsampledValues;
                interpPalette = _interpPalette;
                interpMinV = _interpMin;
                interpMaxV = _interpMax;
                interpTicks = _lastUpdateTicks;

                // Heatmap mesh with color interpolation (WP 4.4)
                if (mesh != null && mesh.IsValid)
                {
                    var bbox = mesh.GetBoundingBox(false);
                    // An invalid box does not stop drawing, and culling is done only when the extents
                    // are known.
                    if (!bbox.IsValid || e.Display.Viewport.IsVisible(bbox))
                    {
                        // Interpolate colors if A→B transition is active
                        if (interpPrev != null && interpCurr != null &&
                            interpPalette != null && interpTicks > 0 &&
                            interpPrev.Length == interpCurr.Length &&
                            mesh.Vertices.Count == interpCurr.Length)
                        {
                            // t grows from 0 to 1 over one second after the last color update. For
                            // example, 0.5 s after the update it is 0.5.
                            float t = Math.Clamp(
                                (DateTime.UtcNow.Ticks - interpTicks) / (float)INTERP_DURATION_TICKS,
                                0f, 1f);

                            // Past 0.95 the target colors are written once and the fade ends.
                            if (t >= 0.95f) { t = 1f; _lastUpdateTicks = 0; }

                            int n = interpCurr.Length;
                            for (int vi = 0; vi < n; vi++)
                            {
                                // Linearly interpolate the value, then compute color
                                float blended = interpPrev[vi] + t * (interpCurr[vi] - interpPrev[vi]);
                                var c = HeatmapPresets.ColorFromValue(blended, interpMinV, interpMaxV, interpPalette);
                                mesh.VertexColors.SetColor(vi, c);
                            }
                        }

                        if (mesh.VertexColors.Count > 0)
                            e.Display.DrawMeshFalseColors(mesh);
                    }
                }
            }

            // Arrows
            for (int i = 0; i < arrows.Count; i++)
            {
                var c = i < arrowCols.Count ? arrowCols[i] : ArrowColor;
                e.Display.DrawArrow(arrows[i], c, 0, 0);
            }

            // Streamlines
            for (int i = 0; i < slines.Count; i++)
            {
                var polyline = slines[i];
                if (polyline.Count < 2) continue;

                var ptColors = i < slCols.Count ? slCols[i] : null;
                // Per-point colors are used only when every point has one. Otherwise the line is
                // drawn in one color.
                if (ptColors != null && ptColors.Count >= polyline.Count)
                {
                    // Draw with per-point colors
                    for (int p = 0; p < polyline.Count - 1; p++)
                        e.Display.DrawLine(polyline[p], polyline[p + 1], ptColors[p], StreamlineThickness);
                }
                else
                {
                    e.Display.DrawPolyline(polyline, StreamlineColor, StreamlineThickness);
                }
            }

            // Additional slices
            lock (_lock)
            {
                foreach (var (m, _) in _additionalSlices)
                {
                    if (m != null && m.IsValid && m.VertexColors.Count > 0)
                        e.Display.DrawMeshFalseColors(m);
                }
            }

            // Particle trails
            for (int i = 0; i < trails.Count; i++)
            {
                var c = i < trailColors.Count ? trailColors[i] : Color.FromArgb(100, 200, 200, 200);
                e.Display.DrawLine(trails[i], c, 1);
            }

            // Particle cloud
            if (particleCloud != null && particleCloud.Count > 0)
                e.Display.DrawPointCloud(particleCloud, 4);

            // Domain boundary box
            if (domainBox && boxCopy.IsValid)
                e.Display.DrawBox(boxCopy, DomainBoxColor, DomainBoxThickness);
        }

        /// <summary>
        /// Interactive data inspection — picks heatmap values under the cursor ray.
        /// Returns wind speed value at the closest intersection point.
        /// </summary>
        public Normero.Core.Domain.Interfaces.InspectResult? Inspect(Line ray)
        {
            lock (_lock)
            {
                // Inspection needs both the mesh and the raw values that go with it.
                if (_heatmapMesh == null || _heatmapValues == null) return null;

                var hits = Rhino.Geometry.Intersect.Intersection.MeshLine(
                    _heatmapMesh, ray, out int[] faceIndices);
                if (hits == null || hits.Length == 0) return null;

                double closestDist = double.MaxValue;
                Point3d closestPt = Point3d.Origin;
                double val = 0;

                for (int i = 0; i < hits.Length; i++)
                {
                    // Only the hit nearest the ray start counts.
                    double d = ray.From.DistanceTo(hits[i]);
                    if (d < closestDist)
                    {
                        closestDist = d;
                        closestPt = hits[i];

                        // Interpolate value at hit point from the face's vertices
                        var meshPt = _heatmapMesh.ClosestMeshPoint(hits[i], 0.1);
                        if (meshPt != null)
                        {
                            var face = _heatmapMesh.Faces[meshPt.FaceIndex];
                            // _heatmapValues has one entry per mesh vertex. The index check only
                            // prevents reading past the array.
                            if (meshPt.T.Length >= 3 &&
                                face.A < _heatmapValues.Length &&
                                face.B < _heatmapValues.Length &&
                                face.C < _heatmapValues.Length)
                            {
                                // The face's vertex values are weighted by barycentric
                                // coordinates. If no face is found, val remains 0.
                                val = _heatmapValues[face.A] * meshPt.T[0] +
                                      _heatmapValues[face.B] * meshPt.T[1] +
                                      _heatmapValues[face.C] * meshPt.T[2];
                            }
                        }
                    }
                }

                return new Normero.Core.Domain.Interfaces.InspectResult(val, closestPt, true);
            }
        }

        /// <summary>
        /// The caller must hold _lock. Particles are not included in the extents.
        /// </summary>
        private void UpdateBoundingBox()
        {
            _boundingBox = BoundingBox.Empty;
            if (_heatmapMesh != null && _heatmapMesh.IsValid)
                _boundingBox.Union(_heatmapMesh.GetBoundingBox(false));
            foreach (var a in _arrows)
            {
                _boundingBox.Union(a.From);
                _boundingBox.Union(a.To);
            }
            foreach (var sl in _streamlines)
                _boundingBox.Union(sl.BoundingBox);
            foreach (var (m, _) in _additionalSlices)
                if (m.IsValid) _boundingBox.Union(m.GetBoundingBox(false));
            if (_showDomainBox && _domainBox.IsValid)
                _boundingBox.Union(_domainBox.BoundingBox);
        }
    }
}
