namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// How an assembly is supported and what movement is left in it, written as counts
/// anyone can check.
/// </summary>
public sealed record AssemblyGrounding(
    int FixedCount,
    int FloatingCount,
    int RemainingDof,
    int MovableCount,
    int UnreadableCount)
{
    /// <summary>
    /// An assembly is <b>grounded</b> from its first fixed component. A grounded assembly
    /// may still have freedom left; see <see cref="EveryFreedomRemoved"/>.
    /// </summary>
    public bool IsGrounded => FixedCount > 0;

    /// <summary>
    /// Whether every freedom has been removed, i.e. no degrees of freedom remain.
    /// </summary>
    public bool EveryFreedomRemoved => RemainingDof == 0;

    /// <summary>Whether every component could be read.</summary>
    public bool FullyRead => UnreadableCount == 0;
}
