namespace Normero.Features.Semantic.Interop;

/// <summary>
///     Codigos de resultado del renderer OptiX. Reproduce bsr_result_t del
///     header C nativo, con mensajes utiles para diagnostico.
/// </summary>
public enum RenderResult
{
    /// <summary>
    /// The values must match the native result codes exactly. Any code that is not defined here
    /// casts to an unnamed enum value.
    /// </summary>
    Success = 0,
    OptiXNotAvailable = -1,
    OutOfMemory = -2,
    PipelineError = -3,
    InvalidInput = -4,
    NotInitialized = -5,
    NoScene = -6,
    SBTError = -7,
    LaunchFailed = -8,
    CUDAError = -9,
    Unknown = -100,
}
