/*
 * Plain data shapes for a road metrics result: a response with a success flag, error text,
 * per-road records and an aggregate summary, with no behaviour of their own.
 */
using System.Collections.Generic;

namespace Normero.Features.Semantic.Handlers
{
    public class GetRoadMetricsResponse
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Roads and Summary have no initializer, so they stay null unless whoever builds the
        /// response sets them.
        /// </summary>
        public List<RoadMetricsDto> Roads { get; set; }
        public RoadMetricsSummary Summary { get; set; }
    }
    public class RoadMetricsDto
    {
        /// <summary>
        /// ObjectId and RoadClass start empty while Name starts null.
        /// </summary>
        public string ObjectId { get; set; } = "";
        public string Name { get; set; }
        public string RoadClass { get; set; } = "";
        public double Length { get; set; }
        public double Width { get; set; }
        public double Area { get; set; }
        public double CurbReturnRadius { get; set; }
        public bool HasSidewalk { get; set; }
        public int LaneCount { get; set; }
        public double TrafficFlow { get; set; }
        public double TrafficSpeed { get; set; }
        public double HeavyVehiclePct { get; set; }
        public double SoundPowerLw { get; set; }
    }

    public class RoadMetricsSummary
    {
        public int TotalRoads { get; set; }
        public double TotalLength { get; set; }
        public double TotalArea { get; set; }
        public double AvgWidth { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so an unfilled summary gives no entries rather than null.
        /// </summary>
        public Dictionary<string, int> ByClass { get; set; } = new();
    }
}
