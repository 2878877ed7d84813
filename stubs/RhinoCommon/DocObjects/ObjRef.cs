// Part of the stand-in for the Rhino host (RhinoCommon): a reference to a picked object.
namespace Rhino.DocObjects
{
    public class ObjRef
    {
        private readonly RhinoObject _object;

        internal ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }

        public Guid ObjectId => _object.Id;
        public RhinoObject Object() => _object;
    }
}
