using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>One declared change that got neither a requirement nor a cascade — named, never silent.</summary>
public sealed record CollateralChange(
    DdmElementKind Kind,
    string Id,
    DdmChangeKind Change,
    string Text)
{
    /// <summary>The field that changed, if any.</summary>
    public string? Field { get; init; }

    /// <summary>The value before the change, if any.</summary>
    public string? Before { get; init; }

    /// <summary>The value after the change, if any.</summary>
    public string? After { get; init; }
}
