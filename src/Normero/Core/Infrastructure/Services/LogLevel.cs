// One LogLevel for the plug-in and the observability library: the library's
// Normero.Core.Observability.LogLevel { DEBUG, INFO, WARN, ERROR }.
// Levels are declared in increasing severity, so their ordinal order can be compared.
global using LogLevel = Normero.Core.Observability.LogLevel;
