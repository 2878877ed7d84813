/*
 * Request and response data types for cloud CFD operations: checking and cancelling a job, editing
 * config, setting probes, loading results, and showing heatmap, comfort, streamline and arrow
 * views, plus listing projects and tasks. Each operation pairs a request class holding its inputs
 * with a response class holding its outcome. Most responses report a Success flag and an Error
 * string. The types hold only data with defaults and carry no behaviour.
 */
using System.Collections.Generic;

namespace Normero.Features.CloudCFD.Models
{
	public sealed class CloudCfdStatusRequest
	{
		public string ProjectUid { get; set; }
		public string TaskUid { get; set; }
	}

	public sealed class CloudCfdStatusResponse
	{
		public bool Success { get; set; }
		public CfdJobState Job { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdCancelRequest
	{
		/// <summary>
		/// Unlike the status request, these ids start as empty strings rather than null.
		/// </summary>
		public string ProjectUid { get; set; } = "";
		public string TaskUid { get; set; } = "";
	}

	public sealed class CloudCfdCancelResponse
	{
		public bool Success { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdConfigRequest
	{
		public string ConfigOverrides { get; set; }
	}

	public sealed class CloudCfdConfigResponse
	{
		public bool Success { get; set; }
		public string Config { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdSetProbeRequest
	{
		public bool UseTagged { get; set; }
		public string[] ObjectIds { get; set; }
		/// <summary>
		/// A caller that omits Resolution gets 2.0. A zero or negative value is not rejected here.
		/// </summary>
		public double Resolution { get; set; } = 2.0;
	}

	public sealed class CloudCfdSetProbeResponse
	{
		public bool Success { get; set; }
		public int ProbeCount { get; set; }
		public int ObjectCount { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdLoadResultsRequest
	{
		public string KvToken { get; set; }
		/// <summary>
		/// CasePath defaults to empty and MaxDirections to 16 when a caller does not set them.
		/// </summary>
		public string CasePath { get; set; } = "";
		public int MaxDirections { get; set; } = 16;
	}

	public sealed class CloudCfdLoadResultsResponse
	{
		public bool Success { get; set; }
		public int NCells { get; set; }
		public int NDirections { get; set; }
		/// <summary>
		/// Angles is a separate array from NDirections, and nothing here keeps its length equal to
		/// that count.
		/// </summary>
		public double[] Angles { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdShowHeatmapRequest
	{
		public int DirectionIndex { get; set; }
		public float MinVal { get; set; }
		public float MaxVal { get; set; }
	}

	public sealed class CloudCfdShowHeatmapResponse
	{
		public bool Success { get; set; }
		public float MaxVelocity { get; set; }
		public float MeanVelocity { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdShowComfortRequest
	{
		public string EpwPath { get; set; }
		/// <summary>
		/// When fields are omitted, the defaults are a reference speed of 5.0, method "lawson2001",
		/// season "yearly" and time of day "daily"; the strings are not checked against any fixed
		/// set here.
		/// </summary>
		public double ReferenceSpeed { get; set; } = 5.0;
		public string Method { get; set; } = "lawson2001";
		public string Season { get; set; } = "yearly";
		public string TimeOfDay { get; set; } = "daily";
	}

	public sealed class CloudCfdShowComfortResponse
	{
		public bool Success { get; set; }
		/// <summary>
		/// Counts and labels are parallel arrays by position, but no code here makes them the same
		/// length.
		/// </summary>
		public int[] CategoryCounts { get; set; }
		public string[] CategoryLabels { get; set; }
		public string EpwFile { get; set; }
		public string EpwLocation { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdComfortToggleRequest
	{
		public int[] VisibleClasses { get; set; }
	}

	public sealed class CloudCfdComfortToggleResponse
	{
		public bool Success { get; set; }
	}

	public sealed class CloudCfdShowStreamlinesRequest
	{
		public int DirectionIndex { get; set; }
		/// <summary>
		/// An unset request traces at most 200 steps of 0.5 each.
		/// </summary>
		public int MaxSteps { get; set; } = 200;
		public float StepSize { get; set; } = 0.5f;
	}

	public sealed class CloudCfdShowStreamlinesResponse
	{
		public bool Success { get; set; }
		public int StreamlineCount { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdShowArrowsRequest
	{
		public int DirectionIndex { get; set; }
		/// <summary>
		/// Stride defaults to 10 and ScaleFactor to 1.0.
		/// </summary>
		public int Stride { get; set; } = 10;
		public float ScaleFactor { get; set; } = 1.0f;
	}

	public sealed class CloudCfdShowArrowsResponse
	{
		public bool Success { get; set; }
		public int ArrowCount { get; set; }
		public string Error { get; set; }
	}

	public sealed class CloudCfdVizControlRequest
	{
		public bool Enable { get; set; }
	}

	public sealed class CloudCfdVizControlResponse
	{
		public bool Success { get; set; }
		public bool IsEnabled { get; set; }
	}

	/// <summary>
	/// The request has no fields; sending an instance is enough.
	/// </summary>
	public sealed class CloudCfdListProjectsRequest
	{
	}

	public sealed class CloudCfdListProjectsResponse
	{
		public bool Success { get; set; }
		public string Error { get; set; }
		/// <summary>
		/// The list starts empty rather than null.
		/// </summary>
		public List<CfdProjectInfo> Projects { get; set; } = new();
	}

	public sealed class CloudCfdListTasksRequest
	{
		public string ProjectUid { get; set; } = "";
	}

	public sealed class CloudCfdListTasksResponse
	{
		public bool Success { get; set; }
		public string Error { get; set; }
		/// <summary>
		/// The list starts empty rather than null.
		/// </summary>
		public List<CfdTaskInfo> Tasks { get; set; } = new();
	}
}
