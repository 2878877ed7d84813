/*
 * Holds per-object physical property sets for radiation, airflow, thermal and acoustic modelling,
 * and a static table of per-category starting values for them. Each property set is a mutable bag
 * with initializer defaults and a Clone method that returns an independent copy.
 * SemanticCategoryDefaults lowercases the category string and picks values through switch
 * expressions, so matching ignores case, and any unknown category falls through to a generic
 * branch instead of failing. Every Get method builds a fresh instance per call, so callers may
 * edit the result freely. A null category throws, because each method calls ToLowerInvariant on
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Normero.Features.Semantic.Core;

/// <summary>
/// Shortwave reflectance and transmittance plus longwave emissivity; the absorptance and longwave
/// reflectance are computed on read, never stored.
/// </summary>
public class RadiativePropertySet
{
    public double Rho_SW { get; set; } = 0.3;
    public double Tau_SW { get; set; } = 0.0;
    public double Epsilon_LW { get; set; } = 0.9;
    /// <summary>
    /// Energy balance of the shortwave split: with the defaults 1.0 - 0.3 - 0.0 = 0.7; for the
    /// glass preset 1.0 - 0.1 - 0.7 = 0.2. The result goes negative if Rho_SW + Tau_SW exceeds 1,
    /// which Validate rejects.
    /// </summary>
    public double Alpha_SW => 1.0 - Rho_SW - Tau_SW;
    /// <summary>
    /// Treats the surface as opaque in the longwave, so the default emissivity 0.9 gives about 0.1.
    /// </summary>
    public double Rho_LW => 1.0 - Epsilon_LW;
    public ScatteringModel ScatteringModel { get; set; }
    /// <summary>
    /// These two properties carry explicit JSON names; the others follow whatever naming the
    /// serializer options apply.
    /// </summary>
    [JsonPropertyName("tau_dir")]
    public double Tau_Dir { get; set; } = 0.0;
    [JsonPropertyName("tau_dif")]
    public double Tau_Dif { get; set; } = 0.0;
    public bool DeriveFromLAD { get; set; } = true;
    public double LAD_ExtinctionCoeff { get; set; } = 0.5;

    /// <summary>
    /// The sum check runs before the range check, so Rho_SW 0.6 with Tau_SW 0.5 reports the albedo
    /// message (sum 1.1). Passing both checks keeps Alpha_SW and Rho_LW within 0..1.
    /// ScatteringModel, DeriveFromLAD and LAD_ExtinctionCoeff are not checked.
    /// </summary>
    public bool Validate(out string? errorMessage)
    {
        if (Rho_SW + Tau_SW > 1.0)
        {
            errorMessage = $"Albedo ({Rho_SW:F3}) + Transmittance ({Tau_SW:F3}) exceeds 1.0";
            return false;
        }
        if (Rho_SW < 0 || Rho_SW > 1 ||
            Tau_SW < 0 || Tau_SW > 1 ||
            Epsilon_LW < 0 || Epsilon_LW > 1 ||
            Tau_Dir < 0 || Tau_Dir > 1 ||
            Tau_Dif < 0 || Tau_Dif > 1)
        {
            errorMessage = "Radiative properties must be between 0 and 1";
            return false;
        }

        errorMessage = null;
        return true;
    }

    /// <summary>
    /// Every member is a value type, so a member-wise copy is fully independent; the derived values
    /// follow from the copied inputs.
    /// </summary>
    public RadiativePropertySet Clone()
    {
        return new RadiativePropertySet
        {
            Rho_SW = this.Rho_SW,
            Tau_SW = this.Tau_SW,
            Epsilon_LW = this.Epsilon_LW,
            ScatteringModel = this.ScatteringModel,
            Tau_Dir = this.Tau_Dir,
            Tau_Dif = this.Tau_Dif,
            DeriveFromLAD = this.DeriveFromLAD,
            LAD_ExtinctionCoeff = this.LAD_ExtinctionCoeff
        };
    }
}

/// <summary>
/// Surface roughness, porous-media coefficients and leaf-area settings for airflow; the two
/// coefficient arrays default to three zeros.
/// </summary>
public class AirflowPropertySet
{
    public double RoughnessLength { get; set; } = 0.01;
    public string RoughnessPreset { get; set; } = "rough";
    /// <summary>
    /// Arrays are reference types, so two sets that share an array see each other's edits unless
    /// Clone is used.
    /// </summary>
    public double[] DarcyCoeff { get; set; } = new double[3];
    public double[] ForchheimerCoeff { get; set; } = new double[3];
    public double Porosity { get; set; } = 1.0;
    public double LAD { get; set; } = 0.0;
    public double Cd { get; set; } = 0.2;
    public string LADDistribution { get; set; } = "uniform";
    public CFDRepresentation CFDRepresentation { get; set; }

    /// <summary>
    /// Array.Clone gives each copy its own coefficient arrays, and because the elements are doubles
    /// that is a full copy. Strings are immutable and can be shared. A null coefficient array makes
    /// Clone throw.
    /// </summary>
    public AirflowPropertySet Clone()
    {
        return new AirflowPropertySet
        {
            RoughnessLength = this.RoughnessLength,
            RoughnessPreset = this.RoughnessPreset,
            DarcyCoeff = (double[])this.DarcyCoeff.Clone(),
            ForchheimerCoeff = (double[])this.ForchheimerCoeff.Clone(),
            Porosity = this.Porosity,
            LAD = this.LAD,
            Cd = this.Cd,
            LADDistribution = this.LADDistribution,
            CFDRepresentation = this.CFDRepresentation
        };
    }
}

/// <summary>
/// Temperature-source choice plus material values for a surface; with the CategoryOffset provider
/// the offset below is the value that gets used.
/// </summary>
public class ThermalPropertySet
{
    // Temperature source configuration
    public TemperatureProviderType ProviderType { get; set; } = TemperatureProviderType.CategoryOffset;
    public double CategoryOffset_K { get; set; } = 0.0;
    public string? UserFieldKey { get; set; }

    // Material thermal properties
    public double ThermalConductivity { get; set; } = 1.4;
    public double HeatCapacity { get; set; } = 2000000.0;
    public double H_Conv { get; set; } = 10.0;
    public double Thickness { get; set; } = 0.1;

    // Surface emissivity (used if representation layer not overridden)
    public double Epsilon_lw { get; set; } = 0.9;

    // Semantic class (for display only, not computation)
    public string SemanticClass { get; set; } = "object";

    /// <summary>
    /// Copies each member; all are value types or immutable strings, so the copy shares no mutable
    /// state.
    /// </summary>
    public ThermalPropertySet Clone()
    {
        return new ThermalPropertySet
        {
            ProviderType = this.ProviderType,
            CategoryOffset_K = this.CategoryOffset_K,
            UserFieldKey = this.UserFieldKey,
            ThermalConductivity = this.ThermalConductivity,
            HeatCapacity = this.HeatCapacity,
            H_Conv = this.H_Conv,
            Thickness = this.Thickness,
            Epsilon_lw = this.Epsilon_lw,
            SemanticClass = this.SemanticClass
        };
    }
}

/// <summary>
/// The initializer values equal the "road" preset in GetAcousticsDefaults, so a parameterless
/// instance already describes a road source.
/// </summary>
public class AcousticsPropertySet
{
    public string SourceType { get; set; } = "road";
    public double TrafficFlow { get; set; } = 500;
    public double TrafficSpeed { get; set; } = 50;
    public double HeavyVehiclePct { get; set; } = 10;
    public double SoundPowerLw { get; set; } = 0;

    /// <summary>
    /// Every member is a value or a string, so this member-wise copy is independent.
    /// </summary>
    public AcousticsPropertySet Clone()
    {
        return new AcousticsPropertySet
        {
            SourceType = this.SourceType,
            TrafficFlow = this.TrafficFlow,
            TrafficSpeed = this.TrafficSpeed,
            HeavyVehiclePct = this.HeavyVehiclePct,
            SoundPowerLw = this.SoundPowerLw
        };
    }
}

/// <summary>
/// Both representation properties default to their enum's zero-valued member until set.
/// </summary>
public class RepresentationSet
{
    public RadiationRepresentation RadiationRepresentation { get; set; }
    public CFDRepresentation CFDRepresentation { get; set; }

    public RepresentationSet() { }
}

public static class SemanticCategoryDefaults
{
    /// <summary>
    /// Each pair is a low and high bound, with the first never larger than the second in the
    /// entries shown. The keys use underscores and material names, so they do not line up with the
    /// category strings the Get methods switch on. Default string comparison makes lookups
    /// case-sensitive.
    /// </summary>
    public static readonly Dictionary<string, (double albedo, double emissivity)> TypicalAlbedoRanges = new()
    {
        { "dark_asphalt", (0.05, 0.15) },
        { "concrete_new", (0.35, 0.55) },
        { "concrete_weathered", (0.20, 0.35) },
        { "brick_red", (0.20, 0.35) },
        { "brick_light", (0.30, 0.50) },
        { "metal_galvanized", (0.35, 0.45) },
        { "white_paint", (0.60, 0.80) },
        { "grass_green", (0.15, 0.25) },
        { "vegetation_dense", (0.10, 0.20) },
        { "water", (0.03, 0.10) },
        { "sand_dry", (0.30, 0.45) },
        { "snow_fresh", (0.75, 0.90) }
    };

    /// <summary>
    /// Same layout as the table above, low bound first. The keys are material names, not semantic
    /// categories.
    /// </summary>
    public static readonly Dictionary<string, (double emissivity_low, double emissivity_high)> TypicalEmissivityRanges = new()
    {
        { "concrete", (0.88, 0.94) },
        { "brick", (0.88, 0.93) },
        { "paint_non_metallic", (0.85, 0.95) },
        { "metal_polished", (0.03, 0.15) },
        { "metal_oxidized", (0.60, 0.85) },
        { "glass", (0.84, 0.94) },
        { "water", (0.95, 0.99) },
        { "vegetation", (0.95, 0.99) },
        { "soil", (0.90, 0.98) },
        { "asphalt", (0.88, 0.93) }
    };

    /// <summary>
    /// Lowercasing means "Ground" and "GROUND" both hit the ground branch. Unmatched names such as
    /// "porous" or "road" get the generic values, which match the class initializers. The
    /// tree/vegetation branch gives Rho_SW 0.15 + Tau_SW 0.15, so Alpha_SW is 0.7 and Validate
    /// passes. Glass sets all three transmittances to 0.7.
    /// </summary>
    public static RadiativePropertySet GetRadiativeDefaults(string semanticCategory)
    {
        return semanticCategory.ToLowerInvariant() switch
        {
            "ground" => new RadiativePropertySet
            {
                Rho_SW = 0.25,
                Tau_SW = 0.0,
                Epsilon_LW = 0.95,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            "building" or "buildingfacade" => new RadiativePropertySet
            {
                Rho_SW = 0.35,
                Tau_SW = 0.0,
                Epsilon_LW = 0.9,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            "roof" => new RadiativePropertySet
            {
                Rho_SW = 0.2,
                Tau_SW = 0.0,
                Epsilon_LW = 0.9,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            "tree" or "treecanopy" or "vegetation" => new RadiativePropertySet
            {
                Rho_SW = 0.15,
                Tau_SW = 0.15,
                Epsilon_LW = 0.98,
                ScatteringModel = ScatteringModel.VegetationPorous,
                Tau_Dir = 0.15,
                Tau_Dif = 0.25,
                DeriveFromLAD = true,
                LAD_ExtinctionCoeff = 0.5
            },
            "grass" => new RadiativePropertySet
            {
                Rho_SW = 0.22,
                Tau_SW = 0.0,
                Epsilon_LW = 0.95,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            "water" => new RadiativePropertySet
            {
                Rho_SW = 0.06,
                Tau_SW = 0.0,
                Epsilon_LW = 0.98,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            "glass" => new RadiativePropertySet
            {
                Rho_SW = 0.1,
                Tau_SW = 0.7,
                Epsilon_LW = 0.9,
                ScatteringModel = ScatteringModel.DielectricGlass,
                Tau_Dir = 0.7,
                Tau_Dif = 0.7
            },
            "terrain" => new RadiativePropertySet
            {
                Rho_SW = 0.3,
                Tau_SW = 0.0,
                Epsilon_LW = 0.95,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            },
            _ => new RadiativePropertySet
            {
                Rho_SW = 0.3,
                Tau_SW = 0.0,
                Epsilon_LW = 0.9,
                ScatteringModel = ScatteringModel.LambertianOpaque,
                Tau_Dir = 0.0,
                Tau_Dif = 0.0
            }
        };
    }

    /// <summary>
    /// Unlike the radiative switch, "vegetation" has its own branch here (porosity 0.9, LAD 0.1),
    /// separate from tree/treecanopy (0.85, 0.18). "grass", "roof", "water" and "glass" fall
    /// through to the generic solid zone. That branch sets Cd to 0 even though the class
    /// initializer is 0.2. Branches that omit LADDistribution keep "uniform".
    /// </summary>
    public static AirflowPropertySet GetAirflowDefaults(string semanticCategory)
    {
        string cat = semanticCategory.ToLowerInvariant();
        return cat switch
        {
            "ground" => new AirflowPropertySet
            {
                RoughnessLength = 0.03,
                RoughnessPreset = "rough",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 1.0,
                LAD = 0.0,
                Cd = 0.0,
                CFDRepresentation = CFDRepresentation.SolidZone
            },
            "building" or "buildingfacade" => new AirflowPropertySet
            {
                RoughnessLength = 0.01,
                RoughnessPreset = "rough",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 1.0,
                LAD = 0.0,
                Cd = 0.0,
                CFDRepresentation = CFDRepresentation.SolidZone
            },
            "tree" or "treecanopy" => new AirflowPropertySet
            {
                RoughnessLength = 0.0,
                RoughnessPreset = "",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 0.85,
                LAD = 0.18,
                Cd = 0.2,
                LADDistribution = "uniform",
                CFDRepresentation = CFDRepresentation.LADField
            },
            "porous" => new AirflowPropertySet
            {
                RoughnessLength = 0.0,
                RoughnessPreset = "",
                DarcyCoeff = new double[] { 2e7, 1e7, 5e6 },
                ForchheimerCoeff = new double[3],
                Porosity = 0.7,
                LAD = 0.0,
                Cd = 0.0,
                CFDRepresentation = CFDRepresentation.PorousZone
            },
            "terrain" => new AirflowPropertySet
            {
                RoughnessLength = 0.03,
                RoughnessPreset = "rough",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 1.0,
                LAD = 0.0,
                Cd = 0.0,
                CFDRepresentation = CFDRepresentation.SolidZone
            },
            "vegetation" => new AirflowPropertySet
            {
                RoughnessLength = 0.0,
                RoughnessPreset = "",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 0.9,
                LAD = 0.1,
                Cd = 0.18,
                LADDistribution = "uniform",
                CFDRepresentation = CFDRepresentation.LADField
            },
            _ => new AirflowPropertySet
            {
                RoughnessLength = 0.01,
                RoughnessPreset = "rough",
                DarcyCoeff = new double[3],
                ForchheimerCoeff = new double[3],
                Porosity = 1.0,
                LAD = 0.0,
                Cd = 0.0,
                CFDRepresentation = CFDRepresentation.SolidZone
            }
        };
    }

    /// <summary>
    /// Three independent switches build the offset, the material triple and the emissivity, and
    /// each one lowercases again. Example: "Roof" gives offset 8.0, then (1.4, 2000000.0, 0.1),
    /// then 0.9. SemanticClass keeps the caller's original casing ("Roof"), not the lowercased key.
    /// </summary>
    public static ThermalPropertySet GetThermalDefaults(string semanticCategory)
    {
        double categoryOffset = semanticCategory.ToLowerInvariant() switch
        {
            "ground" => 5.0,
            "roof" => 8.0,
            "building" or "buildingfacade" => 2.0,
            "tree" or "treecanopy" or "vegetation" => 0.0,
            "grass" => 3.0,
            "water" => -1.0,
            "glass" => 1.0,
            "terrain" => 4.0,
            _ => 0.0
        };

        // Deconstructs the matched tuple into three locals. The roof shares building values, and
        // the fallback equals the class initializers.
        var (conductivity, heatCapacity, thickness) = semanticCategory.ToLowerInvariant() switch
        {
            "building" or "buildingfacade" or "roof" => (1.4, 2000000.0, 0.1),
            "ground" => (0.75, 1500000.0, 0.1),
            "terrain" => (0.75, 1500000.0, 0.5),
            "tree" or "treecanopy" or "vegetation" => (0.2, 800000.0, 0.5),
            "grass" => (0.5, 1200000.0, 0.5),
            "water" => (0.6, 4200000.0, 0.1),
            "glass" => (1.0, 2000000.0, 0.01),
            _ => (1.4, 2000000.0, 0.1)
        };

        // This emissivity is chosen apart from Epsilon_LW in GetRadiativeDefaults, and the two can
        // differ for the same category: glass gives 0.84 here against 0.9 there, and trees give
        // 0.95 against 0.98.
        double emissivity = semanticCategory.ToLowerInvariant() switch
        {
            "glass" => 0.84,
            "water" => 0.98,
            "grass" or "tree" or "treecanopy" or "vegetation" => 0.95,
            "roof" or "building" or "buildingfacade" => 0.9,
            "ground" or "terrain" => 0.92,
            _ => 0.9
        };

        // The provider is always CategoryOffset and UserFieldKey is cleared, so a fresh set never
        // reads a user field. H_Conv is fixed at 10.0 for every category.
        return new ThermalPropertySet
        {
            ProviderType = TemperatureProviderType.CategoryOffset,
            CategoryOffset_K = categoryOffset,
            UserFieldKey = null,
            ThermalConductivity = conductivity,
            HeatCapacity = heatCapacity,
            H_Conv = 10.0,
            Thickness = thickness,
            Epsilon_lw = emissivity,
            SemanticClass = semanticCategory
        };
    }

    /// <summary>
    /// Only "road"/"roads" and "rail" are matched. Any other category, such as "building", gets a
    /// parameterless instance, which carries the road values (SourceType "road", flow 500).
    /// </summary>
    public static AcousticsPropertySet GetAcousticsDefaults(string semanticCategory)
    {
        return semanticCategory.ToLowerInvariant() switch
        {
            "road" or "roads" => new AcousticsPropertySet
            {
                SourceType = "road",
                TrafficFlow = 500,
                TrafficSpeed = 50,
                HeavyVehiclePct = 10,
                SoundPowerLw = 0
            },
            "rail" => new AcousticsPropertySet
            {
                SourceType = "rail",
                TrafficFlow = 0,
                TrafficSpeed = 0,
                HeavyVehiclePct = 0,
                SoundPowerLw = 0
            },
            _ => new AcousticsPropertySet()
        };
    }

    /// <summary>
    /// Acoustics is left out of the tuple and must be fetched separately. Each of the three calls
    /// lowercases the category on its own.
    /// </summary>
    public static (RadiativePropertySet radiative, AirflowPropertySet airflow, ThermalPropertySet thermal) GetAllDefaults(
        string semanticCategory)
    {
        return (
            GetRadiativeDefaults(semanticCategory),
            GetAirflowDefaults(semanticCategory),
            GetThermalDefaults(semanticCategory)
        );
    }

    /// <summary>
    /// "tree" and "treecanopy" share one description. Any unmatched name returns "Generic object".
    /// </summary>
    public static string GetCategoryDescription(string semanticCategory)
    {
        return semanticCategory.ToLowerInvariant() switch
        {
            "ground" => "Ground surface (urban pavement, concrete, asphalt)",
            "building" => "Building volume or facade",
            "buildingfacade" => "Building exterior wall",
            "roof" => "Building roof surface",
            "tree" => "Tree canopy (porous vegetation)",
            "treecanopy" => "Tree canopy (porous vegetation)",
            "vegetation" => "General vegetation (shrubs, hedges)",
            "grass" => "Grass lawn or field",
            "water" => "Water surface (lake, pond, fountain)",
            "glass" => "Glass or transparent facade",
            "terrain" => "Natural terrain surface",
            "porous" => "Porous media (fences, screens, barriers)",
            _ => "Generic object"
        };
    }
}
