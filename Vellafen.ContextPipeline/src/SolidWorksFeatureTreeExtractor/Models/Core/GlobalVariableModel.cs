namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>A global variable of the equation manager with its evaluated value.</summary>
public sealed class GlobalVariableModel
{
    public string Name { get; set; } = "";

    public double Value { get; set; }

    public string? Units { get; set; }
}
