namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>What state a fillet target edge is in.</summary>
public enum FilletTargetState
{
    Open,
    Rounded,
    Unresolved,
}
