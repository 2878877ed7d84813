/*
 * Base transfer shapes for the systems endpoints: requests carry an Operation string, responses a
 * Success flag with optional Error and Message, and the listing adds its systems.
 */
using System.Collections.Generic;

namespace Normero.Features.Systems.Handlers
{
    public class SystemsBaseRequest
    {
        public string Operation { get; set; } = string.Empty;
    }

    public class SystemsBaseResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    public class ListSystemsResponse : SystemsBaseResponse
    {
        public List<SystemStatusInfo> Systems { get; set; } = new();
    }
}
