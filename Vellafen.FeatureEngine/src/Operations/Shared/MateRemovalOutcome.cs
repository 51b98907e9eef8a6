namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>What removing a mate came to.</summary>
public enum MateRemovalOutcome
{
    Removed,
    NotSelectable,
    Refused,
    RebuildFailed,
    ReportedRemovedStillPresent,
}
