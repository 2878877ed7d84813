using System.Runtime.InteropServices;

namespace Normero.Features.Semantic.Services;

/// <summary>
///     Versión 2 del struct ABI. CONTIENE SIEMPRE EL MISMO BYTE-LAYOUT
///     que el bsr_radiative_material_t del header C.
///
///     Cambios desde v1:
///       - scattering_model: uint (4 bytes) - selector de categoría BRDF:
///         0=OPAQUE (lambert + diffuso), 1=GLASS_SPECULAR (fresnel dieléctrico),
///         2=MIRROR (specular hard).
///       - tau_dir, tau_dif: transmitancia D/I dependiente del ángulo.
///       - padding1: alinea el struct a 32 bytes.
///
///     32 bytes totales (8 campos × 4 bytes):
///       offset 0x00: rho_sw          (float)
///       offset 0x04: tau_sw          (float)
///       offset 0x08: epsilon_lw      (float)
///       offset 0x0C: alpha_sw        (float)
///       offset 0x10: scattering_model (uint)
///       offset 0x14: tau_dir         (float)
///       offset 0x18: tau_dif         (float)
///       offset 0x1C: padding1        (float)
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RadiativeMaterialGPU
{
   /// <summary>
   /// These values are copied byte for byte to native memory, so field order and types must not
   /// change, and the total size must stay 32 bytes.
   /// </summary>
   public float rho_sw;            //  [0-1] Reflectancia solar
   public float tau_sw;            //  [0-1] Transmitancia solar
   public float epsilon_lw;        //  [0-1] Emisividad LWIR
   public float alpha_sw;          //  [0-1] Absortividad solar

   //  *** CAMPOS v2 (bytes 16-31) ***
   public uint scattering_model;   //  0=OPAQUE, 1=GLASS_SPECULAR, 2=MIRROR
   public float tau_dir;           //  Transmitancia directa normal a 0°
   public float tau_dif;           //  Transmitancia difusa (Perez)
   /// <summary>
   /// Padding keeps the size at 32 bytes. Removing it would shift the stride of any array sent to
   /// the native side.
   /// </summary>
   public float padding1;          //  Alineamiento a 32 bytes
}
