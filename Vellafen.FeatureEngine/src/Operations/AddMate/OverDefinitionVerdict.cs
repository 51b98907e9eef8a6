namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// One mate SolidWorks reports broken, with the fault string it gives for it.
/// </summary>
public readonly record struct BrokenMate(string Name, string Fault)
{
    /// <inheritdoc/>
    public override string ToString() => $"{Name} ({Fault})";
}

/// <summary>
/// What SolidWorks reports about a mate batch afterwards: the mates it marks broken, and the components whose
/// constrained status is a state the batch failed to solve in. "Detected" needs either signal.
/// </summary>
public sealed record OverDefinitionVerdict(
    IReadOnlyList<BrokenMate> ConflictingMates,
    IReadOnlyList<ComponentFreedom> ComponentsWithNoSolution)
{
    /// <summary>SolidWorks found nothing to object to in the batch — no broken mate, no unsolvable or over-defined component.</summary>
    public static readonly OverDefinitionVerdict None = new([], []);

    /// <summary>SolidWorks found the batch unsolvable or over-defined, by either or both signals.</summary>
    public bool Detected => ConflictingMates.Count > 0 || ComponentsWithNoSolution.Count > 0;
}
