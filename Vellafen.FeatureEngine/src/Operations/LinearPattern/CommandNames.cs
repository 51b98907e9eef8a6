namespace Vellafen.FeatureEngine.Operations.LinearPattern;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class CommandNames
{
    public const string LinearPattern = "create_linear_pattern";
}
