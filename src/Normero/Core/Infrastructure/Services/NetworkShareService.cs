using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Rhino;

namespace Normero.Core.Infrastructure.Services;

/// <summary>
/// Maps the cluster UNC share to a drive letter using Win32 WNetAddConnection2.
/// Credentials are fetched from Azure Key Vault at runtime — no passwords are stored in the plugin.
///
/// Why not UseShellExecute + net use? Passing a password on the command line is unreliable when
/// the password contains & ! ^ % and other shell-special characters. P/Invoke has no such issue.
/// </summary>
public sealed class NetworkShareService
{
    private static readonly NetworkShareService _instance = new();
    public static NetworkShareService Instance => _instance;

    private bool _mapped;
    private readonly object _lock = new();

    private const int RESOURCETYPE_DISK      = 1;
    private const int CONNECT_TEMPORARY      = 4;
    private const int ERROR_ALREADY_ASSIGNED = 85;

    /// <summary>
    /// Field order and types must match the Win32 NETRESOURCE layout. CharSet must match the
    /// DllImport so the strings marshal in the same encoding the chosen entry point expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct NETRESOURCE
    {
        public int    dwScope;
        public int    dwType;
        public int    dwDisplayType;
        public int    dwUsage;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpLocalName;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpRemoteName;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpComment;
        [MarshalAs(UnmanagedType.LPTStr)] public string lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Auto)]
    private static extern int WNetAddConnection2(
        ref NETRESOURCE netResource,
        [MarshalAs(UnmanagedType.LPTStr)] string password,
        [MarshalAs(UnmanagedType.LPTStr)] string username,
        int flags);

    private NetworkShareService() { }

    /// <summary>
    /// Ensures the cluster network drive is mapped. Skips mapping if the drive is already accessible
    /// and throws if Key Vault credentials are unavailable.
    /// Call once after sign-in has provided the KV token.
    /// </summary>
    public async Task EnsureClusterMappedAsync(string driveLetter = "Z:", string? kvToken = null)
    {
        // The lock only guards the flag and cannot be held across the awaits below. A call made
        // after a completed mapping returns here.
        lock (_lock) { if (_mapped) return; }

        // If the drive is already accessible, skip credential fetch and mapping.
        if (System.IO.Directory.Exists(driveLetter + "\\"))
        {
            RhinoApp.WriteLine($"NetworkShareService: {driveLetter} already accessible.");
            // A drive that is already reachable counts as mapped, so later calls skip the
            // directory probe.
            lock (_lock) { _mapped = true; }
            return;
        }

        var kv        = KeyVaultService.Instance;
        // Only the share path has a fallback when its secret is missing. A missing username or
        // password ends in the exception below.
        var sharePath = await kv.GetSecretAsync("ClusterSharePath", kvToken).ConfigureAwait(false)
                        ?? @"\\10.4.134.109\cluster";
        var username  = await kv.GetSecretAsync("ClusterUsername",  kvToken).ConfigureAwait(false);
        var password  = await kv.GetSecretAsync("ClusterPassword",  kvToken).ConfigureAwait(false);

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            // Credentials not in KV — the drive may be session-mapped manually or the share
            // may not require auth. Throw so the caller can log and continue gracefully.
            RhinoApp.WriteLine($"NetworkShareService: {driveLetter} is not mapped and cluster credentials are not available in Key Vault. " +
                               $"Either run the 'Cluster Z drive mapper.bat' manually, or sign in and ensure ClusterUsername/ClusterPassword secrets exist in Key Vault.");
            throw new InvalidOperationException(
                $"Network drive {driveLetter} is not accessible. Map it manually or sign in to fetch credentials from Key Vault.");
        }

        MapDrive(driveLetter, sharePath, username, password);

        // Set only after MapDrive returns. If it throws, the flag stays false and the next call
        // tries again.
        lock (_lock) { _mapped = true; }
    }

    private static void MapDrive(string driveLetter, string remotePath, string username, string password)
    {
        // Checked again because the drive may have appeared while the secrets were being fetched.
        if (System.IO.Directory.Exists(driveLetter + "\\"))
        {
            RhinoApp.WriteLine($"NetworkShareService: {driveLetter} already mapped.");
            return;
        }

        // Fields not set stay zero or null, so Windows chooses the network provider.
        var nr = new NETRESOURCE
        {
            dwType      = RESOURCETYPE_DISK,
            lpLocalName = driveLetter,
            lpRemoteName = remotePath
        };

        // Win32 takes the password before the username. CONNECT_TEMPORARY keeps the mapping from
        // being restored at the next logon.
        var result = WNetAddConnection2(ref nr, password, username, CONNECT_TEMPORARY);

        if (result == 0)
        {
            RhinoApp.WriteLine($"NetworkShareService: Mapped {driveLetter} → {remotePath}");
        }
        else if (result == ERROR_ALREADY_ASSIGNED)
        {
            // An already assigned letter is logged, not thrown, so the caller still marks the
            // drive as mapped.
            RhinoApp.WriteLine($"NetworkShareService: {driveLetter} already assigned.");
        }
        else
        {
            var err = new System.ComponentModel.Win32Exception(result).Message;
            RhinoApp.WriteLine($"NetworkShareService: Failed to map {driveLetter} → {remotePath} (error {result}: {err})");
            throw new InvalidOperationException(
                $"Cannot map network share {remotePath} to {driveLetter}: {err} (error {result})");
        }
    }
}
