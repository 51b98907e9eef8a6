using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using SolidWorks.Interop.sldworks;
using System;
using System.Collections.Generic;
using System.Linq;
using DatumScheme = Vellafen.Drawings.Model.DatumScheme;

namespace Vellafen.Drawings.Execution
{
    // Places the datum scheme on the drawing. Each datum is tagged on an edge of an orthographic view that
    // shows its face edge-on. The baseline view is the one whose normal matches the most common hole axis.
    // A datum with no suitable view to sit on is dropped rather than misplaced, and the reason reaches the
    // run warnings.
    internal static class DatumSchemeStage
    {
        public readonly record struct Result(int Tagged, int Located);

        public static Result Apply(IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
            IReadOnlyDictionary<string, IView> viewsByPlannedId, DatumSchemePlan plan, ModelGeometryIndex geometry,
            List<string> warnings, double[] drawableArea, SheetOccupancy occupancy, bool datumSheetExistsElsewhere)
        {
            // While geometric tolerancing is switched off, the stage places no datum.
            if (!GeometricTolerancePolicy.IsEnabled())
            {
                return new Result(0, 0);
            }

            if (plan is null || plan.Features is null || plan.Features.Count == 0 || geometry is null)
            {
                return new Result(0, 0);
            }

            // Hosts keep executed-step order, which decides both the fallback baseline and the
            // search order in EdgeOnHost.
            var hosts = OrthographicHosts(executedSteps, viewsByPlannedId);
            if (hosts.Count == 0)
            {
                if (datumSheetExistsElsewhere)
                {
                    // The datum already exists on another sheet, so the missing views here are not worth a warning.
                    return new Result(0, 0);
                }

                warnings.Add("datum scheme: no orthographic view was built, so the datum frame could not be placed — an ASME frame must sit on the faces it references");
                return new Result(0, 0);
            }

            var baseline = BaselineHost(hosts, geometry);
            var located = DatumBaselineWriter.Apply(
                drawingModelDoc, drawing, baseline.View, baseline.ViewId, baseline.Kind,
                SchemeOf(plan), geometry, warnings);
            // Reserve the annotations already on the host views before any tag is placed, so a tag is never
            // settled over them.
            occupancy.ReserveAll(DrawingDocumentProbe.AnnotationBoxes(hosts.Select(host => host.View), warnings));

            var tagged = TagDatumFeatures(
                drawingModelDoc, drawing, hosts, baseline, plan, warnings, drawableArea, occupancy);

            // Tagged and Located are counted independently: located dimensions can be placed even
            // when every tag is skipped.
            return new Result(tagged, located.Placed);
        }

        // At most three datums are tagged, one per face; a datum whose face no built view shows edge-on is
        // skipped with its reason.
        private static int TagDatumFeatures(IModelDoc2 drawingModelDoc, IDrawingDoc drawing, IReadOnlyList<Host> hosts,
            Host baseline, DatumSchemePlan plan, List<string> warnings, double[] drawableArea, SheetOccupancy occupancy)
        {
            var placedFaces = new Dictionary<int, string>();
            var placed = new List<string>();
            var skipped = new List<string>();
            var viewList = string.Join(", ", hosts.Select(host => host.ViewId));

            // Only the first three plan features are considered, matching the three faces a datum
            // frame can reference.
            foreach (var feature in plan.Features.Take(3))
            {
                var faceNormal = GeometryAxis.PlaneNormalTo(feature.NormalAxis);

                // Keyed by normal axis, so a second datum on an already tagged face is skipped
                // rather than stacked on the same face.
                if (placedFaces.TryGetValue(feature.NormalAxis, out var faceOwner))
                {
                    skipped.Add($"{feature.Label} (datum {faceOwner} already names the {faceNormal} face, and one face cannot carry two datums)");
                    continue;
                }

                var host = EdgeOnHost(hosts, baseline, feature.NormalAxis);
                if (host is null)
                {
                    skipped.Add($"{feature.Label} (every view built — {viewList} — looks along {GeometryAxis.Name(feature.NormalAxis)}, so the {faceNormal} face it names is drawn face-on and carries no edge to attach to)");
                    continue;
                }

                var hostValue = host.Value;
                // The datum edge runs along the view axis that is not the datum normal: a face
                // normal to the frame's horizontal axis is tagged on an edge traced along the
                // vertical axis, and otherwise along the horizontal.
                var normalAxis = feature.NormalAxis == hostValue.Frame.HorizontalAxis ? hostValue.Frame.VerticalAxis : hostValue.Frame.HorizontalAxis;

                // The annotation names are captured before insertion so the new tag can be told
                // apart from existing annotations afterwards.
                var before = DrawingViewAnnotations.AnnotationNames(hostValue.View);
                var result = DrawingAnnotationInsertOps.AddDatumTag(drawingModelDoc, drawing, DrawingViewNames.OrPlaceholder(hostValue.View), null, feature.Label,
                    _ => ViewCircularEdgeSelector.SelectDatumEdge(hostValue.View, normalAxis, feature.NormalAxis, false));

                if (!result.Success)
                {
                    skipped.Add($"{feature.Label} ({result.Message})");
                    continue;
                }

                // Settling and recording the face happen only after a successful insert, so a
                // failed insert leaves the face free for a later feature.
                SettleDatumTag(hostValue, before, feature.Label, drawableArea, occupancy, warnings);
                placedFaces[feature.NormalAxis] = feature.Label;
                placed.Add($"{feature.Label} on the {faceNormal} face in {hostValue.ViewId}");
            }

            if (placed.Count > 0)
            {
                // The placed summary is added as a warning so the plan's reason reaches the run
                // output alongside any skips.
                warnings.Add("datum scheme: placed " + string.Join(", ", placed) + " — " + plan.Reason);
            }

            if (skipped.Count > 0)
            {
                warnings.Add(
                    $"datum scheme: {skipped.Count} datum feature symbol(s) could not be attached " +
                    $"({string.Join("; ", skipped)}) — the located dimensions still measure from those faces, but the " +
                    "sheet does not name them");
            }

            // The count covers only tags that were inserted, not ones that failed to settle clear.
            return placed.Count;
        }

        // A datum symbol is its own annotation, so it is settled clear of the others; one that cannot be moved
        // clear is reported.
        private static void SettleDatumTag(Host host, HashSet<string> before, string label, double[] drawableArea,
            SheetOccupancy occupancy, List<string> warnings)
        {
            // If no new annotation is found the tag is left unsettled and nothing is reported.
            var tag = DrawingViewAnnotations.NewestAnnotation(host.View, before);
            if (tag is null)
            {
                return;
            }

            var settled = AnnotationSettler.Settle(
                tag, DrawingViewAnnotations.Outline(host.View), drawableArea, occupancy, DrawingLayoutConstants.MaxLeaderMetres);

            // Other settle outcomes are accepted without a warning.
            if (settled.Outcome is AnnotationSettler.Result.NoFreeSlot or AnnotationSettler.Result.MoveRejected)
            {
                warnings.Add(
                    $"datum scheme: datum {label} in {host.ViewId} prints over another annotation and could " +
                    "not be moved clear without pulling it off the face it names — separate them by hand");
            }
        }

        private static Host? EdgeOnHost(IReadOnlyList<Host> hosts, Host baseline, int normalAxis)
        {
            // The baseline is tried first so datums gather on the baseline view when it can show
            // them; other hosts are tried in executed-step order.
            if (baseline.Frame.ShowsPlaneNormalTo(normalAxis))
                return baseline;

            foreach (var host in hosts)
                if (host.Frame.ShowsPlaneNormalTo(normalAxis))
                    return host;

            return null;
        }

        private static DatumScheme? SchemeOf(DatumSchemePlan plan)
        {
            var features = plan.Features
                .Select(feature => new DatumFeature(feature.Label, feature.NormalAxis, true, feature.Reason ?? ""))
                .ToList();
            // DatumScheme needs exactly three datums; a plan with fewer yields null and only the
            // first three are used when there are more.
            return features.Count >= 3 ? new DatumScheme(features[0], features[1], features[2], plan.Reason ?? "") : null;
        }

        // Every executed orthographic step with an id, a known axis frame and a built view is a host.
        private static IReadOnlyList<Host> OrthographicHosts(IReadOnlyList<ViewExecutionPlanner.Step> executedSteps,
            IReadOnlyDictionary<string, IView> viewsByPlannedId)
        {
            // Steps without an id, non-orthographic steps, kinds with no axis frame, and steps
            // whose view was not built are all excluded.
            return executedSteps
                .Where(step => step.Spec.Id is { Length: > 0 } && DrawingViewKinds.IsOrthographic(step.Spec.Kind))
                .Select(step => (id: step.Spec.Id, kind: step.Spec.Kind, frame: StandardViewAxes.For(step.Spec.Kind)))
                .Where(candidate => candidate.frame is not null && viewsByPlannedId.ContainsKey(candidate.id))
                .Select(candidate => new Host(candidate.id, viewsByPlannedId[candidate.id], candidate.kind, candidate.frame!))
                .ToList();
        }

        // The host looking along the most common hole axis wins; otherwise the first host.
        private static Host BaselineHost(IReadOnlyList<Host> hosts, ModelGeometryIndex geometry)
        {
            // Holes are grouped by axis and the largest group wins; with no holes the default is
            // null, so no host is preferred. Ties go to whichever group GroupBy yields first.
            var holeAxis = geometry.Holes
                .GroupBy(HoleGrouping.AxisOf)
                .OrderByDescending(group => group.Count())
                .Select(group => (int?)group.Key)
                .FirstOrDefault();

            var preferred = hosts.FirstOrDefault(host => holeAxis is not null && host.Frame.NormalAxis == holeAxis.Value);
            // A Host that is default has a null ViewId, so an empty id marks "no preferred host";
            // hosts never holds a default entry because every host has a non-empty id.
            return string.IsNullOrEmpty(preferred.ViewId) ? hosts[0] : preferred;
        }

        private readonly record struct Host(string ViewId, IView View, string Kind, ViewAxisFrame Frame);
    }
}
