using System.Collections.Concurrent;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The result of walking a view's entities: the objects the walk kept, and a diagnostic.
/// </summary>
internal sealed record RawEntityWalk(IReadOnlyList<object> Entities, string Diagnostic);

/// <summary>
/// What the walk can say about one drawing handle: whether it found the object the handle names.
/// </summary>
/// <param name="Entity">The object the walk gave the handle, or <c>null</c> where it gave it none.</param>
/// <param name="Described">Entities listing the handle as the one they are: none, one, or more than one.</param>
internal sealed record EntityLookup(VisibleEntity? Entity, IReadOnlyList<VisibleEntity> Described)
{
    /// <summary>
    /// The entities listing the handle as the one they are, more than one of them, with no entity the walk
    /// gave it bound to that handle.
    /// </summary>
    public bool Ambiguous => Entity is null && Described.Count > 1;
}

/// <summary>
/// The entity list of a view under a cap, how many the collection held, and what the walk could not read.
/// </summary>
/// <param name="View">The named view the list is over.</param>
/// <param name="Kind">What is in it.</param>
/// <param name="Entities">The described entities, in collection order, up to the cap.</param>
/// <param name="Total">The whole collection's length.</param>
/// <param name="Diagnostic">What SOLIDWORKS named on the collection itself, when it named anything.</param>
/// <param name="Unread">Each position the SDK could not describe, as text.</param>
internal sealed record EntityWalk(
    string View, string Kind, IReadOnlyList<VisibleEntity> Entities, int Total, string? Diagnostic,
    IReadOnlyList<string> Unread)
{
    /// <summary>Entities the collection holds that the list did not show.</summary>
    public int Unlisted => Total - Entities.Count;
}
