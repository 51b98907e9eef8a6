using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// One view this replica will place — its id, the spec it draws from, and the reference view
/// it reproduces.
/// </summary>
/// <param name="Id">
/// Stable within this replica.
/// </param>
/// <param name="Spec">
/// The view's own identity.
/// </param>
/// <param name="Seen">
/// How the reference drew the view.
/// </param>
internal sealed record ReferenceSlot(string Id, DrawingViewSpec Spec, ReferenceLayoutView Seen)
{
    /// <summary>The view as it is planned; a relaxed copy takes a new one.</summary>
    public DrawingViewSpec Spec { get; set; } = Spec;
}

/// <summary>
/// Where a view is asked to be placed: the centre, and the scale only where the view owns
/// its own.
/// </summary>
/// <param name="Centre">
/// The sheet fractions the view is asked to be centred on.
/// </param>
/// <param name="Scale">
/// The scale the view owns, or <c>null</c> when it has none of its own.
/// </param>
internal sealed record ReferenceSeat(double[] Centre, double? Scale);
