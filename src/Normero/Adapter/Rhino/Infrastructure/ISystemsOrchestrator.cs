/*
 * Declares a lookup of a system by string id, which may return null.
 */
using Normero.Features.Systems.Core;

namespace Normero.Adapter.Rhino.Infrastructure
{
    public interface ISystemsOrchestrator
    {
        ISystem? GetSystem(string id);
    }
}
