namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>The view-pair images taken of the model; Path is the main one.</summary>
public sealed class ScreenshotModel
{
    public string Path { get; set; } = "";

    public List<string> ViewPairPaths { get; set; } = new List<string>();

    public int Quadrant { get; set; }
}
