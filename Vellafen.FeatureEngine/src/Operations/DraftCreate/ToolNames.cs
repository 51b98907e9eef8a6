namespace Vellafen.FeatureEngine.Operations.DraftCreate;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class ToolNames
{
    public const string CreateDraft = "create_draft";
}
