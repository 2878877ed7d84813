using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Interop
{
	/// <summary>
	/// Gate in front of native renderer calls: a call is only made while the renderer is
	/// initialized through OptiXLifecycleManager.
	/// </summary>
	public static class OptiXAvailabilityGuard
	{
		public static bool IsAvailable()
		{
			return OptiXLifecycleManager.Instance.IsInitialized;
		}

		public static string GetAvailabilityMessage()
		{
			var lifecycle = OptiXLifecycleManager.Instance;
			if (lifecycle.IsInitialized)
				return "OptiX is available";
			if (!string.IsNullOrEmpty(lifecycle.LastError))
				return "OptiX is not available: " + lifecycle.LastError;
			return "OptiX has not been initialized";
		}

		/// <summary>
		/// Returns whether the operation may run; when not, logs why and returns false.
		/// </summary>
		public static bool CheckOptiX(string operation)
		{
			if (IsAvailable()) return true;
			PanelLogger.LogDebug($"OptiXAvailabilityGuard: {operation} skipped - {GetAvailabilityMessage()}");
			return false;
		}

		/// <summary>
		/// Throws an OptiXException (NotInitialized) when the operation cannot run.
		/// </summary>
		public static void RequireOptiX(string operation)
		{
			if (IsAvailable()) return;
			throw new OptiXException(RenderResult.NotInitialized, $"{operation} requires OptiX: {GetAvailabilityMessage()}");
		}
	}
}
