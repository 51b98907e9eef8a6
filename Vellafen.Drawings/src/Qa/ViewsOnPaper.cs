using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// What each view in a drawing occupies on its sheet, gathered from the two
/// records that know it: the Drawing Document Model and SolidWorks' layout
/// snapshot.
/// </summary>
/// <remarks>
/// The model is read first and keeps the views it places; the snapshot adds
/// the views the model has no placement for. A snapshot without a readable
/// sheet size contributes nothing, so no outline is measured against an
/// invented page.
/// </remarks>
public sealed class ViewsOnPaper
{
    /// <summary>
    /// Keys compare without regard to case, so view names differing only in case collapse to one
    /// entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ViewOnPaper> _byName;
    /// <summary>
    /// Holds one distance per view name; it stays empty when no drawing model was given.
    /// </summary>
    private readonly IReadOnlyDictionary<string, double> _floatsPastRow;

    private ViewsOnPaper(
        IReadOnlyDictionary<string, ViewOnPaper> byName,
        IReadOnlyDictionary<string, double> floatsPastRow)
    {
        _byName = byName;
        _floatsPastRow = floatsPastRow;
    }

    /// <summary>
    /// Gathers the paper occupancy of every view either record knows about.
    /// </summary>
    /// <param name="drawn">
    /// The pipeline's model of the finalized drawing, or <c>null</c> for a
    /// caller that has SolidWorks coordinates and nothing of the model's.
    /// Without the model no dimension distances are measured.
    /// </param>
    /// <param name="snapshot">SolidWorks' layout readback, or <c>null</c>.</param>
    public static ViewsOnPaper Of(DrawingDocumentModel? drawn, DrawingLayoutSnapshot? snapshot)
    {
        // The first record to add a name keeps it, because both loops use TryAdd, so a later
        // duplicate is ignored.
        var byName = new Dictionary<string, ViewOnPaper>(StringComparer.OrdinalIgnoreCase);

        if (drawn is not null)
        {
            // The model is read before the snapshot so that its placement wins for any view both
            // records name.
            foreach (var view in drawn.Views)
            {
                // A view with an empty name could never be looked up, so it is skipped rather than
                // stored.
                if (view.Name.Length == 0)
                    continue;
                var measured = Of(drawn, view);
                if (measured is not null)
                    byName.TryAdd(view.Name, measured);
            }
        }

        // The snapshot's outlines are normalised to the sheet, so they are
        // only usable when the sheet's size was read back.
        if (snapshot is not null && snapshot.Sheet is { WidthMetres: > 0, HeightMetres: > 0 } sheet)
        {
            foreach (var view in snapshot.Views)
            {
                // Null views, unnamed views and outlines with fewer than four numbers are skipped,
                // because Scaled indexes elements 0 to 3.
                if (view is null || view.Name is not { Length: > 0 }
                    || view.Outline is not { Length: >= 4 })
                    continue;
                // A view the model already placed is not replaced by the snapshot's outline.
                if (Scaled(view.Outline, sheet) is { } measured)
                    byName.TryAdd(view.Name, measured);
            }
        }

        // With no model there are no dimension rows to measure, so every lookup through
        // FloatsPastRow returns null.
        var floatsPastRow = drawn is null
            ? Unmeasured
            : Gates.DimensionFloats.FarthestPastItsRowByView(drawn);

        return new(byName, floatsPastRow);
    }

    /// <summary>
    /// Where one model view was placed on its sheet, or <c>null</c> where the
    /// drawing model has no coordinates for it.
    /// </summary>
    public static ViewOnPaper? Of(DrawingDocumentModel ddm, DdmView view)
    {
        // Unlike the gathering overload, this one demands both arguments, because it is also
        // reachable on its own.
        ArgumentNullException.ThrowIfNull(ddm);
        ArgumentNullException.ThrowIfNull(view);

        // Without an outline or geometry of its own the view has nothing to
        // be measured on, and ViewOnPaper.Of is handed no outline.
        var enclosing = ddm.Sheets.FirstOrDefault(
            candidate => string.Equals(candidate.Id, view.Sheet, StringComparison.Ordinal));
        // The model's own outline is preferred; the geometry box, ordered as min X, min Y, max X,
        // max Y, is used only when that outline is absent.
        var drawn = view.OutlineM
            ?? (ViewGeometry.GeometryBox(view) is { } box
                ? new[] { box.MinX, box.MinY, box.MaxX, box.MaxY }
                : null);

        // If the view's sheet id matches no sheet, the size passed on is null; the match on id is
        // case-sensitive.
        return ViewOnPaper.Of(drawn, enclosing?.WidthM, enclosing?.HeightM);
    }

    /// <summary>
    /// The named view's paper occupancy, or <c>null</c> when neither record
    /// placed it.
    /// </summary>
    public ViewOnPaper? Find(string view) =>
        _byName.TryGetValue(view, out var occupancy) ? occupancy : null;

    /// <summary>
    /// How far the view's dimensions run past their row, or <c>null</c> when
    /// nothing was measured for the view.
    /// </summary>
    public double? FloatsPastRow(string view) =>
        _floatsPastRow.TryGetValue(view, out var float_) ? float_ : null;

    /// <summary>
    /// One of the snapshot's outlines in paper metres: the outline comes
    /// normalised to the sheet and is scaled by the sheet's width and height.
    /// </summary>
    private static ViewOnPaper? Scaled(double[] normalized, SheetLayoutInfo sheet) =>
        ViewOnPaper.Of(
            new[]
            {
                normalized[0] * sheet.WidthMetres,
                normalized[1] * sheet.HeightMetres,
                normalized[2] * sheet.WidthMetres,
                normalized[3] * sheet.HeightMetres,
            },
            sheet.WidthMetres,
            sheet.HeightMetres);

    /// <summary>
    /// One shared empty map, used only for reads, avoids a fresh allocation for each call made
    /// without a model.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> Unmeasured = new Dictionary<string, double>();
}
