namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What checking a tool call's effect found.</summary>
public enum ToolVerification
{
    Unverified,
    Verified,
    /// <summary>The receipt held: the same value the wire calls verified.</summary>
    Confirmed = Verified,
    Contradicted,
    /// <summary>Nothing new to check (unchanged or collateral): the same value the wire calls unverified.</summary>
    Skipped = Unverified,
}
