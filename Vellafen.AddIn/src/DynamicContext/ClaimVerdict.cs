namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What checking a claim against a measurement found.</summary>
public enum ClaimVerdict
{
    NotClaimed,
    Confirmed,
    Contradicted,
}
