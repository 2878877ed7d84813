using System;

namespace Normero.Features.Semantic.Interop
{
	/// <summary>
	/// A failed native renderer call, carrying its result code.
	/// </summary>
	public class OptiXException : Exception
	{
		/// <summary>
		/// Result code of a successful native call (RenderResult.Success).
		/// </summary>
		public const int OPTIX_SUCCESS = 0;

		public RenderResult Result { get; }

		public OptiXException(RenderResult result, string message) : base(message)
		{
			Result = result;
		}

		/// <summary>
		/// Builds the exception for a native result code. Codes not defined in RenderResult keep
		/// their numeric value and get a generic message.
		/// </summary>
		public static OptiXException FromResult(int code)
		{
			var result = (RenderResult)code;
			string message = result switch
			{
				RenderResult.Success => "OptiX call succeeded",
				RenderResult.OptiXNotAvailable => "OptiX is not available (no OptiX-capable GPU or driver)",
				RenderResult.OutOfMemory => "OptiX ran out of GPU memory",
				RenderResult.PipelineError => "OptiX pipeline creation failed",
				RenderResult.InvalidInput => "Invalid input passed to OptiX",
				RenderResult.NotInitialized => "OptiX is not initialized",
				RenderResult.NoScene => "No OptiX scene has been set",
				RenderResult.SBTError => "OptiX shader binding table error",
				RenderResult.LaunchFailed => "OptiX launch failed",
				RenderResult.CUDAError => "CUDA error in the OptiX renderer",
				RenderResult.Unknown => "Unknown OptiX error",
				_ => "Unknown OptiX error"
			};
			return new OptiXException(result, $"{message} (code {code})");
		}
	}
}
