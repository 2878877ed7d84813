/*
 * Carries one labelled object's id, bounds, area, anchor point and string metadata as a plain
 * mutable record filled by its constructor.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Normero.Features.Area.Core
{
    /// <summary>Holds all data needed to render one area label in the DisplayPipeline</summary>
    public class AreaLabelItem
    {
        public Guid Id { get; set; }
        public BoundingBox BoundingBox { get; set; }
        public double Area { get; set; }
        public Point3d LabelPoint { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        public AreaLabelItem(Guid id, BoundingBox bbox, double area, Point3d labelPoint, Dictionary<string, string> metadata)
        {
            Id = id;
            BoundingBox = bbox;
            Area = area;
            LabelPoint = labelPoint;
            // A null argument becomes an empty dictionary so key lookups need no null check; a
            // non-null one is kept by reference, not copied.
            Metadata = metadata ?? new Dictionary<string, string>();
        }
    }
}
