/*
 * Creates a SolidWorks sketch on a default plane, a named reference plane, a resolved flat face or
 * the current selection, draws the spec's entities in it, then checks whether the profile it built
 * is closed. ValidateSpec and CheckPreconditions reject bad input and wrong document states before
 * anything is opened. ExecuteCore selects the target and toggles InsertSketch to enter edit mode.
 * It draws the ordinary entities, then the chamfers and fillets, then toggles InsertSketch again
 * to leave. It then reads the built segments back and compares them with the closure measured on
 * the request. A failed closure check becomes a ClosureRefusal, and a pass becomes a success
 * result with warnings, details, a read-back receipt and the sketch frame. A failure while drawing
 * aborts edit mode and deletes the partial sketch by the name captured when it opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchRelation;
using Vellafen.FeatureEngine.Audit;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Vellafen.FeatureEngine.Operations.SketchCreate
{
    /// <summary>
    /// Opens a sketch on a standard plane, a reference plane or a planar face, draws the
    /// requested entities, and checks the closure of the profile SolidWorks actually built.
    /// </summary>
    public sealed class SketchCreateExecutor : FeatureOperatorBase<SketchCreateSpec>
    {
        /// <summary>
        /// Tool names quoted in the repair advice that ClosureRefusal appends, but only when the
        /// failed sketch was kept in the tree.
        /// </summary>
        private const string SketchRepairTools =
            "sketch_trim_corner / sketch_extend / add_sketch_relation(coincident) / sketch_move_entities";

        /// <summary>
        /// Limits how many drifted contours DescribeDrift names one by one. With five drifted
        /// contours, three are described and the text ends with "; and 2 more contour(s)."
        /// </summary>
        private const int DriftsNamedInSummary = 3;

        /// <summary>
        /// Passed to SketchFrameReport.Detail to say which values in this result are in sketch
        /// coordinates rather than model coordinates.
        /// </summary>
        private const string SketchCoordinatesInThisResult =
            "the x/y you sent for every entity, and every gaps[].atXmm/atYmm and placementDatum offset above";

        /// <summary>
        /// Shared by RefuseCurvedTarget and by the check after InsertSketch, so a curved face gives
        /// the same advice whether it is caught before or after the open.
        /// </summary>
        private const string CurvedTargetResolution =
            "Give it something flat: create_reference_plane tangent to that face (or offset from the " +
            "standard plane the axis lies in), then create_sketch with refPlaneName=<the new plane>. " +
            "A standard plane (plane='front'/'top'/'right') works too when the profile is not tied to " +
            "the curved surface.";

        // Surface type reported when the face's surface cannot be classified.
        private const string UnreadableSurfaceType = "curved";

        /// <summary>
        /// Whether a sketch that failed its closure check should be kept so it can be repaired in
        /// place rather than removed.
        /// </summary>
        internal static bool ClosureFailureIsRepairableInPlace(
            ContourValidationResult validation, bool realDrop)
        {
            // A sketch is kept for in-place repair when the request closes but the built geometry
            // does not, when contours overlap, or when an open chain has exactly one gap. An open
            // chain with two gaps, or any other rejection, is not repairable in place, so the
            // caller tries to delete it.
            return realDrop
                || validation.Rejection == ContourRejection.OverlappingContours
                || (validation.Rejection == ContourRejection.OpenChain && validation.Gaps.Count == 1);
        }

        /// <summary>
        /// Converts a closure/overlap failure into a PRECONDITION_FAILED result with the measured
        /// cause, what happened to the sketch, and how to resolve it.
        /// </summary>
        internal static OperationResult ClosureRefusal(
            string sketchName, ContourValidationResult validation, RealizedContour realized,
            bool realDrop, int drawnEntities, bool sketchKept, bool sketchRemoved)
        {
            // A blank name falls back to the generic phrase so the messages below still read as
            // sentences.
            var quoted = string.IsNullOrWhiteSpace(sketchName) ? "the sketch" : $"'{sketchName}'";
            // In the realDrop case the request itself measured as closed, so the text reports the
            // request's contour and entity counts beside the built segment count. It adds the gap
            // location only when the read-back measured one. Otherwise the validator's own summary
            // already describes the fault.
            var measured = realDrop
                ? $"The coordinates sent DID close — the validator measured {validation.ContourCount} " +
                  $"contour(s) over {validation.PathEntityCount} path entit(ies) with no gap. SolidWorks " +
                  $"then built {realized.SegmentCount} segment(s) whose profile reads as OPEN" +
                  (realized.HasMeasuredGap
                      ? $": nearest unmet endpoint ~{realized.GapMm:0.###} mm from its neighbour, near " +
                        $"({realized.GapXmm:0.##}, {realized.GapYmm:0.##}) mm."
                      : ".") +
                  " A requested segment was dropped or repositioned as it was drawn; the coordinates " +
                  "are not the fault."
                : validation.Summary;

            // Headline checks in the same order as the other texts here: a real drop first, then
            // overlap, then an open profile.
            var friendly = realDrop
                ? $"SolidWorks did not build the closed profile that was requested in {quoted}."
                : validation.Rejection == ContourRejection.OverlappingContours
                    ? "Sketch contours overlap."
                    : "Sketch profile is not closed.";

            // Three outcomes: kept in place, deleted, or neither. The last covers a failed delete
            // and a blank sketch name, since both leave sketchRemoved false.
            var removal = sketchKept
                ? $"The sketch {quoted} was KEPT so it can be repaired in place — delete it with " +
                  $"delete_feature before drawing a replacement, or a second attempt stacks " +
                  $"on top of it."
                : sketchRemoved
                    ? "The partial sketch was removed so it does not stack — fix the coordinates and " +
                      "call create_sketch again."
                    : "Could not auto-remove the partial sketch; delete it manually or call " +
                      $"delete_feature before retrying.";

            // Repair instructions apply only to a sketch that is still in the tree, so the
            // addendum is empty when the sketch was removed.
            var keepAddendum = sketchKept
                ? " Close it on the existing sketch with " + SketchRepairTools + ", using the gap " +
                  "coordinates in `gaps` on this result."
                : "";
            // Uses the same order as the headline. For a real drop it tells the caller not to
            // resend coordinates, because the request already validated as closed and resending it
            // would rebuild the same thing.
            var resolution = realDrop
                ? "Do NOT adjust the endpoint coordinates — this tool already certified them as " +
                  "coincident, so re-sending them changes nothing. Call get_sketch_introspection" +
                  $"(sketchName={quoted}) to see which segment SolidWorks actually built versus what " +
                  "was asked for." + keepAddendum
                : validation.Rejection == ContourRejection.OverlappingContours
                    ? "Merge the overlapping contours into one closed outline (trim the shared " +
                      "boundary), or move them apart. Do NOT pass requireClosed=false — the profile " +
                      "is already closed; it is the overlap SolidWorks refuses, and an open sketch " +
                      "cannot be extruded at all." + keepAddendum
                    : "Adjust endpoint coordinates so consecutive entities share exact points and the " +
                      "loop closes; or pass requireClosed=false if an open sketch is intended." +
                      keepAddendum;

            // sketchRemoved is passed as partialRemoved, so the "partialSketchRemoved" key appears
            // only when the delete actually succeeded.
            var details = BuildContourDetails(validation, drawnEntities, sketchRemoved, realized);
            // True only when the sketch stayed in the tree for an in-place repair.
            details["sketchKept"] = sketchKept;
            // FeatureName and RetainedForRepair name the sketch only when it was kept. A kept
            // sketch with a blank name gives an empty retained list rather than an array holding a
            // blank entry. Errors carries only the measured cause, while the user-facing message
            // joins headline, cause and removal.
            return new OperationResult
            {
                Success = false,
                FeatureName = sketchKept ? sketchName : null,
                RetainedForRepair = sketchKept && !string.IsNullOrWhiteSpace(sketchName)
                    ? new[] { sketchName }
                    : System.Array.Empty<string>(),
                ErrorType = "PRECONDITION_FAILED",
                UserFacingMessage = $"{friendly} {measured} {removal}",
                Resolution = resolution,
                Errors = new[] { measured },
                Details = details,
            };
        }

        /// <summary>
        /// Attaches a mutation receipt that compares the requested profile with the profile read
        /// back from the built geometry. The verdict stays pending for the host to evaluate.
        /// </summary>
        internal static OperationResult AttachRealizedContourReceipt(
            OperationResult result, string sketchName, ContourValidationResult validation,
            RealizedContour realized, int profileSegmentsCreated, ContourDriftReport drift,
            SketchPointM anchor)
        {
            // When the verdict cannot judge the read-back (for example, no segments could be
            // read), the result is returned with no receipt at all.
            var readback = ContourReadbackVerdict.Of(
                sketchName, validation, realized, profileSegmentsCreated, drift);
            if (!readback.Judged)
            {
                return result;
            }

            // One id ties the receipt to its single evidence entry.
            var mutationId = Guid.NewGuid().ToString("N");
            // The drift clause is claimed in "expected" only when drift was actually compared. It
            // is reused in "after" when no drift was found.
            var drifted = drift.Compared ? ", every compared segment where it was requested" : "";
            // Example: 4 profile segments drawn for a closed request with drift compared gives "4
            // segment(s) or more, closed, every compared segment where it was requested".
            var expected = $"{profileSegmentsCreated} segment(s) or more, " +
                $"{(validation.Closed ? "closed" : "open")}{drifted}";
            // Closure is shown as unverified when some built segments could not be read, so a
            // partial read-back is never presented as a closed or open verdict.
            var closure = !realized.ClosureVerified
                ? $"{realized.SegmentCount} segment(s), closure unverified " +
                  $"({realized.UnreadableSegmentCount} segment(s) could not be read back)"
                : $"{realized.SegmentCount} segment(s), {(realized.Closed ? "closed" : "open")}";
            // When contours drifted, their count replaces the "where it was requested" clause.
            var after = closure + (drift.Drifts
                ? $", {drift.Drifted.Count} contour(s) away from the requested coordinates"
                : drifted);

            // A mismatch summary explains the closure side only when closure itself disagrees. It
            // gives the gap location when a positive gap was measured, and otherwise says a
            // segment was dropped or rejected. The drift description is added after either.
            var summary = readback.Matches
                ? $"Sketch '{sketchName}' read back from the built geometry as {after}, matching the requested profile."
                : $"Sketch '{sketchName}' was requested as {expected} but the built geometry reads as {after}" +
                  (readback.ClosureMatches
                      ? "."
                      : realized.GapMm > 0d
                          ? $" — nearest unmet endpoint ~{realized.GapMm:0.###} mm from its neighbour, near " +
                            $"({realized.GapXmm:0.##}, {realized.GapYmm:0.##}) mm."
                          : " — a requested segment was dropped or rejected.") +
                  (drift.Drifts
                      ? " " + DescribeDrift(drift, anchor)
                      : "");

            // The receipt describes a create, so "before" is "no sketch". The verification state
            // stays pending, while the evidence already carries this code's match and
            // contradiction flags.
            var receipt = new MutationReceipt
            {
                MutationId = mutationId,
                ToolName = "create_sketch",
                ClaimedSuccess = true,
                Intent = MutationIntent.Create,
                ExpectedFeatureName = sketchName,
                Verification = new VerificationReceipt
                {
                    State = VerificationState.VerificationPending,
                    Summary = "Pending host evaluation of the sketch geometry read-back.",
                    Evidence = new[]
                    {
                        new VerificationEvidence
                        {
                            Kind = VerificationEvidenceKind.Readback,
                            Source = "SketchCreateExecutor.RealizedContour",
                            MutationId = mutationId,
                            Successful = true,
                            Semantic = true,
                            Changed = true,
                            MatchesExpected = readback.Matches,
                            ContradictsExpected = readback.Contradicts,
                            Before = "no sketch",
                            After = after,
                            Expected = expected,
                            Summary = summary,
                        },
                    },
                },
            };

            // WithMutationReceipt returns the result that carries the receipt; the input result is
            // passed in and the returned one is what callers use.
            return result.WithMutationReceipt(receipt);
        }

        /// <summary>
        /// Advises emitting the consuming extrude in the same round, unless the read-back
        /// contradicts the requested profile.
        /// </summary>
        internal static string SameRoundConsumerNote(
            string sketchName, ContourReadbackVerdict readback)
        {
            // The advice is skipped when the read-back contradicts the request, so the caller is
            // not told to extrude a profile that did not build as asked. The empty string lets
            // ExecuteCore concatenate unconditionally.
            if (!readback.Contradicts)
            {
                return " Emit create_boss_extrude/create_cut_extrude in the " +
                       "SAME round as this call next time — waiting for '" + sketchName + "' costs " +
                       "a round for nothing. SolidWorks names the sketch, so in that same round OMIT " +
                       "sketchName and the consumer takes the sketch this call just created. Name it " +
                       "('" + sketchName + "') only in a LATER round, once you have read it here.";
            }
            return string.Empty;
        }

        /// <summary>
        /// What the drifted sketch reads back as, in the coordinates the caller sent, named per
        /// contour (at most <see cref="DriftsNamedInSummary"/> of them).
        /// </summary>
        internal static string DescribeDrift(ContourDriftReport drift, SketchPointM anchor)
        {
            // Each contour describes itself relative to the anchor, so positions are given in the
            // frame of the x/y the caller sent, not in the shifted drawing frame.
            var names = string.Join("; ", drift.Drifted.Take(DriftsNamedInSummary).Select(d => d.Describe(anchor)));
            // Adds a count of the contours left out when more than three drifted; otherwise the
            // list just ends with a period.
            var more = drift.Drifted.Count > DriftsNamedInSummary ? $"; and {drift.Drifted.Count - DriftsNamedInSummary} more contour(s)." : ".";
            return "The built geometry is NOT where it was asked for: " + names + more +
                   " Measured in the same frame as the x/y you sent. Remove it with revert_last_step " +
                   "and redraw it before building on it.";
        }

        /// <summary>
        /// The closure verdict rests on the request unless the read-back contradicts a closed
        /// profile, so a read-back that is unavailable does not by itself mark the profile open.
        /// </summary>
        internal static bool ProfileIsClosed(ContourValidationResult validation, RealizedContour realized)
        {
            return validation.Closed && !realized.ContradictsClosedProfile;
        }

        /// <summary>
        /// Builds the details map shared by ClosureRefusal and the success path. With no read-back,
        /// the default RealizedContour stands in.
        /// </summary>
        internal static Dictionary<string, object> BuildContourDetails(
            ContourValidationResult validation, int drawnEntities, bool partialRemoved,
            RealizedContour realized = default)
        {
            // "closed" is the combined verdict and "specClosed" is the request alone. They differ
            // only when the built geometry contradicts a closed request.
            var details = new Dictionary<string, object>
            {
                ["closed"] = ProfileIsClosed(validation, realized),
                ["specClosed"] = validation.Closed,
                ["verifiedFromGeometry"] = realized.ClosureVerified,
                ["drawnEntities"] = drawnEntities,
                ["pathEntities"] = validation.PathEntityCount,
                ["closedShapes"] = validation.ClosedShapeCount,
                ["contours"] = validation.ContourCount,
            };
            // Optional keys are added only when they carry information, so a clean closed sketch
            // gets the counts alone.
            if (validation.Rejection != ContourRejection.None)
            {
                details["rejection"] = validation.Rejection.ToString();
            }
            if (realized.Available)
            {
                details["realizedSegments"] = realized.SegmentCount;
            }
            // Reported separately so a caller can see why closure was not verified against
            // geometry.
            if (realized.UnreadableSegmentCount > 0)
            {
                details["unreadableSegments"] = realized.UnreadableSegmentCount;
            }
            if (partialRemoved)
            {
                details["partialSketchRemoved"] = true;
            }
            // The gaps list exists when the request had gaps, the built geometry had a measured
            // gap, or both.
            if (validation.Gaps.Count > 0 || realized.HasMeasuredGap)
            {
                // afterEntity is made 1-based to match the "Entity #n" numbering in validation
                // messages. A gap after index 2 reports 3.
                var gaps = validation.Gaps.Select(g => new Dictionary<string, object>
                {
                    ["kind"] = g.Kind,
                    ["atXmm"] = g.AtXmm,
                    ["atYmm"] = g.AtYmm,
                    ["distanceMm"] = g.DistanceMm,
                    ["afterEntity"] = g.AfterEntityIndex + 1,
                }).ToList();
                // The built-geometry gap is appended last. It has no afterEntity, because it comes
                // from read-back segments rather than from a requested entity.
                if (realized.HasMeasuredGap)
                {
                    gaps.Add(new Dictionary<string, object>
                    {
                        ["kind"] = "builtGeometry",
                        ["atXmm"] = realized.GapXmm,
                        ["atYmm"] = realized.GapYmm,
                        ["distanceMm"] = realized.GapMm,
                    });
                }
                details["gaps"] = gaps;
            }
            return details;
        }

        /// <summary>
        /// The read-back is on unless the variable, trimmed, equals "0". " 0 " turns it off;
        /// "false" or an unset variable leaves it on.
        /// </summary>
        private static bool RealizedContourCheckEnabled()
        {
            return !string.Equals(
                Environment.GetEnvironmentVariable("VELLAFEN_REALIZED_CONTOUR_CHECK")?.Trim(), "0",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the realized contour and the raw segment readings together; the readings also
        /// feed the drift comparison in ExecuteCore. Every way of not getting segments, including
        /// an exception, yields Unavailable with an empty list.
        /// </summary>
        private static (RealizedContour Realized, IReadOnlyList<ContourSegmentReading> Readings) TryReadRealizedContour(
            IModelDoc2 doc, string sketchName, SketchPointM anchor)
        {
            var unavailable = (RealizedContour.Unavailable,
                (IReadOnlyList<ContourSegmentReading>)Array.Empty<ContourSegmentReading>());
            if (!RealizedContourCheckEnabled())
            {
                return unavailable;
            }
            try
            {
                var sketch = GetSketchByName(doc, sketchName);
                if (sketch == null)
                {
                    return unavailable;
                }
                // The segments come back as an object array through COM. A null or empty array
                // means there is nothing to measure.
                var segments = sketch.GetSketchSegments() as object[];
                if (segments == null || segments.Length == 0)
                {
                    return unavailable;
                }
                var readings = new List<ContourSegmentReading>();
                foreach (var item in segments)
                {
                    // Construction segments are skipped so that only profile geometry is measured.
                    // A segment the reader cannot interpret is left out of the list.
                    if (item is ISketchSegment segment && !SketchConstructionGeometryHelper.IsConstruction(segment))
                    {
                        var reading = SketchSegmentReader.TryRead(segment);
                        if (reading.HasValue)
                        {
                            readings.Add(reading.Value);
                        }
                    }
                }
                return (RealizedContour.From(readings, anchor), readings);
            }
            catch
            {
                return unavailable;
            }
        }

        /// <summary>
        /// Walks the feature tree from the first feature and matches the name case-insensitively,
        /// keeping only features whose specific feature is a sketch. A failure on one feature skips
        /// it, and a failure of the walk itself yields null.
        /// </summary>
        private static ISketch? GetSketchByName(IModelDoc2 doc, string sketchName)
        {
            try
            {
                for (var feature = (IFeature)doc.FirstFeature(); feature != null; feature = (IFeature)feature.GetNextFeature())
                {
                    try
                    {
                        if (string.Equals(feature.Name, sketchName, StringComparison.OrdinalIgnoreCase)
                            && feature.GetSpecificFeature2() is ISketch sketch)
                        {
                            return sketch;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Same tree walk as GetSketchByName, used by TryReadSketchFrame. The walk follows
        /// GetNextFeature from the first feature, so a sketch owned by another feature is not
        /// reached.
        /// </summary>
        private static ISketch? FindStandaloneSketchByName(IModelDoc2 doc, string sketchName)
        {
            try
            {
                for (var feature = (IFeature)doc.FirstFeature(); feature != null; feature = (IFeature)feature.GetNextFeature())
                {
                    try
                    {
                        if (string.Equals(feature.Name, sketchName, StringComparison.OrdinalIgnoreCase)
                            && feature.GetSpecificFeature2() is ISketch sketch)
                        {
                            return sketch;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Returns either a frame with an empty error, or no frame with a message naming the sketch
        /// and the cause. It never throws.
        /// </summary>
        internal static (SketchDatum.Frame? Frame, string Error) TryReadSketchFrame(IModelDoc2 doc, string sketchName)
        {
            try
            {
                var sketch = FindStandaloneSketchByName(doc, sketchName);
                if (sketch == null)
                {
                    return (null, "sketch '" + sketchName + "' was not found as a top-level feature in the tree when the frame was read " +
                        "(it may still be in edit mode, or be owned by a feature rather than standing alone).");
                }
                // The sketch-to-model transform is read first; its error text is passed through
                // with the sketch name in front.
                var sketchToModel = SketchDatum.TryReadSketchToModel(sketch, out var error);
                if (sketchToModel == null)
                {
                    return (null, "'" + sketchName + "': " + error);
                }
                return (SketchDatum.FrameFromSketchToModel(sketchToModel), "");
            }
            catch (Exception ex)
            {
                return (null, $"reading the sketch frame for '{sketchName}' threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// A null document passes here. A part document is required, and so is the absence of an
        /// open sketch, since InsertSketch toggles edit mode and would close an open sketch instead
        /// of creating a new one.
        /// </summary>
        protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchCreateSpec spec)
        {
            if (doc != null)
            {
                if (!DocumentContext.IsPart(doc))
                {
                    return PreconditionResult.Fail(
                        FeatureEngineErrors.RequiresPart("create_sketch") + " Assembly context is not supported for sketch creation yet.",
                        "Open or activate a Part document, then retry.");
                }
                var noActiveSketch = DocumentContext.RequireNoActiveSketch(doc, "create_sketch");
                if (!noActiveSketch.IsMet)
                {
                    return noActiveSketch;
                }
            }
            return PreconditionResult.Ok();
        }

        /// <summary>
        /// Returns the first problem found, checking the targets first and then each entity in
        /// order, with 1-based entity numbers in the messages. Null means the spec is valid.
        /// </summary>
        protected override IOperationResult? ValidateSpec(SketchCreateSpec spec)
        {
            if (spec.Entities == null || spec.Entities.Count == 0)
            {
                return OperationResult.ValidationFailed("create_sketch requires at least one entity to draw.");
            }
            // At least one way to place the sketch must be given. The order in which they are used
            // is decided in ExecuteCore.
            if (!spec.Plane.HasValue && !spec.UseSelectedFace && string.IsNullOrWhiteSpace(spec.FaceSelector)
                && string.IsNullOrWhiteSpace(spec.FacePid) && string.IsNullOrWhiteSpace(spec.RefPlaneName))
            {
                return OperationResult.ValidationFailed(
                    "create_sketch requires a plane (front/top/right), a reference plane name (e.g. 'Plane1'), " +
                    "a faceSelector (top/bottom/front/back/left/right, +z/-z, largest), facePid, or useSelectedFace=true.");
            }
            for (var i = 0; i < spec.Entities.Count; i++)
            {
                var e = spec.Entities[i];
                if (e.Kind == SketchEntityKind.Fillet && e.FilletRadius <= 0d)
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} (fillet) requires filletRadius > 0 (millimetres on input).");
                }
                // A positive angle selects distance-angle, and then the angle must be under 90.
                // Otherwise distance-distance needs a positive second distance. Example: distance
                // 2 and angle 45 passes; distance 2 with angle 0 and distance2 0 fails.
                if (e.Kind == SketchEntityKind.Chamfer)
                {
                    if (e.ChamferDistance <= 0d)
                    {
                        return OperationResult.ValidationFailed($"Entity #{i + 1} (chamfer) requires chamferDistance > 0 (millimetres on input).");
                    }
                    var distanceAngle = e.ChamferAngleDeg > 0d;
                    if (!distanceAngle && e.ChamferDistance2 <= 0d)
                    {
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (chamfer) requires either chamferAngleDeg>0 (distance-angle) " +
                            "or chamferDistance2>0 (distance-distance).");
                    }
                    if (distanceAngle && e.ChamferAngleDeg >= 90d)
                    {
                        return OperationResult.ValidationFailed($"Entity #{i + 1} (chamfer) angle {e.ChamferAngleDeg}° must be < 90.");
                    }
                }
                var isSlot = e.Kind is SketchEntityKind.StraightSlot or SketchEntityKind.CenterpointStraightSlot
                    or SketchEntityKind.ThreePointArcSlot or SketchEntityKind.CenterpointArcSlot;
                if (isSlot && e.Width <= 0d)
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} ({e.Kind}) requires width > 0 (millimetres on input).");
                }
                // The side count must be between 3 and 40 inclusive; 2 and 41 are both refused.
                if (e.Kind == SketchEntityKind.Polygon && (e.NumSides < 3 || e.NumSides > 40))
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} (polygon) numSides must be 3–40, got {e.NumSides}.");
                }
                // Centrepoint arcs are checked for endpoint radii here. Mismatches small enough to
                // correct pass and are adjusted later in PreprocessEntities.
                var arcMismatch = CenterArcRadiusMismatch(i, e);
                if (arcMismatch != null)
                {
                    return arcMismatch;
                }
                // Rho must lie in the open interval, so 0 and 1 are both refused.
                if (e.Kind == SketchEntityKind.Conic && (e.Rho <= 0d || e.Rho >= 1d))
                {
                    return OperationResult.ValidationFailed(
                        $"Entity #{i + 1} (conic) requires rho strictly between 0 and 1 " +
                        "(0.5 = parabola, <0.5 = ellipse, >0.5 = hyperbola). Supply: x1,y1=start, x2,y2=end, x3,y3=apex (virtual vertex), rho.");
                }
                if (e.Kind == SketchEntityKind.Spline && (e.SplinePoints == null || e.SplinePoints.Count < 2))
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} (spline) requires at least 2 points in 'points'.");
                }
                // Start and end angles closer than 0.01 degrees count as equal.
                if (e.Kind == SketchEntityKind.PartialEllipse && Math.Abs(e.StartAngleDeg - e.EndAngleDeg) < 0.01)
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} (partialEllipse) startAngleDeg and endAngleDeg must differ.");
                }
                // An equation curve needs at least one expression and both range strings. The
                // range strings are only checked for being present, not parsed.
                if (e.Kind == SketchEntityKind.EquationDrivenCurve)
                {
                    if (string.IsNullOrWhiteSpace(e.YExpression) && string.IsNullOrWhiteSpace(e.XExpression))
                    {
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (equationCurve) requires yExpression (explicit y=f(x)) " +
                            "or xExpression+yExpression (parametric).");
                    }
                    if (string.IsNullOrWhiteSpace(e.RangeStart) || string.IsNullOrWhiteSpace(e.RangeEnd))
                    {
                        return OperationResult.ValidationFailed(
                            $"Entity #{i + 1} (equationCurve) requires rangeStart and rangeEnd strings " +
                            "in the document length unit (e.g. \"0\" and \"100\" for mm).");
                    }
                }
                if (e.Kind == SketchEntityKind.SketchText && string.IsNullOrWhiteSpace(e.Text))
                {
                    return OperationResult.ValidationFailed($"Entity #{i + 1} (sketchText) requires a non-empty text string.");
                }
                // Text and points produce no segment that could be marked as construction, so the
                // flag is refused for them rather than silently ignored.
                if (e.ConstructionGeometry && e.Kind is SketchEntityKind.SketchText or SketchEntityKind.SketchPoint)
                {
                    return OperationResult.ValidationFailed(
                        $"Entity #{i + 1} ({e.Kind}) cannot be construction geometry — it produces no sketch " +
                        "segment to mark. constructionGeometry IS supported on every other kind: line, midline, rectangle, " +
                        "centerRectangle, 3pointCornerRectangle, 3pointCenterRectangle, parallelogram, circle, perimeterCircle, " +
                        "arc, threePointArc, tangentArc, straightSlot, centerpointStraightSlot, 3pointArcSlot, centerpointArcSlot, " +
                        "polygon, ellipse, partialEllipse, equationCurve, parabola, conic, spline, fillet and chamfer " +
                        "(centerline is always construction). " +
                        (e.Kind == SketchEntityKind.SketchPoint
                            ? "A sketch point never contributes to a profile, so drop the flag — it is already reference-only."
                            : "Drop the flag, or draw the shape as line/arc entities with constructionGeometry:true."));
                }
            }
            return null;
        }

        /// <summary>
        /// Default plane feature names used for SelectByID2. A part whose default planes were
        /// renamed fails that selection, and ExecuteCore then returns an error.
        /// </summary>
        private static readonly IReadOnlyDictionary<SketchTargetPlane, string> PlaneFeatureNames =
            new Dictionary<SketchTargetPlane, string>
            {
                [SketchTargetPlane.Front] = "Front Plane",
                [SketchTargetPlane.Top] = "Top Plane",
                [SketchTargetPlane.Right] = "Right Plane",
            };

        /// <summary>
        /// The datum plane chosen for a bodyless part, together with the warning that explains the
        /// substitution.
        /// </summary>
        private readonly record struct BodylessDatumPlane(SketchTargetPlane Plane, string Warning);

        /// <summary>
        /// A face selector on a part that has no solid body yet names no face; its direction axis
        /// instead picks the datum plane the first sketch goes on. Returns null unless no plane,
        /// reference plane, facePid or selected face was given and the part has no solid faces.
        /// </summary>
        private static BodylessDatumPlane? TryBodylessDatumPlane(
            IModelDoc2 doc, SketchCreateSpec spec)
        {
            // Any explicit target other than a face selector wins. The fallback also needs a part
            // document that has no solid faces.
            if (spec.Plane != null || spec.UseSelectedFace || !string.IsNullOrWhiteSpace(spec.FacePid)
                || !string.IsNullOrWhiteSpace(spec.RefPlaneName) || string.IsNullOrWhiteSpace(spec.FaceSelector)
                || !DocumentContext.IsPart(doc) || AutoFaceResolver.HasSolidFaces(doc))
            {
                return null;
            }

            // A selector with no direction axis (such as one that does not name a side) gets no
            // fallback, and the face path then handles it.
            if (!AutoFaceResolver.TryDirectionAxis(
                    spec.FaceSelector, out var axisX, out var axisY, out var axisZ))
            {
                return null;
            }

            // The dominant axis component picks the plane whose normal it is: Z gives Front, Y
            // gives Top, X gives Right. Ties prefer Z, then Y, so an axis of (1, 1, 0) gives Top.
            var plane = Math.Abs(axisZ) >= Math.Abs(axisY) && Math.Abs(axisZ) >= Math.Abs(axisX)
                ? SketchTargetPlane.Front
                : Math.Abs(axisY) >= Math.Abs(axisX) ? SketchTargetPlane.Top : SketchTargetPlane.Right;

            return new BodylessDatumPlane(
                plane,
                $"faceSelector='{spec.FaceSelector}' named a face, but this part has no solid body yet, so there is " +
                $"no face to sketch on. The first feature is sketched on a datum plane, and '{spec.FaceSelector}' " +
                $"names exactly one: {PlaneFeatureNames[plane]}. The sketch was opened there. Pass " +
                $"plane='{plane.ToString().ToLowerInvariant()}' for the first sketch of a part.");
        }

        /// <summary>
        /// Target selection follows a fixed order: an explicit or bodyless plane, then a reference
        /// plane name, then a face selector or PID, then the current selection. Each failure
        /// returns before the sketch is opened.
        /// </summary>
        protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchCreateSpec spec)
        {
            var sketchMgr = doc.SketchManager;
            if (sketchMgr == null)
            {
                return OperationResult.Error("SketchManager is unavailable on the active document.");
            }

            // faceResolution is set only in the selector/PID branch and later produces the
            // "resolvedFace" detail. resolvedFacePid comes from either face branch and feeds the
            // placement anchor.
            FaceResolution? faceResolution = null;
            string? resolvedFacePid = null;

            // A face selector on a part without a solid body falls back to the datum plane it names.
            var bodylessDatum = TryBodylessDatumPlane(doc, spec);
            // An explicit plane takes priority over the bodyless fallback.
            var targetPlane = spec.Plane ?? bodylessDatum?.Plane;

            if (targetPlane.HasValue)
            {
                // The selection is cleared first so InsertSketch opens on this plane alone.
                // SelectByID2 is called with append set to false.
                doc.ClearSelection2(true);
                var planeName = PlaneFeatureNames[targetPlane.Value];
                if (!doc.Extension.SelectByID2(planeName, "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return OperationResult.Error(
                        $"Could not select the '{planeName}'. The part may use renamed default planes; select the intended plane manually and retry with useSelectedFace=true.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(spec.RefPlaneName))
            {
                // The user supplied a reference plane by feature name.
                doc.ClearSelection2(true);
                if (!doc.Extension.SelectByID2(spec.RefPlaneName, "PLANE", 0, 0, 0, false, 0, null, 0))
                {
                    return OperationResult.Error(
                        $"create_sketch could not select reference plane '{spec.RefPlaneName}'. " +
                        $"Verify the exact name with list_features(typeFilter='plane') and retry.");
                }
            }
            else if (!string.IsNullOrWhiteSpace(spec.FaceSelector) || !string.IsNullOrWhiteSpace(spec.FacePid))
            {
                // Server-side face targeting: resolve the requested face, check it is flat, then select it by PID.
                if (!DocumentContext.IsPart(doc))
                {
                    return OperationResult.PreconditionFailed(
                        "faceSelector/facePid sketch targeting is supported only in Part documents. In an Assembly, select the component face and pass useSelectedFace=true.",
                        "Open the component as a Part, or select the face manually and retry with useSelectedFace=true.");
                }

                // The resolver supplies its own error result. On success, faceResolution is
                // guaranteed non-null for the flatness check and selection below.
                if (!FaceTargetResolver.TryResolve(
                        doc, spec.FacePid, spec.FaceSelector, "create_sketch",
                        FaceTargetFields.Default, out faceResolution!, out var faceError))
                {
                    return faceError!;
                }
                var curvedTarget = RefuseCurvedTarget(faceResolution);
                if (curvedTarget != null)
                {
                    return curvedTarget;
                }

                // The resolved face is selected by its PID. A blank PID counts as a failed
                // selection.
                doc.ClearSelection2(true);
                if (string.IsNullOrWhiteSpace(faceResolution.FacePid)
                    || !FacePidSelector.TrySelectFace(doc, faceResolution.FacePid))
                {
                    return OperationResult.PreconditionFailed(
                        "create_sketch resolved the requested face target but could not select that face.",
                        "Call locate_face to confirm the face, or sketch on a standard plane (plane='front'), then retry.");
                }
                resolvedFacePid = faceResolution.FacePid;
            }
            else
            {
                // The selection path requires something to be selected; the object at index 1 is
                // taken as the target.
                if (((doc.SelectionManager as ISelectionMgr)?.GetSelectedObjectCount2(-1) ?? 0) == 0)
                {
                    return OperationResult.PreconditionFailed(
                        "useSelectedFace=true but nothing is selected. Select a planar face first — or pass faceSelector='top' (or bottom/front/back/largest) to pick it autonomously.",
                        "Use faceSelector for autonomous builds, or set_selection to pick a planar face, then retry.");
                }
                // If the selected object is not a face, SelectedFace returns null and the
                // planarity check passes. InsertSketch then decides whether a sketch can open.
                var selectedFace = SelectedFace(doc);
                var wrongSurface = NonPlanarTarget(selectedFace, "the selected face");
                if (wrongSurface != null)
                {
                    return wrongSurface;
                }
                resolvedFacePid = selectedFace == null
                    ? null
                    : EntityPidReader.TryGetEntityPid(doc, selectedFace);
            }

            // The placement anchor is resolved before the sketch is opened, so a placement error
            // leaves nothing to clean up.
            if (!PlacementAnchor.TryResolve(doc, spec.PositionRef, resolvedFacePid,
                    out var facePlacement, out var placementError))
            {
                return placementError!;
            }

            try
            {
                using (DispatchPhaseClock.Time("openSketch"))
                {
                    // InsertSketch(true) toggles edit mode. Here it opens a sketch on the current
                    // selection; the same call later closes it.
                    sketchMgr.InsertSketch(true);
                }
            }
            catch (Exception ex)
            {
                // Only the selection is cleared on this failure; no sketch name is known yet that
                // could be deleted.
                try { doc.ClearSelection2(true); } catch { /* best-effort */ }
                return OperationResult.Error(
                    "Could not open a sketch on the selected plane/face: " + ex.Message);
            }

            // No active sketch after InsertSketch means the selection could not host a sketch,
            // which is why the curved-target advice is returned.
            if (sketchMgr.ActiveSketch == null)
            {
                return OperationResult.PreconditionFailed(
                    "InsertSketch did not open a sketch. The target must be a plane or a planar face.",
                    CurvedTargetResolution);
            }

            // The name is captured while the sketch is still active. It is used to delete the
            // partial sketch on any later failure, and as the preferred name after closing.
            string? createdSketchName = null;
            try
            {
                var iFeature = sketchMgr.ActiveSketch as IFeature;
                if (iFeature != null) createdSketchName = iFeature.Name;
            }
            catch
            {
                // Best-effort: if name read fails later, we fall back to last-top-level-sketch.
            }

            // Feature counts are taken while the sketch is still in edit mode. After closing, they
            // tell whether a feature was added, the count delta, and a new feature name if none
            // was captured.
            var featureCounts = new FeatureCountGuard(doc);

            // The frame is read from the active sketch. Only faceCenter placement needs it, so a
            // missing frame is fatal only then.
            var sketchFrame = SketchDatum.TryReadFrame(sketchMgr.ActiveSketch);
            if (!sketchFrame.HasValue && spec.PositionRef == PlacementDatum.FaceCenter)
            {
                // The sketch is closed before it is deleted, because TryDeleteSketch selects it by
                // name as a tree feature.
                AbortSketch(doc, sketchMgr);
                if (!string.IsNullOrWhiteSpace(createdSketchName))
                {
                    TryDeleteSketch(doc, createdSketchName!);
                }
                return OperationResult.PreconditionFailed(
                    "positionRef='faceCenter' needs the new sketch's coordinate frame " +
                    "(ISketch.ModelToSketchTransform) to place the measured face centre, and it could not be read, " +
                    "so nothing was drawn rather than drawing at the model origin projected onto the face.",
                    "Retry with positionRef='sketchOrigin' and coordinates measured from that origin — " +
                    "get_body_topology reports the face box so an explicit position can be computed.");
            }

            // Entity coordinates are sketch coordinates, so the model-space anchor is carried into
            // the sketch frame before drawing.
            var anchor = sketchFrame is { } frame && facePlacement.AnchorModelM is { } anchorModel
                ? SketchAnchorTranslation.Resolve(frame, anchorModel,
                    new SketchPointM(spec.AnchorX, spec.AnchorY))
                : SketchPointM.Origin;

            var preprocessCorrections = new List<string>();
            // Preprocessing moves tangent-arc starts, corrects small arc-radius mismatches and
            // snaps near-closed loops. Every correction it makes is returned as a warning on both
            // failure and success.
            var preprocessedEntities = PreprocessEntities(spec.Entities, preprocessCorrections);
            // preprocessedEntities stay in the caller's frame and are used for validation, error
            // locations and the circle count. drawEntities are shifted by the anchor and used for
            // drawing and drift.
            var drawEntities = anchor.IsOrigin ? preprocessedEntities : SketchAnchorTranslation.Apply(preprocessedEntities, anchor);

            var drawn = 0;
            var profileSegmentsCreated = 0;
            var constructionWarnings = new List<string>();
            // Collects what each drawn entity produced. The corner modifiers use it to find
            // corners, and the drift comparison uses it to build the requested profile.
            var drawnPath = new DrawnProfile();

            using (DispatchPhaseClock.Time("draw"))
            {
                // First pass: every non-corner entity is drawn while the exact-coordinate capture
                // scope is active.
                using (SketchDbCapture.AtExactCoordinates(SwApplicationContext.Current, sketchMgr))
                {
                    for (var i = 0; i < drawEntities.Count; i++)
                    {
                        var e = drawEntities[i];
                        if (e.Kind is SketchEntityKind.Chamfer or SketchEntityKind.Fillet)
                        {
                            continue; // defer corner modifiers; must run after all entities drawn
                        }

                        try
                        {
                            var drawn1 = SketchEntityDrawing.DrawGeometry(doc, sketchMgr, e, i, drawnPath);
                            // An empty result from a kind that should draw segments is treated as
                            // a failure. The sketch is aborted and deleted instead of being
                            // counted as drawn.
                            if (drawn1.Count == 0 && !SketchEntityDrawing.DrawsNoSegments(e.Kind))
                            {
                                AbortSketch(doc, sketchMgr);
                                if (!string.IsNullOrWhiteSpace(createdSketchName)) TryDeleteSketch(doc, createdSketchName!);
                                return OperationResult.Error(
                                    $"SolidWorks drew nothing for entity #{i + 1} ({e.Kind}) — the sketch API returned no " +
                                    $"segment, which it does silently rather than throwing. The partial sketch was removed. " +
                                    $"Counting it as drawn would report a profile the part does not have, and the extrude " +
                                    $"would then fill the void the entity was meant to leave.");
                            }

                            // A construction flag that could not be applied becomes a warning; the
                            // sketch continues.
                            if (!SketchConstructionGeometryHelper.Apply(drawn1, e))
                            {
                                constructionWarnings.Add(SketchEntityDrawing.ConstructionNotApplied(i, e.Kind));
                            }

                            // Profile contours only — construction entities do not count as profile segments.
                            profileSegmentsCreated += SketchConstructionGeometryHelper.ProfileSegmentCount(drawn1);
                            drawn++;
                        }
                        catch (Exception ex)
                        {
                            AbortSketch(doc, sketchMgr);
                            if (!string.IsNullOrWhiteSpace(createdSketchName)) TryDeleteSketch(doc, createdSketchName!);
                            return OperationResult.Error(
                                $"Failed to draw entity #{i + 1} ({e.Kind}): {ex.Message}");
                        }
                    }
                }

                // Second pass: chamfers and fillets run after every other entity exists, under a
                // solver scope that does not snap, since they break corners of geometry that is
                // already drawn.
                using (SketchDbCapture.ThroughTheSolverWithoutSnapping(SwApplicationContext.Current, sketchMgr))
                {
                    for (var i = 0; i < drawEntities.Count; i++)
                    {
                        var e = drawEntities[i];
                        if (e.Kind is not (SketchEntityKind.Chamfer or SketchEntityKind.Fillet))
                        {
                            continue;
                        }

                        try
                        {
                            // The error window is opened before the call so any SolidWorks message
                            // raised during the modifier can be quoted in the failure.
                            var errorWindow = SwErrorMessages.Open();
                            var outcome = SketchEntityDrawing.ApplyCornerModifier(
                                doc, sketchMgr, e, drawnPath, out var seg);
                            if (outcome != CornerModifierOutcome.Applied)
                            {
                                var reported = errorWindow.Reported();
                                AbortSketch(doc, sketchMgr);
                                if (!string.IsNullOrWhiteSpace(createdSketchName)) TryDeleteSketch(doc, createdSketchName!);
                                // The vertex is reported from the untranslated entity, so the
                                // location matches the coordinates the caller sent.
                                var located = $"vertex ({UnitConvert.MetersToMm(preprocessedEntities[i].VertexX):0.##}, {UnitConvert.MetersToMm(preprocessedEntities[i].VertexY):0.##}) mm";
                                // No corner at the vertex means the caller chose the wrong point,
                                // so it is a precondition failure. Any other outcome that did not
                                // apply is reported as an error together with SolidWorks' message.
                                return outcome == CornerModifierOutcome.NoCornerAtVertex
                                    ? OperationResult.PreconditionFailed(
                                        $"Entity #{i + 1} ({e.Kind}): could not find two sketch segments meeting near {located} to break.",
                                        "Set vertexX/vertexY to the exact corner where two lines/arcs meet, then retry.")
                                    : OperationResult.Error(
                                        $"Entity #{i + 1} ({e.Kind}): SolidWorks returned no {e.Kind.ToString().ToLowerInvariant()} " +
                                        $"segment for the corner at {located}, so that corner would have stayed sharp. " +
                                        $"{reported}.");
                            }

                            // The single created segment goes through the same construction and
                            // profile counting as a first-pass entity.
                            var apply1 = SketchEntityDrawing.One(seg!);
                            if (!SketchConstructionGeometryHelper.Apply(apply1, e))
                            {
                                constructionWarnings.Add(SketchEntityDrawing.ConstructionNotApplied(i, e.Kind));
                            }

                            profileSegmentsCreated += SketchConstructionGeometryHelper.ProfileSegmentCount(apply1);
                            drawn++;
                        }
                        catch (Exception ex)
                        {
                            AbortSketch(doc, sketchMgr);
                            if (!string.IsNullOrWhiteSpace(createdSketchName)) TryDeleteSketch(doc, createdSketchName!);
                            return OperationResult.Error($"Failed to apply entity #{i + 1} ({e.Kind}): {ex.Message}");
                        }
                    }
                }
            }

            SketchAutoConstrainOutcome? autoConstrain = null;
            int? solveStatusAfterDimensioning = null;
            // Auto-constraining runs only on request, with the sketch still active and the
            // selection cleared.
            if (spec.FullyDefine)
            {
                using var fullyDefineStep = DispatchPhaseClock.Time("fullyDefine");
                using var autoConstrainGuard = SketchDbCapture.ThroughTheSolverWithoutSnapping(
                    SwApplicationContext.Current, sketchMgr);
                doc.ClearSelection2(true);
                autoConstrain = SketchAutoConstrain.Apply(sketchMgr, true, true);
                // The solve status is read while the sketch is still active. It is used only to
                // describe why full definition failed.
                solveStatusAfterDimensioning = SketchSolveStatus.Read(sketchMgr.ActiveSketch);
            }

            // The selection is cleared, then the second InsertSketch toggle closes edit mode. A
            // failure here returns without any cleanup attempt.
            doc.ClearSelection2(true);
            try
            {
                using var closeSketchStep = DispatchPhaseClock.Time("closeSketch");
                sketchMgr.InsertSketch(true);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(
                    "Failed to exit the sketch after drawing: " + ex.Message);
            }

            // Post-check: confirm a sketch feature actually got added when we exited edit mode.
            // Prefer the active-sketch name we captured before InsertSketch; fall back to the
            // last top-level Sketch* feature only if the name read failed.
            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                // The last sketch feature in tree order is used only when the name could not be
                // read while the sketch was active.
                createdSketchName = FindLastTopLevelSketch(doc);
            }

            // A silent failure is reported only when the feature count did not grow and no sketch
            // name is known either.
            if (!featureCounts.FeatureWasAdded && string.IsNullOrWhiteSpace(createdSketchName))
            {
                return OperationResult.SilentFailure(
                    "The sketch was opened but no sketch feature appeared in the tree. "
                    + "The plane/face may not support a 2D sketch, or all geometry was rejected.");
            }

            // The last fallback is the name found by the feature-count guard; if that also fails,
            // an empty string is used.
            if (string.IsNullOrWhiteSpace(createdSketchName))
            {
                createdSketchName = featureCounts.FindNewFeatureName() ?? string.Empty;
            }

            // Closure verdict from the request plus the segments SolidWorks actually built.
            ContourValidationResult requestValidation;
            RealizedContour realized;
            IReadOnlyList<ContourSegmentReading> segmentReadings;
            using (DispatchPhaseClock.Time("contourReadback"))
            {
                // The request is validated in the caller's frame. The read-back is given the
                // anchor so both sides of the comparison are measured consistently.
                requestValidation = ContourValidator.Validate(preprocessedEntities, ContourValidator.DefaultToleranceMeters);
                (realized, segmentReadings) = TryReadRealizedContour(doc, createdSketchName!, anchor);
            }
            // A real drop means the request closes but the built segments contradict a closed
            // profile.
            var realDrop = requestValidation.Closed && realized.ContradictsClosedProfile;
            var profileClosed = ProfileIsClosed(requestValidation, realized);

            // Closure is enforced only when requireClosed is set. An open profile with
            // requireClosed=false goes on to the success path with an OPEN note.
            if (spec.RequireClosed && !profileClosed)
            {
                // Keeping the sketch requires a known name. Deletion is attempted only when it is
                // not kept, so sketchRemoved is false both when deletion failed and when it was
                // never tried.
                var sketchKept = !string.IsNullOrWhiteSpace(createdSketchName)
                    && ClosureFailureIsRepairableInPlace(requestValidation, realDrop);
                var sketchRemoved = !sketchKept && TryDeleteSketch(doc, createdSketchName!);
                return ClosureRefusal(createdSketchName!, requestValidation, realized, realDrop, drawn,
                        sketchKept, sketchRemoved)
                    .WithWarnings(preprocessCorrections);
            }

            // Describes the target as a plane feature name, a face selector, or the selected face.
            // A reference-plane or facePid target without a selector falls to "the selected face".
            var targetDescription = targetPlane.HasValue
                ? PlaneFeatureNames[targetPlane.Value]
                : !string.IsNullOrWhiteSpace(spec.FaceSelector)
                    ? "the '" + spec.FaceSelector + "' face"
                    : "the selected face";
            var anchorNote = SketchAnchorReport.Describe(
                spec.PositionRef, sketchFrame, facePlacement, anchor);

            // The closure note says where the verdict came from: contradicted by the built
            // geometry, verified against it, derived from the spec because some segments were
            // unreadable, or derived from the spec because no read-back happened.
            var closureNote = realDrop
                ? " (spec says closed, but the built geometry reads as open — see warnings)"
                : realized.ClosureVerified
                    ? " (verified against the built geometry)"
                    : realized.Available
                        ? $" (closure derived from the input spec — {realized.UnreadableSegmentCount} " +
                          "built segment(s) could not be read back)"
                        : " (closure derived from the input spec — segment read-back was unavailable)";
            var profileNote = profileClosed
                ? "Profile is closed" + closureNote + " and ready to extrude."
                : "Profile is OPEN (requireClosed=false)" + closureNote + " — only valid for axes/thin/open features.";

            // Only non-construction requests are compared with the read segments, using the
            // tolerance given here.
            var drift = ContourDrift.Compare(
                drawnPath.ProfileRequests(entity => ContourValidator.IsConstruction(drawEntities[entity])),
                segmentReadings, 0.0001);
            var driftNote = drift.Drifts ? " ⚠ " + DescribeDrift(drift, anchor) : "";

            var closureWarnings = new List<string>();
            if (realDrop)
            {
                // The warning repeats the real-drop finding and points to introspection before
                // extruding, so a success result does not hide an open built profile.
                closureWarnings.Add(
                    $"Closure disagreement on '{createdSketchName}': the input spec closes, but SolidWorks built " +
                    $"{realized.SegmentCount} segment(s) whose profile reads as OPEN" +
                    (realized.GapMm > 0d
                        ? $" — nearest unmet endpoint ~{realized.GapMm:0.###} mm from its neighbour, near " +
                          $"({realized.GapXmm:0.##}, {realized.GapYmm:0.##})."
                        : ".") +
                    " A requested segment was likely dropped or rejected. Call get_sketch_introspection to compare " +
                    "the built segments against what you asked for BEFORE extruding — an extrude on an open profile " +
                    "fails or produces a thin feature.");
            }

            // Auto-constraint counts as a success only when its result is FullyDefined. A run with
            // any other result produces a warning with a remedy instead of the note.
            var fullyDefined = autoConstrain.HasValue
                && autoConstrain.Value.Result == AutomaticDefinition.FullyDefined;
            var autoConstrainNote = fullyDefined
                ? " Auto-constrained (fully defined) so it can be hand-edited and parametrically resized."
                : "";
            var fullyDefineWarnings = autoConstrain.HasValue && !fullyDefined
                ? new[]
                {
                    "fullyDefine was requested but the sketch is not fully defined. " +
                    SketchAutoConstrain.DescribeFailure(autoConstrain.Value, solveStatusAfterDimensioning) + " " +
                    SketchAutoConstrain.RemedyAfter(autoConstrain.Value, solveStatusAfterDimensioning, createdSketchName!, true),
                }
                : Array.Empty<string>();

            // Three or more plain circles trigger a hint about the dedicated bolt-circle tool.
            // Only entities of kind Circle are counted.
            var circleCount = preprocessedEntities.Count(e => e.Kind == SketchEntityKind.Circle);
            var boltCircleNote = circleCount >= 3
                ? $" NOTE: this sketch has {circleCount} circles — if this is a bolt/hole pattern, " +
                  "create_bolt_circle(facePid, count=N) does this in ONE call (PCD auto-computed) instead of a " +
                  "manual multi-circle sketch + cut. Prefer it for any REMAINING hole patterns in this build."
                : "";

            // Records the sketch in the batch scope, which happens only on the success path.
            ToolBatchScope.RecordCreatedSketch(createdSketchName!);

            var success = new OperationResult
            {
                Success = true,
                FeatureName = createdSketchName,
                FeatureCountDelta = featureCounts.Delta,
            };
            // SameRoundConsumerNote builds the verdict again from the same inputs, so the extrude
            // advice disappears whenever the read-back contradicts the request.
            success.UserFacingMessage =
                $"Sketch **{createdSketchName}** created on {targetDescription} with {drawn} {(drawn == 1 ? "entity" : "entities")}." +
                $"{anchorNote.Message} {profileNote}{driftNote}{autoConstrainNote}{boltCircleNote}" +
                SameRoundConsumerNote(createdSketchName!,
                    ContourReadbackVerdict.Of(createdSketchName!, requestValidation, realized, profileSegmentsCreated, drift));
            // Warnings are ordered as drift, full definition, construction, preprocessing
            // corrections, closure, anchor, then the bodyless datum substitution.
            success.Warnings = (drift.Drifts ? new[] { DescribeDrift(drift, anchor) } : Array.Empty<string>())
                .Concat(fullyDefineWarnings)
                .Concat(constructionWarnings)
                .Concat(preprocessCorrections)
                .Concat(closureWarnings)
                .Concat(anchorNote.Warnings)
                .Concat(bodylessDatum.HasValue ? new[] { bodylessDatum.Value.Warning } : Array.Empty<string>())
                .ToList();
            // partialRemoved is false because a successful sketch is never deleted.
            success.Details = BuildContourDetails(requestValidation, drawn, false, realized);

            var result = success.WithDetail("placementDatum", anchorNote.Detail, null);
            if (autoConstrain.HasValue)
            {
                // Driving dimensions are reported only when auto-constraining ran and the sketch
                // can be found by name.
                var sketchFeature = FeatureNameSearch.FindSketchByName(doc, createdSketchName!);
                if (sketchFeature != null)
                {
                    result = result.WithDetail("dimensions", DrivingDimensionReport.Of(sketchFeature, createdSketchName!), null);
                }
            }

            result = AttachRealizedContourReceipt(
                result, createdSketchName!, requestValidation, realized, profileSegmentsCreated, drift, anchor);

            SketchDatum.Frame? closedFrame;
            string closedFrameError;
            using (DispatchPhaseClock.Time("sketchFrame"))
            {
                (closedFrame, closedFrameError) = TryReadSketchFrame(doc, createdSketchName!);
            }
            var frameDetail = SketchFrameReport.Detail(closedFrame, closedFrameError, SketchCoordinatesInThisResult);
            result = result.WithDetail(frameDetail.Key, frameDetail.Value, null);

            // Only face selector/PID targets carry a face resolution to report; plane,
            // reference-plane and selected-face targets stop here.
            if (faceResolution == null)
            {
                return result;
            }
            return result.WithDetail(
                "resolvedFace", faceResolution.ToResultDetail(), faceResolution.WarningTheDetailDoesNotAlreadyState());
        }

        private static IOperationResult? CenterArcRadiusMismatch(int index, SketchEntitySpec e)
        {
            var reading = SketchArcRadiusCorrection.Read(e);
            // An endpoint on the centre has no usable radius, so it is refused regardless of the
            // mismatch size.
            if (reading.Verdict == ArcRadiusVerdict.EndpointOnCentre)
            {
                return OperationResult.ValidationFailed(
                    $"Entity #{index + 1} (arc) has an endpoint on its own centre " +
                    $"({UnitConvert.MetersToMm(e.X1):0.###}, {UnitConvert.MetersToMm(e.Y1):0.###}) mm — " +
                    "a centrepoint arc needs startX/startY and endX/endY both on the arc, away from cx/cy.");
            }
            // Any verdict other than BeyondCorrection passes here; small mismatches are moved onto
            // the radius later in PreprocessEntities.
            if (reading.Verdict != ArcRadiusVerdict.BeyondCorrection)
            {
                return null;
            }
            // The message gives both measured radii and the corrected end point that keeps the
            // start radius. The percentage comes from the correction limit.
            return OperationResult.ValidationFailed(
                $"Entity #{index + 1} (arc) is not a circular arc: its start point is {UnitConvert.MetersToMm(reading.StartRadiusM):0.###} mm from centre " +
                $"({UnitConvert.MetersToMm(e.X1):0.###}, {UnitConvert.MetersToMm(e.Y1):0.###}) but its end point is {UnitConvert.MetersToMm(reading.EndRadiusM):0.###} mm — " +
                $"{reading.MismatchMm:0.###} mm apart, past the {SketchArcRadiusCorrection.MaxCorrectableFractionOfStartRadius:P0} of the start radius this tool " +
                "moves onto the radius for you. A centrepoint arc has ONE radius, so SolidWorks would ignore the end distance " +
                "and build an arc that misses the requested end point. " +
                $"Either move the end point to ({UnitConvert.MetersToMm(reading.CorrectedEndXM):0.###}, " +
                $"{UnitConvert.MetersToMm(reading.CorrectedEndYM):0.###}) mm to keep the start radius, or move the " +
                "centre so both endpoints are equidistant. Use kind='threePointArc' (start, mid, end) when the two endpoints " +
                "and the bulge are what you know.");
        }

        private static List<SketchEntitySpec> PreprocessEntities(
            IReadOnlyList<SketchEntitySpec> input, List<string> corrections)
        {
            // Works on a copy of the list, so the caller's spec entities are never changed.
            var entities = input.ToList();
            SketchEntitySpec? previous = null;
            for (var i = 0; i < entities.Count; i++)
            {
                var entity = entities[i];
                var isArc = entity.Kind is SketchEntityKind.Arc or SketchEntityKind.ThreePointArc or SketchEntityKind.TangentArc;
                // An arc is made tangent when it is a TangentArc or is flagged tangentToPrevious,
                // and only if a contour entity precedes it. Example: a line ending at (10, 0) mm
                // followed by a tangent arc sets that arc's start to (10, 0) mm.
                if (isArc && (entity.TangentToPrevious || entity.Kind == SketchEntityKind.TangentArc) && previous != null)
                {
                    // A tangent arc starts where the previous contour entity ended.
                    var (_, _, endX, endY) = ContourValidator.PathEndpoints(previous);
                    entities[i] = ContourValidator.WithStartPoint(entity, endX, endY);
                }
                // previous advances only on contour entities, so a non-contour entity between a
                // line and a tangent arc does not break the chain.
                if (ContourValidator.IsContourEntity(entities[i]))
                {
                    previous = entities[i];
                }
            }
            // Arc radii are corrected before closure is snapped, so the snapping sees the
            // corrected endpoints.
            return ContourValidator.SnapClosure(SketchArcRadiusCorrection.Apply(entities, corrections), ContourValidator.DefaultToleranceMeters);
        }

        /// <summary>
        /// Deletes the named sketch along with its children, then rebuilds so that later read-backs
        /// see the change. It returns false on a failed selection, a failed delete or any
        /// exception.
        /// </summary>
        private static bool TryDeleteSketch(IModelDoc2 doc, string sketchName)
        {
            try
            {
                doc.ClearSelection2(true);
                if (!doc.Extension.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0))
                {
                    return false;
                }
                var deleted = doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                doc.ClearSelection2(true);
                RebuildDeferral.RebuildForReadBack(doc);
                return deleted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes edit mode only if a sketch is active, because InsertSketch toggles and would
        /// otherwise open one. Each step is isolated so the selection is cleared even if closing
        /// throws.
        /// </summary>
        private static void AbortSketch(IModelDoc2 doc, ISketchManager sketchMgr)
        {
            try
            {
                if (sketchMgr.ActiveSketch != null)
                {
                    sketchMgr.InsertSketch(true);
                }
            }
            catch
            {
            }
            try
            {
                doc.ClearSelection2(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first selected object if it is a face, and null for any other object, a
        /// missing selection manager or an exception.
        /// </summary>
        private static IFace2? SelectedFace(IModelDoc2 doc)
        {
            try
            {
                if (doc.SelectionManager is not ISelectionMgr selectionMgr)
                {
                    return null;
                }
                return selectionMgr.GetSelectedObject6(1, -1) as IFace2;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null face passes, leaving the decision to InsertSketch. A face passes if the plane
        /// helper reads a plane from it, or failing that if it classifies as "plane". Otherwise the
        /// refusal names the surface type, or "curved" when it cannot be read.
        /// </summary>
        private static OperationResult? NonPlanarTarget(IFace2? face, string evidence)
        {
            if (face == null)
            {
                return null;
            }
            if (FacePlaneHelper.TryGetFacePlane(face, out _, out _, out _, out _, out _, out _))
            {
                return null;
            }
            var surfaceType = SurfaceClassificationReader.TryReadSurfaceType(face) ?? UnreadableSurfaceType;
            if (surfaceType == "plane")
            {
                return null;
            }
            return OperationResult.PreconditionFailed(
                "create_sketch: the target face is a " + surfaceType + ", not a plane. ISketchManager.InsertSketch opens a 2D " +
                "sketch on a plane or a PLANAR face only, so nothing was drawn and no sketch was created. " + evidence,
                "Pick a planar face — faceSelector='top'/'bottom'/'front'/'back'/'left'/'right'/'largest', or a facePid from " +
                "locate_face — or sketch on a standard plane with plane='front'/'top'/'right'. To place geometry off this " +
                surfaceType + ", build a plane with create_reference_plane(planeType='offset', reference1=<plane>, offsetMm=…) " +
                "and sketch on the plane it returns.");
        }

        /// <summary>
        /// Returns the name of the last sketch feature in tree order, or null if there is none.
        /// Per-feature errors are skipped.
        /// </summary>
        private static string? FindLastTopLevelSketch(IModelDoc2 doc)
        {
            string? name = null;
            try
            {
                for (var feature = (IFeature)doc.FirstFeature(); feature != null; feature = (IFeature)feature.GetNextFeature())
                {
                    try
                    {
                        if (SketchTreeHelper.IsSketchFeature(feature))
                        {
                            name = feature.Name;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return name;
        }

        /// <summary>
        /// Runs the same spec validation without opening a document.
        /// </summary>
        public IOperationResult? ValidateSpecPublic(SketchCreateSpec spec)
        {
            return ValidateSpec(spec);
        }

        public SketchCreateExecutor()
        {
        }

        /// <summary>
        /// Refuses a resolved face that is not flat, since a sketch needs a plane to lie on.
        /// </summary>
        internal static IOperationResult? RefuseCurvedTarget(FaceResolution face)
        {
            // A face with no geometry passes, and so does any face with a readable outward normal.
            // NonPlanarTarget tests planarity on the selected-face path with a different helper.
            if (face.Face == null || FacePlaneHelper.TryGetOutwardNormal(face.Face, out _, out _, out _))
            {
                return null;
            }
            var surfaceType = SurfaceClassificationReader.TryReadSurfaceType(face.Face) ?? UnreadableSurfaceType;
            return OperationResult.PreconditionFailed(
                "create_sketch: that face is " + surfaceType + ", and a sketch needs a flat surface to lie on. Nothing was opened.",
                CurvedTargetResolution);
        }
    }
}
