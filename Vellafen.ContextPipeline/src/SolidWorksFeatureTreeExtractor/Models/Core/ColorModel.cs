namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>A display colour: components ("r", "g", "b"), "#RRGGBB" and where it was read.</summary>
public sealed class ColorModel
{
    public Dictionary<string, double> Rgb { get; set; } = new Dictionary<string, double>();

    public string Hex { get; set; } = "";

    public string? Source { get; set; }
}
