// Part of the stand-in for the Rhino host (RhinoCommon): object kinds and attribute enums.
namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Hatch = 0x10000,
        MorphControl = 0x20000,
        SubD = 0x40000,
        PolysrfFilter = 0x200000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3,
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
    }
}
