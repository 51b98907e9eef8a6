using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Finds the circular edges a drawn view shows and selects one by the circle itself:
    /// by its diameter, and where asked, by its centre. Also finds the straight datum
    /// edges bounding each side of a square-to-sheet view.
    /// </summary>
    public static class ViewCircularEdgeSelector
    {
        /// <summary>
        /// Edge geometry is read in metres; diameters and centres are matched in millimetres.
        /// </summary>
        private const double MillimetresPerMetre = 1000.0;

        private const double RadiansToDegrees = 180.0 / Math.PI;

        /// <summary>
        /// How far, in sheet metres, a point may lie from a datum edge and still name it.
        /// </summary>
        public static readonly double DatumEdgeReachMetres
            = DrawingLayoutConstants.MaxLeaderMetres;

        public const double RadiusMatchToleranceMm = 0.05;

        /// <summary>
        /// Two diameters within this of one another are taken to name the same circle.
        /// </summary>
        public const double DiameterMatchToleranceMm = 0.1;

        private const int DiameterDecimals = 3;

        /// <summary>
        /// How far a straight edge may run across its own axis, and how short along it it
        /// may be, before it no longer counts as a datum edge.
        /// </summary>
        public const double StraightEdgeToleranceMetres = 1e-6;

        public const double CentreMatchToleranceMm = 0.5;

        /// <summary>
        /// Where the two nearest datum edges to a point are closer in reach than this, the
        /// point names neither.
        /// </summary>
        public const double DatumEdgeSeparationMetres = 0.002;

        /// <summary>
        /// A view rotated on the sheet by more than this no longer follows the model axes.
        /// </summary>
        public const double SquareToSheetToleranceDegrees = 0.01;

        private const int TowardLeastOffset = 1;

        private const string BottomSide = "bottom";
        private const string TopSide = "top";
        private const string LeftSide = "left";
        private const string RightSide = "right";

        /// <summary>
        /// Selects the first visible circular edge whose diameter is <paramref name="diameterMm"/>
        /// within <see cref="DiameterMatchToleranceMm"/>.
        /// </summary>
        public static bool SelectCircularEdgeOfDiameter(IView? view, double diameterMm)
            => SelectFirst(view, entity => CircleRadiusMm(entity) is { } radius && MatchesDiameter(radius, diameterMm), append: false);

        /// <summary>
        /// Selects the first visible circular edge of <paramref name="diameterMm"/> whose centre
        /// lies within <see cref="CentreMatchToleranceMm"/> of <paramref name="centreMm"/>,
        /// measured in the plane of the two given axes.
        /// </summary>
        public static bool SelectCircularEdgeAt(IView? view, double diameterMm, PointMm centreMm, int horizontalAxis, int verticalAxis, bool append)
            => SelectFirst(view, entity =>
            {
                // The match uses the unrounded diameter, unlike the rounded values the listing
                // methods report.
                return Circle(entity) is (var entityCentre, var entityDiameter)
                    && MatchesDiameter(entityDiameter, diameterMm)
                    && InPlaneDistance(entityCentre, centreMm, horizontalAxis, verticalAxis) <= CentreMatchToleranceMm;
            }, append);

        /// <summary>
        /// Every diameter, in millimetres, of a circular edge the view shows.
        /// </summary>
        public static IReadOnlyList<double> CircularEdgeDiametersMm(IView? view)
            => SeenCircles(view).Select(circle => circle.DiameterMm).ToList();

        /// <summary>
        /// The circular edges a view shows, each with its entity, its diameter and its axis.
        /// </summary>
        internal static IReadOnlyList<SeenCircle> SeenCircles(IView? view)
        {
            var circles = new List<SeenCircle>();
            foreach (var entity in VisibleEdges(view))
            {
                var parameters = CircularEdge.ClosedParamsOf(entity);
                if (parameters is null)
                    continue;
                // The edge's closed-circle parameters give the centre first, the axis in slots 3
                // to 5 and the radius in slot 6, in metres; doubling slot 6 gives the diameter, so
                // a 0.004 m radius reads as 8.000 mm after rounding to three places.
                circles.Add(new SeenCircle(entity, Math.Round(parameters[6] * MillimetresPerMetre * 2, DiameterDecimals),
                    new Vec3(parameters[3], parameters[4], parameters[5])));
            }

            return circles;
        }

        internal static bool SelectSeen(IView? view, SeenCircle circle)
            => ComRead.Attempt("IView.SelectEntity", () => view!.SelectEntity(circle.Entity, false)).ValueOr(false);

        /// <summary>
        /// The number of circular edges <paramref name="view"/> shows.
        /// </summary>
        public static int CircularEdgeCount(IView? view) => CircularEdgeDiametersMm(view).Count;

        /// <summary>
        /// Circular edges grouped by the diameter they report, under the same tolerance the
        /// selection itself uses; the largest groups first, then the largest diameters.
        /// </summary>
        public static IReadOnlyList<CircularEdgeGroup> CircularEdgeGroups(IView? view)
        {
            var diameters = CircularEdgeDiametersMm(view).OrderBy(value => value);
            var groups = new List<CircularEdgeGroup>();
            foreach (var diameter in diameters)
            {
                // Diameters arrive sorted, so a value can only belong with the group just before
                // it; each group keeps its first, smallest diameter, so a run such as 10.00,
                // 10.08, 10.16 joins as one group because each step is compared with 10.00 and
                // stays within the tolerance.
                int last = groups.Count - 1;
                if (last >= 0 && SameDiameter(groups[last].DiameterMm, diameter))
                    groups[last] = new CircularEdgeGroup(groups[last].DiameterMm, groups[last].Count + 1);
                else
                    groups.Add(new CircularEdgeGroup(diameter, 1));
            }

            // Sorting by count first puts the most repeated hole size ahead of a single larger
            // one; equal counts fall back to the larger diameter.
            return groups
                .OrderByDescending(group => group.Count)
                .ThenByDescending(group => group.DiameterMm)
                .ToList();
        }

        /// <summary>
        /// The names of the model views on the current sheet that show a circular edge.
        /// </summary>
        public static IReadOnlyList<string> ViewNamesShowingCircles(IDrawingDoc drawing, string? excludingViewName)
            => ViewNamesWhere(drawing, excludingViewName, view => CircularEdgeCount(view) > 0);

        /// <summary>
        /// The names of the model views on the current sheet whose datum edges can be read.
        /// </summary>
        public static IReadOnlyList<string> ViewNamesWithDatumEdges(IDrawingDoc drawing, string? excludingViewName)
            => ViewNamesWhere(drawing, excludingViewName, view => DatumEdges(view).Count > 0);

        private static IReadOnlyList<string> ViewNamesWhere(IDrawingDoc drawing, string? excludingViewName, Func<IView, bool> keep)
        {
            var names = new List<string>();
            foreach (var view in DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, diagnostics: null))
            {
                try
                {
                    // Names are compared without regard to case, and an unnamed view is skipped
                    // because it could not be named back to the caller.
                    var name = view.GetName2();
                    if (string.IsNullOrEmpty(name) || string.Equals(name, excludingViewName, StringComparison.OrdinalIgnoreCase) || !keep(view))
                        continue;
                    names.Add(name);
                }
                catch
                {
                    // A view that cannot be read is left out.
                }
            }

            return names;
        }

        /// <summary>
        /// Selects the first visible edge that matches and can be selected.
        /// </summary>
        private static bool SelectFirst(IView? view, Func<object, bool> matches, bool append)
        {
            if (view is null)
                return false;
            foreach (var entity in VisibleEdges(view))
            {
                if (!matches(entity))
                    continue;

                try
                {
                    // A failed or refused selection moves on to the next matching edge instead of
                    // ending the search.
                    if (view.SelectEntity(entity, append))
                        return true;
                }
                catch
                {
                    // An edge that cannot be selected is skipped.
                }
            }

            return false;
        }

        /// <summary>
        /// Circular edges report a radius, so it is doubled before being compared with the diameter
        /// asked for.
        /// </summary>
        private static bool MatchesDiameter(double radiusMm, double diameterMm)
            => SameDiameter(radiusMm * 2, diameterMm);

        /// <summary>
        /// Whether two reported diameters name the same circle, within
        /// <see cref="DiameterMatchToleranceMm"/>.
        /// </summary>
        internal static bool SameDiameter(double oneMm, double otherMm)
            => Math.Abs(oneMm - otherMm) <= DiameterMatchToleranceMm;

        /// <summary>
        /// The datum edge a sheet point names: the nearest one within
        /// <see cref="DatumEdgeReachMetres"/>, or null where none is that near or the next
        /// nearest is within <see cref="DatumEdgeSeparationMetres"/> of it.
        /// </summary>
        public static ViewDatumEdge? DatumEdgeNamedBy(IReadOnlyList<ViewDatumEdge> edges, double[]? sheetPoint)
        {
            if (sheetPoint is null || sheetPoint.Length < 2)
                return null;

            var candidates = new List<(ViewDatumEdge Edge, double Reach)>();
            foreach (var edge in edges)
            {
                // A point off both ends of a segment has no reach and can never name that edge,
                // however close it lies to a corner.
                if (EdgeReach(edge.SheetSegment, sheetPoint[0], sheetPoint[1]) is { } reach && reach <= DatumEdgeReachMetres)
                    candidates.Add((edge, reach));
            }

            var ordered = candidates.OrderBy(candidate => candidate.Reach).ToList();
            if (ordered.Count == 0)
                return null;
            // Two edges whose reach differs by less than the separation make the point ambiguous,
            // so neither is named rather than guessing; a single candidate is always named.
            if (ordered.Count > 1 && ordered[1].Reach - ordered[0].Reach < DatumEdgeSeparationMetres)
                return null;

            return ordered[0].Edge;
        }

        /// <summary>
        /// Selects the straight edge running along <paramref name="alongAxis"/> that lies
        /// least far along <paramref name="acrossAxis"/>. Returns 1 when an edge was selected.
        /// </summary>
        public static int SelectDatumEdge(IView? view, int alongAxis, int acrossAxis, bool append)
            => SelectDatumEdge(view, alongAxis, acrossAxis, TowardLeastOffset, append);

        /// <summary>
        /// Selects the straight edge standing for <paramref name="edge"/>. Returns 1 when an
        /// edge was selected.
        /// </summary>
        public static int SelectDatumEdge(IView? view, ViewDatumEdge edge, bool append)
            => SelectDatumEdge(view, edge.AlongAxis, edge.AcrossAxis, edge.AcrossDirection, append);

        /// <summary>
        /// Among the visible straight edges running along <paramref name="alongAxis"/>, selects
        /// the outermost in <paramref name="acrossDirection"/>; of two at the same offset, the
        /// longer.
        /// </summary>
        private static int SelectDatumEdge(IView? view, int alongAxis, int acrossAxis, int acrossDirection, bool append)
        {
            if (view is null)
                return 0;

            (object? Entity, double Offset, double Length) best = (null, double.MaxValue, 0);
            foreach (var entity in VisibleEdges(view))
            {
                if (Ends(entity) is not (var start, var end))
                    continue;

                double length = Math.Abs(end.Along(alongAxis) - start.Along(alongAxis));
                double drift = Math.Abs(end.Along(acrossAxis) - start.Along(acrossAxis));
                // An edge too short along its axis, or one that wanders across it by more than the
                // tolerance, is a point or a slanted or curved edge and is not a datum candidate.
                if (length <= StraightEdgeToleranceMetres || drift > StraightEdgeToleranceMetres)
                    continue;

                // Multiplying by the direction turns "least offset" into "outermost on the chosen
                // side": with direction 1 the smallest coordinate wins, with -1 the largest.
                double offset = acrossDirection * Math.Min(start.Along(acrossAxis), end.Along(acrossAxis));
                if (offset > best.Offset)
                    continue;
                // Offsets within the tolerance count as the same line, and only a strictly longer
                // edge replaces the one held.
                if (Math.Abs(offset - best.Offset) < StraightEdgeToleranceMetres && length <= best.Length)
                    continue;

                best = (entity, offset, length);
            }

            if (best.Entity is null)
                return 0;

            try
            {
                return view.SelectEntity(best.Entity, append) ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// How far a sheet point is, in metres, from the segment's span: zero within it, the
        /// gap along one axis beside it, and null where the point lies off both ends at once.
        /// </summary>
        private static double? EdgeReach(double[] segment, double x, double y)
        {
            var gapX = Gap(x, Math.Min(segment[0], segment[2]), Math.Max(segment[0], segment[2]));
            var gapY = Gap(y, Math.Min(segment[1], segment[3]), Math.Max(segment[1], segment[3]));

            // Within the span both gaps are zero; beside it one gap is zero, so the sum is that
            // single gap. Example: a point 3 mm below a horizontal segment, inside its x span, has
            // a reach of 0.003.
            return gapX > 0 && gapY > 0 ? null : gapX + gapY;
        }

        private static double Gap(double value, double low, double high)
            => value < low ? low - value : value > high ? value - high : 0;

        private static double InPlaneDistance(PointMm a, PointMm b, int horizontalAxis, int verticalAxis)
        {
            var horizontal = a.Along(horizontalAxis) - b.Along(horizontalAxis);
            var vertical = a.Along(verticalAxis) - b.Along(verticalAxis);
            return Math.Sqrt(horizontal * horizontal + vertical * vertical);
        }

        private static (PointMm Centre, double DiameterMm)? Circle(object entity)
        {
            var parameters = CircularEdge.ClosedParamsOf(entity);
            if (parameters is null)
                return null;

            return (new PointMm
            {
                X = parameters[0] * MillimetresPerMetre,
                Y = parameters[1] * MillimetresPerMetre,
                Z = parameters[2] * MillimetresPerMetre,
            }, parameters[6] * MillimetresPerMetre);
        }

        private static (PointMm Start, PointMm End)? Ends(object entity)
        {
            try
            {
                if (entity is not IEdge edge)
                    return null;
                if (edge.GetCurve() is not ICurve curve || !curve.IsLine())
                    return null;
                if (edge.GetCurveParams3() is not ICurveParamData parameters)
                    return null;
                if (PointMm.FromArray(parameters.StartPoint as double[]) is not { } start)
                    return null;
                if (PointMm.FromArray(parameters.EndPoint as double[]) is not { } end)
                    return null;
                return (start, end);
            }
            catch
            {
                return null;
            }
        }

        private static IReadOnlyList<object> VisibleEdges(IView? view)
            => EntityResolver.Visible(view, component: null, SolidWorks.Interop.swconst.swViewEntityType_e.swViewEntityType_Edge).Entities;

        private static double? CircleRadiusMm(object entity)
        {
            var parameters = CircularEdge.ClosedParamsOf(entity);
            return parameters is null ? null : parameters[6] * MillimetresPerMetre;
        }

        private static string Format(double value)
            => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The four datum edges bounding a view's outline, or none where they cannot be read.
        /// </summary>
        public static IReadOnlyList<ViewDatumEdge> DatumEdges(IView? view)
            => ReadDatumEdges(view).Edges;

        /// <summary>
        /// Why a view's datum edges cannot be read, or null when they can.
        /// </summary>
        public static string? DatumEdgeBlocker(IView? view) => ReadDatumEdges(view).Blocker;

        private static (IReadOnlyList<ViewDatumEdge> Edges, string? Blocker) ReadDatumEdges(IView? view)
        {
            if (view is null)
                return (Array.Empty<ViewDatumEdge>(), "is not on this sheet");

            // Which model axes the sheet shows follows from the view's type.
            var (typeName, frame) = ViewFrame(view);
            if (frame is null)
                return (Array.Empty<ViewDatumEdge>(), $"is of type '{typeName}', so which model face each of its drawn edges belongs to is not known");

            // A view rotated on the sheet no longer follows the model axes.
            double? angleDegrees = AngleDegrees(view);
            if (angleDegrees is null)
                return (Array.Empty<ViewDatumEdge>(), "does not report its rotation, so its drawn edges cannot be read back to model faces");
            // Any rotation beyond the tolerance would let a sheet side map to a slanted model
            // direction, so such a view reports no datum edges at all.
            if (Math.Abs(angleDegrees.Value) > SquareToSheetToleranceDegrees)
                return (Array.Empty<ViewDatumEdge>(), $"is rotated {Format(angleDegrees.Value)} degrees, so its drawn edges no longer follow the model axes");

            if (!RectGeometry.TryReadViewOutline(view, out var outline, out var outlineMessage))
                return (Array.Empty<ViewDatumEdge>(), $"reports no outline ({outlineMessage})");

            // The outline is xmin, ymin, xmax, ymax in sheet metres; the centres place each side's
            // label point halfway along that side.
            double centreAlong = (outline[0] + outline[2]) / 2;
            double centreAcross = (outline[1] + outline[3]) / 2;
            // Each side's label point sits this far outside the outline, so it is off the view but
            // within reach of its own edge.
            double gap = DrawingLayoutConstants.MinViewGapMetres;

            // Top and right take the opposite sign of bottom and left, so each side selects the
            // model edge outermost in its own direction.
            var edges = new[]
            {
                // Bottom and top run along the horizontal axis.
                new ViewDatumEdge(BottomSide, frame.HorizontalAxis, frame.VerticalAxis, frame.VerticalSign,
                    new double[] { outline[0], outline[1], outline[2], outline[1] },
                    new double[] { centreAlong, outline[1] - gap }),
                new ViewDatumEdge(TopSide, frame.HorizontalAxis, frame.VerticalAxis, -frame.VerticalSign,
                    new double[] { outline[0], outline[3], outline[2], outline[3] },
                    new double[] { centreAlong, outline[3] + gap }),

                // Left and right run along the vertical axis.
                new ViewDatumEdge(LeftSide, frame.VerticalAxis, frame.HorizontalAxis, frame.HorizontalSign,
                    new double[] { outline[0], outline[1], outline[0], outline[3] },
                    new double[] { outline[0] - gap, centreAcross }),
                new ViewDatumEdge(RightSide, frame.VerticalAxis, frame.HorizontalAxis, -frame.HorizontalSign,
                    new double[] { outline[2], outline[1], outline[2], outline[3] },
                    new double[] { outline[2] + gap, centreAcross }),
            };

            return (edges, null);
        }

        /// <summary>
        /// A drawing view's type and the model axes its sheet shows, read from its orientation
        /// name, its name and its raw type. The frame is null where
        /// <see cref="StandardViewAxes"/> records none for the type.
        /// </summary>
        private static (string TypeName, ViewAxisFrame? Frame) ViewFrame(IView view)
        {
            string? orientation = null;
            try { orientation = view.GetOrientationName(); } catch { /* a plain view names none */ }
            string name = "";
            try { name = view.GetName2() ?? ""; } catch { /* no name to distinguish by */ }
            int rawType = 0;
            try { rawType = view.Type; } catch { /* an unreadable view type reads as Unknown */ }
            // Type, orientation and name are all passed because the raw type alone does not
            // separate every standard view.
            string token = DrawingReadVocabulary.ViewType(rawType, orientation, name);
            return (token, StandardViewAxes.For(token));
        }

        private static double? AngleDegrees(IView view)
        {
            // The view's angle is reported in radians; the tolerance is set in degrees.
            try { return view.Angle * RadiansToDegrees; }
            catch { return null; }
        }
    }
}
