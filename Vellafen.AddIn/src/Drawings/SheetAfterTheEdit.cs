using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What a refine edit left on the sheet: the issues it introduced, whether a review is advised before
/// release, and the sheet it switched to, if it switched.
/// </summary>
internal sealed record SheetAfterTheEdit(IReadOnlyList<LayoutIssue> Introduced, bool ReviewAdvised, string? SwitchedTo)
{
    public static SheetAfterTheEdit Of(DrawingRefineAgent.RefineOutcome outcome)
    {
        var finalSheet = outcome.FinalSnapshot?.Sheet.Name;

        // After a sheet switch the issues cannot be set against the first sheet, so none are
        // counted as introduced and every remaining issue decides the review.
        if (DrawingRefineAgent.SheetChanged(outcome.InitialSheet, finalSheet))
        {
            return new SheetAfterTheEdit(
                Array.Empty<LayoutIssue>(),
                outcome.RemainingIssues.Any(DrawingLayoutScore.IsReleaseBlocking),
                finalSheet);
        }

        // With no tidy scope recorded, one is built from the initial issues so that only issues
        // new since then count as introduced.
        var introduced = (outcome.Tidy ?? RefineTidyScope.For(true, outcome.InitialIssues)).Tidyable(outcome.RemainingIssues);

        // Introduced issues are left out of the review check because they are already reported
        // separately.
        return new SheetAfterTheEdit(
            introduced,
            outcome.RemainingIssues.Except(introduced).Any(DrawingLayoutScore.IsReleaseBlocking),
            null);
    }

    public string? ReviewLine()
    {
        if (!ReviewAdvised)
            return null;

        // A sheet that was switched to is named so the designer knows which sheet to check.
        if (SwitchedTo is not null)
            return "Ask for a review to check " + SheetWords.Sheet(SwitchedTo) + " before release.";

        return "Ask for a review to check the drawing before release.";
    }
}
