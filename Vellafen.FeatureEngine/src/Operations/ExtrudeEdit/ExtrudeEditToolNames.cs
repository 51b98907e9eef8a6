namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class ExtrudeEditToolNames
{
    public const string Primary = "edit_extrude";
}
