namespace Vellafen.AddIn.Core.DynamicContext
{
    using System.Collections.Generic;
    using System.Linq;
    using Vellafen.FeatureEngine.Base;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;

    /// <summary>
    /// Reads the solid bodies of a part document and describes how they are connected.
    /// </summary>
    internal static class BodyStructureReport
    {
        /// <summary>
        /// Returns null for zero or one solid body, and also for a document that is not a part.
        /// </summary>
        internal static object For(IModelDoc2 doc)
        {
            var extents = SolidBodyExtents(doc, out var totalBodyCount, out var solidBodies);

            // A single solid models no cross-body geometry, so no probe is needed and none is built.
            return totalBodyCount <= 1
                ? null
                : From(extents, totalBodyCount,
                    SolidWorksBodyContactProbe.For(solidBodies, extents));
        }

        /// <summary>
        /// What backs a "disjoint" call, worded for the prompt.
        /// </summary>
        internal static string ContactEvidenceNote(BodyContactEvidence evidence)
        {
            switch (evidence)
            {
                case BodyContactEvidence.GeometryConfirmed:
                    return "solidGeometry: every pair whose bounding boxes met was confirmed against the solids " +
                           "themselves, so islandCount and the overlaps below are real contact, not box proximity.";
                case BodyContactEvidence.GeometryPartial:
                    return "solidGeometryPartial: this part has more touching-box pairs than one probe budget covers. " +
                           "The closest pairs were confirmed against the solids; pairs beyond the budget were left " +
                           "UNJOINED rather than assumed touching, so islandCount is an UPPER bound — some of these " +
                           "groups may in fact meet. Call measure_distance between two named bodies to settle one.";
                default:
                    return "boundingBoxOnly: bodies were grouped by bounding-box proximity, which OVERSTATES " +
                           "connectivity — a body sitting inside another's bore or envelope reads as connected to " +
                           "it. Treat islandCount as a LOWER bound on the number of separate pieces.";
            }
        }

        /// <summary>
        /// Said whenever any body went unmeasured.
        /// </summary>
        internal static string UnmeasuredBodiesNote(int unmeasured) =>
            $"{unmeasured} of these bodies had no readable bounding box, so islandCount and every gap below " +
            "cover only the bodies that could be measured. An unmeasured body may be floating free or " +
            "interpenetrating and this connectivity report would not show it.";

        internal static object From(IReadOnlyList<BodyExtent> extents, int totalBodyCount) =>
            From(extents, totalBodyCount, null);

        internal static object From(
            IReadOnlyList<BodyExtent> extents, int totalBodyCount, IBodyContactProbe probe)
        {
            // 0.05 is handed to the connectivity analysis together with the probe. When the probe
            // is null, as in the two-argument overload, nothing beyond bounding boxes is measured.
            var report = BodyConnectivity.Analyze(extents, probe, 0.05);
            // Bodies that could not be measured are absent from extents, so this difference counts
            // them. The related fields stay null when it is zero, so they drop out of the report.
            var unmeasured = totalBodyCount - extents.Count;
            return new
            {
                bodyCount = totalBodyCount,
                unmeasuredBodyCount = unmeasured > 0 ? (int?)unmeasured : null,
                note = unmeasured > 0 ? UnmeasuredBodiesNote(unmeasured) : null,
                contactEvidence = ContactEvidenceNote(report.Evidence),
                islandCount = report.IslandCount,
                islands = report.Islands.Select(i => i.BodyNames).ToList(),
                loneBodies = report.LoneBodyNames,
                widestGaps = report.WidestGaps.Select(g => new { a = g.BodyA, b = g.BodyB, gapMm = g.GapMm }).ToList(),
                // True when there is more than one island and every widest gap is within running
                // clearance. It describes clearance only and says nothing about overlap.
                widestGapsAreRunningClearance = report.IslandCount > 1 &&
                                                report.WidestGaps.Count > 0 &&
                                                report.WidestGaps.All(g => g.IsRunningClearance),
                boundingBoxOverlaps = report.BoxOverlaps
                    .Select(o => new { a = o.BodyA, b = o.BodyB, overlapMm = o.OverlapMm }).ToList()
            };
        }

        /// <summary>
        /// Every solid body's measured bounding box.
        /// </summary>
        internal static List<BodyExtent> SolidBodyExtents(IModelDoc2 doc) =>
            SolidBodyExtents(doc, out _, out _);

        /// <summary>
        /// As above, but also hands back the total body count and the RAW body array the measurement
        /// was taken from. <paramref name="solidBodies"/> is the same sequence, index for index,
        /// whether or not a body was measurable.
        /// </summary>
        internal static List<BodyExtent> SolidBodyExtents(IModelDoc2 doc, out int totalBodyCount, out object[] solidBodies)
        {
            totalBodyCount = 0;
            solidBodies = null;
            var extents = new List<BodyExtent>();
            var part = doc as IPartDoc;
            if (part == null) return extents;

            // A missing or non-array result is treated as no bodies, leaving the count at 0 and
            // solidBodies null.
            if (!(part.GetBodies2((int)swBodyType_e.swSolidBody, false) is object[] bodies))
                return extents;

            solidBodies = bodies;
            totalBodyCount = bodies.Length;
            for (var i = 0; i < bodies.Length; i++)
            {
                // A non-IBody2 entry is skipped but still counted in totalBodyCount, and its index
                // is still used.
                if (!(bodies[i] is IBody2 body)) continue;
                try
                {
                    if (!(body.GetBodyBox() is double[] box) || box.Length < 6) continue;
                    var box6 = new double[6];
                    // Converts from meters to millimeters, so a box side of 0.025 m becomes 25 mm.
                    for (var b = 0; b < 6; b++) box6[b] = MeasurementPrecision.LengthMmFromMeters(box[b]);
                    var name = body.Name;
                    // BodyExtent keeps the raw array index i, so extents can be matched back to
                    // solidBodies even after skipped bodies. Unnamed bodies get a 1-based fallback
                    // name, so index 0 becomes Body1.
                    extents.Add(new BodyExtent(i, string.IsNullOrWhiteSpace(name) ? $"Body{i + 1}" : name, box6));
                }
                catch
                {
                    // A body we cannot measure is dropped; totalBodyCount still counts it.
                }
            }

            return extents;
        }
    }
}
