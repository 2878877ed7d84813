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
        /// <summary>
        /// From Light on, these values differ from RhinoCommon's flag values.
        /// </summary>
        Light = 0x40,
        Annotation = 0x80,
        InstanceDefinition = 0x100,
        InstanceReference = 0x200,
        TextDot = 0x400,
        Hatch = 0x800,
        MorphControl = 0x1000,
        SubD = 0x2000,
        PolysrfFilter = 0x4000,
        Extrusion = 0x8000,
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
