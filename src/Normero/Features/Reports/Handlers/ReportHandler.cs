using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normero.Core.Domain.Interfaces;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Reports.Core;
using Normero.Features.Reports.Models;
using Normero.Features.Reports.Providers;

namespace Normero.Features.Reports.Handlers
{
    /// <summary>
    /// Handles report data requests from the frontend.
    /// Routes requests to the appropriate data provider based on report type.
    /// </summary>
    public class ReportHandler
    {
        private readonly IBridge _bridge;
        private readonly Dictionary<string, object> _providers = new();

        public ReportHandler(IBridge bridge)
        {
            // Providers are registered here in the constructor, so every handler has them before
            // its first request.
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            
            // Auto-register core providers
            RegisterProvider(new SunlightReportProvider());
            RegisterProvider(new ViewReportProvider());
        }

        /// <summary>
        /// Registers a report data provider for a specific report type.
        /// </summary>
        public void RegisterProvider<TData>(IReportProvider<TData> provider) where TData : ReportDataBase
        {
            // Keys are lowercased, so report types match without regard to case; registering the
            // same type again replaces the earlier provider.
            _providers[provider.ReportType.ToLower()] = provider;
            PanelLogger.LogInfo($"ReportHandler: Registered provider for {provider.ReportType}");
        }

        /// <summary>
        /// Handles GetReportData requests from the frontend.
        /// </summary>
        public async Task<GetReportDataResponse> HandleGetReportDataAsync(GetReportDataRequest request)
        {
            try
            {
                if (string.IsNullOrEmpty(request.Type))
                {
                    return new GetReportDataResponse
                    {
                        Success = false,
                        Error = "Report type not specified"
                    };
                }

                // ToLower uses the current culture; this matches the registration key only while
                // both sides are lowercased the same way.
                string typeKey = request.Type.ToLower();
                if (!_providers.TryGetValue(typeKey, out var providerObj))
                {
                    return new GetReportDataResponse
                    {
                        Success = false,
                        Error = $"No provider registered for {request.Type}"
                    };
                }

                PanelLogger.LogInfo($"ReportHandler: Fetching {request.Type} report data for {request.ObjectIds?.Count ?? 0} objects...");

                // Providers are stored as object because their data types differ; each known
                // provider type must be matched here by hand, so a newly registered type falls
                // through to the mismatch error below.
                if (providerObj is SunlightReportProvider sunlightProvider)
                {
                    var query = new SunlightReportQuery
                    {
                        ObjectIds = request.ObjectIds ?? new List<string>(),
                        MinHours = request.MinHours,
                        MaxHours = request.MaxHours,
                        BucketCount = request.BucketCount
                    };
                    var data = await sunlightProvider.GetReportDataAsync(query);
                    return new GetReportDataResponse { Success = true, Data = data };
                }
                else if (providerObj is ViewReportProvider viewReportProvider)
                {
                    // The view query reads ViewBucketCount, not BucketCount, so sunlight and view
                    // bucket settings arrive as separate fields.
                    var query = new ViewReportQuery
                    {
                        ObjectIds = request.ObjectIds ?? new List<string>(),
                        MinVisibility = request.MinVisibility,
                        MaxVisibility = request.MaxVisibility,
                        BucketCount = request.ViewBucketCount
                    };
                    var data = await viewReportProvider.GetReportDataAsync(query);
                    return new GetReportDataResponse { Success = true, Data = data };
                }

                return new GetReportDataResponse
                {
                    Success = false,
                    Error = $"Provider type mismatch for {request.Type}"
                };
            }
            catch (Exception ex)
            {
                // Any exception from a provider, including the missing-results errors, is returned
                // as Success = false with its message; nothing is thrown to the caller.
                PanelLogger.LogError($"ReportHandler: Failed to get report data: {ex.Message}");
                return new GetReportDataResponse
                {
                    Success = false,
                    Error = ex.Message
                };
            }
        }
    }

    /// <summary>
    /// Request from frontend for report data.
    /// </summary>
    public class GetReportDataRequest
    {
        /// <summary>Report type: "sunlight", "noise", "view"</summary>
        public string Type { get; set; } = string.Empty;

        /// <summary>Optional filter: specific object IDs to include</summary>
        public List<string> ObjectIds { get; set; } = new();

        /// <summary>Sunlight specific: Minimum sunlight hours in the histogram filter.</summary>
        public float? MinHours { get; set; }

        /// <summary>Sunlight specific: Maximum sunlight hours in the histogram filter.</summary>
        public float? MaxHours { get; set; }

        /// <summary>Sunlight specific: Target bucket count for data distribution (3-14).</summary>
        public int? BucketCount { get; set; }

        /// <summary>View specific: Minimum visibility percentage in the histogram filter.</summary>
        public float? MinVisibility { get; set; }

        /// <summary>View specific: Maximum visibility percentage in the histogram filter.</summary>
        public float? MaxVisibility { get; set; }

        /// <summary>View specific: Target bucket count for data distribution (3-14).</summary>
        public int? ViewBucketCount { get; set; }
    }

    /// <summary>
    /// Response to frontend with report data.
    /// </summary>
    public class GetReportDataResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public object? Data { get; set; }
    }
}
