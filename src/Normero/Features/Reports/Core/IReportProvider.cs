namespace Normero.Features.Reports.Core;

/// <summary>
/// Interface for MIRONO applications to provide report data.
/// Applications should implement this interface to support automated report generation.
/// </summary>
/// <typeparam name="TData">The report data type specific to the application.</typeparam>
public interface IReportProvider<TData> where TData : ReportDataBase
{
    /// <summary>Gets the report type identifier.</summary>
    string ReportType { get; }

    /// <summary>
    /// Retrieves report data for the specified Rhino objects.
    /// </summary>
    /// <param name="objectIds">List of Rhino object IDs to include in the report.</param>
    /// <returns>Report data or null if data cannot be retrieved.</returns>
    Task<TData> GetReportDataAsync(List<string> objectIds);

    /// <summary>
    /// Validates that report data meets minimum requirements.
    /// </summary>
    /// <param name="data">The data to validate.</param>
    /// <returns>True if data is valid; otherwise, false.</returns>
    bool ValidateData(TData data);
}
