using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;

namespace Normero.Features.ViewAnalysis.Visualization
{
    // <summary>
    // Implementación del proveedor de conduit para vistas.
    // Actúa como un proxy estático sobre ViewStudyHighlightConduit.
    // </summary>
    public class ViewStudyConduitProvider : IConduitProvider
    {
        /// <summary>
        /// This id differs from the "view" ids used for exclusion and inspect.
        /// </summary>
        public string ConduitId => "view-study";
        
        public bool IsEnabled => ViewStudyHighlightConduit.IsEnabled;

        /// <summary>
        /// Nothing to do, because meshes are held in memory as soon as they are set.
        /// </summary>
        public Task MaterializeAsync(IEnumerable<Guid> objectIds)
        {
            // No hay nada pendiente por materializar aquí:
            // las mallas ya se registran en memoria al establecerlas.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each id is removed on its own, so each removal may request a throttled redraw.
        /// </summary>
        public void Remove(IEnumerable<Guid> objectIds)
        {
            foreach (var id in objectIds)
            {
                ViewStudyHighlightConduit.RemoveColoredMesh(id);
            }
        }

        public void Clear()
        {
            ViewStudyHighlightConduit.Clear();
        }

        public void Enable()
        {
            ViewStudyHighlightConduit.Enable();
        }

        public void Disable()
        {
            ViewStudyHighlightConduit.Disable();
        }
    }
}
