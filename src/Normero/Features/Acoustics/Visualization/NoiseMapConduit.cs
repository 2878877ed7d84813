using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;
using Normero.Core.Domain.Interfaces;

namespace Normero.Features.Acoustics.Visualization;

/// <summary>
/// The mesh and rays are guarded by separate locks so updates from other threads never swap a field
/// while a draw reads it.
/// </summary>
public class NoiseMapConduit : DisplayConduit, IInspectable
{
    private Mesh _visualizationMesh;

    private readonly object _meshLock = new();

    private Point3d[] _points;
    private int _nx, _ny;
    private float[] _dbLevels;

    public Point3d[] Points => _points;
    public int NX => _nx;
    public int NY => _ny;

    public static NoiseMapConduit Instance { get; private set; }

    public Color EdgeColor { get; set; } = Color.FromArgb(100, 80, 80, 80);
    public int EdgeThickness { get; set; } = 1;
    public float MinDb { get; set; } = 30.0f;
    public float MaxDb { get; set; } = 80.0f;

    // ── Visualization toggles ───────────────────────────────────────────────
    /// <summary>Whether acoustic rays are displayed.</summary>
    public bool ShowRays { get; set; }

    /// <summary>Whether mesh edges are drawn.</summary>
    public bool ShowEdges { get; set; }

    /// <summary>Whether smooth shading is applied.</summary>
    public bool UseSmoothShading { get; set; }

    /// <summary>Custom color gradient. When null, the default gradient is used.</summary>
    public Color[] GradientColors { get; set; }

    public NoiseMapConduit()
    {
        _visualizationMesh = new Mesh();
        Instance = this;
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        Mesh meshCopy;
        lock (_meshLock)
        if ((meshCopy = _visualizationMesh)?.Vertices.Count > 0 == true)
        {
            e.IncludeBoundingBox(meshCopy.GetBoundingBox(false));
        }

        if (ShowRays)
        {
            lock (_rayLock)
            {
                foreach (var ray in _rays)
                {
                    e.IncludeBoundingBox(new BoundingBox(ray.Start, ray.End));
                }
            }
        }
    }

    protected override void PostDrawObjects(DrawEventArgs e)
    {
        Normero.Core.Infrastructure.Diagnostics.ConduitPerformanceLogger.Measure(
            "NoiseMapConduit", "PostDrawObjects", () =>
        {

        Mesh meshCopy;

        bool showEdges = ShowEdges;
        Color edgeColor = EdgeColor;
        int edgeThickness = EdgeThickness;

        var disp = e.Display;

        lock (_meshLock)
        if ((meshCopy = _visualizationMesh) != null && meshCopy.Vertices.Count > 0)
        {
            if (meshCopy.Faces.Count > 0)
            {
                // False colors require per-vertex colors set by the heatmap builder.
                disp.DrawMeshFalseColors(meshCopy);

                if (showEdges)
                    disp.DrawMeshWires(meshCopy, edgeColor, edgeThickness);
            }
            else if (meshCopy.VertexColors.Count > 0)
            {
                disp.DrawMeshFalseColors(meshCopy);
            }
            else
            {
                // A mesh with vertices but neither faces nor colors is drawn as white points so
                // the receivers stay visible.
                disp.DrawPoints(meshCopy.Vertices.ToPoint3dArray(), Rhino.Display.PointStyle.ActivePoint, 4, System.Drawing.Color.White);
            }
        }

        if (ShowRays)
        {
            List<AcousticRay> raysCopy;
            lock (_rayLock)
            {
                // The list is copied so drawing does not hold the lock or see it replaced
                // mid-loop.
                raysCopy = new List<AcousticRay>(_rays);
            }

            if (raysCopy.Count > 0)
            {
                const int rayThickness = 2;
                foreach (var ray in raysCopy)
                {
                    DrawRay(disp, ray, rayThickness);
                }
            }
        }

        });
    }

    /// <summary>
    /// Desenha um raio acústico. Raios com Radius nulo ou muito grande são
    /// desenhados como segmento reto; os demais são reconstruídos como arco
    /// de raio |Radius|, com o lado da curvatura dado pelo sinal de Radius.
    /// </summary>
    /// <param name="display">Pipeline de desenho do Rhino.</param>
    /// <param name="ray">Raio acústico a desenhar.</param>
    /// <param name="thickness">Espessura da linha/curva.</param>
    private static void DrawRay(DisplayPipeline display, AcousticRay ray, int thickness)
    {
        // Radius == 0 (ou magnitude >= 1e6) indica segmento reto.
        if (Math.Abs(ray.Radius) < 1e-9 || Math.Abs(ray.Radius) >= 1e6)
        {
            display.DrawLine(ray.Start, ray.End, ray.Color, thickness);
            return;
        }

        Vector3d chord = ray.End - ray.Start;
        double chordLength = chord.Length;
        // Start and End coincide: there is nothing to draw.
        if (chordLength < 1e-9) return;

        double halfChord = chordLength * 0.5;
        double magnitude = Math.Abs(ray.Radius);

        // Raio não excede metade da corda: não existe curva real — desenha segmento.
        if (magnitude <= halfChord + 1e-6)
        {
            display.DrawLine(ray.Start, ray.End, ray.Color, thickness);
            return;
        }

        // Distância do centro do arco ao ponto médio da corda.
        double sagitta = Math.Sqrt(magnitude * magnitude - halfChord * halfChord);
        Point3d midpoint = (ray.Start + ray.End) * 0.5;

        // Perpendicular horizontal à corda.
        Vector3d perp = Vector3d.CrossProduct(chord, Vector3d.ZAxis);
        // The cross product with Z is zero when the chord is vertical, so Unitize fails.
        if (!perp.Unitize())
        {
            // Corda vertical: sem componente horizontal — fallback para segmento.
            display.DrawLine(ray.Start, ray.End, ray.Color, thickness);
            return;
        }

        // O sinal de Radius indica o lado para o qual o centro do arco é
        // deslocado a partir do ponto médio da corda.
        double sign = ray.Radius > 0 ? 1.0 : -1.0;
        Point3d center = midpoint + sign * sagitta * perp;

        // Ângulos de início e fim do arco em relação ao centro.
        Vector3d startVector = ray.Start - center;
        Vector3d endVector = ray.End - center;
        double startAngle = Math.Atan2(startVector.Y, startVector.X);
        // endAngle is the swept angle relative to the start, not an absolute angle.
        double endAngle = Math.Atan2(endVector.Y, endVector.X) - startAngle;
        // Desembrulhamento: mantém o ângulo varrido em [-π, π].
        if (endAngle > Math.PI) endAngle -= 2.0 * Math.PI;
        if (endAngle < -Math.PI) endAngle += 2.0 * Math.PI;

        double turn = endAngle < 0.0 ? -1.0 : 1.0;
        var xDir = new Vector3d(Math.Cos(startAngle), Math.Sin(startAngle), 0.0);
        var plane = new Plane(center, xDir, new Vector3d(-turn * Math.Sin(startAngle), turn * Math.Cos(startAngle), 0.0));
        // The arc is built in a horizontal plane at the centre's height, so any height difference
        // between Start and End is not followed.
        var arc = new Arc(plane, magnitude, Math.Abs(endAngle));
        if (!arc.IsValid)
        {
            display.DrawLine(ray.Start, ray.End, ray.Color, thickness);
            return;
        }

        using (var arcCurve = new ArcCurve(arc))
        {
            display.DrawCurve(arcCurve, ray.Color, thickness);
        }
    }

    public void UpdateMap(Point3d[] receiverPoints, float[] dbLevels, int gridU = 0, int gridV = 0)
    {
        // Any instance that receives a map becomes the shared Instance used by the provider.
        Instance = this;

        // Null or empty input clears the map; the old mesh is disposed outside the lock.
        if (receiverPoints == null || dbLevels == null || receiverPoints.Length == 0)
        {
            Mesh oldMesh;
            lock (_meshLock)
            {
                oldMesh = _visualizationMesh;
                _visualizationMesh = new Mesh();
                _points = null;
                _dbLevels = null;
                _nx = 0;
                _ny = 0;
            }
            oldMesh?.Dispose();
            return;
        }

        // Pad or truncate the levels to match the receiver count before indexing.
        if (dbLevels.Length != receiverPoints.Length)
        {
            var normalized = new float[receiverPoints.Length];
            int copy = Math.Min(dbLevels.Length, receiverPoints.Length);
            Array.Copy(dbLevels, normalized, copy);
            // Missing levels become 0 dB; extra levels are discarded.
            dbLevels = normalized;
        }

        if (gridU == 0 || gridV == 0)
        {
            int total = receiverPoints.Length;
            // Guesses a near-square grid: for 12 points sqrt gives 3, which divides 12, so the
            // grid is 3 x 4.
            gridU = (int)Math.Round(Math.Sqrt(total));
            while (gridU > 1 && total % gridU != 0) gridU--;
            gridV = total / gridU;

            // If grid doesn't divide evenly, use ceiling
            if (gridU * gridV != total)
            {
                // For a prime count such as 7 the divisor search ends at 1, which divides evenly,
                // so this branch is only reached when gridU*gridV still differs from total.
                gridU = (int)Math.Ceiling(Math.Sqrt(total));
                gridV = (int)Math.Ceiling((double)total / gridU);
            }
        }

        var newMesh = Normero.Core.Geometry.HeatmapPresets.Build(
            receiverPoints,
            normals: null,
            gridU: gridU,
            gridV: gridV,
            values: dbLevels,
            palette: GradientColors is { Length: >= 2 } ? GradientColors : null,
            minVal: MinDb,
            maxVal: MaxDb,
            useFaceColoring: false);

        if (newMesh == null) newMesh = new Mesh();
        newMesh.Compact();

        Mesh previousMesh;
        lock (_meshLock)
        {
            previousMesh = _visualizationMesh;
            _visualizationMesh = newMesh;
            _points = receiverPoints;
            _dbLevels = dbLevels;
            _nx = gridU;
            _ny = gridV;
        }
        // Release the previous mesh after the swap.
        previousMesh?.Dispose();
    }

    /// <summary>
    /// Recolors the current mesh from new noise levels. When the vertex count
    /// differs, the mesh is rebuilt from the cached receiver points if possible.
    /// </summary>
    public void UpdateColors(float[] dbLevels, int gridU = 0, int gridV = 0)
    {
        if (dbLevels == null || dbLevels.Length == 0) return;

        int existing = 0;
        // Vertex counts are compared so recoloring only happens when each level maps to one
        // vertex.
        lock (_meshLock) { existing = _visualizationMesh?.Vertices.Count ?? 0; }

        // Count mismatch → rebuild the mesh when the cached receiver points match;
        // otherwise bail.
        if (existing != dbLevels.Length || existing == 0)
        {
            Point3d[] cachedPoints;
            lock (_meshLock) { cachedPoints = _points; }
            if (cachedPoints != null && cachedPoints.Length == dbLevels.Length)
            {
                // Rebuilding goes through UpdateMap, which replaces the mesh, cached points and
                // levels together.
                UpdateMap(cachedPoints, dbLevels, gridU, gridV);
            }
            return;
        }

        Color[] colors = Normero.Core.Geometry.MeshBuilder.ComputeColors(
            dbLevels,
            colors: GradientColors,
            fixedMin: MinDb,
            fixedMax: MaxDb);

        lock (_meshLock)
        {
            // Checked again under the lock because the mesh may have been replaced since the count
            // was read.
            if (_visualizationMesh == null || _visualizationMesh.Vertices.Count != colors.Length)
                return;

            _visualizationMesh.VertexColors.SetColors(colors);
            _dbLevels = dbLevels;
        }
    }

    /// <summary>
    /// Acoustic rays currently displayed.
    /// </summary>
    private List<AcousticRay> _rays = new();

    private readonly object _rayLock = new();

    public void UpdateRays(List<AcousticRay> rays)
    {
        lock (_rayLock)
        {
            _rays = rays ?? new List<AcousticRay>();
        }
    }

    /// <summary>
    /// Acoustic ray from a source to a receiver, with optional curvature radius.
    /// Radius = 0 → straight segment.
    /// </summary>
    public struct AcousticRay
    {
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public double Radius { get; set; } // Curvature Radius, 0 = straight chord
        public Color Color { get; set; }

        public AcousticRay()
        {
            Start = default;
            End = default;
            Radius = 0.0;
            Color = Color.Gray;
        }
    }

    /// <summary>
    /// Obtains the noise level at a 3D spatial point from the closest point on the mesh.
    /// </summary>
    public double? GetNoiseLevelAt(Point3d point)
    {
        Mesh meshCopy;
        float[] dbCopy;
        lock (_meshLock)
        {
            meshCopy = _visualizationMesh;
            dbCopy = _dbLevels;
        }

        if (meshCopy == null || !meshCopy.IsValid || meshCopy.Vertices.Count == 0 || dbCopy == null || dbCopy.Length == 0)
            return null;

        // Points farther than 5 units from the mesh yield no value.
        MeshPoint meshPoint = meshCopy.ClosestMeshPoint(point, 5.0);
        if (meshPoint == null) return null;

        int faceIndex = meshPoint.FaceIndex;
        if (faceIndex < 0 || faceIndex >= meshCopy.Faces.Count)
            return null;

        MeshFace face = meshCopy.Faces[faceIndex];
        double t0 = meshPoint.T[0];
        double t1 = meshPoint.T[1];
        double t2 = meshPoint.T[2];
        double t3 = meshPoint.T[3];

        // Levels are indexed by mesh vertex index, which assumes HeatmapPresets kept one vertex
        // per receiver in order.
        if (face.A < 0 || face.A >= dbCopy.Length ||
            face.B < 0 || face.B >= dbCopy.Length ||
            face.C < 0 || face.C >= dbCopy.Length)
            return null;

        if (face.IsQuad)
        {
            if (face.D < 0 || face.D >= dbCopy.Length) return null;
            // MeshPoint.T holds barycentric weights summing to 1, so the result is a weighted
            // blend of the corner levels.
            return dbCopy[face.A] * t0 + dbCopy[face.B] * t1 + dbCopy[face.C] * t2 + dbCopy[face.D] * t3;
        }
        else
        {
            return dbCopy[face.A] * t0 + dbCopy[face.B] * t1 + dbCopy[face.C] * t2;
        }
    }

    public void Clear()
    {
        Mesh oldMesh;
        lock (_meshLock)
        {
            oldMesh = _visualizationMesh;
            _visualizationMesh = new Mesh();
            _points = null;
            _dbLevels = null;
            _nx = 0;
            _ny = 0;
        }
        oldMesh?.Dispose();

        lock (_rayLock)
        {
            _rays.Clear();
        }
    }

    // IInspectable implementation

    string IInspectable.SystemId => "sound";
    string IInspectable.Units => "dB";
    bool IInspectable.IsActive => Enabled;

    public double ReceiverHeight
    {
        get
        {
            Mesh meshCopy;
            lock (_meshLock) { meshCopy = _visualizationMesh; }
            if (meshCopy != null && meshCopy.IsValid && meshCopy.Vertices.Count > 0)
                return meshCopy.GetBoundingBox(true).Center.Z;
            // 1.6 is used when there is no mesh to take a height from.
            return 1.6;
        }
    }

    InspectResult? IInspectable.Inspect(Line ray)
    {
        double receiverH = ReceiverHeight;
        // Picks are intersected with a horizontal plane at the receiver height, not with the mesh
        // itself.
        var receiverPlane = new Plane(new Point3d(0, 0, receiverH), Vector3d.ZAxis);

        if (!Rhino.Geometry.Intersect.Intersection.LinePlane(ray, receiverPlane, out double t))
            return null;

        Point3d hitPt = ray.PointAt(t);
        double? noiseLevel = GetNoiseLevelAt(hitPt);
        if (!noiseLevel.HasValue)
            return null;

        return new InspectResult(noiseLevel.Value, hitPt, true);
    }

    /// <summary>
    /// Desativa de forma segura o conduit, limpando a grade de som e os raios
    /// para que não continuem desenhando na viewport.
    /// </summary>
    public void SafeDisable()
    {
        Enabled = false;
        Clear();
        // Only clears the shared reference when it still points at this conduit.
        if (Instance == this) Instance = null;
        Normero.Core.Infrastructure.Services.SimulationVisualExclusion.OnDeactivated("sound");
    }
}
