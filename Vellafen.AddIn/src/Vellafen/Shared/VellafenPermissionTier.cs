namespace Vellafen.Shared;

/// <summary>When VELLAFEN asks before changing the model.</summary>
public enum VellafenPermissionTier
{
    AskEveryChange,
    AskBeforeStructuralChange,
    NeverAsk,
}
