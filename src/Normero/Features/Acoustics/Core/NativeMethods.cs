/*
 * Declares the blittable structs and P/Invoke entry points for the native compute library. The
 * caller fills KernelSnapshotNative with counts, scalar settings and pointers to unmanaged arrays.
 * The batch call then reads that snapshot by reference and hands back counts and pointers through
 * KernelResultNative.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Normero.Features.Acoustics.Core;

public struct KernelSnapshotNative
{
    public long SnapshotHash;
    
    public int NumSources;
    public nint SourceX;
    public nint SourceY;
    public nint SourceZ;
    public nint SourceLw; // Flattened

    public int NumReceivers;
    public nint ReceiverX;
    public nint ReceiverY;
    public nint ReceiverZ;

    // Atmosphere
    public float TempCelsius;
    public float RelHumidity;
    public float AirPressure;
    
    // Ground
    public float FlowResistivity;
    public float LinLogA;
    public float LinLogB;
    public float Z0;

    // Obstacles
    public int NumObstacles;
    public nint Obstacles;

    // Meteo
    public int NumMeteo;
    public nint MeteoClasses;
    public nint ReceiverWindSpeed;
    public nint ReceiverWindDir;
    public nint ReceiverTemp;
    
    /// <summary>
    /// Marshals as one byte instead of the default four-byte BOOL, so the native side must use a
    /// one-byte bool.
    /// </summary>
    [MarshalAs(UnmanagedType.I1)]
    public bool UseCuda;

    // Terrain profiles
    public int NumProfiles;
    public nint Profiles; // TerrainProfileNative*
    
    [MarshalAs(UnmanagedType.I1)]
    public bool UseTerrainProfiles;

    public long TimestampTicks;
}

public struct KernelResultNative
{
    public int NumReceivers;
    public nint TotalLevels; // float*
    public nint SpectralLevels; // float*
    public nint DebugData; // TermDebugData*
}
public static class NativeMethods
{
    /// <summary>
    /// The runtime resolves the library on the first call into any of these methods.
    /// </summary>
    private const string DllName = "ComputeCore.dll";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Nord2000_Initialize")]
    public static extern void Nord2000_Initialize();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Nord2000_Shutdown")]
    public static extern void Nord2000_Shutdown();

    /// <summary>
    /// The result is marshaled in both directions, so values that native code writes into it reach
    /// the caller.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Nord2000_ComputeBatch")]
    public static extern void Nord2000_ComputeBatch(
        [In] ref KernelSnapshotNative snapshot,
        [In, Out] ref KernelResultNative result);
}

public struct ObstacleNative
{
    public float X1;
    public float Y1;
    public float X2;
    public float Y2;
    public float Height;
    public float Thickness;
    public float TransmissionLoss;
}
