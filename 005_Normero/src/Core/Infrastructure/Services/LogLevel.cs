namespace Normero.Core.Infrastructure.Services;

public enum LogLevel
{
    /// <summary>
    /// Levels are declared in increasing severity, so their ordinal order can be compared.
    /// </summary>
    DEBUG,
    INFO,
    WARN,
    ERROR
}
