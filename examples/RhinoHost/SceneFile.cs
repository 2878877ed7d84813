// Reads the example host's scene file into the active document, as Rhino opens a model:
// { "objects": [ { "name", "layer", "userStrings": {..}, and one of
//   "polyline": [[x,y,z],..] (+ "closed": true), "mesh": { "vertices": [[x,y,z],..], "faces": [[a,b,c(,d)],..] },
//   "extrusion": { "footprint": [[x,y],..], "height": h } (+ "brep": true: added as its closed polysurface) } ] }
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace RhinoHost;

public static class SceneFile
{
    public static RhinoDoc Load(string path)
    {
        using var json = JsonDocument.Parse(File.ReadAllText(path));
        return HostStandIn.OpenDocument(path, doc =>
        {
            foreach (var o in json.RootElement.GetProperty("objects").EnumerateArray())
            {
                var attributes = new ObjectAttributes { Name = Text(o, "name") };
                var layer = Text(o, "layer");
                if (layer != null)
                {
                    var index = doc.Layers.FindByFullPath(layer, -1);
                    attributes.LayerIndex = index >= 0 ? index : doc.Layers.Add(layer, System.Drawing.Color.Black);
                }
                if (o.TryGetProperty("userStrings", out var strings))
                    foreach (var s in strings.EnumerateObject()) attributes.SetUserString(s.Name, s.Value.GetString());
                doc.Objects.Add(Geometry(o), attributes);
            }
        });
    }

    private static string? Text(JsonElement o, string name) => o.TryGetProperty(name, out var v) ? v.GetString() : null;

    private static Point3d Point(JsonElement p) =>
        new(p[0].GetDouble(), p[1].GetDouble(), p.GetArrayLength() > 2 ? p[2].GetDouble() : 0);

    private static List<Point3d> Points(JsonElement a) => a.EnumerateArray().Select(Point).ToList();

    private static GeometryBase Geometry(JsonElement o)
    {
        if (o.TryGetProperty("polyline", out var pl))
        {
            var pts = Points(pl);
            if (o.TryGetProperty("closed", out var c) && c.GetBoolean()) pts.Add(pts[0]);
            return new PolylineCurve(pts);
        }
        if (o.TryGetProperty("mesh", out var m))
        {
            var mesh = new Mesh();
            foreach (var v in Points(m.GetProperty("vertices"))) mesh.Vertices.Add(v);
            foreach (var f in m.GetProperty("faces").EnumerateArray())
            {
                var i = f.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                if (i.Length == 4) mesh.Faces.AddFace(i[0], i[1], i[2], i[3]); else mesh.Faces.AddFace(i[0], i[1], i[2]);
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }
        var e = o.GetProperty("extrusion");
        var footprint = Points(e.GetProperty("footprint"));
        footprint.Add(footprint[0]);
        var extrusion = Extrusion.Create(new PolylineCurve(footprint), e.GetProperty("height").GetDouble(), true);
        return o.TryGetProperty("brep", out var b) && b.GetBoolean() ? extrusion.ToBrep() : extrusion;
    }
}
