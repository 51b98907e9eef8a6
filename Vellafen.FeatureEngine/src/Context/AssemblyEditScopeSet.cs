using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The outcome of resolving an assembly edit scope: the scopes to operate on,
/// the components that could NOT be reduced to a workable part, and — on a hard
/// failure — the ready-made refusal explaining why.
///
/// <para>Two shapes, chosen so an operation can never confuse "nothing
/// happened" with "some things happened":</para>
/// <list type="bullet">
/// <item><description><see cref="Failure"/> set → refuse, nothing edited;
/// <see cref="Scopes"/> is empty.</description></item>
/// <item><description><see cref="Scopes"/> non-empty → go to work. A
/// <c>scope='all'</c> call over a mixed assembly edits what it can AND surfaces
/// the components it had to skip in <see cref="SkippedNotes"/>, because silently
/// dropping them would let the host believe the task was complete when it
/// plainly is not.</description></item>
/// </list>
/// </summary>
/// <param name="Scopes">Document-deduplicated scopes, in assembly order.</param>
/// <param name="SkippedNotes">One human-readable line per component that was
/// not edited and why (suppressed, an envelope, no document path, not a part,
/// protected, or a part that refused to load). Empty when every enumerated
/// component was editable.</param>
/// <param name="Failure">Non-null when resolution itself failed — the engine
/// must return it unchanged rather than wrap it.</param>
public sealed record AssemblyEditScopeSet(
    IReadOnlyList<AssemblyEditScope> Scopes,
    IReadOnlyList<string> SkippedNotes,
    IOperationResult? Failure)
{
    /// <summary>True when resolution failed and <see cref="Failure"/> holds the
    /// refusal to pass straight back to the host.</summary>
    public bool Failed => Failure is not null;
}
