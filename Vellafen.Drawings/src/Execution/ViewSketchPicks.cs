using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using System;
using System.Collections.Generic;
using System.Linq;
using SW = SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Reads, for one live view, what stands at one of a sketch's own placed points — by
    /// the reference being picked again, not by geometry that was copied off it.
    /// </summary>
    internal sealed class ViewSketchPicks
    {
        // Only a handful of a sketch's points are picked, and the ones least likely to be
        // standing over another sketch.
        public const int OutlineLength = 4;
        private const int ProbedPoints = 8;

        // Closer than this, two points are the same: 100 nm.
        private const double SamePointM = 1e-7;

        // The sheet distance around a reference, as a share of the recorded clearance.
        private const double ZoomShare = 0.5;

        // SelectByID2's picked type, AnyMark, NoMark, the clean selection (no ctrl, shift,
        // alt), Replace, and what a live model view answers to.
        private const string PointPick = "EXTSKETCHPOINT";
        private const string UnnamedSketch = "an unnamed sketch";
        private const int FirstSelected = 1;
        private const int AnyMark = -1;
        private const int NoMark = 0;
        private const int NoSelectOption = 0;
        private const bool Replace = false;
        private const bool AlsoClearHighlights = true;
        private const double OnTheSheet = 0;

        private readonly SW.IModelDoc2 _drawing;
        private readonly SW.IView _view;
        private readonly IReadOnlyList<ModelSketch> _sketches;

        // Model metres to sheet metres for this view, as SOLIDWORKS placed it.
        private readonly double[] _toSheet;

        // The points of each sketch worth picking, strongest first. Chosen once.
        private readonly Dictionary<ModelSketch, List<Probe>> _probes;

        // Passed on to every zoom.
        private readonly Action<string> _viewFault;

        internal ViewSketchPicks(SW.IModelDoc2 drawing, SW.IView view,
            IReadOnlyList<ModelSketch> sketches, double[] toSheet, double[] outline,
            Action<string> viewFault)
        {
            _drawing = drawing;
            _viewFault = viewFault;
            _view = view;
            _sketches = sketches;
            _toSheet = toSheet;
            _probes = Probes(sketches, toSheet, outline);
        }

        public int ZoomedPicks { get; private set; }

        /// <summary>
        /// What stands at the recorded point, or <c>null</c> when the sketch has no point
        /// in the view.
        /// </summary>
        public SketchReading Read(ModelSketch sketch) => Survey(sketch, hide: false);

        /// <summary>
        /// Hides a copy that is being removed when the picked point is standing there. Read
        /// first: hiding a copy can open the sketch drawn beneath it. True when the copy is
        /// no longer showing.
        /// </summary>
        public bool Hide(ModelSketch sketch) =>
            (sketch.Component == null && DrawingViewSketchVisibility.HideByName(
                 _drawing, _view, SketchName.OfTheModel(sketch.Name)))
            || Survey(sketch, hide: true)?.Sight == SketchSight.Shown;

        private SketchReading Survey(ModelSketch sketch, bool hide)
        {
            // A sketch not passed to the constructor, or with no point inside the outline, reads
            // as null rather than as covered.
            if (!_probes.TryGetValue(sketch, out var points) || points.Count == 0) return null;

            var under = new List<string>();
            try
            {
                // Disposed before the finally block runs, so the sheet is back at its rest
                // position before the selection is cleared.
                using var zoom = new SheetPickZoom(_drawing, _viewFault);

                // The rest position first: unmoved, one pick per point.
                SketchReading reading = Decided(points.Select(
                    probe => PickAt(probe.At, sketch, hide, region: null)), under);

                // Only what the rest position could not settle is looked at closer.
                reading ??= Decided(points.Select(probe => Zoomed(
                    zoom, probe, sketch, hide)).OfType<Pick>(), under);

                // Covered when no surveyed point decided it, with what stood over it.
                return reading ?? new SketchReading(SketchSight.Covered,
                    under.Distinct(StringComparer.Ordinal).ToList());
            }
            finally
            {
                // Runs even when a pick or zoom throws, so no picked point stays selected for the
                // caller or the next survey.
                _drawing.ClearSelection2(AlsoClearHighlights);
            }
        }

        /// <summary>
        /// One of this sketch's own points settles it as drawn; an empty pick, as not drawn;
        /// undecided otherwise.
        /// </summary>
        private static SketchReading Decided(IEnumerable<Pick> picks, List<string> under)
        {
            bool standing = false;
            foreach (Pick pick in picks)
            {
                switch (pick.Kind)
                {
                    // The first own point ends the walk; since picks is lazy, no later point is
                    // picked.
                    case PickKind.Ours: return SketchReading.Drawn;
                    // Keeps going after an empty pick, because a later point may still be the
                    // sketch's own.
                    case PickKind.Nothing: standing = true; break;
                    default: under.Add(pick.Owner); break;
                }
            }
            return standing ? SketchReading.NotDrawn : null;
        }

        private Pick? Zoomed(SheetPickZoom zoom, Probe probe, ModelSketch sketch, bool hide)
        {
            // With no region from the zoom, the probe is skipped and is neither counted nor
            // picked.
            if (zoom.On(probe.At, probe.ClearanceM * ZoomShare) is not { } region) return null;
            // Counts only picks actually made while zoomed.
            ZoomedPicks++;
            return PickAt(probe.At, sketch, hide, region);
        }

        private Pick PickAt(SheetPoint at, ModelSketch sketch, bool hide, PickBox? region)
        {
            // Clears first so GetSelectedObject6 sees this pick alone, not one left by the
            // previous probe.
            _drawing.ClearSelection2(AlsoClearHighlights);

            // No mark, no callout, a clean selection at the point itself.
            bool selected = _drawing.Extension.SelectByID2("", PointPick, at.X, at.Y, OnTheSheet,
                Replace, NoMark, null, NoSelectOption);
            // Reports after each pick, so progress follows the number of picks, zoomed ones
            // included.
            SolidWorksThreadProgress.Report();
            // A failed pick, a missing selection manager or a selection that is not a sketch point
            // all read as an empty pick.
            if (!selected
                || _drawing.SelectionManager is not SW.ISelectionMgr manager
                || manager.GetSelectedObject6(FirstSelected, AnyMark) is not SW.ISketchPoint point)
                return Pick.Nothing;

            Pick pick = Identify(point, sketch, region);
            // Only hides when the picked point is the sketch's own, leaving the selection in place
            // for BlankSketch.
            if (hide && pick.Kind == PickKind.Ours) _drawing.BlankSketch();
            return pick;
        }

        private Pick Identify(SW.ISketchPoint picked, ModelSketch sketch, PickBox? region)
        {
            string owner = (picked.GetSketch() as SW.IFeature)?.Name;
            List<ModelSketch> named = _sketches
                .Where(other => string.Equals(other.Name, owner, StringComparison.Ordinal)).ToList();

            // Where the picked point is worked out, a coincident one in a wanted body or
            // under another standing sketch is not standing here.
            List<ModelSketch> owning = named.Count <= 1 ? named : Owning(named, picked, region);
            // Counts as ours only when exactly one sketch owns the point and it is this one; two
            // coincident owners stay undecided.
            if (owning.Count == 1 && ReferenceEquals(owning[0], sketch)) return Pick.Ours;

            // Another owner of the point takes precedence; only when none is known does the
            // feature name stand in.
            string label = owning.FirstOrDefault(other => !ReferenceEquals(other, sketch))?.Label;
            if (label == null)
                label = named.Count == 0 ? owner ?? UnnamedSketch : Untold(owner);
            return Pick.Under(label);
        }

        /// <summary>
        /// The sketches among <paramref name="named"/> sharing the picked point's position,
        /// on its feature — and, where a <paramref name="region"/> is given, only those whose
        /// own copy is standing there.
        /// </summary>
        private List<ModelSketch> Owning(IEnumerable<ModelSketch> named,
            SW.ISketchPoint picked, PickBox? region)
        {
            // When the point's model position cannot be read, no owner is found and the pick falls
            // back to the untold label.
            if (SketchGeometry.PointInModel(picked) is not { } point) return new List<ModelSketch>();

            // Positions compare per axis within 100 nm; with a region, the candidate's own copy of
            // that point must also lie inside the zoomed box.
            return named.Where(candidate => candidate.Points.Any(own =>
                    Same(own, point) && (region is not { } box
                        || box.Holds(Placed(candidate, own, _toSheet))))).ToList();
        }

        /// <summary>Each sketch's own points that stand in the outline, strongest first.</summary>
        private static Dictionary<ModelSketch, List<Probe>> Probes(
            IReadOnlyList<ModelSketch> sketches, double[] toSheet, double[] outline)
        {
            var kept = new Dictionary<ModelSketch, List<SheetPoint>>(
                ReferenceEqualityComparer.Instance);
            foreach (ModelSketch sketch in sketches)
            {
                // Points outside the view outline are dropped here, so a sketch lying wholly off
                // the view has an empty list and Survey returns null for it.
                kept[sketch] = sketch.Points
                    .Select(point => Placed(sketch, point, toSheet))
                    .Where(point => ViewRegions.Encloses(outline, point)).ToList();
            }

            // Across sketches: a wanted sketch answers for one of its points standing over
            // another sketch, and its off-sheet points never do.
            var everyPoint = kept.SelectMany(pair => pair.Value
                .Select(point => (Sketch: pair.Key, point))).ToList();

            // The same reference comparer as kept, so two sketches that compare equal by value
            // still get their own probes; at most eight points per sketch, the most isolated
            // first.
            return kept.ToDictionary(pair => pair.Key, pair => pair.Value
                .Select(point => new Probe(point, Clearance(pair.Key, point, everyPoint)))
                .OrderByDescending(probe => probe.ClearanceM).Take(ProbedPoints).ToList(),
                (IEqualityComparer<ModelSketch>)ReferenceEqualityComparer.Instance);
        }

        private static double Clearance(ModelSketch sketch, SheetPoint point,
            IEnumerable<(ModelSketch Sketch, SheetPoint Point)> everyPoint)
        {
            // Only points of other sketches count, so a sketch whose points all stand alone, or
            // the only sketch, gets infinite clearance and is probed first.
            return everyPoint.Where(other => !ReferenceEqualityComparer.Instance.Equals(other.Sketch, sketch))
                .Select(other => Distance(other.Point, point)).DefaultIfEmpty(double.PositiveInfinity).Min();
        }

        private static SheetPoint Placed(ModelSketch sketch, double[] point, double[] toSheet)
        {
            // Sketch points go through the sketch placement into the drawn model first, then
            // through the view's transform onto the sheet.
            Vec3 onSheet = ComponentTransform.TransformPointMeters(
                sketch.Placement, new Vec3(point[0], point[1], point[2]));
            return ViewRegions.OnSheet(toSheet, new[] { onSheet.X, onSheet.Y, onSheet.Z });
        }

        /// <summary>When one owner could not be told apart from another standing at the point.</summary>
        private static string Untold(string name) => "a " + name + " it could not be told apart from";

        private static double Distance(SheetPoint a, SheetPoint b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        private static bool Same(double[] a, double[] b) =>
            a.Zip(b).All(pair => Math.Abs(pair.First - pair.Second) <= SamePointM);

        /// <summary>What stood at a point.</summary>
        private readonly record struct Pick(PickKind Kind, string Owner)
        {
            public static readonly Pick Ours = new(PickKind.Ours, "");
            public static readonly Pick Nothing = new(PickKind.Nothing, "");
            public static Pick Under(string owner) => new(PickKind.Other, owner);
        }

        private enum PickKind
        {
            /// <summary>A point of the sketch in question.</summary>
            Ours,

            /// <summary>No sketch point at all: the view's own lines, or empty space.</summary>
            Nothing,

            /// <summary>Another sketch's point, named by <see cref="Pick.Owner"/>.</summary>
            Other,
        }

        /// <summary>A point to pick, and how alone it stands among the rest of its sketch.</summary>
        private readonly record struct Probe(SheetPoint At, double ClearanceM);
    }

    /// <summary>
    /// Conversions between a view's own sketch coordinates and the sheet, from the view's
    /// position and scale.
    /// </summary>
    public static class ViewSketchSpace
    {
        /// <summary>A sheet point expressed in the view's own sketch coordinates.</summary>
        public static (double X, double Y) SheetToView(
            double sheetX, double sheetY, double[] viewPosition, double viewScale)
        {
            (double originX, double originY) = Origin(viewPosition);
            // A zero or negative scale would divide by zero or mirror, so it is taken as 1.
            double scale = SafeScale(viewScale);
            return ((sheetX - originX) / scale, (sheetY - originY) / scale);
        }

        /// <summary>A point in the view's own sketch coordinates, in sheet metres.</summary>
        public static (double X, double Y) ViewToSheet(
            double viewX, double viewY, double[] viewPosition, double viewScale)
        {
            (double originX, double originY) = Origin(viewPosition);
            double scale = SafeScale(viewScale);
            // The inverse of SheetToView: view (0.4, 0.2) at scale 0.5 with origin (0.1, 0) lands
            // at sheet (0.3, 0.1).
            return (originX + viewX * scale, originY + viewY * scale);
        }

        /// <summary>
        /// The view's scale, or one where it is not positive.
        /// </summary>
        public static double SafeScale(double viewScale) =>
            viewScale > 0 ? viewScale : 1.0;

        private static (double X, double Y) Origin(double[] viewPosition) =>
            viewPosition == null || viewPosition.Length < 2 ? (0, 0) : (viewPosition[0], viewPosition[1]);
    }
}
