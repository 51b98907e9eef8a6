namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class ToolVocabulary
{
    public const string AddMate = "add_mate";
}
