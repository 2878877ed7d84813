/*
 * Rewrites a nested dictionary-and-list tree into the key style the server expects. Each
 * dictionary key is turned from PascalCase into snake_case by two regex passes, unless it is
 * listed as kept verbatim. ToServerJson walks the tree recursively and builds new dictionaries and
 * lists instead of editing the input; every other value is returned as it is. Keys in the
 * container set give a one-level exemption: the direct children of such a key keep their casing,
 * while deeper levels are converted again.
 */
using System.Text.RegularExpressions;

namespace Normero.Features.CloudCFD.Core;

public static class CfdServerJson
{
    // --- PascalCase → snake_case for server keys ---

    private static readonly System.Text.RegularExpressions.Regex PascalRe1 =
        new(@"(.)([A-Z][a-z]+)", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex PascalRe2 =
        new(@"([a-z0-9])([A-Z])", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The first pass splits before a capitalised word that follows any character. The second
    /// splits a lower-case letter or digit from a following capital. For example,
    /// "BoundaryConditions" becomes "Boundary_Conditions" and then "boundary_conditions", and
    /// "MaxY" becomes "max_y", which is why keys like that are listed as preserved.
    /// </summary>
    private static string ToSnakeCase(string name)
    {
        var s1 = PascalRe1.Replace(name, "$1_$2");
        return PascalRe2.Replace(s1, "$1_$2").ToLowerInvariant();
    }

    // The server keeps certain keys verbatim — never converted to snake_case.
    private static readonly System.Collections.Generic.HashSet<string> PreserveKeys = new()
    {
        "snappyhex_mesh",                  // raw OpenFOAM dict — camelCase children
        "refinementRegions",
        "castellatedMeshControls", "locationInMesh", "maxGlobalCells",
        "nCellsBetweenLevels", "minRefinementCells", "resolveFeatureAngle",
        "allowFreeStandingZoneFaces",
        "snapControls", "nSmoothPatch", "nSolveIter", "nRelaxIter",
        "nFeatureSnapIter", "implicitFeatureSnap", "explicitFeatureSnap",
        "multiRegionFeatureSnap",
        "addLayersControls", "relativeSizes", "expansionRatio", "finalLayerThickness",
        "minThickness", "nGrow", "featureAngle", "nSmoothSurfaceNormals",
        "nSmoothNormals", "nSmoothThickness", "maxFaceThicknessRatio",
        "maxThicknessToMedialRatio", "minMedianAxisAngle", "nBufferCellsNoExtrude",
        "nLayerIter",
        "meshQualityControls", "maxNonOrtho", "maxBoundarySkewness",
        "maxInternalSkewness", "maxConcave", "minFlatness", "minVol",
        "minTetQuality", "minArea", "minTwist", "minDeterminant",
        "minFaceWeight", "minTriangleTwist", "nSmoothScale", "errorReduction",
        "mergeTolerance",
        "MaxY", "MinY", "MaxX", "MinX", "MaxZ", "MinZ",
        "U", "p", "k", "epsilon", "nut", "nuTilda",
        "task_type", "cmd", "commands", "cpus", "iterations", "solver",
        "base_mesh", "cell_size", "bounding_box", "set_set_regions", "cell_zone",
        "keep_point",
        "uid", "name", "status", "created", "parent", "project",
        "dependent_on", "config", "archived", "company", "cluster", "path",
        "path_type", "number", "access", "refresh", "error_messages", "comment",
        "Cd", "LAD", "type", "value",
    };

    // Containers whose children are OpenFOAM field patch names — preserve casing.
    private static readonly System.Collections.Generic.HashSet<string> DataKeyContainers = new()
    {
        "Surfaces", "surfaces", "DefaultSurface", "default_surface",
        "BoundaryConditions", "boundary_conditions",
    };

    /// <summary>Post-process a serialized dictionary: convert PascalCase keys to
    /// snake_case (unless preserved) and recurse into children.</summary>
    public static object ToServerJson(object obj, bool preserveChildKeys = false)
    {
        if (obj is System.Collections.Generic.Dictionary<string, object> dict)
        {
            var result = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var (k, v) in dict)
            {
                // The lookup uses the original key. Two source keys that map to the same result,
                // such as "CaseType" and "case_type", collide, and the one enumerated later
                // overwrites the other.
                string newKey = preserveChildKeys || PreserveKeys.Contains(k)
                    ? k : ToSnakeCase(k);
                // This is computed from k alone, not inherited from preserveChildKeys, so the
                // exemption stops one level below a container.
                bool childPreserve = DataKeyContainers.Contains(k);
                result[newKey] = ToServerJson(v, preserveChildKeys: childPreserve);
            }
            return result;
        }

        if (obj is System.Collections.Generic.List<object> list)
        {
            var newList = new System.Collections.Generic.List<object>(list.Count);
            foreach (var item in list)
                newList.Add(ToServerJson(item));
            return newList;
        }

        // Only Dictionary<string, object> and List<object> are matched, so a value such as int[]
        // or List<double> is returned as is, without being copied.
        return obj;
    }
}
