using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Planning;

/// One sheet the reference is followed onto: the rule's choice carried to that sheet, and
/// whether that sheet draws the exploded assembly.
public sealed record FollowedSheet(DrawingStandardChoice.UseReference Use, LearnedSheetRole Role)
{
    /// True for the sheet the rule itself chose: the one its reference sits on, or, when the
    /// reference names no sheet, the one whose exploded-or-not kind matches the rule's.
    public bool IsTheOneChosen(DrawingStandardChoice.UseReference chosen)
    {
        // A reference tied to a sheet is matched by that sheet's name; only an unplaced reference
        // falls back to comparing the exploded-or-not kind.
        LearnedSheet? sheet = chosen.Reference.Sheet;
        if (sheet is null)
            return RuleScopes.IsExploded(chosen.PartType) == Role.Exploded;
        return sheet.Names(Role.Sheet.Name);
    }
}

/// Which sheets a follower's own extracted reference can place. "This
/// view on 1 Iso, Exploded on 3 Exploded": the reference drew one iso view, the rule left the
/// project a choice between 1 Iso and 3 Exploded, both learned from its own partners, and the
/// request said neither — so the follower's one view lands on both, which is the answer the choice
/// asks for. Only for a standard the request's own tokens cannot narrow: a request that NAMES
/// its sheet, or calls for a view type no learned reference drew, has already been answered,
/// and a follower stays quiet about sheets it has found nothing better for.
public static class ReferenceSheetSplit
{
    /// The sheets the reference would be followed onto — none when the choice has already
    /// been answered by the request, when only one sheet came out of it, or when none of them
    /// is the sheet the rule chose.
    public static IReadOnlyList<FollowedSheet> Of(CompanyDrawingStandard? learned,
                                                  DrawingStandardChoice.UseReference use,
                                                  DrawingRequest? request)
    {
        // The learned standard and request may be null, but the rule's reference is required.
        ArgumentNullException.ThrowIfNull(use);

        // Anything other than an assembly drawing, or a request that says exploded, not exploded,
        // or its own views, has its sheet answered already.
        if (!LeftToTheReference(use.PartType, request))
            return Array.Empty<FollowedSheet>();

        // Two taught patterns on the same sheet would place the view twice; names are compared
        // ordinally, so sheets differing only in case stay separate.
        List<FollowedSheet> sheets =
            LearnedReferences.SheetsTaughtBy(LearnedReferences.PatternsOf(learned, use.Reference.Fingerprint))
                             .DistinctBy(taught => taught.Sheet.Name, StringComparer.Ordinal)
                             .Select(taught => Followed(taught, use)).ToList();

        // Following onto a single sheet adds nothing over the rule's own choice, and a set that
        // leaves out the rule's sheet would drop the answer the rule gave, so both cases return no
        // sheets.
        return sheets.Count > 1 && sheets.Any(sheet => sheet.IsTheOneChosen(use))
                   ? sheets
                   : Array.Empty<FollowedSheet>();
    }

    /// True when the reference drew an assembly, plain or exploded, and the request is silent
    /// about which of the two it wants: it does not ask for an exploded view, does not turn the
    /// exploded view off, and does not pick its own views.
    private static bool LeftToTheReference(string? drawnAs, DrawingRequest? request) =>
        RuleScopes.IsExploded(drawnAs) || string.Equals(drawnAs, "assembly", StringComparison.Ordinal)
            ? !DrawingRequestOverlay.AsksForExplodedView(request)
              && request?.Assembly?.Exploded is not false
              && request?.WithOnlyTheViewsTheUserSaid().ChoosesViews != true
            : false;

    /// What one taught sheet makes of the rule's reference: the same partner and the same why,
    /// carried to the other sheet, judged by where the sheet is rather than by what anything is
    /// called.
    private static FollowedSheet Followed(LearnedSheetType taught, DrawingStandardChoice.UseReference use)
    {
        // The part type is rebuilt from the taught sheet, not copied from the rule, so each
        // followed sheet gets "assembly/exploded" or "assembly" to match what that sheet draws.
        bool exploded = RuleScopes.IsExploded(taught.PartType);
        return new(new DrawingStandardChoice.UseReference(use.Reference.OnSheet(taught.Sheet),
                                                          exploded ? "assembly/exploded" : "assembly",
                                                          use.Because),
                   new LearnedSheetRole(taught.Sheet, exploded));
    }
}
