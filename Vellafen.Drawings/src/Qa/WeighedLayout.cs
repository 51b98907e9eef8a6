namespace Vellafen.Drawings.Qa;

/// <summary>
/// A layout change weighed against the sheet: the repairs that carry it out, or why it is refused
/// (<see cref="Refusal"/> set, no repairs).
/// </summary>
public sealed record WeighedLayout(IReadOnlyList<ReadabilityRepair> Repairs, string? Refusal)
{
    /// <summary>A change refused for the given reason.</summary>
    public static WeighedLayout Refused(string why) => new(Array.Empty<ReadabilityRepair>(), why);
}
