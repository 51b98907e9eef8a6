using System.Linq;

using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>How true the reference is to the model reproduced on it.</summary>
/// <remarks>
/// <para>A parametric reference dimension carries the model's value. A reference dimension
/// someone has written over, or added beside the model, does not, and where any are present
/// the model no longer shows the value its sheet does.</para>
/// <para>Nothing is counted when the dimensions of any view could not be read.</para>
/// <para>
/// What is counted is the dimensions <strong>shown</strong> on the reference, which is what
/// is on its sheets. A dimension whose owner could not be read is counted apart.
/// </para>
/// </remarks>
public sealed record ReferenceDimensioning(
        int Shown,
        int ModelOwned,
        int ReferenceDimensions,
        int OwnerUnread)
{
    /// <summary>What the reference carries, or <c>null</c> when the dimensions of any of its views could not be read.</summary>
    public static ReferenceDimensioning? Of(DrawingDocumentModel reference)
    {
        // One unreadable view is enough to withhold every count, since partial counts would
        // understate the dimensions shown.
        if (reference.Views.Any(view => reference.UnreadBecause(
                DdmReadSubjects.Dimensions(view.Name)) is not null))
        {
            return null;
        }

        var shown = reference.Dimensions.Where(DdmShown.Shows).ToList();
        // Ownership is three-valued: true for the model, false otherwise, null when it could not
        // be read.
        var owners = shown.Select(dimension => DimensionOwner.IsTheModel(
                dimension.FullName, dimension.IsReference)).ToList();

        // A dimension whose IsReference is unknown is not counted as a reference dimension.
        return new ReferenceDimensioning(
                Shown: shown.Count,
                ModelOwned: owners.Count(owner => owner ?? false),
                ReferenceDimensions: shown.Count(dimension => dimension.IsReference ?? false),
                OwnerUnread: owners.Count(owner => owner is null));
    }

    /// <summary>Of the dimensions shown on the reference, the share that are reference dimensions.</summary>
    public double ReferenceShare => Shown == 0 ? 0d : (double) ReferenceDimensions / Shown;
}
