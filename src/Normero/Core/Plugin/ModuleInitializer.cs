using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Security.Cryptography;

namespace Normero.Core.Plugin;

/// <summary>
/// Runs once, synchronously, before any other member of the NormeRo plugin assembly
/// is first touched by the CLR. Single threaded, no locks, no async, no GUI interaction.
/// </summary>
internal static class ModuleInitializer
{
    /// <summary>
    /// The runtime calls this once, before any other code in the assembly runs. Any exception is
    /// swallowed, so pre-warming can never stop the plugin from loading.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        try
        {
            var pluginDir = Path.GetDirectoryName(typeof(ModuleInitializer).Assembly.Location) ?? string.Empty;

            // Rhino's "netcore" directory next to the host executable.
            var rhinoProcessDir = Path.GetDirectoryName(
                System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty) ?? string.Empty;
            // When the host path cannot be found, the shared directory stays empty and its scan is
            // skipped.
            var rhinoCommonDir = string.IsNullOrEmpty(rhinoProcessDir)
                ? string.Empty
                : Path.Combine(rhinoProcessDir, "netcore");

            PluginAssemblyPreWarm.Run(pluginDir, rhinoCommonDir);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Loads the plugin's assemblies ahead of the first real handler.
/// </summary>
internal static class PluginAssemblyPreWarm
{
    /// <summary>
    /// Loads every assembly in <paramref name="pluginDirectory"/> and
    /// <paramref name="rhinoSharedDirectory"/> into this assembly's own
    /// <see cref="AssemblyLoadContext"/> (or the default one) and counts
    /// loaded and skipped files.
    /// </summary>
    internal static PreWarmResult Run(string pluginDirectory, string rhinoSharedDirectory = "")
    {
        // loaded and skipped count the SHA256 priming call as one item, along with one per DLL
        // found.
        int loaded = 0;
        int skipped = 0;

        var ctx = AssemblyLoadContext.GetLoadContext(typeof(PluginAssemblyPreWarm).Assembly)
            ?? AssemblyLoadContext.Default;

        // Prime SHA256.HashData first.
        try
        {
            // Hashing an empty input only forces the hashing code to load ahead of time. The
            // digest is thrown away.
            SHA256.HashData(Array.Empty<byte>());
            loaded++;
        }
        catch
        {
            skipped++;
        }

        ScanDirectory(ctx, pluginDirectory, ref loaded, ref skipped);
        ScanDirectory(ctx, rhinoSharedDirectory, ref loaded, ref skipped);

        return new PreWarmResult(loaded, skipped);
    }

    /// <summary>
    /// Loads each DLL in <paramref name="directory"/>, updating the counters.
    /// </summary>
    private static void ScanDirectory(AssemblyLoadContext ctx, string directory, ref int loaded, ref int skipped)
    {
        // A missing or empty directory adds nothing to either count.
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return;

        foreach (var path in Directory.GetFiles(directory, "*.dll"))
        {
            try
            {
                // When loading by path fails, the file is tried again by simple name. A file is
                // counted as skipped only when both attempts fail.
                ctx.LoadFromAssemblyPath(path);
                loaded++;
            }
            catch
            {
                try
                {
                    // Fallback: load by name.
                    Assembly.Load(Path.GetFileNameWithoutExtension(path));
                    loaded++;
                }
                catch
                {
                    skipped++;
                }
            }
        }
    }
}

internal readonly record struct PreWarmResult(int Loaded, int Skipped);
