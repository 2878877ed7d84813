// bindings
using System;
using System.Runtime.InteropServices;

namespace Normero.Features.Semantic.Interop {
    /// <summary>
    /// Declares sequential-layout structs and Cdecl P/Invoke entry points for a native ray-tracing
    /// library, plus three managed helpers around initialization and system checks. Each struct's
    /// field order and size is what gets marshaled, so it must match the native layout. Arrays of
    /// these structs and of Float3 are handed over as raw IntPtr buffers with separate counts, and
    /// results come back through caller-supplied out_ pointers. Every native function returning int
    /// reports a status where zero means success. The helpers run their native calls through
    /// OptiXWrapper.ExecuteThreadSafe and turn failures into a bool, or through CheckResult into an
    /// OptiXException.
    /// </summary>
    public static class OptiXNative {
        /// <summary>
        /// Three consecutive floats with no padding, 12 bytes, so point and normal buffers passed
        /// as IntPtr are packed x, y, z triples in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Float3 { public float x, y, z; }

        /// <summary>
        /// Marshaled field by field in declared order, so reordering or retyping a field shifts the
        /// offsets the native side reads for every element of an array of these.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct MeshDesc {
            /// <summary>
            /// Raw pointer, not a managed array: the memory behind it must stay pinned or unmanaged
            /// and valid for at least as long as the native call that receives this struct.
            /// </summary>
            public IntPtr vertices;
            public int vertexCount;
            public IntPtr indices;
            public int indexCount;
            public int meshId;
            /// <summary>
            /// Fixed-size buffer of 12 floats stored inline rather than behind a pointer, which is
            /// why the struct is declared unsafe; it adds 48 bytes to the layout.
            /// </summary>
            public fixed float transform[12];
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ViewObserver {
            public Float3 position;
            public Float3 viewDirection;
            public float fovHorizontal;
            public float fovVertical;
            /// <summary>
            /// Ids are plain ints passed through unchanged; nothing in this class checks that they
            /// are unique.
            /// </summary>
            public int observerId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TargetSample {
            public Float3 position;
            public Float3 normal;
            public float area;
            public int targetId;
            public int sampleId;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SunKey {
            public Float3 Direction;
            public float Elevation;
            public int TimeIndex;
        }

        /// <summary>
        /// Passed by ref to RT_SetRadiationBoundary as a pointer to one caller-owned instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RadiationBoundaryState {
            public Float3 SunDirection;
            public float DNI;
            public float DHI;
            public float SkyEffectiveTemp_K;
            public float L_down_sky;
            public float Ta_K;
            public float RH;
            public float Cloudiness;
        }

        /// <summary>
        /// Eight 4-byte fields, 32 bytes in all; Padding1 is never read here but keeps that size
        /// and the offsets of each following array element.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RadiativeMaterial {
            public float Rho_sw;
            public float Tau_sw;
            public float Epsilon_lw;
            public float Alpha_sw;
            /// <summary>
            /// Raw uint code; no enum in this class limits its values.
            /// </summary>
            public uint ScatteringModel;
            public float Tau_dir;
            public float Tau_dif;
            public float Padding1;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RadiationFieldResult {
            public float K_dir;
            public float K_dif;
            public float K_ref;
            public float L_sky;
            public float L_env;
            public float SVF;
            public float GVF;
            public uint SampleCount;
            public float Confidence;
        }

        /// <summary>
        /// Padding fills the struct to four 4-byte fields, 16 bytes; ProviderType is a raw uint
        /// code.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SurfaceThermalState {
            public float Ts_K;
            public uint ProviderType;
            public float Ta_K;
            public float Padding;
        }

        /// <summary>
        /// Passed by ref to both receiver functions; Type is a raw uint code with no enum here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ReceiverConfig {
            public uint Type;
            public Float3 Orientation;
            public float Area_m2;
            public float Alpha_sw;
            public float Alpha_lw;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ReceiverAbsorbedResult {
            public float Q_sw_abs;
            public float Q_lw_abs;
            public float Q_rad_net;
            public float Tmrt_C;
            public float Q_sw_direct;
            public float Q_sw_diffuse;
            public float Q_sw_reflected;
        }

        /// <summary>
        /// Every import binds to this one library name, which the runtime loads on the first extern
        /// call, so a missing or unloadable library shows up as an exception at that call, such as
        /// RT_Init inside InitializeSafe, not at startup.
        /// </summary>
        private const string DllName = "Renderer.dll";

        /// <summary>
        /// The helpers below treat a return of zero as success and any other value as failure.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_Init(int deviceId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RT_Shutdown();

        /// <summary>
        /// The StringBuilder is marshaled as a writable ANSI character buffer, and infoSize tells
        /// the native side how many characters it may write; GetSystemInfoSafe passes the builder's
        /// capacity.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int RT_CheckSystem(System.Text.StringBuilder outInfo, int infoSize);

        /// <summary>
        /// Array arguments here and below are raw IntPtr plus count, so callers must allocate or
        /// pin the buffers and match element types to the structs above; no size is checked on this
        /// side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetScene(IntPtr meshes, int meshCount);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetSurfaceSet(IntPtr pts, IntPtr nrm, IntPtr meshIds, int count);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_Sun_SetSchedule(IntPtr sunKeys, int count, float minutesPerStep, float rayOffset);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RT_Sun_Clear();

        /// <summary>
        /// Takes an index range, startIdx and count, while RT_Sun_MegaBatchAccumulateTiles takes
        /// only the output pointer; out_ buffers are allocated by the caller.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_Sun_AccumulateTiles(int startIdx, int count, IntPtr out_perVertexMinutes);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_Sun_MegaBatchAccumulateTiles(IntPtr out_perVertexMinutes);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ContextRayCast(IntPtr origins, IntPtr directions, int pointCount, int raysPerPoint, float maxDistance, IntPtr out_distances);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_GetNeighborhoodHeights(IntPtr points, int count, float radius, IntPtr out_heights);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ComputeVisibility(IntPtr from, IntPtr to, int count, IntPtr out_visibility);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetViewObservers(IntPtr observers, int count);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetViewTargets(IntPtr targets, int count);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_RunViewAnalysis(float maxDistance, float rayOffset, IntPtr out_visibilityBuffer);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_TerrainCast(IntPtr rayOrigins, int numRays, IntPtr outElevations);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetRadiationBoundary(ref RadiationBoundaryState boundary);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_SetRadiationMaterials(IntPtr materials, int materialCount, IntPtr thermalStates, int patchCount);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ComputeRadiationFields(IntPtr pts, IntPtr nrm, int count, float rayOffset, int samplesPerPoint, IntPtr out_fields);

        /// <summary>
        /// Takes a boundaries pointer with hourCount instead of the single state passed to
        /// RT_SetRadiationBoundary.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ComputeRadiationFieldsBatched(
            IntPtr pts,
            IntPtr nrm,
            int patchCount,
            IntPtr boundaries,
            int hourCount,
            float rayOffset,
            int samplesPerPoint,
            IntPtr out_fields);

        /// <summary>
        /// ReceiverConfig goes by ref as a pointer to one struct, while points and results go
        /// through IntPtr buffers.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ComputeReceiverAbsorbed(
            IntPtr pts,
            int count,
            ref ReceiverConfig receiver,
            float rayOffset,
            int samplesPerPoint,
            IntPtr out_absorbed);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int RT_ComputeReceiverAbsorbedBatched(
            IntPtr fields,
            IntPtr boundaries,
            int sensorCount,
            int hourCount,
            ref ReceiverConfig receiver,
            IntPtr out_absorbed);

        /// <summary>
        /// Zero passes; any other value throws whatever OptiXException.FromResult builds from it.
        /// </summary>
        private static void CheckResult(int result, string operation) {
            if (result != 0) {
                throw OptiXException.FromResult(result);
            }
        }

        /// <summary>
        /// Intenta inicializar OptiX de forma segura, capturando posibles excepciones
        /// </summary>
        /// <param name="deviceIndex">Índice del dispositivo CUDA</param>
        /// <returns>True si OptiX se inicializó correctamente, False en caso contrario</returns>
        public static bool InitializeSafe(int deviceIndex = 0) {
            // Two layers of catch: the inner ones handle failures of RT_Init itself, this outer
            // one anything ExecuteThreadSafe throws around the delegate, so every path ends in
            // true or false.
            try {
                return OptiXWrapper.ExecuteThreadSafe(() => {
                    try {
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogInfo($"OptiXNative: Attempting RT_Init(device={deviceIndex})...");
                        // A missing Renderer.dll or entry point throws here and falls to the
                        // general handler below, giving false.
                        int result = RT_Init(deviceIndex);
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogInfo($"OptiXNative: RT_Init returned: {result}");
                        // Only status 0 counts; a return of 1, for example, is logged as failed
                        // with code 1 and yields false.
                        if (result == 0) {
                            global::Normero.Core.Infrastructure.Services.PanelLogger.LogInfo("OptiXNative: RT_Init succeeded");
                            return true;
                        }
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogError($"OptiXNative: RT_Init failed with code {result}");
                        return false;
                    } catch (AccessViolationException ex) {
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogError("OptiXNative: AccessViolationException in RT_Init: " + ex.Message);
                        return false;
                    } catch (SEHException ex) {
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogError($"OptiXNative: SEHException in RT_Init: {ex.Message}, ErrorCode: {ex.ErrorCode}");
                        return false;
                    } catch (Exception ex) {
                        global::Normero.Core.Infrastructure.Services.PanelLogger.LogError("OptiXNative: Exception in RT_Init: " + ex.GetType().Name + ": " + ex.Message);
                        return false;
                    }
                });
            } catch (Exception outerEx) {
                global::Normero.Core.Infrastructure.Services.PanelLogger.LogError("OptiXNative: Exception in InitializeSafe wrapper: " + outerEx.GetType().Name + ": " + outerEx.Message);
                return false;
            }
        }

        /// <summary>
        /// Verifica si OptiX está disponible en el sistema de forma segura
        /// </summary>
        /// <returns>True si OptiX está disponible, False en caso contrario</returns>
        public static bool IsOptiXAvailable() {
            try {
                return OptiXWrapper.ExecuteThreadSafe(() => {
                    // Probes by fully starting the engine on device 0 and shutting it down again
                    // on success; an engine already started by the lifecycle manager is available
                    // as it is and is left running.
                    if (OptiXLifecycleManager.Instance.IsInitialized) return true;
                    // Probes device 0 whatever device a caller may use elsewhere; a nonzero status
                    // returns false without calling RT_Shutdown.
                    int result = RT_Init(0);
                    if (result == 0) {
                        RT_Shutdown();
                        return true;
                    }
                    return false;
                });
            } catch {
                // Any exception, including a failed library load, reports unavailable.
                return false;
            }
        }

        /// <summary>
        /// Obtiene información del sistema
        /// </summary>
        /// <returns>Información del sistema</returns>
        public static string GetSystemInfoSafe() {
            // Capacity of 4096 characters, which is the size the native side is told it may fill.
            var sb = new System.Text.StringBuilder(4096);
            OptiXWrapper.ExecuteThreadSafe(() => {
                var result = RT_CheckSystem(sb, sb.Capacity);
                // A nonzero status throws inside the delegate; this method catches nothing, so
                // whether that exception reaches the caller depends on ExecuteThreadSafe.
                CheckResult(result, "System check");
            });
            // Returns the text the native call wrote into the builder.
            return sb.ToString();
        }
    }
}
