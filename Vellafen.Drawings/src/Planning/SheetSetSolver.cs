using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>The sheets one drawing is drawn on, and the scale they share.</summary>
/// <param name="Sheets">The sheets in page order, each with the views it holds placed.</param>
/// <param name="Reason">Why the drawing is drawn as it is, or <c>null</c> when the plain fit needs no word.</param>
public sealed record SheetAssignment(
    IReadOnlyList<DrawingSheetPlan> Sheets,
    string Reason);

/// <summary>
/// Picks the scale a catalogued part's views are drawn at on one sheet of the declared size.
/// </summary>
/// <remarks>
/// The preferred scale is tried first, with every dimension lane reserved; failing that the
/// standard's ladder is walked downward, reserving lanes where the sheet allows and running
/// them tight where it does not, down to the standard's smallest scale.
/// </remarks>
public static class SheetSetSolver
{
    /// <summary>
    /// The largest scale this solver will draw a view at when no ceiling is given — one to one.
    /// </summary>
    public const double MaximumLegibilityScale = 1.0;

    /// <summary>Solves the catalogued part's views onto the declared sheet.</summary>
    /// <param name="views">The views the part declares, in declaration order, each with its own need.</param>
    /// <param name="boundingBoxMm">The catalogued part's true dimensions — width, depth, height — in millimetres.</param>
    /// <param name="sheetSize">The declared sheet size — <c>A4</c>, <c>A3</c>, <c>A2</c> or <c>A1</c>.</param>
    /// <param name="scale">The declared drawing scale.</param>
    /// <param name="reservesAnnotationLane">Whether every view must reserve a dimension lane on every side.</param>
    /// <param name="draftingStandard">The drafting standard, to pick its scale ladder.</param>
    /// <param name="projection">The projection convention the flat views are drawn in.</param>
    /// <param name="keepOuts">The title block's and the working area's reserved page space.</param>
    /// <param name="legibleScaleFloor">
    /// The smallest scale at which the part's features stay legible, or <c>null</c> when there is none.
    /// </param>
    /// <param name="honourScale">
    /// Whether the caller pinned <paramref name="scale"/> and asked for exactly it: the views are
    /// held at that scale even when they do not fit the sheet with their lanes.
    /// </param>
    /// <param name="standardFidelityFloor">
    /// The smallest scale the reference drawings allow the walk down the ladder to reach,
    /// or <c>null</c> when the walk is not bounded.
    /// </param>
    /// <param name="scaleCeiling">
    /// The largest scale this drawing may be drawn at; one to one when absent. Ignored when
    /// <paramref name="honourScale"/> is set.
    /// </param>
    /// <param name="arrangement">
    /// The drawing's own answer to where its views sit and which way they face, or
    /// <c>null</c> for the standard's.
    /// </param>
    public static SheetAssignment Solve(
        IReadOnlyList<DrawingViewSpec> views,
        double[] boundingBoxMm,
        string sheetSize,
        double scale,
        bool reservesAnnotationLane,
        string draftingStandard,
        string projection,
        IReadOnlyList<KeepOutZone> keepOuts,
        double? legibleScaleFloor = null,
        bool honourScale = false,
        double? standardFidelityFloor = null,
        double? scaleCeiling = null,
        DefaultViewArrangement arrangement = null)
    {
        // The ladder is read once here and shared by every step below, including Assign's walk
        // down it.
        double[] ladder = StandardScaleLadder.ForStandard(draftingStandard);
        // When the scale is pinned, the sheet records that scale as its maximum; otherwise the
        // given ceiling or one to one.
        double cap = honourScale ? scale : (scaleCeiling ?? MaximumLegibilityScale);

        // With one view or none, or no usable box, there is nothing to arrange, so the declared
        // scale is seated directly.
        if (views is null || views.Count <= 1 || boundingBoxMm is null || boundingBoxMm.Length < 2)
        {
            return Assign(scale, Seat(scale, reservesAnnotationLane),
                reason: null, minimumScale: standardFidelityFloor);
        }

        // A part whose smallest called-out feature the declared scale would draw below the
        // legibility floor is drawn up the ladder instead.
        double floor = legibleScaleFloor ?? 0.0;
        // Example: a floor of 0.6 with a declared 0.5 lifts the preferred scale to the smallest
        // ladder rung at or above 0.6.
        double preferred = floor > 0 && scale < floor
            ? NearestStandardAtOrAbove(floor, draftingStandard)
            : scale;

        // The ceiling caps the rung the floor may lift the drawing to.
        if (scaleCeiling is { } bound && preferred > bound)
        {
            // A ceiling below the declared scale can drop preferred under it here; the step after
            // the pinned branch lifts it back.
            preferred = bound;
        }

        // Every attempt shares the views, box, sheet, projection, keep-outs and arrangement; only
        // the scale and the lane choice vary.
        ViewLayoutSolver.Outcome Seat(double candidate, bool lanes)
            => ViewLayoutSolver.Solve(views, boundingBoxMm, candidate, sheetSize, projection, keepOuts, lanes, arrangement);
        ViewLayoutSolver.Outcome? SeatedAt(double candidate)
        {
            // Lanes are reserved here only when the caller asked for them.
            ViewLayoutSolver.Outcome seated = Seat(candidate, reservesAnnotationLane);
            return seated.Fits ? seated : null;
        }
        ViewLayoutSolver.Outcome? TightlySeatedAt(double candidate)
        {
            // A tight seat never reserves lanes, whatever the caller asked.
            ViewLayoutSolver.Outcome seated = Seat(candidate, false);
            return seated.Fits ? seated : null;
        }
        // The last resort returns the non-fitting outcome with lanes as asked, so a result always
        // exists.
        ViewLayoutSolver.Outcome BestSeatAt(double candidate)
            => SeatedAt(candidate) ?? TightlySeatedAt(candidate) ?? Seat(candidate, reservesAnnotationLane);

        // A pinned scale is never walked down for fit, only for collisions inside Assign.
        if (honourScale)
        {
            // The reason stays null only when the pinned scale fits with its lanes.
            ViewLayoutSolver.Outcome? pinned = SeatedAt(scale);
            return Assign(scale, pinned ?? TightlySeatedAt(scale) ?? Seat(scale, reservesAnnotationLane),
                pinned is not null ? null :
                $"{views.Count} view(s) do not fit one {sheetSize} sheet at {ViewFitRepair.FormatScale(scale)}, and that scale was asked for, so the sheet holds them " +
                "all at it",
                standardFidelityFloor);
        }

        // The floor may lift the preferred scale, but the ceiling never takes it below the declared one.
        preferred = preferred > scale ? preferred : scale;

        // A fit at the preferred scale is explained only when the legibility floor lifted it above
        // the declared scale.
        if (SeatedAt(preferred) is { } fitted)
        {
            return Assign(preferred, fitted,
                preferred > scale
                    ? $"the fitted {ViewFitRepair.FormatScale(scale)} would render this part's smallest called-out " +
                      $"feature below 3 mm on the sheet, so the drawing holds " +
                      $"{ViewFitRepair.FormatScale(preferred)} instead"
                    : null,
                standardFidelityFloor);
        }

        // At the ceiling there is no larger rung to give the lanes room, so they run tight instead.
        if (scaleCeiling is { } ceiling && preferred >= ceiling && TightlySeatedAt(preferred) is { } tight)
        {
            // This branch is reached only when a ceiling was given and the preferred scale already
            // sits at or above it.
            return Assign(preferred, tight,
                reason: $"{views.Count} view(s) fit one {sheetSize} sheet at {ViewFitRepair.FormatScale(preferred)}, the " +
                        "scale the reference drawings are drawn at, though not with a full dimension lane reserved on every side; the sheet holds that scale and the lanes run tight",
                standardFidelityFloor);
        }

        // The rungs below the preferred scale, down to the reference drawings' floor.
        double fidelityFloor = standardFidelityFloor ?? 0.0;
        // Only the first candidate is used; the loop returns at once, and the lazy Candidates
        // stops seating further rungs.
        foreach ((double rung, ViewLayoutSolver.Outcome seatedAtRung) in Candidates(ladder.Where(r => r < preferred && r >= fidelityFloor).ToList()))
        {
            return Assign(rung, seatedAtRung,
                $"{views.Count} view(s) do not fit one {sheetSize} sheet at {ViewFitRepair.FormatScale(preferred)}, so the whole " +
                $"set is drawn at {ViewFitRepair.FormatScale(rung)} on one sheet",
                standardFidelityFloor);
        }

        // A fidelity floor above the preferred scale is skipped, since the drawing would otherwise
        // grow.
        if (standardFidelityFloor is { } fidelity && fidelity <= preferred && TightlySeatedAt(fidelity) is { } atFloor)
        {
            return Assign(fidelity, atFloor,
                $"{views.Count} view(s) crowd one {sheetSize} sheet at {ViewFitRepair.FormatScale(fidelity)}, one step " +
                "below the scale the standard's drawings are drawn at; the sheet holds them at it rather than shrinking further, because a drawing too small to read is further from the standard than one drawn tight",
                standardFidelityFloor);
        }

        // Below the floor, the largest rung the views fit at is taken.
        double smallestTried = Math.Min(preferred, standardFidelityFloor ?? preferred);
        // Rungs are walked in ladder order, so the ladder is assumed to run from largest to
        // smallest for the first fit to be the largest.
        foreach (double rung in ladder.Where(r => r < smallestTried))
        {
            // Unlike the rungs above, tight seats are allowed here even when a fidelity floor was
            // given.
            ViewLayoutSolver.Outcome? found = SeatedAt(rung) ?? TightlySeatedAt(rung);
            if (found is { } seatedBelow)
            {
                // The sheet's minimum becomes one rung below the chosen one, so Assign may still
                // step down once more.
                return Assign(rung, seatedBelow,
                    $"{views.Count} view(s) do not fit one {sheetSize} sheet even at {ViewFitRepair.FormatScale(smallestTried)}, " +
                    $"so the whole set is drawn at {ViewFitRepair.FormatScale(rung)}, the largest scale they fit at; " +
                    "a feature below 3 mm on paper needs a detail view or a larger sheet",
                    StandardScaleLadder.OneRungBelow(ladder, rung));
            }
        }

        // No rung fits: the sheet holds the views at the standard's smallest scale.
        double smallestScale = ladder.Min();
        // Reaching here means nothing fitted, so Assign's walk may still move below the smallest
        // rung if the ladder allows.
        return Assign(smallestScale, BestSeatAt(smallestScale),
            $"{views.Count} view(s) crowd one {sheetSize} sheet even at {ViewFitRepair.FormatScale(smallestScale)}, the " +
            "smallest scale this standard names; the sheet holds them all, and a feature below " +
            "3 mm on paper needs a detail view or a larger sheet",
            smallestScale);

        // The rungs that seat the views, in ladder order: with the standard's arrangement each rung
        // is tried with lanes and then tight; with the drawing's own arrangement every rung with
        // lanes comes before any tight one. Tight seats are only tried when no fidelity floor binds.
        IEnumerable<(double Rung, ViewLayoutSolver.Outcome Seated)> Candidates(IReadOnlyList<double> rungs)
        {
            // With a fidelity floor, every rung above it must fit with its lanes; tight seats are
            // left to the floor step that follows.
            bool tightAllowed = standardFidelityFloor is null;
            if (arrangement is null)
            {
                // Standard arrangement: for each rung, lanes first, then tight if allowed, before
                // the next rung.
                foreach (double rung in rungs)
                {
                    ViewLayoutSolver.Outcome? found = SeatedAt(rung) ?? (tightAllowed ? TightlySeatedAt(rung) : null);
                    if (found is { } seated)
                    {
                        yield return (rung, seated);
                    }
                }

                // The drawing's own arrangement is handled below and must not run for the standard
                // arrangement.
                yield break;
            }

            foreach (double rung in rungs)
            {
                // Every rung is tried with lanes before any rung runs tight, so the largest lane
                // fit wins over a larger tight one.
                if (SeatedAt(rung) is { } seated)
                {
                    yield return (rung, seated);
                }
            }

            // With a fidelity floor, tight seats above it are not offered.
            if (!tightAllowed)
            {
                yield break;
            }

            foreach (double rung in rungs)
            {
                if (TightlySeatedAt(rung) is { } seated)
                {
                    yield return (rung, seated);
                }
            }
        }

        // One assignment shape, wherever a pick happens: a set whose views still overlap one
        // another, or overrun the sheet where the scale was not pinned, walks down the ladder
        // one rung at a time, never below the lowest rung allowed.
        SheetAssignment Assign(double at, ViewLayoutSolver.Outcome seated, string reason, double? minimumScale)
        {
            // A minimum above the chosen scale would block any walk, so it is replaced by the rung
            // just below; a null minimum stays null.
            double? floorScale = minimumScale > at ? StandardScaleLadder.OneRungBelow(ladder, at) : minimumScale;
            // With no minimum, the walk may go one rung below the smaller of the chosen and
            // declared scales.
            double lowest = floorScale ?? StandardScaleLadder.OneRungBelow(ladder, Math.Min(at, scale));
            double chosen = at;
            bool overlapped = false;
            // Collisions force a step down even at a pinned scale; an overrun forces one only when
            // the scale is not pinned.
            while (seated.LearnedLayoutCollides || !(honourScale || seated.Fits))
            {
                // A non-positive result means no rung remains above the lowest allowed, and the
                // last seat is kept as it stands.
                double lower = StandardScaleLadder.RungBelow(ladder, at, lowest);
                if (lower <= 0)
                {
                    break;
                }

                // Any collision along the walk makes the note speak of overlap rather than of
                // overrun.
                overlapped |= seated.LearnedLayoutCollides;
                at = lower;
                seated = BestSeatAt(lower);
            }

            // The caller's reason survives only when the walk did not move; otherwise it is
            // replaced by the step down.
            string note = at == chosen
                ? reason
                : overlapped
                    ? $"the views the standard places overlap one another on one {sheetSize} sheet at " +
                      $"{ViewFitRepair.FormatScale(chosen)}, so the whole set is drawn at {ViewFitRepair.FormatScale(at)}"
                    : $"{views.Count} view(s) do not fit one {sheetSize} sheet at {ViewFitRepair.FormatScale(chosen)}, so the " +
                      $"whole set is drawn at {ViewFitRepair.FormatScale(at)}";
            // The plan always holds exactly one sheet.
            return new SheetAssignment(new[] { Sheet("Sheet1", sheetSize, at, seated.Views, floorScale, cap) }, note);
        }
    }

    /// <summary>
    /// The smallest scale at or above <paramref name="floor"/> on the standard's own ladder —
    /// the ladder's largest value when nothing reaches it, so a part beyond the ladder still
    /// draws its largest.
    /// </summary>
    private static double NearestStandardAtOrAbove(double floor, string draftingStandard)
    {
        double[] ladder = StandardScaleLadder.ForStandard(draftingStandard);
        List<double> atOrAbove = ladder.Where(candidate => candidate >= floor).ToList();
        // Example: with floor 0.6 and rungs 1, 0.5, 0.2, the result is 1; with a floor of 3,
        // nothing reaches it and the largest rung is returned.
        return atOrAbove.Count > 0 ? atOrAbove.Min() : ladder.Max();
    }

    /// <summary>
    /// The smallest scale at which the part's smallest hole draws at least 3 mm on paper,
    /// capped at one to one, or <c>null</c> when there is no geometry, the plan holds a detail
    /// view, or the part has no hole.
    /// </summary>
    public static double? LegibleScaleFloor(ModelGeometryIndex geometry, IReadOnlyList<DrawingViewSpec> views)
    {
        if (geometry is null)
        {
            return null;
        }

        // A detail view already draws the small features larger, so the whole part need not grow.
        if (views is not null && views.Count > 0 && views.Any(view =>
                DrawingViewKinds.Is(view.Kind, "detail")))
        {
            return null;
        }

        // Holes with no positive diameter are ignored; with none left, the default of 0 yields
        // null below.
        double smallest = geometry.Holes.Where(hole => hole.DiameterMm > 0)
            .Select(hole => hole.DiameterMm)
            .DefaultIfEmpty(0)
            .Min();

        // Example: a 5 mm smallest hole gives 3 / 5 = 0.6, so it draws 3 mm at 0.6; a 2 mm hole
        // gives 1.5, capped to 1.
        return smallest <= 0 ? null : Math.Min(MaximumLegibilityScale, 3.0 / smallest);
    }

    private static DrawingSheetPlan Sheet(
        string name, string size, double scale, IEnumerable<DrawingViewSpec> views,
        double? minimumScale = null, double? maximumScale = null)
        => new()
        {
            Name = name, Size = size, Scale = scale,
            MinimumScale = minimumScale, MaximumScale = maximumScale,
            Views = views.ToList(),
        };
}
