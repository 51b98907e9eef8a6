namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What checking a tool call's effect found.</summary>
public enum ToolVerification
{
    Unverified,
    Verified,
    Confirmed,
    Contradicted,
    Skipped,
}
