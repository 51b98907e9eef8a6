using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Locates pierced hole positions from the chosen datums — each position is a distance
    /// from a *datum face*, so tolerance never accumulates from hole to hole — which is how
    /// a drawing of a machined part is meant to be read.
    ///
    /// <para>The datum wiring in <see cref="EnvelopeDimensionWriter"/> already anchors the
    /// part envelope to the datum corner, and that is independent of this file. This is the
    /// other half: a dimension from the datum face to each hole centreline.</para>
    ///
    /// <para>Only holes whose axis is along the view normal are located, because there the
    /// hole projects to a circle in the view.</para>
    /// </summary>
    public static class DatumBaselineWriter
    {
        /// <summary>The most holes each view locates.</summary>
        ///
        /// <remarks>
        /// The first few holes locate the pattern, and the rest add dimensions without
        /// adding information: on a fastener circle they are the same spacing repeated.
        /// </remarks>
        public const int MaxLocatedHoles = 12;

        /// <summary>
        /// Pulls every dimension this sheet created to where it can be seen.
        ///
        /// <para>SolidWorks anchors a dimension by the position handed to
        /// <c>AddHorizontalDimension2</c>, and it accepts one off the sheet — which left
        /// a dimension sitting off the paper, unreadable. A dimension off the sheet
        /// states nothing about the part, so this returns each one inside the drawable
        /// area and reports any it could not move.</para>
        /// </summary>
        private static (int Moved, int Unmoved) PullOntoSheet(
            IDrawingDoc drawing, IReadOnlyList<IAnnotation> created)
        {
            double sheetWidth = 0, sheetHeight = 0;
            try
            {
                if (drawing.GetCurrentSheet() is ISheet sheet)
                {
                    sheet.GetSize(ref sheetWidth, ref sheetHeight);
                }
            }
            catch
            {
                // With no readable sheet size nothing is checked, so both counts stay zero and no
                // warning is raised.
                return (0, 0);
            }
            if (sheetWidth <= 0 || sheetHeight <= 0)
            {
                return (0, 0);
            }

            double[] drawable = RectGeometry.Paper(sheetWidth, sheetHeight);
            int moved = 0, unmoved = 0;
            foreach (IAnnotation annotation in created)
            {
                double[] position;
                try { position = annotation.GetPosition() as double[]; }
                catch { unmoved++; continue; }
                // An annotation with no readable position is neither moved nor counted as unmoved,
                // so it appears in no warning.
                if (position is null || position.Length < 2)
                {
                    continue;
                }
                double[] box = AnnotationTextBoxReader.SheetMetreBox(
                    annotation, position, displayDimension: null);
                // A box that cannot be measured is skipped and not counted; only boxes known to
                // fall outside the drawable area are moved.
                if (box is null || box.Length < 4 || RectGeometry.Contains(drawable, box))
                {
                    continue;
                }
                // The clamp moves the *annotation*, not just its reported box, so the
                // text box's own offset from the anchor is carried across it.
                double[] clamped = DerivedViewCandidates.ClampInside(box, drawable);
                try
                {
                    // Only the anchor's offset is applied: a box 0.02 m past the right edge
                    // clamped back moves the anchor 0.02 m left, keeping the text where it sat
                    // relative to the anchor.
                    if (annotation.SetPosition2(
                        position[0] + (clamped[0] - box[0]),
                        position[1] + (clamped[1] - box[1]), 0))
                    {
                        moved++;
                    }
                    else
                    {
                        unmoved++;
                    }
                }
                catch
                {
                    unmoved++;
                }
            }
            return (moved, unmoved);
        }

        /// <summary>What the pass placed, and the annotations it created.</summary>
        public readonly record struct Result(int Placed, IReadOnlyList<IAnnotation> Created);

        /// <summary>
        /// Dimensions each pierced hole's position from the datums and reports what it
        /// placed.
        /// </summary>
        public static Result Apply(
            IModelDoc2 drawingModelDoc,
            IDrawingDoc drawing,
            IView view,
            string viewId,
            string viewKind,
            DatumScheme scheme,
            ModelGeometryIndex geometry,
            List<string> warnings)
        {
            var created = new List<IAnnotation>();
            // Each early return hands back an empty list so callers can iterate the result without
            // a null check.
            if (scheme is null || geometry is null)
            {
                return new Result(0, created);
            }
            ViewAxisFrame frame = StandardViewAxes.For(viewKind);
            if (frame is null)
            {
                return new Result(0, created);
            }
            List<IndexedHole> holes = LocatedHoles(geometry, frame);
            if (holes.Count == 0)
            {
                return new Result(0, created);
            }

            DatumFeature across = DatumFor(scheme, frame.HorizontalAxis);
            DatumFeature up = DatumFor(scheme, frame.VerticalAxis);
            (double OriginX, double OriginY)? origin = DatumOrigin(geometry, frame, across, up);
            if (origin is null)
            {
                return new Result(0, created);
            }

            int placed = 0;
            var unplaced = new List<string>();
            int step = 0;
            foreach (IndexedHole hole in holes)
            {
                // step counts holes, not dimensions, so at most 24 dimensions are tried per view;
                // 15 holes leave "3 further hole(s)".
                if (step >= MaxLocatedHoles)
                {
                    unplaced.Add($"{holes.Count - step} further hole(s) past the " +
                                 $"{MaxLocatedHoles} this sheet locates");
                    break;
                }
                // The distance is unsigned, so a datum at the maximum corner still gives a
                // positive value; holes past the origin on either side read the same.
                double horizontal = Math.Abs(hole.Position.Along(frame.HorizontalAxis) - origin.Value.OriginX);
                double vertical = Math.Abs(hole.Position.Along(frame.VerticalAxis) - origin.Value.OriginY);
                if (Place(drawingModelDoc, drawing, view, hole, horizontal,
                    isHorizontal: true, frame, step, created, warnings))
                {
                    // placed counts dimensions, not holes, so one hole can add two.
                    placed++;
                }
                else
                {
                    unplaced.Add($"the {Format(horizontal)} mm position of the " +
                                 $"D{Format(hole.DiameterMm)} hole from datum {LabelOf(across)}");
                }
                if (Place(drawingModelDoc, drawing, view, hole, vertical,
                    isHorizontal: false, frame, step, created, warnings))
                {
                    placed++;
                }
                else
                {
                    unplaced.Add($"the {Format(vertical)} mm position of the " +
                                 $"D{Format(hole.DiameterMm)} hole from datum {LabelOf(up)}");
                }
                // step advances even when both dimensions fail, so every hole keeps its own anchor
                // offset and later ones never reuse a slot.
                step++;
            }

            if (placed > 0)
            {
                warnings.Add($"{viewId}: located {placed} hole position(s) from datums " +
                    $"{LabelOf(across)} and {LabelOf(up)} — every position is " +
                    "measured from the datum face, so tolerance does not accumulate from " +
                    "hole to hole");
            }
            if (unplaced.Count > 0)
            {
                warnings.Add($"{viewId}: {unplaced.Count} datum-located dimension(s) could not be placed " +
                    $"({string.Join("; ", unplaced.Take(3))}) — locate them in SolidWorks before release");
            }
            (int moved, int unmoved) = PullOntoSheet(drawing, created);
            if (moved > 0)
            {
                warnings.Add($"{viewId}: pulled {moved} datum-located dimension(s) back onto the sheet — they were " +
                    "anchored off it, where a dimension states nothing and the sheet cannot be released");
            }
            if (unmoved > 0)
            {
                warnings.Add($"{viewId}: {unmoved} datum-located dimension(s) are anchored off the sheet and would not " +
                    "move back — place them by hand before releasing");
            }
            return new Result(placed, created);
        }

        /// <summary>
        /// One distance, selected and dimensioned — or undone.
        ///
        /// <para>The hole's circular edge is selected at its projected centre, then the
        /// datum edge, and the dimension is added at the baseline anchor. A dimension whose
        /// value does not match the distance asked for is deleted again.</para>
        /// </summary>
        private static bool Place(
            IModelDoc2 drawingModelDoc,
            IDrawingDoc drawing,
            IView view,
            IndexedHole hole,
            double distanceMm,
            bool isHorizontal,
            ViewAxisFrame frame,
            int step,
            List<IAnnotation> created,
            List<string> warnings)
        {
            // A hole AT the datum is located by the baseline, not by this dimension — a
            // zero-length one merges into the witness and reads as nothing the drawing
            // has not already said.
            if (distanceMm <= 0.5)
            {
                return false;
            }
            // The names are taken before anything is added, so the newest dimension can be told
            // apart from ones the view already held.
            var existing = DrawingViewAnnotations.DimensionNames(view);
            try
            {
                using (var activation = ActiveViewScope.Activate(drawing, DrawingViewNames.OrPlaceholder(view)))
                {
                    if (!activation.Activated)
                    {
                        return false;
                    }
                    // Stale selections from an earlier hole would join this dimension's
                    // references, so the selection is emptied first.
                    drawingModelDoc.ClearSelection2(true);
                    if (!ViewCircularEdgeSelector.SelectCircularEdgeAt(
                            view, hole.DiameterMm, hole.Position,
                            frame.HorizontalAxis, frame.VerticalAxis, append: false))
                    {
                        return false;
                    }

                    // Both selections must land before the dimension is added — a stray
                    // hit on the silhouette between them would dimension the wrong thing
                    // with no way back once it exists.
                    int toBaseline = isHorizontal ? frame.VerticalAxis : frame.HorizontalAxis;
                    int alongBaseline = isHorizontal ? frame.HorizontalAxis : frame.VerticalAxis;
                    if (ViewCircularEdgeSelector.SelectDatumEdge(
                            view, toBaseline, alongBaseline, append: true) == 0)
                    {
                        return false;
                    }

                    (double X, double Y) anchor = Anchor(view, isHorizontal, step);
                    if ((isHorizontal
                            ? drawingModelDoc.AddHorizontalDimension2(anchor.X, anchor.Y, 0)
                            : drawingModelDoc.AddVerticalDimension2(anchor.X, anchor.Y, 0)) is null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"datum location: SolidWorks faulted locating a " +
                             $"D{Format(hole.DiameterMm)} hole ({ex.GetType().Name}: {ex.Message})");
                return false;
            }
            finally
            {
                // Clearing in the finally block leaves no selection behind even when a step
                // returns early or faults, so the next hole starts from nothing selected.
                try { drawingModelDoc.ClearSelection2(true); } catch { }
            }

            // This runs after the finally block has cleared the selection, so deletion below works
            // on a dimension found by name, not by what is selected.
            IAnnotation dimension = DrawingViewAnnotations.NewestDimension(view, existing);
            if (dimension is null)
            {
                return false;
            }
            // The value is the proof: a dimension that does not read as the distance that
            // was asked for measured something else — most likely the silhouette — and is
            // taken straight back rather than left to mis-state the part.
            double? shown = DrawingViewAnnotations.ValueMm(dimension);
            // When the shown value cannot be read, the dimension is kept; only a value read and
            // found more than 0.5 mm off the requested distance deletes it.
            if (shown is { } value && Math.Abs(value - distanceMm) > 0.5)
            {
                DrawingViewAnnotations.Delete(drawingModelDoc, dimension);
                return false;
            }
            created.Add(dimension);
            return true;
        }

        // -----------------------------------------------------------------
        // selection
        // -----------------------------------------------------------------

        /// <summary>The datum named for this axis, or null when the scheme has none.</summary>
        internal static DatumFeature DatumFor(DatumScheme scheme, int axis) =>
            scheme?.Ordered.FirstOrDefault(datum => datum.NormalAxis == axis);

        internal static string LabelOf(DatumFeature datum) => datum?.Label ?? "the datum face";

        /// <summary>
        /// The datum corner each hole position is measured from, or null when the
        /// geometry has no envelope.
        /// </summary>
        private static (double OriginX, double OriginY)? DatumOrigin(
            ModelGeometryIndex geometry, ViewAxisFrame frame,
            DatumFeature across, DatumFeature up)
        {
            ExtentsMm envelope = geometry.Envelope;
            if (envelope is null)
            {
                return null;
            }
            return (Origin(envelope, frame.HorizontalAxis, across),
                    Origin(envelope, frame.VerticalAxis, up));
        }

        /// <summary>The minimum envelope the datum plane sits past, or its maximum.</summary>
        /// <remarks>
        /// Which corner a datum plane sits past is from <see cref="DatumFeature.AtMinimum"/>,
        /// which records the orientation actually chosen — envelope-extreme planes can
        /// coincide, and whether a corner is refused depends on which wins.
        /// </remarks>
        internal static double Origin(ExtentsMm envelope, int axis, DatumFeature datum) =>
            datum is null || datum.AtMinimum ? envelope.MinAlong(axis) : envelope.MaxAlong(axis);

        /// <summary>
        /// The holes located, each position written once, ordered across the view.
        ///
        /// <para>Only holes with a real diameter are located — a non-circular through
        /// feature has no location to dimension a circular edge to. Only ones whose axis
        /// is along the view normal, because that is what makes the circular edge circular
        /// in the drawing. Duplicate positions are written once, and the ordering keeps
        /// the dimensions stable run to run.</para>
        /// </summary>
        private static List<IndexedHole> LocatedHoles(ModelGeometryIndex geometry, ViewAxisFrame frame) =>
            geometry.Holes
                .Where(hole => hole.Position is not null
                    && hole.DiameterMm > 0
                    && HoleGrouping.AxisOf(hole) == frame.NormalAxis)
                .GroupBy(hole => (
                    Math.Round(hole.Position.Along(frame.HorizontalAxis), 2),
                    Math.Round(hole.Position.Along(frame.VerticalAxis), 2)))
                .Select(group => group.First())
                .OrderBy(hole => hole.Position.Along(frame.HorizontalAxis))
                .ThenBy(hole => hole.Position.Along(frame.VerticalAxis))
                .ToList();

        // -----------------------------------------------------------------
        // placement
        // -----------------------------------------------------------------

        /// <summary>
        /// Where the baseline dimension's anchor goes — off the silhouette, so the
        /// dimension sits in the whitespace around the part.
        ///
        /// <para>A horizontal dimension's anchor is placed below the bottom edge, centred
        /// across the view; a vertical one's is placed left of the left edge, centred up
        /// the view. Each next step moves the anchor one <see cref="BaselineStepMetres"/>
        /// further out, so the dimensions do not sit on top of one another.</para>
        /// </summary>
        private static (double X, double Y) Anchor(IView view, bool isHorizontal, int step)
        {
            double[] outline = DrawingViewAnnotations.Outline(view);
            if (outline is null || outline.Length < 4)
            {
                // Without an outline the anchor falls back to the view position, and with no
                // position to (0, 0); every step then shares one anchor.
                double[] position = view.Position as double[] ?? new double[2];
                return (position[0], position[1]);
            }
            // With an outline bottom at 0.10 m, step 2 puts a horizontal anchor at 0.10 −
            // EnvelopeOffsetMetres − 0.020 m, outside the envelope dimensions.
            return isHorizontal
                ? ((outline[0] + outline[2]) / 2,
                   outline[1] - EnvelopeDimensionWriter.EnvelopeOffsetMetres
                              - step * BaselineStepMetres)
                : (outline[0] - EnvelopeDimensionWriter.EnvelopeOffsetMetres
                              - step * BaselineStepMetres,
                   (outline[1] + outline[3]) / 2);
        }

        /// <summary>
        /// How much further out, in sheet metres, each next datum-located dimension's
        /// anchor sits.
        /// </summary>
        public const double BaselineStepMetres = 0.010;

        private static string Format(double value) =>
            value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
