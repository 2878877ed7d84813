using System;
using System.Threading;
using Normero.Core.Infrastructure.Services;

namespace Normero.Features.Semantic.Interop
{
	/// <summary>
	/// Thread-safe singleton owning the native renderer (Renderer) lifecycle: one RT_Init per
	/// session, one RT_Shutdown. GPU analyses serialise through GpuAnalysisSemaphore.
	/// </summary>
	public sealed class OptiXLifecycleManager
	{
		private static readonly Lazy<OptiXLifecycleManager> _instance =
			new Lazy<OptiXLifecycleManager>(() => new OptiXLifecycleManager());

		public static OptiXLifecycleManager Instance => _instance.Value;

		/// <summary>
		/// Held by every GPU analysis (sun, view, area, evolution fitness) for the duration of its
		/// native work, so only one runs at a time.
		/// </summary>
		public static SemaphoreSlim GpuAnalysisSemaphore { get; } = new SemaphoreSlim(1, 1);

		/// <summary>
		/// How long ShutdownForExit waits for a running GPU analysis before shutting down anyway.
		/// </summary>
		private const int ExitWaitMs = 5000;

		private readonly object _lock = new object();
		private volatile bool _initialized;
		private int _deviceId;

		private OptiXLifecycleManager() { }

		/// <summary>
		/// True while the renderer is initialized and usable.
		/// </summary>
		public bool IsInitialized => _initialized;

		/// <summary>
		/// Why the last initialization failed; null after a success or before any attempt.
		/// </summary>
		public string? LastError { get; private set; }

		/// <summary>
		/// Initializes the renderer on the device. Returns true when it is (or already was)
		/// initialized. A failure is kept in LastError and the next call tries again.
		/// </summary>
		public bool Initialize(int deviceId = 0)
		{
			lock (_lock)
			{
				if (_initialized) return true;

				try
				{
					if (OptiXNative.InitializeSafe(deviceId))
					{
						_initialized = true;
						_deviceId = deviceId;
						LastError = null;
						PanelLogger.LogInfo($"OptiXLifecycleManager: OptiX initialized on device {deviceId}.");
						return true;
					}

					LastError = $"RT_Init failed on device {deviceId} (Renderer library missing or no OptiX-capable GPU)";
					PanelLogger.LogWarn("OptiXLifecycleManager: " + LastError);
					return false;
				}
				catch (Exception ex)
				{
					LastError = $"{ex.GetType().Name}: {ex.Message}";
					PanelLogger.LogWarn("OptiXLifecycleManager: Initialization failed: " + LastError);
					return false;
				}
			}
		}

		/// <summary>
		/// Shuts the renderer down. Safe to call multiple times.
		/// </summary>
		public void Shutdown()
		{
			lock (_lock)
			{
				if (!_initialized) return;
				// Cleared first, so no new native call is started through the guard while the
				// context goes away.
				_initialized = false;
				try
				{
					OptiXWrapper.Shutdown();
					PanelLogger.LogInfo($"OptiXLifecycleManager: OptiX shutdown (device {_deviceId}).");
				}
				catch (Exception ex)
				{
					PanelLogger.LogWarn($"OptiXLifecycleManager: Shutdown error: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Shutdown for plug-in exit and after a CUDA fault: waits a bounded time for a running GPU
		/// analysis to leave the semaphore, then shuts down whether or not it did. The next
		/// Initialize starts from a clean context.
		/// </summary>
		public void ShutdownForExit()
		{
			bool acquired = false;
			try
			{
				acquired = GpuAnalysisSemaphore.Wait(ExitWaitMs);
				if (!acquired)
					PanelLogger.LogWarn("OptiXLifecycleManager: GPU analysis still running at shutdown; shutting down anyway.");
				Shutdown();
			}
			finally
			{
				if (acquired) GpuAnalysisSemaphore.Release();
			}
		}
	}
}
