using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Drawing;

namespace Normero.Features.Systems.Visualization
{
    /// <summary>
    /// Conduit dedicado para geometria do Smart Blocks.
    /// Desenha blocos com densidade perimetral e múltiplos andares de forma otimizada,
    /// usando mesh pré-computado em vez de recriar LOD a cada frame.
    /// </summary>
    public class SmartBlocksConduit : Rhino.Display.DisplayConduit
    {
        private static SmartBlocksConduit? _instance;
        private static readonly object _lock = new();
        private bool _isConduitEnabled = false;
        private readonly object _dataLock = new();
        private readonly object _enableLock = new();
        private readonly List<BlockDisplayItem> _blocks = new();
        private Mesh? _combinedGenMesh;
        private Mesh? _combinedManualMesh;
        private HashSet<string> _visibleAttributes = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _visibleLock = new();
        private BoundingBox _cachedBBox = BoundingBox.Empty;
        private Line[] _combinedEdgeLines = Array.Empty<Line>();
        private static readonly System.Drawing.Color BlockEdgeColor = System.Drawing.Color.FromArgb(180, 62, 62, 62);
        private const int BlockEdgeThickness = 1;
        private static readonly DisplayMaterial GenMaterial;
        private static readonly DisplayMaterial ManualMaterial;
        private static readonly MeshingParameters PreviewMeshParams;

        static SmartBlocksConduit()
        {
            PreviewMeshParams = MeshingParameters.FastRenderMesh;

            GenMaterial = new DisplayMaterial();
            GenMaterial.Diffuse = System.Drawing.Color.FromArgb(240, 240, 240);
            GenMaterial.Specular = System.Drawing.Color.FromArgb(255, 255, 255);
            GenMaterial.Shine = 0.1;
            GenMaterial.Transparency = 0.15;

            ManualMaterial = new DisplayMaterial();
            ManualMaterial.Diffuse = System.Drawing.Color.FromArgb(235, 225, 210);
            ManualMaterial.Specular = System.Drawing.Color.FromArgb(255, 255, 255);
            ManualMaterial.Shine = 0.1;
            ManualMaterial.Transparency = 0.15;
        }

        private SmartBlocksConduit()
        {
        }

        public static SmartBlocksConduit Instance
        {
            get
            {
                lock (_lock)
                {
                    return _instance ??= new SmartBlocksConduit();
                }
            }
        }

        #region API Pública

        /// <summary>
        /// Define os blocos com metadados Smart Blocks para renderização.
        /// Pré-computa mesh e bounding box para evitar regeneração a cada frame.
        /// </summary>
        public void SetBlocksWithMetadata(IEnumerable<(Urban.Services.BlockBrep Block, Guid SourcePlotId)> blocksWithPlotId)
        {
            var newItems = new List<BlockDisplayItem>();

            foreach (var (block, plotId) in blocksWithPlotId)
            {
                if (block?.Brep == null || !block.Brep.IsValid)
                    continue;

                // Each item owns a duplicate of the Brep, so disposing it cannot affect the
                // caller's geometry. Null or invalid blocks are skipped silently.
                var brepCopy = block.Brep.DuplicateBrep();
                newItems.Add(new BlockDisplayItem
                {
                    Geometry = brepCopy,
                    RenderMesh = PreMesh(brepCopy),
                    EdgeCurves = ExtractEdgeCurves(brepCopy),
                    UnitType = block.UnitType,
                    UnitIndex = block.UnitIndex,
                    FloorNumber = block.FloorNumber,
                    TotalFloors = block.TotalFloors,
                    FootprintArea = block.FootprintArea,
                    Centroid = block.Centroid,
                    SourcePlotId = plotId,
                    IsManual = false
                });
            }

            // Combined meshes and edge lines are built before taking _dataLock, so the draw thread
            // waits only for the reference swap and not for merging. Every item here has IsManual
            // = false, so manualMesh is always null on this path.
            var genMesh = MergeMeshes(newItems.Where(b => !b.IsManual));
            var manualMesh = MergeMeshes(newItems.Where(b => b.IsManual));
            var edgeLines = MergeEdgeLines(newItems);

            lock (_dataLock)
            {
                // Disposes the previous items and combined meshes first, and only then adds the
                // new ones. The new objects were built outside the lock and are not touched by
                // DisposeBlocks.
                DisposeBlocks();
                _blocks.AddRange(newItems);
                _combinedGenMesh = genMesh;
                _combinedManualMesh = manualMesh;
                _combinedEdgeLines = edgeLines;
                RebuildBBox();
            }
        }

        /// <summary>
        /// Define os blocos Brep para renderização (sem metadados — modo manual/legado).
        /// Pré-computa mesh e bounding box para evitar regeneração a cada frame.
        /// </summary>
        public void SetBlocks(IEnumerable<Brep> blocks)
        {
            var newItems = new List<BlockDisplayItem>();

            // A null sequence is treated as empty, which clears the preview. These items keep the
            // default SourcePlotId, so RemoveBySourcePlotIds only matches them for Guid.Empty.
            foreach (var block in blocks ?? Array.Empty<Brep>())
            {
                if (block == null || !block.IsValid)
                    continue;

                var brepCopy = block.DuplicateBrep();
                newItems.Add(new BlockDisplayItem
                {
                    Geometry = brepCopy,
                    RenderMesh = PreMesh(brepCopy),
                    EdgeCurves = ExtractEdgeCurves(brepCopy)
                });
            }

            var genMesh = MergeMeshes(newItems.Where(b => !b.IsManual));
            var manualMesh = MergeMeshes(newItems.Where(b => b.IsManual));
            var edgeLines = MergeEdgeLines(newItems);

            lock (_dataLock)
            {
                DisposeBlocks();
                _blocks.AddRange(newItems);
                _combinedGenMesh = genMesh;
                _combinedManualMesh = manualMesh;
                _combinedEdgeLines = edgeLines;
                RebuildBBox();
            }
        }

        /// <summary>
        /// Limpa todos os blocos.
        /// </summary>
        public void ClearAll()
        {
            List<BlockDisplayItem> toDispose;
            Mesh? combinedGenMesh;
            Mesh? combinedManualMesh;
            lock (_dataLock)
            {
                // Items and meshes are detached under the lock but disposed after it is released.
                // This keeps the draw thread from waiting on native disposal.
                toDispose = _blocks.ToList();
                _blocks.Clear();
                _cachedBBox = BoundingBox.Empty;
                combinedGenMesh = _combinedGenMesh;
                combinedManualMesh = _combinedManualMesh;
                _combinedGenMesh = null;
                _combinedManualMesh = null;
                _combinedEdgeLines = Array.Empty<Line>();
            }
            foreach (var block in toDispose)
            {
                block?.Dispose();
            }
            combinedGenMesh?.Dispose();
            combinedManualMesh?.Dispose();
        }

        /// <summary>
        /// Remove blocos por PlotId de origem (cirúrgico).
        /// </summary>
        public void RemoveBySourcePlotIds(IEnumerable<Guid> plotIds)
        {
            // The set removes duplicate ids. A null sequence throws here, and an empty one returns
            // without rebuilding anything.
            var idSet = new HashSet<Guid>(plotIds);
            if (idSet.Count == 0) return;

            List<BlockDisplayItem> toDispose;
            lock (_dataLock)
            {
                toDispose = _blocks.Where(b => b != null && idSet.Contains(b.SourcePlotId)).ToList();
                if (toDispose.Count == 0) return;

                _blocks.RemoveAll(b => b != null && idSet.Contains(b.SourcePlotId));
                // Once blocks are removed, the combined meshes and edges no longer match. They are
                // rebuilt from the survivors inside the lock so the draw thread never sees a
                // disposed mesh.
                _combinedGenMesh?.Dispose();
                _combinedGenMesh = MergeMeshes(_blocks.Where(b => b != null && !b.IsManual));
                _combinedManualMesh?.Dispose();
                _combinedManualMesh = MergeMeshes(_blocks.Where(b => b != null && b.IsManual));
                _combinedEdgeLines = MergeEdgeLines(_blocks);
                RebuildBBox();
            }

            foreach (var block in toDispose)
            {
                block?.Dispose();
            }
        }

        /// <summary>
        /// Retorna snapshot thread-safe dos blocos.
        /// </summary>
        public IReadOnlyList<BlockDisplayItem> GetBlocksSnapshot()
        {
            lock (_dataLock)
            {
                return _blocks
                    .Where(item => item?.Geometry != null && item.Geometry.IsValid)
                    .Select(item => new BlockDisplayItem
                    {
                        Geometry = item.Geometry.DuplicateBrep(),
                        UnitType = item.UnitType,
                        UnitIndex = item.UnitIndex,
                        FloorNumber = item.FloorNumber,
                        TotalFloors = item.TotalFloors,
                        FootprintArea = item.FootprintArea,
                        Centroid = item.Centroid,
                        SourcePlotId = item.SourcePlotId,
                        IsManual = item.IsManual
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Transfere todos os blocos para baking sem duplicar a geometria.
        /// Após a chamada, os itens do conduit possuem Geometry = null, evitando
        /// double-free: o bake usa as Breps, e o conduit foi limpo em seguida.
        /// </summary>
        public IReadOnlyList<BlockDisplayItem> TakeBlocksForBake()
        {
            lock (_dataLock)
            {
                var items = _blocks
                    .Where(item => item?.Geometry != null && item.Geometry.IsValid)
                    .Select(item => new BlockDisplayItem
                    {
                        Geometry = item.Geometry,
                        UnitType = item.UnitType,
                        UnitIndex = item.UnitIndex,
                        FloorNumber = item.FloorNumber,
                        TotalFloors = item.TotalFloors,
                        FootprintArea = item.FootprintArea,
                        Centroid = item.Centroid,
                        SourcePlotId = item.SourcePlotId,
                        IsManual = item.IsManual
                    })
                    .ToList();

                // Anula apenas as referências; o bake libera o memory do Brep.
                // Marca como null para que Clear/Dispose não tentem liberar novamente.
                foreach (var block in _blocks)
                {
                    // The preview meshes and edges stay in place, so blocks keep drawing until
                    // ClearAll or a new Set call. Labels stop, because DrawOverlay skips items
                    // with a null Geometry.
                    if (block != null) block.Geometry = null!;
                }

                return items;
            }
        }

        /// <summary>
        /// Número de blocos no conduit.
        /// </summary>
        public int BlockCount
        {
            get
            {
                lock (_dataLock)
                {
                    return _blocks.Count;
                }
            }
        }

        /// <summary>
        /// Executa raycast contra meshes dos blocos.
        /// </summary>
        public BlockHitResult HitTestRay(Line rayLine)
        {
            // The direction is unnormalised, so t is in units of the line's length. Any hit with t
            // > 0 counts, even beyond rayLine.To.
            var ray = new Ray3d(rayLine.From, rayLine.To - rayLine.From);

            lock (_dataLock)
            {
                if (_blocks.Count == 0)
                {
                    // default has Hit = false, which is what callers get both when there are no
                    // blocks and when nothing is hit.
                    return default;
                }

                var closestT = double.MaxValue;
                BlockDisplayItem? closestHit = null;

                foreach (var item in _blocks)
                {
                    if (item?.RenderMesh == null || !item.RenderMesh.IsValid)
                        continue;

                    var t = Intersection.MeshRay(item.RenderMesh, ray);
                    // Only hits strictly in front of the origin are kept. A miss returns a
                    // negative t and is never selected.
                    if (t > 0 && t < closestT)
                    {
                        closestT = t;
                        closestHit = item;
                    }
                }

                if (closestHit == null)
                {
                    return default;
                }

                return new BlockHitResult
                {
                    Hit = true,
                    SourcePlotId = closestHit.SourcePlotId,
                    TotalFloors = closestHit.TotalFloors,
                    UnitType = closestHit.UnitType ?? "",
                    FootprintArea = closestHit.FootprintArea
                };
            }
        }

        /// <summary>
        /// Define quais atributos Smart Blocks devem ser exibidos no viewport.
        /// </summary>
        public void SetVisibleAttributes(IEnumerable<string> keys)
        {
            // Null leaves the current selection unchanged, while an empty sequence turns every
            // label off. Keys are trimmed and matched case-insensitively.
            if (keys == null) return;
            lock (_visibleLock)
            {
                _visibleAttributes = new HashSet<string>(
                    keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                    StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Ativa o conduit de forma segura.
        /// </summary>
        public void SafeEnable()
        {
            lock (_enableLock)
            {
                // The flag makes repeated enable or disable calls no-ops, and _enableLock stops
                // two callers from both toggling Enabled.
                if (_isConduitEnabled)
                {
                    return;
                }

                this.Enabled = true;
                _isConduitEnabled = true;
            }
        }

        /// <summary>
        /// Desativa o conduit de forma segura.
        /// </summary>
        public void SafeDisable()
        {
            lock (_enableLock)
            {
                if (!_isConduitEnabled)
                {
                    return;
                }

                this.Enabled = false;
                _isConduitEnabled = false;
            }
        }

        #endregion

        #region Overrides de Conduit

        /// <summary>
        /// Adiciona bounding box dos blocos ao clipping.
        /// Usa cache em vez de recalcular a cada chamada.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            BoundingBox bbox;
            // BoundingBox is a struct, so the copy taken under the lock can be read without the
            // lock. An empty cache is invalid and adds nothing to clipping.
            lock (_dataLock) { bbox = _cachedBBox; }
            if (bbox.IsValid)
            {
                e.IncludeBoundingBox(bbox);
            }
        }

        /// <summary>
        /// Desenha os blocos usando meshes pré-computados.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            Mesh? genMesh;
            Mesh? manualMesh;
            Line[] edgeLines;
            lock (_dataLock)
            {
                // Drawing happens while the lock is held. Writers dispose a replaced mesh only
                // while holding this lock, so a mesh cannot be disposed in the middle of a draw.
                if (_blocks.Count == 0) return;
                genMesh = _combinedGenMesh;
                manualMesh = _combinedManualMesh;
                edgeLines = _combinedEdgeLines;

                if (genMesh != null)
                {
                    e.Display.DrawMeshShaded(genMesh, GenMaterial);
                }
                if (manualMesh != null)
                {
                    e.Display.DrawMeshShaded(manualMesh, ManualMaterial);
                }
                if (edgeLines.Length > 0)
                {
                    e.Display.DrawLines(edgeLines, BlockEdgeColor, BlockEdgeThickness);
                }
            }
        }

        /// <summary>
        /// Desenha rótulos de texto (andares/área/tipo) no nível 0 dos blocos que possuem
        /// atributos ativos. Suporta múltiplos atributos simultaneamente separados por " | ".
        /// Os dados são lidos como snapshot para evitar exceções em alterações concorrentes.
        /// </summary>
        protected override void DrawOverlay(DrawEventArgs e)
        {
            // Visible-attributes snapshot INDEPENDENTE do _dataLock pra não nest;
            // o draw thread segura #_visibleLock por microsegundos e libera.
            HashSet<string> visible;
            lock (_visibleLock)
            {
                // The set is copied under _visibleLock and then released before _dataLock is
                // taken, so the two locks are never held together.
                if (_visibleAttributes.Count == 0) return;
                visible = new HashSet<string>(_visibleAttributes, StringComparer.OrdinalIgnoreCase);
            }

            List<BlockDisplayItem> items;
            lock (_dataLock)
            {
                if (_blocks.Count == 0) return;
                items = _blocks.ToList();
            }

            foreach (var item in items)
            {
                // Only the floor-0 item carries the label, so each plot shows one dot rather than
                // one dot per floor.
                if (item?.Geometry == null || item.FloorNumber != 0) continue;

                var parts = GetBlockLabel(item, visible);
                if (parts.Count == 0) continue;

                var text = string.Join(" | ", parts);
                var textColor = item.IsManual ? System.Drawing.Color.Orange : System.Drawing.Color.White;
                e.Display.DrawDot(item.Centroid, text, textColor, System.Drawing.Color.FromArgb(200, 40, 40, 40));
            }
        }

        /// <summary>
        /// Retorna os valores de todos os atributos globais ativos neste bloco.
        /// Agrupa múltiplos atributos em uma lista para renderização em uma linha única.
        /// </summary>
        private static List<string> GetBlockLabel(BlockDisplayItem item, HashSet<string> visible)
        {
            var parts = new List<string>();

            if (visible.Contains("floors"))
            {
                // A value of 1 or less gives "G" only. For example, TotalFloors = 4 gives "G+3".
                var floorsStr = item.TotalFloors <= 1 ? "G" : $"G+{item.TotalFloors - 1}";
                parts.Add(floorsStr);
            }
            if (visible.Contains("area"))
            {
                // The area is rounded to a whole number, so 152.6 is shown as "153m²".
                parts.Add($"{item.FootprintArea:F0}m²");
            }
            if (visible.Contains("unit_type") && !string.IsNullOrEmpty(item.UnitType))
            {
                parts.Add(item.UnitType);
            }

            return parts;
        }

        /// <summary>
        /// Merges pre-computed meshes from multiple BlockDisplayItems into one Mesh for batching.
        /// </summary>
        private static Mesh? MergeMeshes(IEnumerable<BlockDisplayItem> items)
        {
            var combined = new Mesh();
            bool hasMesh = false;
            foreach (var item in items)
            {
                if (item?.RenderMesh != null)
                {
                    // Item meshes are appended by copy, so the combined mesh must be disposed
                    // separately from each item's RenderMesh.
                    combined.Append(item.RenderMesh);
                    hasMesh = true;
                }
            }

            // When there are no meshes, null is returned rather than an empty mesh, so
            // PostDrawObjects skips that material.
            if (!hasMesh)
            {
                combined.Dispose();
                return null;
            }

            combined.Normals.ComputeNormals();
            return combined;
        }

        /// <summary>
        /// Combina as linhas de arestas dos blocos para desenho wireframe.
        /// </summary>
        private static Line[] MergeEdgeLines(IEnumerable<BlockDisplayItem> items)
        {
            var lines = new List<Line>();
            foreach (var item in items)
            {
                if (item?.EdgeCurves == null) continue;

                foreach (var curve in item.EdgeCurves)
                {
                    if (curve == null) continue;

                    // Straight edges become a single line. Curved ones become polyline segments,
                    // which are the only input DrawLines accepts.
                    if (curve.IsLinear())
                    {
                        lines.Add(new Line(curve.PointAtStart, curve.PointAtEnd));
                    }
                    else
                    {
                        // Approximate curve with polyline segments
                        var polyline = curve.ToPolyline(0.1, 0.1, 0, 0)?.ToPolyline();
                        if (polyline != null)
                        {
                            for (int i = 0; i < polyline.Count - 1; i++)
                            {
                                lines.Add(new Line(polyline[i], polyline[i + 1]));
                            }
                        }
                    }
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Extrai as curvas de borda de um Brep para renderização.
        /// </summary>
        private static Curve[]? ExtractEdgeCurves(Brep brep)
        {
            try
            {
                var edges = brep.DuplicateEdgeCurves();
                // An empty array is normalised to null, and any exception gives null, so a block
                // with no edges still draws its shaded mesh.
                return edges != null && edges.Length > 0 ? edges : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pré-computa um mesh de preview combinado a partir de um Brep.
        /// </summary>
        private static Mesh? PreMesh(Brep brep)
        {
            try
            {
                var meshes = Mesh.CreateFromBrep(brep, PreviewMeshParams);
                if (meshes == null || meshes.Length == 0)
                    return null;

                // A single mesh is returned as is, without recomputing normals.
                if (meshes.Length == 1)
                    return meshes[0];

                var combined = new Mesh();
                foreach (var m in meshes)
                {
                    if (m != null)
                        combined.Append(m);
                }

                // The face meshes are disposed only after appending, because Append copies them
                // into combined.
                foreach (var m in meshes)
                {
                    m?.Dispose();
                }

                combined.Normals.ComputeNormals();
                return combined;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Recomputa o bounding box cacheado a partir dos blocos atuais.
        /// </summary>
        private void RebuildBBox()
        {
            var bb = BoundingBox.Empty;
            foreach (var b in _blocks)
            {
                if (b?.Geometry != null && b.Geometry.IsValid)
                {
                    // Accurate boxes are computed only here, on each data change, and not per
                    // frame in CalculateBoundingBox.
                    bb.Union(b.Geometry.GetBoundingBox(true));
                }
            }
            _cachedBBox = bb;
        }

        /// <summary>
        /// Libera todos os recursos dos blocos atuais.
        /// Chamar somente dentro de lock(_dataLock).
        /// </summary>
        private void DisposeBlocks()
        {
            foreach (var block in _blocks)
            {
                block?.Dispose();
            }
            _blocks.Clear();
            _cachedBBox = BoundingBox.Empty;
            _combinedGenMesh?.Dispose();
            _combinedGenMesh = null;
            _combinedManualMesh?.Dispose();
            _combinedManualMesh = null;
            _combinedEdgeLines = Array.Empty<Line>();
        }

        #endregion
    }
}
