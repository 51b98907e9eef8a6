namespace Vellafen.FeatureEngine.Operations.BoltCircle;

/// <summary>The wire name of the tool, as its messages name it.</summary>
public static class BoltCircleOperation
{
    public const string ToolName = "create_bolt_circle";
}
