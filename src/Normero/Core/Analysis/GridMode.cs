/*
 * Lists three grid modes with fixed integer values 0 to 2.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Normero.Core.Analysis;

public enum GridMode { Spacing = 0, Resolution = 1, Uniform = 2 }
