namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// Document-level facts read beside the feature tree. Lengths are metres, masses kilograms,
/// as SolidWorks reports them; a member stays null when it was not read.
/// </summary>
public sealed class MetadataModel
{
    public string DocumentName { get; set; } = "";

    public string Title { get; set; } = "";

    public string FilePath { get; set; } = "";

    /// <summary>"Part", "Assembly", "Drawing" or "Unknown".</summary>
    public string DocumentType { get; set; } = "";

    public DateTimeOffset ExtractedAt { get; set; }

    /// <summary>Keys "xMin", "yMin", "zMin", "xMax", "yMax", "zMax".</summary>
    public Dictionary<string, double>? BoundingBox { get; set; }

    /// <summary>Width, height, depth of the bounding box.</summary>
    public double[]? Dimensions { get; set; }

    /// <summary>Width/height, width/depth, height/depth.</summary>
    public double[]? AspectRatio { get; set; }

    public int? ComponentCount { get; set; }

    /// <summary>Unit names by quantity ("length", "angle", "mass", ...).</summary>
    public Dictionary<string, string>? Units { get; set; }

    public string? ActiveConfiguration { get; set; }

    public List<string>? Configurations { get; set; }

    public List<ConfigurationDetailModel>? ConfigurationDetails { get; set; }

    public List<EquationModel>? Equations { get; set; }

    public List<GlobalVariableModel>? GlobalVariables { get; set; }

    public Dictionary<string, MaterialModel>? MaterialsByConfiguration { get; set; }

    public double? Mass { get; set; }

    public double? Volume { get; set; }

    public double? SurfaceArea { get; set; }

    public double? Density { get; set; }

    public double[]? CenterOfMass { get; set; }

    /// <summary>The inertia tensor, nine values.</summary>
    public double[]? MomentsOfInertia { get; set; }

    public double[]? PrincipalMomentsOfInertia { get; set; }

    /// <summary>The three principal axes, three values each.</summary>
    public double[]? PrincipalAxesOfInertia { get; set; }

    public ColorModel? Color { get; set; }

    /// <summary>An assembly's distinct colours, each with "rgb", "hex" and "source".</summary>
    public List<Dictionary<string, object>>? Colors { get; set; }

    public ScreenshotModel? Screenshot { get; set; }
}
