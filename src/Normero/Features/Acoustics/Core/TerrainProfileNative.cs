/*
 * Describes one terrain profile to native code as a sample count plus three float-array pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace Normero.Features.Acoustics.Core;

[StructLayout(LayoutKind.Sequential)]
public struct TerrainProfileNative
{
    public int NumSamples;
    public nint HorizontalDist; // float*
    public nint Elevation;      // float*
    public nint Sigma;          // float*
}
