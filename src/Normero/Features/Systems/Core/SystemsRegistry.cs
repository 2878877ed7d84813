/*
 * Holds the single shared definition of the plot division system. It is built once by the object
 * initializer of a get-only static property, so every reader receives the same instance. A change
 * made through one reader to its parameter list, its preset list or a parameter's fields is
 * therefore seen by every other reader. Its InputPresets name six layers, all under the urban
 * namespace and the 2d contract.
 */
using System.Collections.Generic;

namespace Normero.Features.Systems.Core
{
    /// <summary>
    /// The system definitions shared by the menu, the commands and the system implementations.
    /// Each parameter's default is the value its readers treat as "not set", so a fresh system
    /// behaves as it does with no parameter stored.
    /// </summary>
    public static class SystemsRegistry
    {
        /// <summary>
        /// Readers look parameters up by Key, and Name is only display text. Type is one of four
        /// lowercase tags: integer, number, string or boolean. Each Default is written in the text
        /// form of its tag, such as "false" or "true" for a boolean and "0.5" for a number. Units
        /// and Value are not set here, so they keep SystemParameter's empty-string initial values.
        /// For example, plot_visualization_visible starts with an empty Default.
        /// </summary>
        public static SystemDefinition PlotDivision { get; } = new SystemDefinition
        {
            Id = "plot_division",
            Name = "Smart Plots",
            Description = "Divides superplots into plots along roads, leaving out roads and green, blue and public spaces.",
            Parameters = new List<SystemParameter>
            {
                new() { Key = "target_divisions", Name = "Target divisions", Type = "integer", Default = "0" },
                new() { Key = "max_plot_area", Name = "Maximum plot area", Type = "number", Default = "0", Units = "m²" },
                new() { Key = "min_plot_area", Name = "Minimum plot area", Type = "number", Default = "0", Units = "m²" },
                new() { Key = "min_lot_width", Name = "Minimum lot width", Type = "number", Default = "8", Units = "m" },
                new() { Key = "subdivision_strategy", Name = "Subdivision strategy", Type = "string", Default = "auto" },
                new() { Key = "subdivision_strictness", Name = "Strictness", Type = "number", Default = "0.5" },
                new() { Key = "subdivision_angle_tolerance", Name = "Angle tolerance", Type = "number", Default = "15", Units = "°" },
                new() { Key = "max_aspect_ratio", Name = "Maximum aspect ratio", Type = "number", Default = "5" },
                new() { Key = "auto_streets", Name = "Auto streets", Type = "boolean", Default = "false" },
                new() { Key = "auto_street_width", Name = "Auto street width", Type = "number", Default = "6", Units = "m" },
                new() { Key = "road_offset_override", Name = "Road offset override", Type = "number", Default = "0", Units = "m" },
                new() { Key = "exclude_green", Name = "Exclude green areas", Type = "boolean", Default = "false" },
                new() { Key = "exclude_blue", Name = "Exclude water", Type = "boolean", Default = "false" },
                new() { Key = "exclude_public", Name = "Exclude public spaces", Type = "boolean", Default = "false" },
                new() { Key = "live_update", Name = "Live update", Type = "boolean", Default = "false" },
                new() { Key = "show_conduit", Name = "Show preview", Type = "boolean", Default = "true" },
                new() { Key = "plot_visualization_visible", Name = "Visible plot attributes", Type = "string", Default = "" },
                new() { Key = "road_lanes_visible", Name = "Show road lanes", Type = "boolean", Default = "false" },
                new() { Key = "show_obb_overlay", Name = "Show bounding boxes", Type = "boolean", Default = "false" }
            },
            InputPresets = new List<string>
            {
                "urban:2d:superplots",
                "urban:2d:roads",
                "urban:2d:plots",
                "urban:2d:green_area",
                "urban:2d:blue",
                "urban:2d:public_space"
            }
        };
    }
}
