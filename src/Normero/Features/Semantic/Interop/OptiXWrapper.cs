/*
 * Exposes native OptiX entry points as static methods: scene and surface setup, sun accumulation,
 * context rays, neighbourhood heights, visibility, view analysis, terrain casts and radiation
 * transport. Each method checks its arguments, pins managed arrays with GCHandle and calls
 * OptiXNative under one shared lock. Unchecked methods return the native result code, or -1 when
 * local checks fail. The Checked variants require OptiX, call the unchecked form, and on a
 * non-zero code log a telemetry failure event and throw OptiXException.FromResult. Calls such as
 * AccumulateTilesNoReadback and RunViewAnalysis get no geometry, so they act on native state left
 * by earlier Set calls. ValidatePTXFiles makes sure the kernel files sit beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Rhino.Geometry;
using Normero.Core.Domain.Services;
using Normero.Core.Infrastructure.Services;
using NormeroPanelLogger = Normero.Core.Infrastructure.Services.PanelLogger;
namespace Normero.Features.Semantic.Interop
{
	/// <summary>
	/// Wrapper for OptiX native functions
	/// Provides high-level interface to OptiX ray tracing capabilities
	/// </summary>
	public static partial class OptiXWrapper
	{
		/// <summary>
		/// Internal locking mechanism to ensure thread-safe access to OptiX native calls.
		/// A single lock object serializes all native calls.
		/// </summary>
		private static readonly object _nativeCallLock = new object();

		/// <summary>
		/// Wraps a native call in a thread-safe lock.
		/// </summary>
		internal static void ExecuteThreadSafe(Action action)
		{
			if (action == null) throw new ArgumentNullException("action");
			// This is the same monitor every native call in this class takes, so an action run
			// here can't overlap them. C# lock is reentrant, so an action that calls another
			// wrapper method on the same thread does not deadlock.
			lock (_nativeCallLock)
			{
				action();
			}
		}

		/// <summary>
		/// Same serialization as the Action overload; the func's return value passes through, and
		/// any exception it throws propagates after the lock is released.
		/// </summary>
		internal static T ExecuteThreadSafe<T>(Func<T> func)
		{
			if (func == null) throw new ArgumentNullException("func");
			lock (_nativeCallLock)
			{
				return func();
			}
		}

		/// <summary>
		/// Set surface set for shading mask computation
		/// </summary>
		/// <param name="points">Flat array of point coordinates (x1,y1,z1,x2,y2,z2,...)</param>
		/// <param name="normals">Flat array of normal vectors (nx1,ny1,nz1,...)</param>
		/// <param name="meshIds">Mesh ID for each point</param>
		/// <returns>0 on success, negative on error</returns>
		public static int SetSurfaceSet(float[] points, float[] normals, int[] meshIds)
		{
			// Bad arguments give -1 rather than an exception; SetSurfaceSetChecked turns that -1
			// into a thrown OptiXException like any other non-zero code.
			if (points == null || normals == null || meshIds == null)
				return -1;

			// Points and normals are flat xyz triples of equal length; for example 12 floats each
			// gives count 4, and 13 floats is rejected because 13 % 3 != 0.
			if (points.Length != normals.Length || points.Length % 3 != 0)
				return -1;

			int count = points.Length / 3;
			if (meshIds.Length != count)
				return -1;

			// The arrays are pinned so the GC cannot move them while native code reads through the
			// raw addresses taken below.
			GCHandle pointsHandle = GCHandle.Alloc(points, GCHandleType.Pinned);
			GCHandle normalsHandle = GCHandle.Alloc(normals, GCHandleType.Pinned);
			GCHandle meshIdsHandle = GCHandle.Alloc(meshIds, GCHandleType.Pinned);

			try
			{
				IntPtr pointsPtr = pointsHandle.AddrOfPinnedObject();
				IntPtr normalsPtr = normalsHandle.AddrOfPinnedObject();
				IntPtr meshIdsPtr = meshIdsHandle.AddrOfPinnedObject();

				// Only the native call is inside the lock; pinning and address lookup happen
				// outside it, so other threads wait only for the native work itself.
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_SetSurfaceSet(pointsPtr, normalsPtr, meshIdsPtr, count);
				}
			}
			catch (AccessViolationException ex)
			{
				// The original exception is kept as the inner exception, so its stack and message
				// survive the rethrow.
				throw new InvalidOperationException(
					"AccessViolationException in RT_SetSurfaceSet - possible memory corruption or concurrent access. " +
					"Ensure OptiX is properly initialized and not being called from multiple threads simultaneously.", ex);
			}
			finally
			{
				// The handles are freed once the native call has returned, and the pointers handed
				// over stop being valid at that point. Each free is guarded by IsAllocated.
				if (pointsHandle.IsAllocated) pointsHandle.Free();
				if (normalsHandle.IsAllocated) normalsHandle.Free();
				if (meshIdsHandle.IsAllocated) meshIdsHandle.Free();
			}
		}

		/// <summary>
		/// Set sun schedule for solar analysis
		/// </summary>
		/// <param name="sunKeys">Array of sun keyframe data</param>
		/// <param name="minutesPerStep">Minutes per simulation step</param>
		/// <param name="rayOffset">Ray origin offset</param>
		/// <returns>0 on success, negative on error</returns>
		public static int SetSunSchedule(OptiXNative.SunKey[] sunKeys, float minutesPerStep, float rayOffset = 0.001f)
		{
			// An empty schedule is rejected before anything is cleared, so a bad call leaves the
			// existing native schedule in place.
			if (sunKeys == null || sunKeys.Length == 0)
				return -1;

			GCHandle keysHandle = GCHandle.Alloc(sunKeys, GCHandleType.Pinned);
			try
			{
				IntPtr keysPtr = keysHandle.AddrOfPinnedObject();
				lock (_nativeCallLock)
				{
					// The clear and the new schedule run under one lock acquisition, so no other
					// wrapper call can run against the cleared, still-empty schedule in between.
					OptiXNative.RT_Sun_Clear();
					return OptiXNative.RT_Sun_SetSchedule(keysPtr, sunKeys.Length, minutesPerStep, rayOffset);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_Sun_SetSchedule - possible memory corruption or concurrent access.", ex);
			}
			finally
			{
				if (keysHandle.IsAllocated) keysHandle.Free();
			}
		}

		/// <summary>
		/// Accumulate tiles for sun analysis
		/// </summary>
		/// <param name="startIdx">Starting tile index</param>
		/// <param name="count">Number of tiles to process</param>
		/// <param name="out_perVertexMinutes">Output buffer for per-vertex minutes</param>
		/// <returns>0 on success, negative on error</returns>
		public static int AccumulateTiles(int startIdx, int count, float[] out_perVertexMinutes)
		{
			// Only the buffer is checked here; startIdx and count go to native code as given, and
			// the buffer length is not compared against them.
			if (out_perVertexMinutes == null || out_perVertexMinutes.Length == 0)
				return -1;

			GCHandle resultHandle = GCHandle.Alloc(out_perVertexMinutes, GCHandleType.Pinned);
			try
			{
				IntPtr resultPtr = resultHandle.AddrOfPinnedObject();
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_Sun_AccumulateTiles(startIdx, count, resultPtr);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_Sun_AccumulateTiles - possible memory corruption or concurrent access.", ex);
			}
			finally
			{
				if (resultHandle.IsAllocated) resultHandle.Free();
			}
		}

		/// <summary>
		/// Accumulate tiles for sun analysis without readback
		/// </summary>
		/// <param name="startIdx">Starting tile index</param>
		/// <param name="count">Number of tiles to process</param>
		/// <returns>0 on success, negative on error</returns>
		public static int AccumulateTilesNoReadback(int startIdx, int count)
		{
			// Passing IntPtr.Zero as the result pointer asks for accumulation with no copy back.
			// There is no availability check and no argument validation on this path.
			lock (_nativeCallLock)
			{
				return OptiXNative.RT_Sun_AccumulateTiles(startIdx, count, IntPtr.Zero);
			}
		}

		/// <summary>
		/// Clear sun schedule
		/// </summary>
		public static void ClearSunSchedule()
		{
			// CheckOptiX is used as a boolean gate, so without OptiX this returns quietly instead
			// of failing.
			if (!OptiXAvailabilityGuard.CheckOptiX("ClearSunSchedule"))
				return;

			lock (_nativeCallLock)
			{
				try
				{
					// Any exception from the clear is logged and swallowed; the lock is still
					// released when the block exits.
					OptiXNative.RT_Sun_Clear();
				}
				catch (Exception ex)
				{
					NormeroPanelLogger.LogWarn($"OptiXWrapper: Error clearing sun schedule: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Shutdown OptiX
		/// </summary>
		public static void Shutdown()
		{
			// Unlike ClearSunSchedule, there is no availability check and no catch, so a native
			// failure here propagates to the caller.
			lock (_nativeCallLock)
			{
				OptiXNative.RT_Shutdown();
			}
		}

		/// <summary>
		/// Set scene (checked version with result code validation)
		/// </summary>
		/// <param name="meshes">Mesh descriptors array</param>
		public static void SetSceneChecked(OptiXNative.MeshDesc[] meshes)
		{
			// The availability requirement runs before SetScene, and any non-zero code is both
			// sent to telemetry (when a telemetry service is registered) and thrown.
			OptiXAvailabilityGuard.RequireOptiX("Setting OptiX scene");
			int result = SetScene(meshes);
			if (result != 0)
			{
				// Telemetry is null-conditional: with no registered service the event is skipped
				// and the exception is still thrown. FromResult is called once for the message and
				// again for the throw.
				ServiceLocator.Telemetry?.TrackEvent("OptiX.SetScene", new Dictionary<string, object> {
					["resultCode"] = result,
					["message"] = OptiXException.FromResult(result).Message
				}, 0, "OptiX", "SetScene", "Fail");
				throw OptiXException.FromResult(result);
			}
		}

		/// <summary>
		/// Set surface set (checked version with result code validation)
		/// </summary>
		/// <param name="points">Flat array of point coordinates</param>
		/// <param name="normals">Flat array of normal vectors</param>
		/// <param name="meshIds">Mesh ID for each point</param>
		public static void SetSurfaceSetChecked(float[] points, float[] normals, int[] meshIds)
		{
			OptiXAvailabilityGuard.RequireOptiX("Setting OptiX surface set");
			// The -1 from SetSurfaceSet's own argument checks also lands here, so bad array shapes
			// surface as an OptiXException built from -1.
			int result = SetSurfaceSet(points, normals, meshIds);
			if (result != 0)
			{
				ServiceLocator.Telemetry?.TrackEvent("OptiX.SetSurfaceSet", new Dictionary<string, object> {
					["resultCode"] = result,
					["message"] = OptiXException.FromResult(result).Message
				}, 0, "OptiX", "SetSurfaceSet", "Fail");
				throw OptiXException.FromResult(result);
			}
		}

		/// <summary>
		/// Set sun schedule (checked version with result code validation)
		/// </summary>
		/// <param name="sunKeys">Array of sun keyframe data</param>
		/// <param name="minutesPerStep">Minutes per simulation step</param>
		/// <param name="rayOffset">Ray origin offset</param>
		public static void SetSunScheduleChecked(OptiXNative.SunKey[] sunKeys, float minutesPerStep, float rayOffset = 0.001f)
		{
			OptiXAvailabilityGuard.RequireOptiX("Setting OptiX sun schedule");
			// The rayOffset default of 0.001f matches the unchecked method's default, so callers
			// get the same offset through either entry point.
			int result = SetSunSchedule(sunKeys, minutesPerStep, rayOffset);
			if (result != 0)
			{
				ServiceLocator.Telemetry?.TrackEvent("OptiX.SetSunSchedule", new Dictionary<string, object> {
					["resultCode"] = result,
					["message"] = OptiXException.FromResult(result).Message
				}, 0, "OptiX", "SetSunSchedule", "Fail");
				throw OptiXException.FromResult(result);
			}
		}

		/// <summary>
		/// Accumulate tiles (checked version with result code validation)
		/// </summary>
		/// <param name="startIdx">Starting tile index</param>
		/// <param name="count">Number of tiles to process</param>
		/// <param name="out_perVertexMinutes">Output buffer for per-vertex minutes</param>
		public static void AccumulateTilesChecked(int startIdx, int count, float[] out_perVertexMinutes)
		{
			OptiXAvailabilityGuard.RequireOptiX("Accumulating OptiX tiles");
			// A non-zero code from argument checks or native code is reported and thrown;
			// per-vertex results in the buffer are only meaningful after this returns.
			int result = AccumulateTiles(startIdx, count, out_perVertexMinutes);
			if (result != 0)
			{
				ServiceLocator.Telemetry?.TrackEvent("OptiX.AccumulateTiles", new Dictionary<string, object> {
					["resultCode"] = result,
					["message"] = OptiXException.FromResult(result).Message
				}, 0, "OptiX", "AccumulateTiles", "Fail");
				throw OptiXException.FromResult(result);
			}
		}

		/// <summary>
		/// Takes no start index or count, so the range to accumulate comes entirely from
		/// native-side state; only the output buffer is checked for null or empty.
		/// </summary>
		public static int MegaBatchAccumulateTiles(float[] out_perVertexMinutes)
		{
			if (out_perVertexMinutes == null || out_perVertexMinutes.Length == 0)
				return -1;

			GCHandle resultHandle = GCHandle.Alloc(out_perVertexMinutes, GCHandleType.Pinned);
			try
			{
				IntPtr resultPtr = resultHandle.AddrOfPinnedObject();
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_Sun_MegaBatchAccumulateTiles(resultPtr);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_Sun_MegaBatchAccumulateTiles - possible memory corruption or concurrent access.", ex);
			}
			finally
			{
				if (resultHandle.IsAllocated) resultHandle.Free();
			}
		}

		public static void MegaBatchAccumulateTilesChecked(float[] out_perVertexMinutes)
		{
			OptiXAvailabilityGuard.RequireOptiX("Mega-batch accumulating OptiX tiles");
			int result = MegaBatchAccumulateTiles(out_perVertexMinutes);
			if (result != 0)
			{
				// One exception instance supplies the telemetry message and is thrown, so both
				// carry the same text.
				var ex = OptiXException.FromResult(result);
				ServiceLocator.Telemetry?.TrackEvent("OptiX.MegaBatchAccumulateTiles", new Dictionary<string, object> {
					["resultCode"] = result,
					["message"] = ex.Message
				}, 0, "OptiX", "MegaBatchAccumulateTiles", "Fail");
				throw ex;
			}
		}

		/// <summary>
		/// Performs context ray casting
		/// </summary>
		/// <param name="origins">Array of ray origin points</param>
		/// <param name="directions">Array of ray direction vectors</param>
		/// <param name="raysPerPoint">Number of rays per point</param>
		/// <param name="maxDistance">Maximum ray distance</param>
		/// <param name="out_distances">Output distances buffer (optional)</param>
		/// <returns>0 on success, negative on error</returns>
		public static int ContextRayCast(
			OptiXNative.Float3[] origins,
			OptiXNative.Float3[] directions,
			int raysPerPoint,
			float maxDistance,
			float[] out_distances)
		{
			// Without OptiX this returns -1 before any validation, the same code as an argument
			// error.
			if (!OptiXAvailabilityGuard.CheckOptiX("ContextRayCast"))
				return -1;

			if (origins == null || directions == null || origins.Length == 0)
				return -1;

			int pointCount = origins.Length;
			// totalRays is origins times rays per point. For example, 100 origins with
			// raysPerPoint 16 need exactly 1600 directions, and out_distances must be null or 1600
			// long. With raysPerPoint 0, only an empty directions array passes.
			int totalRays = pointCount * raysPerPoint;
			if (directions.Length != totalRays)
				return -1;
			if (out_distances != null && out_distances.Length != totalRays)
				return -1;

			// Pin arrays for marshalling
			var originsHandle  = GCHandle.Alloc(origins,    GCHandleType.Pinned);
			var directionsHandle = GCHandle.Alloc(directions, GCHandleType.Pinned);
			// The output buffer is optional, so its handle is nullable and the native side gets
			// IntPtr.Zero when no distances are wanted.
			GCHandle? distancesHandle = null;

			try
			{
				var originsPtr   = originsHandle.AddrOfPinnedObject();
				var directionsPtr = directionsHandle.AddrOfPinnedObject();
				var distancesPtr  = IntPtr.Zero;

				if (out_distances != null)
				{
					// Pinning the optional buffer inside the try makes the finally block
					// responsible for freeing it along with the others.
					distancesHandle = GCHandle.Alloc(out_distances, GCHandleType.Pinned);
					distancesPtr    = distancesHandle.Value.AddrOfPinnedObject();
				}

				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ContextRayCast(
						originsPtr, directionsPtr, pointCount, raysPerPoint, maxDistance, distancesPtr);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_ContextRayCast - possible memory corruption or concurrent access. " +
					"Ensure OptiX is properly initialized and scene is set before ray casting.", ex);
			}
			finally
			{
				if (originsHandle.IsAllocated) originsHandle.Free();
				if (directionsHandle.IsAllocated) directionsHandle.Free();
				// HasValue separates "never pinned" from "pinned", so only a handle that was
				// actually allocated is freed.
				if (distancesHandle.HasValue && distancesHandle.Value.IsAllocated)
					distancesHandle.Value.Free();
			}
		}

		/// <summary>
		/// Gets neighborhood heights for points using OptiX ray casting
		/// </summary>
		/// <param name="points">Array of 3D points</param>
		/// <param name="radius">Search radius for neighborhood</param>
		/// <param name="out_heights">Output heights buffer (optional)</param>
		/// <returns>0 on success, negative on error</returns>
		public static int GetNeighborhoodHeights(
			OptiXNative.Float3[] points,
			float radius,
			float[] out_heights)
		{
			// There is no availability check here, unlike ContextRayCast; the only rule is one
			// optional height slot per input point.
			if (points == null || points.Length == 0)
				return -1;
			if (out_heights != null && out_heights.Length != points.Length)
				return -1;

			// Pin arrays for marshalling
			var pointsHandle = GCHandle.Alloc(points, GCHandleType.Pinned);
			GCHandle? heightsHandle = null;

			try
			{
				var pointsPtr = pointsHandle.AddrOfPinnedObject();
				var heightsPtr = IntPtr.Zero;

				if (out_heights != null)
				{
					heightsHandle = GCHandle.Alloc(out_heights, GCHandleType.Pinned);
					heightsPtr = heightsHandle.Value.AddrOfPinnedObject();
				}

				lock (_nativeCallLock)
				{
					return OptiXNative.RT_GetNeighborhoodHeights(
						pointsPtr, points.Length, radius, heightsPtr);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_GetNeighborhoodHeights - possible memory corruption or concurrent access. " +
					"Ensure OptiX is properly initialized and scene is set before computing heights.", ex);
			}
			finally
			{
				if (pointsHandle.IsAllocated) pointsHandle.Free();
				if (heightsHandle.HasValue && heightsHandle.Value.IsAllocated)
					heightsHandle.Value.Free();
			}
		}

		/// <summary>
		/// Computes visibility between point pairs
		/// </summary>
		/// <param name="from">Start point coordinates</param>
		/// <param name="to">End point coordinates</param>
		/// <param name="out_visibility">Output visibility values per point</param>
		/// <returns>0 on success, negative on error</returns>
		public static int ComputeVisibility(
			OptiXNative.Float3[] from,
			OptiXNative.Float3[] to,
			float[] out_visibility)
		{
			// From and to are paired by index, so both must be non-empty and equal in length;
			// out_visibility, if given, holds one value per pair.
			if (from == null || to == null || from.Length == 0 || to.Length != from.Length)
				return -1;
			if (out_visibility != null && out_visibility.Length != from.Length)
				return -1;

			// Pin arrays for marshalling
			var fromHandle = GCHandle.Alloc(from, GCHandleType.Pinned);
			var toHandle = GCHandle.Alloc(to, GCHandleType.Pinned);
			GCHandle? visibilityHandle = null;

			try
			{
				var fromPtr = fromHandle.AddrOfPinnedObject();
				var toPtr = toHandle.AddrOfPinnedObject();
				var visibilityPtr = IntPtr.Zero;

				if (out_visibility != null)
				{
					visibilityHandle = GCHandle.Alloc(out_visibility, GCHandleType.Pinned);
					visibilityPtr = visibilityHandle.Value.AddrOfPinnedObject();
				}

				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ComputeVisibility(
						fromPtr, toPtr, from.Length, visibilityPtr);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_ComputeVisibility - possible memory corruption or concurrent access. " +
					"Ensure OptiX is properly initialized and scene is set before computing visibility.", ex);
			}
			finally
			{
				if (fromHandle.IsAllocated) fromHandle.Free();
				if (toHandle.IsAllocated) toHandle.Free();
				if (visibilityHandle.HasValue && visibilityHandle.Value.IsAllocated)
					visibilityHandle.Value.Free();
			}
		}

		/// <summary>
		/// Set observers for view analysis
		/// </summary>
		public static int SetViewObservers(OptiXNative.ViewObserver[] observers)
		{
			// There is no catch block here, so native exceptions reach the caller; the finally
			// block still unpins the observers.
			if (observers == null || observers.Length == 0)
				return -1;

			var handle = GCHandle.Alloc(observers, GCHandleType.Pinned);
			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_SetViewObservers(handle.AddrOfPinnedObject(), observers.Length);
				}
			}
			finally
			{
				if (handle.IsAllocated) handle.Free();
			}
		}

		/// <summary>
		/// Set target samples for view analysis
		/// </summary>
		public static int SetViewTargets(OptiXNative.TargetSample[] targets)
		{
			// Same pattern as SetViewObservers: null or empty is rejected with -1, and exceptions
			// propagate after unpinning.
			if (targets == null || targets.Length == 0)
				return -1;

			var handle = GCHandle.Alloc(targets, GCHandleType.Pinned);
			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_SetViewTargets(handle.AddrOfPinnedObject(), targets.Length);
				}
			}
			finally
			{
				if (handle.IsAllocated) handle.Free();
			}
		}

		/// <summary>
		/// Run GPU view analysis for visibility testing
		/// </summary>
		public static int RunViewAnalysis(float maxDistance, float rayOffset, float[] out_visibilityBuffer)
		{
			// The buffer is checked only for null or empty, not against the observer or target
			// counts set earlier.
			if (!OptiXAvailabilityGuard.CheckOptiX("RunViewAnalysis"))
				return -1;

			if (out_visibilityBuffer == null || out_visibilityBuffer.Length == 0)
				return -1;

			var visHandle = GCHandle.Alloc(out_visibilityBuffer, GCHandleType.Pinned);
			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_RunViewAnalysis(
						maxDistance,
						rayOffset,
						visHandle.AddrOfPinnedObject());
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: Error in RunViewAnalysis: {ex.Message}");
				return -1;
			}
			finally
			{
				if (visHandle.IsAllocated) visHandle.Free();
			}
		}

		/// <summary>
		/// Each origin casts one ray and gets one elevation slot, so the output must be supplied
		/// and match the origin count exactly.
		/// </summary>
		public static int TerrainCast(OptiXNative.Float3[] rayOrigins, float[] outElevations)
		{
			if (!OptiXAvailabilityGuard.CheckOptiX("TerrainCast"))
				return -1;

			if (rayOrigins == null || rayOrigins.Length == 0 || outElevations == null)
				return -1;

			if (outElevations.Length != rayOrigins.Length)
				return -1;

			var originsHandle = GCHandle.Alloc(rayOrigins, GCHandleType.Pinned);
			var outHandle = GCHandle.Alloc(outElevations, GCHandleType.Pinned);

			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_TerrainCast(
						originsHandle.AddrOfPinnedObject(),
						rayOrigins.Length,
						outHandle.AddrOfPinnedObject());
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_TerrainCast - possible memory corruption. " +
					"Ensure OptiX is initialized and scene is set.", ex);
			}
			finally
			{
				if (originsHandle.IsAllocated) originsHandle.Free();
				if (outHandle.IsAllocated) outHandle.Free();
			}
		}

		// ─── Radiation Transport ─────────────────────────────────────

		public static int SetRadiationBoundary(ref OptiXNative.RadiationBoundaryState boundary)
		{
			// The boundary struct is passed by ref straight to native code, so no pinning is
			// needed; a thrown exception is logged and becomes -1.
			if (!OptiXAvailabilityGuard.CheckOptiX("SetRadiationBoundary"))
				return -1;

			lock (_nativeCallLock)
			{
				try { return OptiXNative.RT_SetRadiationBoundary(ref boundary); }
				catch (Exception ex) { NormeroPanelLogger.LogWarn($"OptiXWrapper: SetRadiationBoundary failed: {ex.Message}"); return -1; }
			}
		}

		public static int SetRadiationMaterials(
			OptiXNative.RadiativeMaterial[] materials,
			OptiXNative.SurfaceThermalState[] thermalStates)
		{
			if (!OptiXAvailabilityGuard.CheckOptiX("SetRadiationMaterials"))
				return -1;

			// Materials and thermal states are both optional. A null or empty array gives count 0
			// and a null pointer, and no handle is allocated for it.
			int matCount = materials != null ? materials.Length : 0;
			int thermalCount = thermalStates != null ? thermalStates.Length : 0;
			GCHandle? hMat = null, hThermal = null;

			try
			{
				IntPtr pMat = IntPtr.Zero, pThermal = IntPtr.Zero;

				if (matCount > 0) { hMat = GCHandle.Alloc(materials, GCHandleType.Pinned); pMat = hMat.Value.AddrOfPinnedObject(); }
				if (thermalCount > 0) { hThermal = GCHandle.Alloc(thermalStates, GCHandleType.Pinned); pThermal = hThermal.Value.AddrOfPinnedObject(); }

				lock (_nativeCallLock)
				{
					return OptiXNative.RT_SetRadiationMaterials(pMat, matCount, pThermal, thermalCount);
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: SetRadiationMaterials failed: {ex.Message}");
				return -1;
			}
			finally
			{
				if (hMat.HasValue && hMat.Value.IsAllocated) hMat.Value.Free();
				if (hThermal.HasValue && hThermal.Value.IsAllocated) hThermal.Value.Free();
			}
		}

		/// <summary>
		/// count is passed to native code as given; the lengths of pts, nrm and out_fields are not
		/// compared with it here.
		/// </summary>
		public static int ComputeRadiationFields(
			float[] pts, float[] nrm, int count,
			float rayOffset, int samplesPerPoint,
			OptiXNative.RadiationFieldResult[] out_fields)
		{
			if (!OptiXAvailabilityGuard.CheckOptiX("ComputeRadiationFields"))
				return -1;

			if (pts == null || nrm == null || out_fields == null || count <= 0)
				return -1;

			GCHandle hPts = GCHandle.Alloc(pts, GCHandleType.Pinned);
			GCHandle hNrm = GCHandle.Alloc(nrm, GCHandleType.Pinned);
			GCHandle hOut = GCHandle.Alloc(out_fields, GCHandleType.Pinned);

			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ComputeRadiationFields(
						hPts.AddrOfPinnedObject(), hNrm.AddrOfPinnedObject(),
						count, rayOffset, samplesPerPoint,
						hOut.AddrOfPinnedObject());
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: ComputeRadiationFields failed: {ex.Message}");
				return -1;
			}
			finally
			{
				if (hPts.IsAllocated) hPts.Free();
				if (hNrm.IsAllocated) hNrm.Free();
				if (hOut.IsAllocated) hOut.Free();
			}
		}

		/// <summary>
		/// patchCount and the number of boundary states, taken from boundaries.Length, are passed
		/// separately; an empty boundaries array is rejected.
		/// </summary>
		public static int ComputeRadiationFieldsBatched(
			float[] pts, float[] nrm, int patchCount,
			OptiXNative.RadiationBoundaryState[] boundaries,
			OptiXNative.RadiationFieldResult[] out_fields,
			float rayOffset, int samplesPerPoint)
		{
			if (!OptiXAvailabilityGuard.CheckOptiX("ComputeRadiationFieldsBatched"))
				return -1;

			if (pts == null || nrm == null || boundaries == null || out_fields == null || patchCount <= 0 || boundaries.Length == 0)
				return -1;

			GCHandle hPts = GCHandle.Alloc(pts, GCHandleType.Pinned);
			GCHandle hNrm = GCHandle.Alloc(nrm, GCHandleType.Pinned);
			GCHandle hBoundaries = GCHandle.Alloc(boundaries, GCHandleType.Pinned);
			GCHandle hOut = GCHandle.Alloc(out_fields, GCHandleType.Pinned);

			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ComputeRadiationFieldsBatched(
						hPts.AddrOfPinnedObject(), hNrm.AddrOfPinnedObject(),
						patchCount, hBoundaries.AddrOfPinnedObject(), boundaries.Length,
						rayOffset, samplesPerPoint,
						hOut.AddrOfPinnedObject());
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: ComputeRadiationFieldsBatched failed: {ex.Message}");
				return -1;
			}
			finally
			{
				if (hPts.IsAllocated) hPts.Free();
				if (hNrm.IsAllocated) hNrm.Free();
				if (hBoundaries.IsAllocated) hBoundaries.Free();
				if (hOut.IsAllocated) hOut.Free();
			}
		}

		/// <summary>
		/// The receiver configuration is passed by ref to the native call; like the other radiation
		/// methods, exceptions are logged and give -1.
		/// </summary>
		public static int ComputeReceiverAbsorbed(
			float[] pts, int count,
			ref OptiXNative.ReceiverConfig receiver,
			float rayOffset, int samplesPerPoint,
			OptiXNative.ReceiverAbsorbedResult[] out_absorbed)
		{
			if (!OptiXAvailabilityGuard.CheckOptiX("ComputeReceiverAbsorbed"))
				return -1;

			if (pts == null || out_absorbed == null || count <= 0)
				return -1;

			GCHandle hPts = GCHandle.Alloc(pts, GCHandleType.Pinned);
			GCHandle hOut = GCHandle.Alloc(out_absorbed, GCHandleType.Pinned);

			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ComputeReceiverAbsorbed(
						hPts.AddrOfPinnedObject(), count, ref receiver,
						rayOffset, samplesPerPoint,
						hOut.AddrOfPinnedObject());
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: ComputeReceiverAbsorbed failed: {ex.Message}");
				return -1;
			}
			finally
			{
				if (hPts.IsAllocated) hPts.Free();
				if (hOut.IsAllocated) hOut.Free();
			}
		}

		public static int ComputeReceiverAbsorbedBatched(
			OptiXNative.RadiationFieldResult[] fields,
			OptiXNative.RadiationBoundaryState[] boundaries,
			int sensorCount, int hourCount,
			ref OptiXNative.ReceiverConfig receiver,
			OptiXNative.ReceiverAbsorbedResult[] out_absorbed)
		{
			// This batched form has no availability check. It takes a RadiationFieldResult array,
			// the type ComputeRadiationFieldsBatched fills, together with the boundary states.
			if (fields == null || boundaries == null || out_absorbed == null || sensorCount <= 0 || hourCount <= 0)
				return -1;

			GCHandle hFields = GCHandle.Alloc(fields, GCHandleType.Pinned);
			GCHandle hBoundaries = GCHandle.Alloc(boundaries, GCHandleType.Pinned);
			GCHandle hOut = GCHandle.Alloc(out_absorbed, GCHandleType.Pinned);

			try
			{
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_ComputeReceiverAbsorbedBatched(
						hFields.AddrOfPinnedObject(), hBoundaries.AddrOfPinnedObject(),
						sensorCount, hourCount,
						ref receiver,
						hOut.AddrOfPinnedObject());
				}
			}
			catch (Exception ex)
			{
				NormeroPanelLogger.LogWarn($"OptiXWrapper: ComputeReceiverAbsorbedBatched failed: {ex.Message}");
				return -1;
			}
			finally
			{
				if (hFields.IsAllocated) hFields.Free();
				if (hBoundaries.IsAllocated) hBoundaries.Free();
				if (hOut.IsAllocated) hOut.Free();
			}
		}

		/// <summary>
		/// Validates that all required PTX files exist in the DLL directory.
		/// If any are missing, attempts to copy them from build directories.
		/// Throws if required kernels are still unavailable.
		/// </summary>
		public static void ValidatePTXFiles()
		{
			// The check runs only when OptiX is available, and it resolves every file against the
			// directory of this assembly.
			OptiXAvailabilityGuard.RequireOptiX("Validating PTX files");

			// Assembly.Location is empty for an assembly loaded from memory, which gives no
			// directory here and so throws.
			string dllDir = Path.GetDirectoryName(typeof(OptiXWrapper).Assembly.Location);
			if (string.IsNullOrEmpty(dllDir))
				throw new InvalidOperationException("Could not determine OptiX DLL directory");

			// The list has 17 kernel files, grouped as raygen, miss and hit sets per analysis plus
			// the shared radiation, sky, receiver and common modules.
			var requiredPtx = new[]
			{
				"sun_raygen.ptx", "sun_miss.ptx", "sun_hit.ptx",
				"context_raygen.ptx", "context_miss.ptx", "context_hit.ptx",
				"view_raygen.ptx", "view_miss.ptx", "view_hit.ptx",
				"terrain_raygen.ptx", "terrain_miss.ptx", "terrain_hit.ptx",
				"radiation_raygen.ptx",
				"sky_models.ptx",
				"radiation_hit.ptx",
				"receiver_models.ptx",
				"common.ptx"
			};

			List<string> missing = new List<string>();

			foreach (string ptxFile in requiredPtx)
			{
				string dstPath = Path.Combine(dllDir, ptxFile);
				// Only absent files trigger a copy; a file already next to the assembly is never
				// replaced.
				if (!File.Exists(dstPath))
				{
					bool copied = false;

					// Try Net8.0-windows build directory
					string net8Src = Path.Combine(dllDir, "..", "..", "..", "Net8.0-windows", ptxFile);
					if (File.Exists(net8Src))
					{
						// overwrite is true so a partial file at the destination doesn't block the
						// copy; a failure is logged and the next source is tried.
						try { File.Copy(net8Src, dstPath, overwrite: true); copied = true; }
						catch (Exception ex)
						{
							NormeroPanelLogger.LogWarn($"OptiXNative: Could not copy PTX '{ptxFile}' from {net8Src}: {ex.Message}");
						}
					}

					// Try ComputeCore/build directory
					if (!copied)
					{
						// The second fallback is ComputeCore/build, four levels above the assembly
						// directory, tried only when the first source gave no copy.
						string computeCoreSrc = Path.Combine(dllDir, "..", "..", "..", "..", "ComputeCore", "build", ptxFile);
						if (File.Exists(computeCoreSrc))
						{
							try { File.Copy(computeCoreSrc, dstPath, overwrite: true); copied = true; }
							catch (Exception ex)
							{
								NormeroPanelLogger.LogWarn($"OptiXNative: Could not copy PTX '{ptxFile}' from {computeCoreSrc}: {ex.Message}");
							}
						}
					}

					// A file counts as missing only when neither fallback produced a copy.
					if (!copied) missing.Add(ptxFile);
				}
			}

			// All missing names are gathered before throwing, so one exception lists every absent
			// kernel; its FileName is set to the first one.
			if (missing.Count > 0)
				throw new FileNotFoundException(
					$"Required OptiX kernels missing in {dllDir}: {string.Join(", ", missing)}. " +
					"Please rebuild the project or ensure PTX files are copied to the plugin output directory.",
					missing[0]);
		}
	}
}
