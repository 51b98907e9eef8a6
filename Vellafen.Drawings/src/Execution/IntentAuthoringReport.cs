namespace Vellafen.Drawings.Execution;

/// <summary>The integral-execution report. B2.</summary>
public sealed record IntentAuthoringReport(
    /// <summary>Intents attempted.</summary>
    int Attempted,
    /// <summary>Authored AND verified.</summary>
    int Authored,
    /// <summary>Verified against the target sketch.</summary>
    int Verified,
    /// <summary>Per-intent record.</summary>
    IReadOnlyList<AuthoredIntent> Items)
{
    /// <summary>Intents that were refused or whose write failed.</summary>
    public IEnumerable<AuthoredIntent> Failed => Items.Where(i => i.Outcome != "verified");
}
