namespace Vellafen.FeatureEngine.Operations.SketchDimSet;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class OperationNames
{
    public const string SketchSetDimension = "sketch_set_dimension";
}
