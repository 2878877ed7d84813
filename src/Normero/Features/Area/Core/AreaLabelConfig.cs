namespace Normero.Features.Area.Core
{
    /// <summary>Configuration for area label generation</summary>
    public class AreaLabelConfig
    {
        /// <summary>Z offset above top of object for label placement (mm)</summary>
        public double ZOffset { get; set; }
    }
}
