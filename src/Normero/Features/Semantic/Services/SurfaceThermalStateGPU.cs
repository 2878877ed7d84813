using System.Runtime.InteropServices;

namespace Normero.Features.Semantic.Services;

/// <summary>
///     Struct empaquetada que se sube a la GPU. IDÉNTICO al bsr_surface_thermal_state_t
///     del header C (bsr_lucid.h) — estado térmico/espectro dinámico VIVIENDO EN LA GPU.
///     OptiX hace solo lecturas O(1) de este estado directamente del source mesh caliente.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SurfaceThermalStateGPU
{
   /// <summary>
   /// Four 4-byte fields give 16 bytes. The order must match the native struct or every field is
   /// read wrongly.
   /// </summary>
   public float Ts_K;          //  Kelvin
   public uint ProviderType;   //  uint es estable en todas las arquitecturas (4 bytes)
   public float Ta_K;          //  Temperatura Aire / Entorno local para LWIR (v0.5)
   /// <summary>
   /// This padding keeps the struct at 16 bytes so that it stays aligned in GPU arrays.
   /// </summary>
   public float Padding;       //  Alineación a 16 bytes (múltiplo de 4 floats)
}
