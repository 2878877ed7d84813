using System.Collections.Generic;
using System.Threading.Tasks;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// A generative system driven by the orchestrator: it is enabled or disabled, takes string
    /// parameters, runs on demand and reacts to changes of the objects it takes as input.
    /// </summary>
    public interface ISystem
    {
        SystemDefinition Definition { get; }
        bool IsEnabled { get; }
        Task EnableAsync();
        Task DisableAsync();
        void UpdateParameter(string key, string value);
        Task ExecuteAsync();
        SystemStatus GetStatus();
        Task OnInputChangedAsync(IEnumerable<ObjectChangeContext> changes);
    }
}
