namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>One equation of the document, in its order (1-based) in the equation manager.</summary>
public sealed class EquationModel
{
    public string Expression { get; set; } = "";

    public bool IsGlobal { get; set; }

    public int Order { get; set; }

    /// <summary>The dimensions the equation drives (its left-hand sides).</summary>
    public List<string> DependentDimensions { get; set; } = new List<string>();
}
