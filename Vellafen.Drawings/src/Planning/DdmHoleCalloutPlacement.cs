using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Planning;

/// <summary>Where the reference puts its hole callouts: each one's view, and its text's offset from
/// the view's centre as a share of the view's outline, the form <see cref="HoleCalloutPlacement"/>
/// is learned and replayed in.</summary>
public static class DdmHoleCalloutPlacement
{
    /// <summary>One placement per hole callout whose view has an outline and whose text has a
    /// position; <c>null</c> when the reference has none.</summary>
    public static IReadOnlyList<HoleCalloutPlacement>? Of(DrawingDocumentModel? reference)
    {
        if (reference is null)
            return null;
        var placements = new List<HoleCalloutPlacement>();
        foreach (var callout in reference.Dimensions.Where(dimension => dimension.IsHoleCallout == true))
        {
            var view = reference.Views.FirstOrDefault(candidate => candidate.Name == callout.View);
            if (view?.OutlineM is not { Length: >= 4 } outline || callout.PositionM is not { Length: >= 2 } at)
                continue;
            double width = outline[2] - outline[0], height = outline[3] - outline[1];
            if (width <= 0 || height <= 0)
                continue;
            placements.Add(new HoleCalloutPlacement(view.Name, view.IsFlatPattern == true,
                [(at[0] - (outline[0] + outline[2]) / 2) / width, (at[1] - (outline[1] + outline[3]) / 2) / height]));
        }
        return placements.Count > 0 ? placements : null;
    }
}
