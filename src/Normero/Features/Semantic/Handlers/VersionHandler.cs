/*
 * Defines the data shapes for version requests and responses: an empty request, the plugin version
 * paired with an API version number, and package details fetched for update checks.
 * JsonPropertyName attributes fix the serialized names of the API version and of the snake_case
 * package fields.
 */
using System;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Rhino;

namespace Normero.Features.Semantic.Handlers
{
    /// <summary>
    /// Request without parameters.
    /// </summary>
    public class EmptyRequest
    {
    }

    /// <summary>
    /// Response containing plugin version.
    /// </summary>
    public class GetVersionResponse
    {
        public string Version { get; set; } = "0.0.0";
        /// <summary>
        /// Serialized as "apiVersion" whatever naming policy the serializer would otherwise apply.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("apiVersion")]
        public int ApiVersion { get; set; } = 1;
    }

    /// <summary>
    /// Response from YAK update check (from proxy API).
    /// </summary>
    public class YakPackageInfoResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Name { get; set; }
        public string? Version { get; set; }
        public string? Authors { get; set; }
        /// <summary>
        /// Maps the snake_case "download_count" and "updated_at" fields of the package response
        /// onto these properties.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("download_count")]
        public int DownloadCount { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("updated_at")]
        public string? UpdatedAt { get; set; }
        public string? Url { get; set; }
    }
}
