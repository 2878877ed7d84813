/*
 * Holds the weather conditions for one meteo class in a managed struct that has settable
 * properties and a Neutral factory. MeteoDataNative is a sequential-layout native counterpart with
 * the same values in the same order, but it stores the name as a pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Normero.Features.Acoustics.Core;

/// <summary>
/// Represents meteorological attributes for a specific wind class.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MeteoAttributes
{
    public string Name { get; set; }
    public double Temperature { get; set; }
    public double RelativeHumidity { get; set; }
    public double WindSpeed { get; set; }
    public double WindDirection { get; set; }
    public double VerticalTemperatureGradient { get; set; }
    public double Weight { get; set; }

    /// <summary>
    /// Factory method to create default Neutral attributes.
    /// </summary>
    public static MeteoAttributes Neutral()
    {
        // Neutral gives calm air at 15 °C and 70% humidity with a zero temperature gradient.
        // WindDirection is never set, so it stays 0.
        return new MeteoAttributes
        {
            Name = "Neutral",
            Temperature = 15.0,
            RelativeHumidity = 70.0,
            WindSpeed = 0.0,
            VerticalTemperatureGradient = 0.0,
            Weight = 1.0
        };
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct MeteoDataNative
{
    /// <summary>
    /// Storing a pointer-sized value instead of a string keeps this struct blittable.
    /// </summary>
    public nint Name;
    public double Temperature;
    public double Humidity;
    public double WindSpeed;
    public double WindDir;
    public double TGradient;
    public double Weight;
}
