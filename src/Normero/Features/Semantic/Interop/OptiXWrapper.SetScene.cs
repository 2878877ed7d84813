using System;
using System.Runtime.InteropServices;

namespace Normero.Features.Semantic.Interop
{
	public static partial class OptiXWrapper
	{
		/// <summary>
		/// Set the occluder scene (one mesh descriptor per mesh; the vertex and index buffers they
		/// point to must stay pinned by the caller for the duration of the call)
		/// </summary>
		/// <param name="meshes">Mesh descriptors array</param>
		/// <returns>0 on success, negative on error</returns>
		public static int SetScene(OptiXNative.MeshDesc[] meshes)
		{
			if (meshes == null || meshes.Length == 0)
				return -1;

			// MeshDesc is blittable (the transform is a fixed buffer), so the array is passed as
			// one contiguous pinned block.
			GCHandle meshesHandle = GCHandle.Alloc(meshes, GCHandleType.Pinned);
			try
			{
				IntPtr meshesPtr = meshesHandle.AddrOfPinnedObject();
				lock (_nativeCallLock)
				{
					return OptiXNative.RT_SetScene(meshesPtr, meshes.Length);
				}
			}
			catch (AccessViolationException ex)
			{
				throw new InvalidOperationException(
					"AccessViolationException in RT_SetScene - possible memory corruption or concurrent access.", ex);
			}
			finally
			{
				if (meshesHandle.IsAllocated) meshesHandle.Free();
			}
		}
	}
}
