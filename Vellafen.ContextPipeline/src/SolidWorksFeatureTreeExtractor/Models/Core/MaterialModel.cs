namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>The material assigned in one configuration, with the database it comes from.</summary>
public sealed class MaterialModel
{
    public string Name { get; set; } = "";

    public string? LibraryPath { get; set; }

    /// <summary>A density set on the part that differs from the material's (kg/m³).</summary>
    public double? CustomDensity { get; set; }
}
