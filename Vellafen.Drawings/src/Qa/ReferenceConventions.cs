using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Qa.Review;
using static Vellafen.Drawings.Contracts.DrawingViewKinds;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Reads the conventions a model follows off the model itself. A company convention is one the
/// model keeps everywhere it applies, so the references a model was drawn from say what it costs
/// to leave out — and every place one is absent names what that will not produce. Deriving it here
/// rather than saying it once by hand is what keeps those sentences on the same standard as every
/// other. Redrawing turns the same thing up the other way: a finding that cannot pass without
/// rebuilding a view says how far that finding sits past that view's own row, so the rebuild is
/// dimensioning nearer to where it has to land rather than a licence to give a driving dimension a
/// line of its own.
/// </summary>
public static class ReferenceConventions
{
    /// <summary>
    /// Redrawing accepts a rebuild that cannot be taken any other way. A warning on a dimension is
    /// the one of those: its text is the displayed measure, and the validator reads the rewritten
    /// text back rather than the value behind it. Holding what was placed to the standard of a
    /// fabrication check holds it to a tolerance that never crosses a dimension line, and asks for
    /// as many conventions as the drawing has dimensions because every one is reworded at once.
    /// What is arguable is the placement the pass made on its own; the value it had to leave alone.
    /// </summary>
    private static readonly CheckOptions AtTheReferencesOwnText = new() { UnreadBorderAtTheStockMargin = true };

    /// <summary>
    /// Everything a drawing is at pains to have, or pains not to have, read off the model it was
    /// produced from. The same reference that other work starts from before it is allowed on the
    /// board. This is what a model is measured against now — objects it carries, objects and text
    /// it keeps away from the body, short code it owes its tooling, measured placement and paper
    /// area it owes itself — and what a drawing of one is held to. The reference's own detail no
    /// longer stands as an exception by contract: a reference that cannot pass the fabrication
    /// standard says how far it fails and what its residuals are owed to, through the findings its
    /// own rules are told to keep. What has passed shows nothing here — believing it is noted as
    /// the normative exception, and the reference layout is absent until it arrives.
    /// </summary>
    /// <remarks>
    /// No program supplies the program side, and none can: what is checked is what the model happens
    /// to live with, not what a program ever touched. The bound digit exception and the held table
    /// latch are absent from that side, and so is the revision-block match, which is the reference's
    /// own rule against authored feature context.
    /// </remarks>
    public static List<ReferenceConvention> Of(DrawingDocumentModel reference)
        => Of(reference, CheckOptions.Default);

    /// <summary>
    /// The conventions whose failing model a redraw can have fixed without restating what the model
    /// owes: the conventions every drawing of the model must stand on, minus the one a pass is
    /// permitted to stop short of. A rework is asked to provide what the model keeps but leaves off
    /// its drawings; asking a rework to stop short of a guaranteed bound asks it for something
    /// unachievable and masks nothing, because the check would hold the same dimension no matter who
    /// rewrote it.
    /// </summary>
    public static List<ReferenceConvention> ToRedraw(DrawingDocumentModel reference)
        => Of(reference, AtTheReferencesOwnText);

    /// <summary>
    /// This is the single path for both public entry points. Only the CheckOptions differ.
    /// </summary>
    private static List<ReferenceConvention> Of(DrawingDocumentModel reference, CheckOptions options)
    {
        // This throws before the checker runs, so a null reference never reaches DdmChecker.
        ArgumentNullException.ThrowIfNull(reference);

        // Only findings with a Fail status become conventions; warnings and passes from the same
        // check leave no trace here. The options decide what fails, which is the only difference
        // between Of and ToRedraw.
        var failing = DdmChecker.Check(reference, options).Findings.Where(finding => finding.Status == GateStatus.Fail).ToList();

        // The order matters. Distinct keeps the first of equal entries, so a convention that
        // Measured, LeftOut and Constructs all produce appears once, at the position where
        // Measured would put it. Equality is whatever ReferenceConvention defines.
        return Measured(reference, failing)
            .Concat(LeftOut(reference))
            .Concat(Constructs(reference, failing))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Third mode: the failing finding is past the row its own view was drawn on, as measured off
    /// the model rather than asserted in the fixture. Dimensioning is asked first because it is the
    /// variant that adds a row of text; the two others put a title block or a folded figure where
    /// the finding says the view's row has run out.
    /// </summary>
    private static IEnumerable<ReferenceConvention> Measured(
        DrawingDocumentModel reference,
        IReadOnlyList<GateFinding> failing)
    {
        // This is built once per reference and keyed by view name. Placed looks views up in it by
        // that name, so a view missing from it has nothing to measure against.
        var floats = DimensionFloats.FarthestPastItsRowByView(reference);

        // A rule is found by prefixing the finding code with "gate.", so code "x" looks up
        // "gate.x". A finding with no rule, or a rule with no action, contributes nothing. Placed
        // can return null, and OfType drops those nulls.
        return (from finding in failing
                let action = DrawingRevisionCatalog.RuleFor("gate." + finding.Code)?.Action
                where action is not null
                select Placed(reference, action, finding.View, floats)).OfType<ReferenceConvention>();
    }

    /// <summary>
    /// A constructed view does not start over a paper it is over: it is over one the model already
    /// has, and the families name the document that says how all of them place. Drafting-addressed
    /// constructs are one step deeper, to the sheet that owes them their detail. What the company
    /// standard does not answer — a multi-format sheet set, an IPID header, a gating-marks clause,
    /// the title-board preferences, machining symbols — the same rule names nothing for rather than
    /// inventing a home for it, and one the detailed overlay has already answered never surfaces
    /// here either.
    /// </summary>
    private static IEnumerable<ReferenceConvention> Constructs(
        DrawingDocumentModel reference,
        IReadOnlyList<GateFinding> failing)
    {
        // Every failing finding yields a construct, including those Measured already placed. One
        // finding can therefore give two different conventions, and Distinct does not merge them.
        foreach (var finding in failing)
            yield return ReferenceConvention.Construct(ConstructFamilies.Of(finding, reference), finding.View);

        // The pack is built from the same reference, so its title fields and thread notes describe
        // the model being checked, not a redraw.
        var pack = ReviewPack.OfReference(reference);

        // Material is the one field of the title block every model is measured to carry whether or
        // not it could: blank on the reference it was already the one convention the title block had
        // to follow.
        if (pack.All<PackTitleField>().Any(cell => TitleBlockCells.IsMaterial(cell.Field) && !cell.PrintsText))
            yield return ReferenceConvention.Construct(ConstructFamilies.MaterialCellEmpty, null);

        // The sentence restates the callout's own profile and count, so the reference view is also
        // the only place it is read whole.
        foreach (var (note, _) in MeasuredFindings.ThreadNotesRestatingACallout(pack))
            yield return ReferenceConvention.Construct(
                "thread.note_repeats_callout",
                pack.ViewNameOf(note));
    }

    /// <summary>
    /// A null result means the finding names no placement, and the caller discards it.
    /// </summary>
    private static ReferenceConvention? Placed(
        DrawingDocumentModel reference,
        string action,
        string? viewName,
        IReadOnlyDictionary<string, double> floats)
    {
        // A finding that names no view belongs to the sheet as a whole, whatever its action.
        if (viewName is null)
            return ReferenceConvention.OnTheSheet(action);

        if (action == "dimensionNearView")
            // The measured remainder is the finding's whole claim in the axis it is about, so the
            // dimension that has to be added cannot stop short of it: a driving dimension is a row
            // of its own whatever the float measured below it tried to say, and the float in another
            // axis would move with it rather than be met. A view whose float is not on the sheet —
            // its measure bound to text is the common case — has nothing here to measure against
            // and names nothing.
            return floats.TryGetValue(viewName, out var remainder)
                ? ReferenceConvention.FloatingInView(viewName, remainder)
                : null;

        // A paper edge never moves for a reference it cannot comply with: the view steps toward the
        // measured centre of the free area, and the step is named only when there is one to take.
        if (action == "viewInsideSheet")
        {
            // View names are matched ordinally and case-sensitively. If two views share a name,
            // the first one wins. If no view matches, or the view has no paper area, nothing is
            // named.
            var viewModel = reference.Views.FirstOrDefault(view => string.Equals(view.Name, viewName, StringComparison.Ordinal));
            var paper = viewModel is not null ? ViewsOnPaper.Of(reference, viewModel) : null;
            return paper is not null ? ReferenceConvention.OffThePaper(viewName, paper) : null;
        }

        // Any action other than the two handled above is tied to its view with no measurement.
        return ReferenceConvention.InView(action, viewName);
    }

    /// <summary>
    /// A model left to what the program would put still owes the drawing objects the standard
    /// requires whether or not anything asked: a section on a model whose views are all over it is
    /// what makes its flat half readable, and a kind of view this revision can construct prints no
    /// re-entrant trace as its outline, so a re-entrant support has none until one is taken. What
    /// such a family would put — a trace of the outline, the bend behind it and the true length
    /// dimension — is drawn off the model's own faces rather than read off a rule registration the
    /// check never asks for.
    /// </summary>
    private static IEnumerable<ReferenceConvention> LeftOut(DrawingDocumentModel reference)
    {
        // One section view anywhere on the drawing satisfies this for the whole drawing.
        if (!reference.Views.Any(view => IsSection(view.Type)))
            yield return ReferenceConvention.Absent("addSection");

        // IsFlatPattern is nullable. A null counts as not a flat pattern, so a model whose views
        // all leave it unset still owes one.
        if (!reference.Views.Any(view => view.IsFlatPattern == true))
            yield return ReferenceConvention.Absent("addFlatPattern");

        // Tables are matched by the exact SolidWorks annotation type name, compared ordinally. A
        // differently cased or renamed type counts as absent.
        if (!Carries(reference, "swTableAnnotation_BillOfMaterials"))
            yield return ReferenceConvention.Absent("addBom");

        if (!Carries(reference, "swTableAnnotation_RevisionBlock"))
            yield return ReferenceConvention.Absent("recordRevision");

        // The hole text is the thing itself, so a model that prints none still owes the callouts.
        if (!reference.Dimensions.Concat(reference.SheetOwnedDimensions).Any(dimension => dimension.IsHoleCallout == true))
            yield return ReferenceConvention.Absent("callOutHoles");

        // A view with no dimension of its own leaves a visible part unanchored.
        foreach (var view in reference.Views.Where(view => view.DimensionCount == 0))
            yield return ReferenceConvention.InView("dimensionEveryView", view.Name);
    }

    /// <summary>
    /// This is true if any table has the type, so duplicate tables count the same as one.
    /// </summary>
    private static bool Carries(DrawingDocumentModel reference, string tableType)
        => reference.Tables.Any(table => string.Equals(table.Type, tableType, StringComparison.Ordinal));
}
