/*
 * Builds the solution section of a CFD job request from loosely typed configuration dictionaries.
 * BuildSolution is the entry point: it picks the solver from whether the wind data has trees, maps
 * the requested CPU count to a stored decomposition through ValidateCpus, derives the angle list
 * through ComputeAngles and renders vegetation porosity text through BuildFvOptions. Generated
 * text entries, plus an optional animation controlDict entry, are appended to a copy of any
 * caseFiles list under overrides. Missing settings fall back to defaults such as 4 CPUs, 16 angles
 * and 100 initial iterations.
 */
using System;
using System.Linq;
using System.Text;
using Normero.Features.CloudCFD.Models;

namespace Normero.Features.CloudCFD.Core;

/// <summary>
/// Solution and foam file helpers.
/// </summary>
public static class CfdSolution
{
    public static string SelectSolver(bool hasVegetation) =>
        hasVegetation ? "porousSimpleFoam" : "simpleFoam";

    /// <summary>
    /// Each value is a three-factor decomposition whose product equals its key, with the last
    /// factor 1, e.g. 18 → 6 × 3 × 1.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, int[]> CpuMap = new()
    {
        { 1,  [1, 1, 1] },
        { 2,  [2, 1, 1] },
        { 4,  [2, 2, 1] },
        { 8,  [4, 2, 1] },
        { 16, [4, 4, 1] },
        { 18, [6, 3, 1] },
        { 24, [6, 4, 1] },
        { 36, [6, 6, 1] },
        { 48, [12, 4, 1] },
        { 64, [8, 8, 1] },
        { 72, [12, 6, 1] },
        { 96, [12, 8, 1] },
    };

    /// <summary>
    /// Unlisted counts go to the nearest key. For example, 20 is 2 from 18 and 4 from 24, so it
    /// returns [6, 3, 1]; 0 or less gives [1, 1, 1], and anything over 96 gives [12, 8, 1]. Equal
    /// distances, such as 3 lying between 2 and 4, go to whichever key MinBy meets first.
    /// </summary>
    public static int[] ValidateCpus(int n)
    {
        if (CpuMap.TryGetValue(n, out var decomp))
            return decomp;
        var closest = CpuMap.Keys.MinBy(x => Math.Abs(x - n));
        return CpuMap[closest];
    }

    public static System.Collections.Generic.List<double> ComputeAngles(
        System.Collections.Generic.Dictionary<string, object> cfgSolution,
        System.Collections.Generic.Dictionary<string, object> cfgAnimation)
    {
        bool animEnabled = cfgAnimation.TryGetValue("enabled", out var e) && e is true;
        // number_of_angles is either an explicit list of angles or a count; a missing key counts
        // as 16.
        var rawN = cfgSolution.TryGetValue("number_of_angles", out var angVal) ? angVal : 16;

        System.Collections.Generic.List<double> angles;
        if (rawN is System.Collections.Generic.List<object> objList)
        {
            angles = objList.Select(Convert.ToDouble).ToList();
        }
        else if (rawN is System.Collections.Generic.List<double> doubleList)
        {
            angles = new System.Collections.Generic.List<double>(doubleList);
        }
        else
        {
            // A count n gives n evenly spaced headings from 0 up to but not including 360, e.g. 16
            // gives 0, 22.5, 45 … 337.5. A null value converts to 0 and, like any non-positive
            // count, falls back to 16.
            int n = Convert.ToInt32(rawN);
            if (n <= 0) n = 16;
            angles = new System.Collections.Generic.List<double>(n);
            for (int i = 0; i < n; i++)
                angles.Add(i * 360.0 / n);
        }

        // With animation on, only the first angle is run, or 0.0 if an explicit list was empty.
        // The flag counts only as a boxed bool true, not as a string.
        if (animEnabled)
        {
            if (angles.Count == 0)
                return [0.0];
            return [angles[0]];
        }
        return angles;
    }

    /// <summary>
    /// Generate the vegetation porosity configuration for constant/porosityProperties.
    /// </summary>
    public static string BuildFvOptions(
        System.Collections.Generic.List<CfdTreeEntry> trees,
        System.Collections.Generic.Dictionary<string, object> cfgVeg)
    {
        if (trees.Count == 0)
            return "";

        double dArc = cfgVeg.TryGetValue("darcy_coefficient", out var da)
            ? Convert.ToDouble(da) : 0.0;

        var rawCoeffs = cfgVeg.TryGetValue("default_coefficients", out var dc)
            ? dc as System.Collections.Generic.Dictionary<string, object> ?? new()
            : new System.Collections.Generic.Dictionary<string, object>();

        var sb = new StringBuilder();
        sb.AppendLine("constant>porosityProperties {");
        sb.AppendLine("//************************");

        foreach (var tree in trees)
        {
            var tName = tree.Name;
            // The per-tree f comes from default_coefficients under the tree's name, otherwise from
            // the tree's Density. A default_coefficients value that is not a string-keyed
            // dictionary counts as empty, while d is shared by all trees and defaults to 0.0.
            double fVal = rawCoeffs.TryGetValue(tName, out var fv)
                ? Convert.ToDouble(fv)
                : tree.Density;

            sb.AppendLine();
            sb.AppendLine($"{tName} {{");
            sb.AppendLine("    type DarcyForchheimer;");
            sb.AppendLine("    active yes;");
            sb.AppendLine($"    cellZone {tName};");
            sb.AppendLine();
            // Invariant formatting keeps a '.' decimal separator whatever the current culture, so
            // f = 0.5 renders as "f (0.5 0.5 0.5);".
            sb.AppendLine(FormattableString.Invariant($"    d ({dArc} {dArc} {dArc});"));
            sb.AppendLine(FormattableString.Invariant($"    f ({fVal} {fVal} {fVal});"));
            sb.AppendLine("    coordinateSystem");
            sb.AppendLine("    {");
            sb.AppendLine("        type cartesian;");
            sb.AppendLine("        origin (0 0 0);");
            sb.AppendLine("        coordinateRotation");
            sb.AppendLine("        {");
            sb.AppendLine("            type axesRotation;");
            sb.AppendLine("            e1 (1.0 0.0 0.0);");
            sb.AppendLine("            e2 (0.0 0.0 1.0);");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
        }

        sb.AppendLine();
        sb.AppendLine("//************************");
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Build the solution dict.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> BuildSolution(
        System.Collections.Generic.Dictionary<string, object> cfgSolution,
        System.Collections.Generic.Dictionary<string, object> cfgVeg,
        System.Collections.Generic.Dictionary<string, object> cfgAnimation,
        CfdWindData windData)
    {
        bool hasVeg = windData.Trees.Count > 0;
        string solver = SelectSolver(hasVeg);
        int numCpus = cfgSolution.TryGetValue("cpus", out var cv) ? Convert.ToInt32(cv) : 4;
        int[] decomp = ValidateCpus(numCpus);

        string caseType = cfgSolution.TryGetValue("case_type", out var ct) ? ct?.ToString() ?? "VirtualWindTunnel" : "VirtualWindTunnel";
        var iterations = cfgSolution.TryGetValue("iterations", out var iv) ? iv : new System.Collections.Generic.Dictionary<string, object> { ["init"] = 100 };
        var boundaryConditions = cfgSolution.TryGetValue("boundary_conditions", out var bc) ? bc : new System.Collections.Generic.Dictionary<string, object>();

        var angles = ComputeAngles(cfgSolution, cfgAnimation);
        bool animEnabled = cfgAnimation.TryGetValue("enabled", out var ae) && ae is true;

        var extraCaseFiles = new System.Collections.Generic.List<string>();
        string fvOptionsContents = BuildFvOptions(windData.Trees, cfgVeg);
        // An empty string means there are no trees, so no porosity entry is added.
        if (!string.IsNullOrEmpty(fvOptionsContents))
            extraCaseFiles.Add(fvOptionsContents);

        if (animEnabled)
        {
            int frames = cfgAnimation.TryGetValue("frames", out var fr) ? Convert.ToInt32(fr) : 200;
            int writeInterval = cfgAnimation.TryGetValue("write_interval", out var wi) ? Convert.ToInt32(wi) : 5;
            extraCaseFiles.Add($"system>controlDict {{ purgeWrite {frames}; writeInterval {writeInterval}; }}");
        }

        // The overrides dictionary and its caseFiles list are copied before anything is appended,
        // so the caller's top-level dictionaries stay unchanged. A caseFiles value that is not a
        // List<object> is replaced.
        var overrides = cfgSolution.TryGetValue("overrides", out var ov) && ov is System.Collections.Generic.Dictionary<string, object> ovDict
            ? new System.Collections.Generic.Dictionary<string, object>(ovDict)
            : new System.Collections.Generic.Dictionary<string, object>();

        if (extraCaseFiles.Count > 0)
        {
            var caseFiles = overrides.TryGetValue("caseFiles", out var cf) && cf is System.Collections.Generic.List<object> cfList
                ? new System.Collections.Generic.List<object>(cfList)
                : [];
            caseFiles.AddRange(extraCaseFiles.Cast<object>());
            overrides["caseFiles"] = caseFiles;
        }

        // Angles is cast to a List<object>, the list type CfdServerJson.ToServerJson recurses
        // into. For any case type other than VirtualWindTunnel the list is empty.
        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["cpus"] = decomp,
            ["Solver"] = solver,
            ["CaseType"] = caseType,
            ["BoundaryConditions"] = boundaryConditions,
            ["Iterations"] = iterations,
            ["Angles"] = caseType == "VirtualWindTunnel" ? angles.Cast<object>().ToList() : [],
            ["Overrides"] = overrides,
            ["Files"] = new System.Collections.Generic.List<object>(),
        };
    }
}
