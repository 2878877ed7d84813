using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Rhino;

namespace Normero.Core.Infrastructure.Services;

/// <summary>
/// Reads secrets from Azure Key Vault using a shared user delegated token from AuthenticationService.
/// </summary>
public sealed class KeyVaultService : IKeyVaultService
{
    private static readonly KeyVaultService _instance = new();
    private static readonly HttpClient      _http     = new();

    public static KeyVaultService Instance => _instance;

    private string? _keyVaultUrl;
    private string? _lastError;

    private readonly ConcurrentDictionary<string, CachedSecret> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly TimeSpan _cacheExpiration = TimeSpan.FromHours(1);

    private KeyVaultService() { }

    /// <summary>Last error from a secret fetch so callers can log or fall back appropriately.</summary>
    public string? GetLastError() => _lastError;

    /// <summary>Set the Key Vault base URL (e.g. https://your-vault.vault.azure.net).</summary>
    public void Configure(string keyVaultUrl)
    {
        _keyVaultUrl = keyVaultUrl?.TrimEnd('/');
        RhinoApp.WriteLine($"KeyVaultService: Configured for {_keyVaultUrl}");
    }

    /// <summary>No-op prewarm — kept for API compatibility. Secrets are fetched on-demand.</summary>
    public Task PreWarmAsync()
    {
        return Task.CompletedTask;
    }

    public Task<string?> GetMapboxAccessTokenAsync(string? kvToken = null) =>
        GetSecretAsync("MapboxAccessToken", kvToken);

    public Task<string?> GetReplicateApiKeyAsync(string? kvToken = null) =>
        GetSecretAsync("ReplicateAPIToken", kvToken);

    public Task<string?> GetOpenAIApiKeyAsync(string? kvToken = null) =>
        GetSecretAsync("OpenAIApiKey", kvToken);

    /// <summary>Connection string for the central AuditLog / telemetry storage account (for AuditTableService).</summary>
    public Task<string?> GetAuditConnectionStringAsync(string? kvToken = null) =>
        GetSecretAsync("AuditTableConnectionString", kvToken);

    /// <summary>UNC share path for the cluster network drive (e.g. \\10.4.134.109\cluster).</summary>
    public Task<string?> GetClusterSharePathAsync(string? kvToken = null) =>
        GetSecretAsync("ClusterSharePath", kvToken);

    /// <summary>Username for cluster network share authentication.</summary>
    public Task<string?> GetClusterUsernameAsync(string? kvToken = null) =>
        GetSecretAsync("ClusterUsername", kvToken);

    /// <summary>Password for cluster network share authentication.</summary>
    public Task<string?> GetClusterPasswordAsync(string? kvToken = null) =>
        GetSecretAsync("ClusterPassword", kvToken);

    /// <summary>Fetch a secret value via the Key Vault REST API using the shared user token.</summary>
    public async Task<string?> GetSecretAsync(string secretName, string? kvToken = null)
    {
        if (_cache.TryGetValue(secretName, out var c) && DateTime.UtcNow < c.ExpiresAt)
        {
            _lastError = null;
            return c.Value;
        }

        if (string.IsNullOrEmpty(_keyVaultUrl))
        {
            _lastError = "Key Vault URL not configured";
            return null;
        }

        // Without a token from the caller, the signed-in user's token is used.
        if (string.IsNullOrEmpty(kvToken))
            kvToken = TokenValidationService.Instance.GetAccessToken();

        if (string.IsNullOrEmpty(kvToken))
        {
            _lastError = "Sign in required — Key Vault token not available";
            return null;
        }

        var url = $"{_keyVaultUrl}/secrets/{secretName}?api-version=7.4";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", kvToken);

            var response = await _http.SendAsync(request).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                _lastError = response.StatusCode == System.Net.HttpStatusCode.Forbidden
                    ? "Access denied — need Key Vault Secrets User role."
                    : $"Key Vault {(int)response.StatusCode}: {Truncate(body, 120)}";
                return null;
            }

            using var content = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var value = content.RootElement.GetProperty("value").GetString();

            if (value != null)
            {
                _cache[secretName] = new CachedSecret { Value = value, ExpiresAt = DateTime.UtcNow.Add(_cacheExpiration) };
                _lastError = null;
                RhinoApp.WriteLine($"KeyVaultService: Retrieved {secretName}");
            }
            else
            {
                _lastError = $"Secret '{secretName}' has no value.";
            }
            return value;
        }
        catch (Exception ex)
        {
            _lastError = $"Key Vault request failed: {ex.Message}";
            RhinoApp.WriteLine($"KeyVaultService: {_lastError}");
            return null;
        }
    }

    public void ClearCache() => _cache.Clear();

    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    private sealed class CachedSecret
    {
        public string    Value     { get; set; } = string.Empty;
        public DateTime  ExpiresAt { get; set; }
    }
}
