namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Where a callout stands on the model: the assembly component and the feature it
/// sits against, with the body, entity kind and curve when known.
/// </summary>
/// <remarks>
/// <paramref name="Resolves"/> names the most specific level that resolved;
/// <paramref name="Count"/> is how many resolved attachments were read.
/// </remarks>
public sealed record AttachedTo(string Resolves, string? Component, string? ComponentFile, string? Feature, string? FeatureType, string? Body, string? Kind, string? Curve, int Count)
{
    /// <summary>
    /// Shared result for an empty or wholly unresolved attachment list; Count is zero.
    /// </summary>
    public static readonly AttachedTo Nothing = new("unresolved", null, null, null, null, null, null, null, 0);

    /// <summary>Whether the callout resolves to an assembly component.</summary>
    public bool ResolvesToComponent => string.Equals(Resolves, "component", StringComparison.Ordinal);
}
