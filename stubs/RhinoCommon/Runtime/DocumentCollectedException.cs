// Part of the stand-in for the Rhino host (RhinoCommon): thrown when a closed document is used.
namespace Rhino.Runtime
{
    public class DocumentCollectedException : Exception
    {
        public DocumentCollectedException() : base("This document has been closed.") { }
    }
}
