/*
 * Turns the block inspector conduit on or off from the request flag and reports the state that
 * results. The work runs synchronously and is wrapped in an already completed task.
 */
using System;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Systems.Core;
using Normero.Features.Systems.Services;
using Normero.Features.Systems.Visualization;
using Rhino;
using Rhino.DocObjects;

namespace Normero.Features.Systems.Handlers
{
    /// <summary>
    /// Toggles the block inspector conduit.
    /// </summary>
    public class BlockInspectHandler
    {
        public class SetBlockInspectRequest
        {
            public bool Enabled { get; set; }
        }

        public class SetBlockInspectResponse
        {
            public bool Success { get; set; }
            public bool Enabled { get; set; }
            public string? Error { get; set; }
        }

        public Task<SetBlockInspectResponse> HandleSetBlockInspectAsync(SetBlockInspectRequest request)
        {
            try
            {
                BlockInspectConduit.SetEnabled(request.Enabled);
                return Task.FromResult(new SetBlockInspectResponse { Success = true, Enabled = request.Enabled });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("BlockInspectHandler: " + ex.Message);
                // On failure the response reports the conduit's current IsEnabled value, not the
                // requested one, so the caller sees the state the conduit actually kept.
                return Task.FromResult(new SetBlockInspectResponse { Success = false, Enabled = BlockInspectConduit.IsEnabled, Error = ex.Message });
            }
        }
    }
}
