using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The reference values found on a body's cleared title-block cells.
/// </summary>
/// <param name="Entry">
/// The name under which <see cref="TheReferences"/> is recorded.
/// </param>
public sealed record FillInsCleared(string Entry, IReadOnlyList<ReferenceValue> TheReferences)
{
    /// <summary>None — no name and no values.</summary>
    public static readonly FillInsCleared Nothing = new(null!, Array.Empty<ReferenceValue>());
}
