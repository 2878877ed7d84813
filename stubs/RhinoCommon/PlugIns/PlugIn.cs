// Part of the stand-in for the Rhino host (RhinoCommon): plug-ins and how they load.
namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        ErrorNoDialog = -1,
        ErrorShowDialog = 0,
        Success = 1,
    }

    public enum PlugInLoadTime
    {
        Disabled = 0,
        AtStartup = 1,
        WhenNeeded = 2,
    }

    public abstract class PlugIn
    {
        protected PlugIn() { }

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        internal LoadReturnCode Load(ref string errorMessage)
        {
            return OnLoad(ref errorMessage);
        }

        internal void Shutdown()
        {
            OnShutdown();
        }
    }
}
