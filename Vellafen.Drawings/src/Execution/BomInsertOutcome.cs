namespace Vellafen.Drawings.Execution;

/// <summary>
/// Everything the execution learned of an inserted BOM: the balloons made from it, and
/// the item numbers its table now holds. The item numbers are what
/// <see cref="BomTableRows"/> judges a balloon's report against, so they have
/// to be read here, at the insert, off the table as it now stands.
/// </summary>
internal sealed record BomInsertOutcome(
    IReadOnlySet<string> BalloonHostIds,
    IReadOnlyList<BomItem> Items)
{
    /// <summary>Nothing: no table was inserted, or it could not be read.</summary>
    public static readonly BomInsertOutcome Nothing = new(
        new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet(), Array.Empty<BomItem>());
}
