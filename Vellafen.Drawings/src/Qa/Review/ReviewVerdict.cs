// ReviewVerdict - the decision for one view, derived in code rather than asked of the model.
//
// revise      - changes were found
// unconfirmed - no changes were found, but some checks could not be completed
// ready       - nothing to report in the scope that was reviewed

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa.Review;

public static partial class ReviewVerdict
{
    /// <summary>
    /// Said on every answer whose scope is contradictions with the part.
    /// </summary>
    public const string ScopeSentence =
        "Reviewed as your released drawing: only contradictions with the part are listed.";

    /// <summary>
    /// One sentence per gap the review can open with. A gap with no entry here is not said.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GapSentences =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["noImage"] = "The sheet picture could not be made, so only its data was reviewed.",
            ["modelUnavailable"] = "The review model did not answer, so only the measured checks ran.",
            ["sheetUnread"] = "The sheet could not be read, so nothing on it was reviewed.",
            ["packIncomplete"] = "Part of the sheet could not be read, so nothing is reported missing from it.",
            ["referenceUnread"] = "The reference could not be read, so nothing is reported missing.",
            ["partNotLoaded"] = "The part could not be read, so nothing on the sheet was compared with it.",
        };

    /// <summary>The questions a run could not answer, in the order they are said.</summary>
    public static IReadOnlyList<string> Gaps(ReviewPack drawing, ReviewRun run)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        ArgumentNullException.ThrowIfNull(run);
        var gaps = new List<string>();
        // The order of these checks is the order the gaps are said in, so moving one changes the
        // answer's wording.
        if (!run.ImageSent)
        {
            gaps.Add("noImage");
        }

        if (!run.ModelAnswered)
        {
            gaps.Add("modelUnavailable");
        }

        if (!drawing.PartLoaded)
        {
            gaps.Add("partNotLoaded");
        }

        // Any incomplete part of the pack opens this gap, however little is missing.
        if (drawing.Incomplete.Count > 0)
        {
            gaps.Add("packIncomplete");
        }

        if (!run.ReferenceRead)
        {
            gaps.Add("referenceUnread");
        }

        return gaps;
    }

    /// <summary>The verdict: changes make it "revise", open gaps without changes "unconfirmed", neither "ready".</summary>
    public static string Of(int changes, IReadOnlyCollection<string> gaps) =>
        changes > 0 ? "revise" : gaps.Count > 0 ? "unconfirmed" : "ready";

    /// <summary>
    /// The reasons the review could not finish, in full sentences: one sentence per gap, and none for one the
    /// basis sentence already says.
    /// </summary>
    public static IEnumerable<string> Reasons(ReviewSheetOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // A gap with no sentence in GapSentences drops out here rather than showing an empty line.
        return outcome.Gaps.Where(gap => !SaidByTheBasis(gap, outcome.Basis))
            .Select(GapSentence).OfType<string>();
    }

    /// <summary>
    /// When the basis already says the references could not be read, the same gap is not said
    /// again.
    /// </summary>
    private static bool SaidByTheBasis(string gap, ReviewBasis? basis) =>
        gap == "referenceUnread" && basis?.Kind == "unavailable";

    /// <summary>The basis of the comparison, as one plain sentence. <see langword="null"/> when there is none.</summary>
    public static string? BasisSentence(ReviewBasis? basis) => basis?.Kind switch
    {
        "reference" => $"Compared with {basis.Reference} from {basis.Standard}.",
        "missingType" => $"{basis.Standard} has no {basis.Type} reference, so this was reviewed on its own.",
        "several" => $"{basis.Standard} has several {basis.Type} references, so this was reviewed on its own.",
        "unknownType" => "The model type could not be read, so this was reviewed on its own.",
        "unavailable" => $"{basis.Standard}'s references could not be read, so this was reviewed on its own.",
        "chatReference" => $"Compared with {basis.Reference}, attached to this chat.",
        _ => null,
    };

    public static IEnumerable<string> Framing(ReviewSheetOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        // The basis sentence comes before the scope sentence; either can be absent.
        var basis = BasisSentence(outcome.Basis);
        if (basis is not null)
        {
            yield return basis;
        }

        // The scope sentence is said only for this one scope value.
        if (outcome.Scope == "partContradictions")
        {
            yield return ScopeSentence;
        }
    }

    /// <summary>
    /// Only "ready" maps to released; "revise" and "unconfirmed" both need review.
    /// </summary>
    public static string StatusOf(string verdict) => verdict == "ready" ? "released" : "needs_review";

    /// <summary>
    /// The sentence that stands alone at the top of the answer. It names the sheet's position when the sheet is
    /// one of several.
    /// </summary>
    public static string Headline(string verdict, int changes, ReviewSheetPosition? sheet)
    {
        // A position is named only when the sheet is one of several; a single sheet reads the same
        // as no position.
        var about = sheet is not null && sheet.OneOfSeveral ? $"Sheet {sheet.Index} of {sheet.Count} " : string.Empty;
        var noun = changes == 1 ? "change" : "changes";
        // Invariant culture keeps the count free of local digit grouping.
        var count = changes.ToString(CultureInfo.InvariantCulture);
        if (about.Length == 0)
        {
            // Any verdict other than "revise" or "ready" reads as not confirmed.
            return verdict switch
            {
                "revise" => $"Needs {count} {noun} before release.",
                "ready" => "Ready.",
                _ => "Not confirmed ready.",
            };
        }

        return verdict switch
        {
            "revise" => $"{about}needs {count} {noun} before release.",
            "ready" => $"{about}is ready.",
            _ => $"{about}is not confirmed ready.",
        };
    }

    /// <summary>The sentence a gap is reported under. <c>null</c> for a gap with no wording.</summary>
    public static string? GapSentence(string gap) => GapSentences.TryGetValue(gap, out var sentence) ? sentence : null;

    public static ReviewAnswer Answer(
        LeashResult leash,
        MeasuredFindings measured,
        ReviewPack drawing,
        IReadOnlyList<string> gaps,
        ReviewBasis? basis,
        string scope)
    {
        ArgumentNullException.ThrowIfNull(leash);
        ArgumentNullException.ThrowIfNull(measured);
        ArgumentNullException.ThrowIfNull(drawing);
        // Measured findings come first, then the model's, so measured items always lead the list.
        var list = measured.Groups.Select(group => Found(group, drawing))
            .Concat(leash.Shown.Select(shown => Said(shown, drawing)))
            .ToList();
        return Answered(
            list,
            gaps,
            basis,
            scope,
            drawing.Position.OneOfSeveral ? drawing.Position : null);
    }

    public static ReviewAnswer NothingListed(
        IReadOnlyList<string> gaps,
        ReviewBasis? basis,
        string scope) => Answered([], gaps, basis, scope, null);

    /// <summary>
    /// The answer of a listed review: its verdict from the number of items and the open gaps, the status that
    /// verdict gives, and each item's revision in the order listed.
    /// </summary>
    private static ReviewAnswer Answered(
        IReadOnlyList<ReviewedItem> items,
        IReadOnlyList<string> gaps,
        ReviewBasis? basis,
        string scope,
        ReviewSheetPosition? sheet)
    {
        var verdict = Of(items.Count, gaps);
        return new ReviewAnswer(
            new ReviewSheetOutcome
            {
                Status = StatusOf(verdict),
                Verdict = verdict,
                Gaps = gaps,
                Basis = basis!,
                Scope = scope,
                Sheet = sheet,
                Revisions = items.Select(item => item.Revision).ToList(),
            },
            items);
    }

    /// <summary>A measured finding, with its own revision and the SolidWorks names the agent acts on.</summary>
    private static ReviewedItem Found(MeasuredGroup group, ReviewPack drawing)
    {
        // Cites that the sheet cannot find are dropped, so this can be empty even when the group
        // cites something.
        var cited = Where(group.Cites, drawing);

        // With nothing cited, the group's own view names where the finding sits.
        if (cited.Count == 0 && group.ViewId is { } inView
            && drawing.Find(inView) is PackView whole)
        {
            // Falls back to the whole view only when no cite resolved and the group names a view
            // the pack knows.
            cited = [whole.Name];
        }

        var revision = new ReviewRevision
        {
            Category = ReviewCategories.Of(group, drawing),
            Text = group.English,
            Where = cited,
            Found = group.Kind.Name,
            Subjects = group.Subjects,
            More = group.More,
            HeightMm = group.HeightMm,
        };
        // Names are taken from the raw cites, not the fallback view, so they may be empty while
        // Where is not.
        return new ReviewedItem(revision, SolidWorksNames(group.Cites, drawing));
    }

    private static ReviewedItem Said(ShownItem shown, ReviewPack drawing) => new(
        new ReviewRevision
        {
            Category = shown.Category,
            Text = shown.Item.Line,
            Where = Where(shown.Item.Cites, drawing),
        },

        // What the notice actually cites, by name - empty when it cites none the sheet names.
        SolidWorksNames(shown.Item.Cites, drawing));

    /// <summary>
    /// The names of the views the cited elements sit in, in order, without repeats.
    /// </summary>
    private static List<string> Where(IEnumerable<string> cites, ReviewPack drawing) => cites
        .Select(drawing.Find)
        .OfType<PackElement>()
        .Select(element => element is PackView view ? view.Name : drawing.ViewNameOf(element))
        .OfType<string>()
        .Distinct(StringComparer.Ordinal)
        .ToList();

    /// <summary>The sheet pack's names for what SolidWorks reports, in order, without repeats.</summary>
    private static List<string> SolidWorksNames(IEnumerable<string> cites, ReviewPack drawing) => cites
        .Select(drawing.Find).OfType<PackElement>().Select(SolidWorksName)
        .OfType<string>().Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The name SolidWorks shows an element by, taken as the pack wrote it. <c>null</c> for a sheet, and for an
    /// element with no name of its own.
    /// </summary>
    private static string? SolidWorksName(PackElement element) => element switch
    {
        PackDimension dimension => dimension.FullName ?? dimension.SourceId,
        PackView view => view.Name,
        PackTitleField field => field.Field,
        PackFeature feature => feature.SourceId,
        PackSymbol symbol => symbol.Printed,
        PackSheet => null,
        _ => element.SourceId.Length > 0 ? element.SourceId : null,
    };
}
