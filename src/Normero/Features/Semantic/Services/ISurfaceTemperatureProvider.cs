/*
 * Supplies a surface temperature for an object, semantic class and time, paired with a string that
 * names where the value came from.
 */
using Normero.Features.Semantic.Core;
using System;
using System.Text.Json;

namespace Normero.Features.Semantic.Services;

public interface ISurfaceTemperatureProvider
{
   (double tempK, string source) GetSurfaceTemperature(Guid objectId, string semanticClass, DateTime timeState);
   string ProviderTypeName { get; }
}
