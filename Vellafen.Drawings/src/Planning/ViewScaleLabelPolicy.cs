using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.swconst;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Which view kinds get a view scale label, and with which wording. The rule is kept in isolation
/// so it is testable without SolidWorks.
/// </summary>
/// <remarks>
///   With a reference sheet, the kinds and wording are read from the notes that the reference's views
///   own. A view drawn at its sheet's scale gives no label. A view whose own note already links the
///   view scale gives no label either. Without a reference, a drawing made to the defaults labels
///   every kind, with no wording of its own.
/// </remarks>
public static class ViewScaleLabelPolicy {
    /// <summary>
    /// The labels to plan for this document, or null when no view scale label arises.
    /// <paramref name="drawnToTheDefaults"/> says whether the model was drawn to the defaults. Without
    /// a reference, null for a drawing not made to the defaults and for balloons alone.
    /// </summary>
    public static ViewScaleLabelPlan For(ReferenceSheet reference, bool drawnToTheDefaults, bool balloonsOnly) {
        if (reference is not null) {
            var referenceDocument = reference.Recorded;
            var labelled = referenceDocument is null ? null : LabelledKindsOf(referenceDocument);
            // An empty list counts as no label at all, so the caller never gets a plan with
            // nothing in it.
            return labelled is null || labelled.Count == 0 ? null : new ViewScaleLabelPlan(labelled);
        }
        // Balloons alone never get view scale labels, even when drawn to the defaults.
        if (!drawnToTheDefaults || balloonsOnly) return null;
        // A null wording leaves each kind to its default text.
        return new ViewScaleLabelPlan([.. ViewLabelKinds.All.Select(static kind => new LabelledViewKind(kind, null))]);
    }

    // Every kind the reference labelled with a view scale, each with the first wording recorded for
    // it. The sheet's own view is skipped.
    private static List<LabelledViewKind> LabelledKindsOf(DrawingDocumentModel reference) {
        var printed = reference.Views.Where(static view => view.TypeRaw != (int)swDrawingViewTypes_e.swDrawingSheet)
            .Select(view => (Kind: ViewLabelKinds.Of(view.TypeRaw), Word: LabelOf(reference, view)))
            .Where(labelled => labelled.Word is not null);
        // Grouping keeps one entry per kind, with the wording of the first view met, so later
        // views of the same kind never change it.
        return [.. printed.GroupBy(labelled => labelled.Kind)
            .Select(kind => new LabelledViewKind(kind.Key, kind.First().Word))];
    }

    // The reference's wording for a view drawn at a scale other than its sheet's and with a recorded
    // outline. None when one of the view's own notes already links the view scale. Otherwise it is the
    // first of its own notes that reads as a label at the scale the view drew.
    private static ViewScaleWording LabelOf(DrawingDocumentModel reference, DdmView view) {
        // A scale, a sheet scale and an outline of at least four values are all needed; a view at
        // its sheet's scale needs no label, so it gives no wording.
        if (view.ScaleDecimal is not { } drawnAt || SheetScaleOf(reference, view) is not { } sheetScale ||
            SheetGeometry.SameScale(drawnAt, sheetScale) || view.OutlineM is not { Length: >= 4 } outline)
            return null;
        var owned = reference.Notes.Where(note => DdmNotes.IsOwnedByAView(note)
            && note.OwnerView == view.Name && note.Sheet == view.Sheet).ToList();
        // One owned note already printing the view scale is enough to drop the label, even when
        // another owned note reads as one.
        if (owned.Any(note => DdmNotes.PrintsAViewScale(note.LinkedText))) return null;
        return owned.Select(note => ViewScaleWording.OfALabel(note.Text, drawnAt, IsAbove(note, outline)))
            .FirstOrDefault(wording => wording is not null);
    }

    private static double? SheetScaleOf(DrawingDocumentModel reference, DdmView view) {
        // A view whose sheet is not recorded has no sheet scale, so it gets no label.
        var sheet = reference.Sheets.FirstOrDefault(sheet => sheet.Id == view.Sheet);
        return sheet is null ? null : SheetGeometry.Ratio(sheet.ScaleNumerator, sheet.ScaleDenominator);
    }

    // Whether a note sits above its own view. The note's centre, or its position when it has no extent,
    // is compared with the centre of the view's outline. A note without a recorded position counts as
    // not above.
    private static bool IsAbove(DdmNote note, double[] outline) {
        // An extent of four or more values is taken as a rectangle and its centre used; two or
        // three values are read as a point, so index 1 is its Y.
        var extent = note.ExtentM ?? note.PositionM;
        return extent is { Length: >= 2 } && (extent.Length >= 4 ? RectGeometry.CentreY(extent) : extent[1])
            > RectGeometry.CentreY(outline);
    }
}
