/*
 * Runs self-checks for the view-study cache, the coloured-mesh builder and the display conduit
 * from inside Rhino, and prints a pass/fail log. RunAll wraps each test in a local Run helper that
 * counts an AssertionException as FAIL and any other exception as ERROR, both as failures, so one
 * broken test never stops the rest. The cache tests share ViewStudyStateManager.Instance and save
 * new results into it, while each conduit test builds its own conduit. Inputs come from
 * MakeSyntheticResult and MakeQuad, not from document geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Normero.Features.ViewAnalysis.Core;
using Normero.Features.ViewAnalysis.Storage;
using Normero.Features.ViewAnalysis.Visualization;
using Normero.Features.ViewAnalysis.Adapters;

namespace Normero.Commands
{
    /// <summary>
    /// ViewStudy stability tests. Run inside Rhino: MironoTestViewStudy
    /// Covers: SaveResults geometry preservation, ConduitMesh stale-state clear,
    /// clamping on conduit, mesh creation error handling, and 200-update torture test.
    /// </summary>
    public class ViewStudyTestCommand : Command
    {
        public override string EnglishName => "MironoTestViewStudy";

        /// <summary>
        /// These three colour stops are the gradient passed to every CreateColoredMesh call in
        /// these tests.
        /// </summary>
        private static readonly Color[] TestGradient = new[] { Color.Red, Color.Yellow, Color.Green };

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Running ViewStudy stability tests...");
            var results = RunAll();
            // AppendLine can leave a carriage return at the end of each split piece, and TrimEnd
            // strips it. Blank pieces are skipped, including the one made by the leading newline
            // in the totals line.
            foreach (var line in results.Split('\n'))
                if (!string.IsNullOrWhiteSpace(line)) RhinoApp.WriteLine(line.TrimEnd());
            // Success is returned even when tests fail; the outcome appears only in the printed
            // log.
            return Result.Success;
        }

        /// <summary>
        /// Throws the private exception type so that Run can tell an expected check failure from an
        /// unexpected error.
        /// </summary>
        private static void Assert(bool condition, string message)
        {
            if (!condition) throw new AssertionException(message);
        }

        private static void AssertEqual(int expected, int actual, string label)
            => Assert(expected == actual, $"{label}: expected {expected}, got {actual}");

        private static void AssertNotNull(object value, string label)
            => Assert(value != null, $"{label}: expected non-null, got null");

        private static void AssertNull(object value, string label)
            => Assert(value == null, $"{label}: expected null, got {value?.GetType().Name}");

        private sealed class AssertionException : Exception
        {
            public AssertionException(string msg) : base(msg) { }
        }

        private static ViewStudyResult MakeSyntheticResult(
            string name = "TestObserver", int gridU = 5, int gridV = 5,
            float visMin = 0f, float visMax = 100f)
        {
            // n is 0 when either grid size is 0; the arrays are then empty, and Average below
            // throws, which Run reports as an error.
            int n = gridU * gridV;
            var visValues = new float[n];
            var geomPts = new float[n * 3];
            var geomNorm = new float[n * 3];
            var validMask = new bool[n];

            for (int row = 0; row < gridV; row++)
                for (int col = 0; col < gridU; col++)
                {
                    // The index is row-major with three floats per point, placing point (col, row,
                    // 0) with a +Z normal; for example, col 1, row 0 gives idx 1 and fills slots 3
                    // to 5.
                    int idx = row * gridU + col;
                    geomPts[idx * 3] = col; geomPts[idx * 3 + 1] = row; geomPts[idx * 3 + 2] = 0;
                    geomNorm[idx * 3] = 0; geomNorm[idx * 3 + 1] = 0; geomNorm[idx * 3 + 2] = 1;
                    // Values rise linearly from visMin at idx 0 to visMax at idx n-1; for a 5 by 5
                    // grid, idx 12 gives 0 + 100*12/24 = 50. Math.Max keeps the divisor at 1 when
                    // n is 1.
                    visValues[idx] = visMin + (visMax - visMin) * idx / Math.Max(1, n - 1);
                    validMask[idx] = true;
                }

            // SurfacePoints gets a cloned array, so changing it leaves ObserverPoints untouched.
            // Every point is marked valid, and both target counts are 1.
            return new ViewStudyResult
            {
                ObserverId = Guid.NewGuid().ToString(),
                ObserverName = name,
                ObserverPointCount = n,
                GridU = gridU, GridV = gridV,
                VisibilityValues = visValues,
                ValidMask = validMask,
                ObserverPoints = geomPts,
                ObserverNormals = geomNorm,
                SurfacePoints = (float[])geomPts.Clone(),
                AverageVisibility = visValues.Average(),
                VisibleTargetCount = 1, TotalTargetCount = 1,
                TotalRaysCast = n,
                AnalysisDurationMs = 1,
                TargetResults = new List<TargetVisibility>()
            };
        }

        /// <summary>
        /// Builds a unit square in the XY plane as one quad face, with all four vertices given
        /// colour c.
        /// </summary>
        private static Mesh MakeQuad(System.Drawing.Color c)
        {
            var m = new Mesh();
            m.Vertices.Add(0, 0, 0); m.Vertices.Add(1, 0, 0);
            m.Vertices.Add(1, 1, 0); m.Vertices.Add(0, 1, 0);
            m.Faces.AddFace(0, 1, 2, 3);
            m.VertexColors.CreateMonotoneMesh(c);
            return m;
        }

        private static string RunAll()
        {
            int passed = 0, failed = 0;
            var log = new StringBuilder();

            // Run captures passed, failed and log from RunAll, so the totals line counts every
            // test run before it.
            void Run(string name, Action test)
            {
                try
                {
                    test();
                    log.AppendLine($"  [PASS] {name}");
                    passed++;
                }
                catch (AssertionException ex)
                {
                    log.AppendLine($"  [FAIL] {name}: {ex.Message}");
                    failed++;
                }
                catch (Exception ex)
                {
                    log.AppendLine($"  [ERROR] {name}: {ex.GetType().Name}: {ex.Message}");
                    failed++;
                }
            }

            log.AppendLine("=== ViewStudy Stability Tests ===");

            Run("SaveResults preserves geometry", () =>
            {
                var mgr = ViewStudyStateManager.Instance;
                var synthetic = MakeSyntheticResult("TestObserver", 5, 5, 0f, 100f);
                // Saves a result with every geometry array set, then checks that the cached copy
                // still carries each array at the same length.
                mgr.SaveResults(new List<ViewStudyResult> { synthetic });
                var (cached, _) = mgr.GetCachedResults();
                AssertEqual(1, cached.Count, "count");
                AssertNotNull(cached[0].ObserverPoints, "ObserverPoints");
                AssertNotNull(cached[0].ObserverNormals, "ObserverNormals");
                AssertNotNull(cached[0].SurfacePoints, "SurfacePoints");
                AssertNotNull(cached[0].ValidMask, "ValidMask");
                AssertEqual(synthetic.ObserverPoints.Length, cached[0].ObserverPoints.Length, "ObserverPoints.Length");
                AssertEqual(synthetic.SurfacePoints.Length, cached[0].SurfacePoints.Length, "SurfacePoints.Length");
            });

            Run("Cache values round-trip", () =>
            {
                var mgr = ViewStudyStateManager.Instance;
                mgr.SaveResults(new List<ViewStudyResult> { MakeSyntheticResult("TestObserver", 5, 5, 0f, 100f) });
                var (cached, _) = mgr.GetCachedResults();
                Assert(cached[0].SurfacePoints[0] == 0f, "SurfacePoints[0]");
                // Index 3 is the X of the second point (col 1, row 0), which MakeSyntheticResult
                // sets to 1.
                Assert(cached[0].SurfacePoints[3] == 1f, "SurfacePoints[3] (2nd pt X)");
                AssertEqual(5, cached[0].GridU, "GridU");
                AssertEqual(5, cached[0].GridV, "GridV");
            });

            Run("Cache round-trip → valid mesh", () =>
            {
                var mgr = ViewStudyStateManager.Instance;
                mgr.SaveResults(new List<ViewStudyResult> { MakeSyntheticResult("TestObserver", 5, 5, 0f, 100f) });
                var (cached, _) = mgr.GetCachedResults();
                // Builds a mesh from the cached copy with an explicit 0 to 100 range, showing that
                // the cached geometry alone is enough to mesh.
                var (mesh, vVals) = ViewStudyAnalyzer.CreateColoredMesh(cached[0], TestGradient, 0f, 100f);
                AssertNotNull(mesh, "mesh");
                Assert(mesh.Faces.Count > 0, $"faces={mesh.Faces.Count}");
                Assert(mesh.VertexColors.Count > 0, "has colors");
                AssertNotNull(vVals, "vertex values");
                mesh.Dispose();
            });

            Run("Cache mutations isolated", () =>
            {
                var mgr = ViewStudyStateManager.Instance;
                var synthetic = MakeSyntheticResult("TestObserver", 5, 5, 0f, 100f);
                mgr.SaveResults(new List<ViewStudyResult> { synthetic });
                // Mutates the source after saving and the read copy after reading, and each check
                // requires the cache to stay unchanged, so both SaveResults and GetCachedResults
                // must hand out separate arrays.
                synthetic.VisibilityValues[0] = -999f; synthetic.SurfacePoints[0] = -999f;
                var (cached, _) = mgr.GetCachedResults();
                Assert(cached[0].VisibilityValues[0] != -999f, "vis isolated");
                Assert(cached[0].SurfacePoints[0] != -999f, "geo isolated");
                cached[0].VisibilityValues[0] = -888f;
                Assert(mgr.GetCachedResults().Item1[0].VisibilityValues[0] != -888f, "read isolated");
            });

            Run("SetColoredMeshes atomic replace", () =>
            {
                var c = new ViewStudyConduit();
                // The four values are one per quad vertex.
                c.SetColoredMesh(Guid.NewGuid(), MakeQuad(Color.Red), new[] { 50f, 50f, 50f, 50f });
                AssertEqual(1, c.MeshCount, "after first");
                // Replacing with two new entries must leave exactly two meshes, not three, so the
                // earlier mesh has to be dropped.
                c.SetColoredMeshes(new Dictionary<Guid, Mesh>
                {
                    { Guid.NewGuid(), MakeQuad(Color.Green) },
                    { Guid.NewGuid(), MakeQuad(Color.Blue) }
                });
                AssertEqual(2, c.MeshCount, "after replace");
                c.Clear(); AssertEqual(0, c.MeshCount, "after clear");
            });

            Run("Clamp works on conduit", () =>
            {
                var c = new ViewStudyConduit();
                c.SetColoredMesh(Guid.NewGuid(), MakeQuad(Color.Red), new[] { 10f, 30f, 70f, 90f });
                // Two of the four values lie inside 20 to 80 and two lie outside; the test only
                // requires a result strictly between 0 and 100.
                float clamped = c.ApplyClamp(20f, 80f);
                Assert(clamped > 0f && clamped < 100f, $"partial clamp={clamped:F1}%");
                c.Clear();
            });

            Run("Empty meshes clear conduit", () =>
            {
                var c = new ViewStudyConduit();
                c.SetColoredMesh(Guid.NewGuid(), MakeQuad(Color.Red));
                // An empty dictionary must empty the conduit rather than be ignored.
                c.SetColoredMeshes(new Dictionary<Guid, Mesh>());
                AssertEqual(0, c.MeshCount, "empty");
            });

            Run("Old meshes disposed on replace", () =>
            {
                var c = new ViewStudyConduit();
                var m = MakeQuad(Color.Red); c.SetColoredMesh(Guid.NewGuid(), m);
                c.SetColoredMeshes(new Dictionary<Guid, Mesh> { { Guid.NewGuid(), MakeQuad(Color.Blue) } });
                bool disposed = false;
                // Reading IsValid on a disposed Rhino mesh throws ObjectDisposedException; if
                // nothing throws, disposed stays false and the test fails.
                try { _ = m.IsValid; }
                catch (ObjectDisposedException) { disposed = true; }
                Assert(disposed, "old mesh should be disposed");
                c.Clear();
            });

            Run("Null geometry → null mesh", () =>
            {
                // No observer points, normals or surface points are set, so only the values and
                // the grid size exist.
                var r = new ViewStudyResult
                {
                    ObserverId = Guid.NewGuid().ToString(), ObserverName = "NoGeo",
                    VisibilityValues = new[] { 50f, 60f, 70f },
                    GridU = 3, GridV = 1, TargetResults = new List<TargetVisibility>()
                };
                AssertNull(ViewStudyAnalyzer.CreateColoredMesh(r, TestGradient, 0f, 100f).mesh, "mesh");
            });

            Run("Empty values → null mesh", () =>
            {
                var r = new ViewStudyResult
                {
                    ObserverId = Guid.NewGuid().ToString(), ObserverName = "Empty",
                    VisibilityValues = Array.Empty<float>(),
                    TargetResults = new List<TargetVisibility>()
                };
                // Called without a range, so the method's default parameters apply.
                AssertNull(ViewStudyAnalyzer.CreateColoredMesh(r, TestGradient).mesh, "mesh");
            });

            Run("Valid data → mesh with faces+colors", () =>
            {
                var (mesh, _) = ViewStudyAnalyzer.CreateColoredMesh(
                    MakeSyntheticResult("TestObserver", 4, 4, 10f, 90f), TestGradient, 0f, 100f);
                AssertNotNull(mesh, "mesh");
                Assert(mesh.Faces.Count > 0, "has faces");
                Assert(mesh.VertexColors.Count > 0, "has colors");
                mesh.Dispose();
            });

            Run("Uniform values (min==max) → no crash", () =>
            {
                // visMin equals visMax, so every value is 50 and the spread of values is zero.
                var mesh = ViewStudyAnalyzer.CreateColoredMesh(
                    MakeSyntheticResult("TestObserver", 3, 3, 50f, 50f), TestGradient, 0f, 100f).mesh;
                AssertNotNull(mesh, "mesh"); Assert(mesh.Faces.Count > 0, "has faces");
                mesh.Dispose();
            });

            Run("200 rapid conduit updates", () =>
            {
                var c = new ViewStudyConduit();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                for (int i = 0; i < 200; i++)
                {
                    var id = Guid.NewGuid();
                    // Each pass replaces the whole conduit with one new quad, and the values step
                    // by 25 around 100; for example, i = 80 gives 80, 5, 30, 55.
                    c.SetColoredMeshes(new Dictionary<Guid, Mesh> { { id, MakeQuad(Color.FromArgb(i % 256, 128, 128)) } },
                        new Dictionary<Guid, float[]> { { id, new[] { i % 100f, (i + 25) % 100f, (i + 50) % 100f, (i + 75) % 100f } } });
                    c.ApplyClamp(10f, 90f);
                }
                sw.Stop(); c.Clear();
                // The 5000 ms limit covers all 200 replace-and-clamp passes together.
                Assert(sw.ElapsedMilliseconds < 5000, $"took {sw.ElapsedMilliseconds}ms");
            });

            Run("Concurrent cache read/write", () =>
            {
                var mgr = ViewStudyStateManager.Instance;
                int errors = 0;
                // Both threads wait on this event, so the Set after both Start calls releases them
                // at about the same moment.
                var barrier = new System.Threading.ManualResetEventSlim(false);
                var writer = new System.Threading.Thread(() =>
                {
                    barrier.Wait();
                    for (int i = 0; i < 100; i++)
                    {
                        // Grid sizes cycle through 3, 4 and 5, so the reader meets results of
                        // changing length; any exception only raises the shared count.
                        try { mgr.SaveResults(new List<ViewStudyResult> { MakeSyntheticResult($"W{i}", 3 + i % 3, 3 + i % 3) }); }
                        catch { System.Threading.Interlocked.Increment(ref errors); }
                    }
                });
                var reader = new System.Threading.Thread(() =>
                {
                    barrier.Wait();
                    for (int i = 0; i < 100; i++)
                    {
                        // When a cached result is present, the reader meshes the first one and
                        // disposes it; any exception is counted.
                        try { var (c, _) = mgr.GetCachedResults(); if (c.Count > 0) ViewStudyAnalyzer.CreateColoredMesh(c[0], TestGradient, 0f, 100f).mesh?.Dispose(); }
                        catch { System.Threading.Interlocked.Increment(ref errors); }
                    }
                });
                writer.Start(); reader.Start(); barrier.Set();
                // Each Join waits up to 10 seconds, and errors is read after that whether or not
                // the threads have finished.
                writer.Join(10000); reader.Join(10000);
                AssertEqual(0, errors, "errors");
            });

            log.AppendLine($"\n  Total: {passed + failed}  Passed: {passed}  Failed: {failed}");
            return log.ToString();
        }
    }
}
