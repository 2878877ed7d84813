using System.Threading.Tasks;

namespace Normero.Core.Domain.Interfaces;

/// <summary>
/// Service for retrieving secrets from Azure Key Vault.
/// Authenticates using the Azure AD token from TokenValidationService.
/// </summary>
public interface IKeyVaultService
{
    /// <summary>
    /// Configures the service with a specific Key Vault URL.
    /// Must be called before attempting to fetch secrets.
    /// </summary>
    void Configure(string keyVaultUrl);

    /// <summary>
    /// Gets the last error message from a failed Key Vault operation.
    /// Returns null if no error has occurred.
    /// </summary>
    string GetLastError();

    /// <summary>
    /// Gets the Mapbox access token from Key Vault.
    /// </summary>
    /// <param name="kvToken">Optional Key Vault token from CEF settings (pre-2026 desktops).</param>
    Task<string> GetMapboxAccessTokenAsync(string kvToken = null);

    /// <summary>
    /// Gets the Replicate API key from Key Vault.
    /// </summary>
    /// <param name="kvToken">Optional Key Vault token from CEF settings (pre-2026 desktops).</param>
    Task<string> GetReplicateApiKeyAsync(string kvToken = null);

    /// <summary>
    /// Gets the OpenAI API key from Key Vault.
    /// </summary>
    /// <param name="kvToken">Optional Key Vault token from CEF settings (pre-2026 desktops).</param>
    Task<string> GetOpenAIApiKeyAsync(string kvToken = null);

    /// <summary>
    /// Gets a secret by name from Key Vault.
    /// </summary>
    /// <param name="secretName">Name of the secret to retrieve</param>
    /// <param name="kvToken">Optional Key Vault token from CEF settings (pre-2026 desktops).</param>
    /// <returns>The secret value, or null if not found or authentication fails</returns>
    Task<string> GetSecretAsync(string secretName, string kvToken = null);
}
