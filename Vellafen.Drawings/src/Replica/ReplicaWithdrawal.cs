namespace Vellafen.Drawings.Replica;

/// <summary>What a withdrawal took out, and what could not be taken out.</summary>
public sealed record ReplicaWithdrawal(IReadOnlyList<string> Withdrawn, IReadOnlyList<string> Failures)
{
    /// <summary>
    /// One shared empty result for withdrawals that took nothing out and hit no failures.
    /// </summary>
    public static ReplicaWithdrawal Nothing { get; } = new(Array.Empty<string>(), Array.Empty<string>());
}
