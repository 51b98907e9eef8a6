using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// Creates the circle SKETCH and the CUT-EXTRUDE in ONE go, for a HOLE inside a
/// COMPONENT of a mated assembly, where the part is NEVER opened and the sketch
/// is opened on the face selected in the TOP document.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why one helper instead of two steps.</b> The sketch is opened, the circles are
/// drawn, the sketch is closed and the cut is fired here, so there is no sketch state
/// for the caller to get wrong.
/// </para>
/// <para>
/// <b>Fail clean and loud.</b> When no cut is made after the placement sketch exists,
/// the helper tries to delete that sketch and the failure message says whether it did.
/// </para>
/// </remarks>
public static class SketchCircleCutHelper
{
    /// <summary>
    /// Leaves the open placement sketch and drops the selection without deleting anything, so a
    /// sketch with circles in it still stays in the tree. Callers that must report whether the
    /// model is unchanged use CleanUpOwnedArtifacts as well.
    /// </summary>
    private static void AbandonPlacementSketch(ISketchManager sketchMgr, IModelDoc2 topDoc)
    {
        // InsertSketch(true) toggles the sketch, so here it closes the open placement sketch. Both
        // calls swallow errors so that an exit on a failure path never masks the original failure.
        try { sketchMgr.InsertSketch(true); } catch { /* best effort */ }
        try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
    }

    /// <summary>What the helper produced on success.</summary>
    public sealed record Result
    {
        /// <summary>True when the cut-extrude added a feature.</summary>
        public bool Success { get; init; }

        /// <summary>The live cut-extrude feature, or null on failure or when the runtime returned no feature.</summary>
        public IFeature? CutFeature { get; init; }

        /// <summary>The cut feature's tree name. Never null on success — empty when both the returned feature and the tree walk failed.</summary>
        public string CutFeatureName { get; init; } = string.Empty;

        /// <summary>How many features the doc gained.</summary>
        public int FeatureCountDelta { get; init; }

        /// <summary>Populated when Success is false; null on success.</summary>
        public IOperationResult? FailureResult { get; init; }

        /// <summary>
        /// The ACHIEVED circle centres in PLACEMENT-SKETCH coordinates (metres) — one per
        /// hole drawn, after the datum shift and the on-material relocations — or null on
        /// every failure path.
        /// </summary>
        public IReadOnlyList<SketchPointM>? AchievedCentersM { get; init; }

        /// <summary>
        /// The frame the <see cref="AchievedCentersM"/> are expressed in, read after the
        /// placement sketch opened on the face, or null when it could not be read.
        /// </summary>
        public SketchDatum.Frame? PlacementFrame { get; init; }

        /// <summary>
        /// True when the single requested centre was corrected onto the face because the
        /// placement frame is mirrored.
        /// </summary>
        public bool PlacementMirrored { get; init; }

        /// <summary>
        /// The relocation disclosure from <see cref="OnMaterialPlacement"/> — null when the
        /// requested centres were used unmoved.
        /// </summary>
        public string? PlacementNote { get; init; }

        /// <summary>
        /// The reports from <see cref="PlacementSketchDefinition.DefineHoles"/>. Empty when
        /// there is nothing to report.
        /// </summary>
        public IReadOnlyList<string> DefinitionNotes { get; init; } = Array.Empty<string>();

        /// <summary>
        /// The aggregated on-material verdict over every hole.
        /// <see cref="PlacementMaterial.NotProbed"/> when no frame was available.
        /// </summary>
        public PlacementMaterial Material { get; init; } = PlacementMaterial.NotProbed;

        /// <summary>The <see cref="AchievedCentersM"/> mapped back into model metres via <see cref="SketchDatum.SketchToModel"/>, or null when either is absent.</summary>
        public IReadOnlyList<Vec3>? AchievedCentersModelM =>
            PlacementFrame is { } frame && AchievedCentersM is { } centers
                ? centers.Select(c => SketchDatum.SketchToModel(frame, c)).ToArray()
                : null;
    }

    /// <summary>
    /// Open a sketch on the face, draw one circle per centre, close the sketch and cut it.
    /// </summary>
    public static Result Execute(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        string facePid,
        IReadOnlyList<SketchPointM> centersM,
        double diameterM,
        HoleEndCondition endCondition,
        double depthM,
        IComponent2? component = null,
        Vec3? anchorModelM = null,
        bool centresRequested = true,
        HoleLayout layout = HoleLayout.Scattered)
    {
        // An empty or null centre list is refused before any selection or sketch state is touched,
        // so no cleanup is needed.
        if (centersM is null || centersM.Count == 0)
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.ValidationFailed(
                    "SketchCircleCutHelper.Execute requires at least one circle centre."),
            };
        }

        // REFUSED BEFORE ANY sketch is touched: projecting a component's face-relative
        // datum needs the component's transform.
        if (!ComponentTransform.TransformIsReadable(component))
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.PreconditionFailed(
                    "The component's placement transform (IComponent2.Transform2) " +
                    "could not be read, so a face measured in the assembly cannot be " +
                    "projected into the component part's placement sketch. Placing at " +
                    "the part's own coordinates would put the holes wherever the " +
                    "component's local origin falls, so nothing was cut.",
                    "Resolve/reload the component (a suppressed, lightweight or " +
                    "virtual instance often will not report a transform), then retry. " +
                    "Opening the component's part and drilling there also works."),
            };
        }

        // Snapshot names of existing top-level sketches BEFORE insertion. We need the new
        // sketch's name even when the runtime can't return a usable feature.
        var sketchesBefore = CollectTopLevelSketchNames(targetDoc);

        // Clearing the selection first means the face is the only selected entity when
        // InsertSketch opens the sketch on it.
        topDoc.ClearSelection2(true);

        if (!FacePidSelector.TrySelectFace(topDoc, facePid))
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.PreconditionFailed(
                    "Could not resolve the face referenced by facePid. The PID may be stale " +
                    "(face deleted/replaced by a recent rebuild) or refer to a non-selectable entity.",
                    "Re-select the face in SolidWorks and call get_selection to obtain a fresh facePid."),
            };
        }

        ISketchManager sketchMgr = topDoc.SketchManager;
        try
        {
            sketchMgr.InsertSketch(true);
        }
        catch (Exception ex)
        {
            try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.Error(
                    $"Could not open a sketch on the selected face: {ex.Message}. The face may be non-planar or otherwise unsuitable as a sketch plane."),
            };
        }

        // InsertSketch can return without throwing and still leave no active sketch, which happens
        // on non-planar faces. Nothing is open yet, so there is nothing to abandon.
        if (sketchMgr.ActiveSketch is null)
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.PreconditionFailed(
                    "InsertSketch did not open a sketch on the face. The sketch+cut hole primitive " +
                    "requires a planar face to host the placement sketch.",
                    "Select a planar face — curved/cylindrical faces cannot host a 2D sketch."),
            };
        }

        // === FACE-LOCAL DATUM ========================================================
        // Read the placement sketch's frame + the host face's bounding box while the
        // (still empty) sketch is open. Everything that comes after is stated in this space.
        double[]? faceBbox = null;
        Vec3? faceCentre = null;
        // The face is resolved a second time, as an object, to get its box and to serve as the
        // probe face for the on-material check. If this fails, placementFace stays null and the
        // frame is built without a face centre.
        if (FacePidSelector.TryResolveFace(topDoc, facePid, out var placementFace))
        {
            double[]? bbox = placementFace?.GetBox() as double[];
            if (bbox is not null && bbox.Length >= 6)
            {
                faceBbox = bbox;
                // GetBox returns [xmin, ymin, zmin, xmax, ymax, zmax], so the centre is the
                // per-axis midpoint. For example, x 0 to 0.04 gives 0.02.
                faceCentre = new Vec3((bbox[0] + bbox[3]) / 2.0, (bbox[1] + bbox[4]) / 2.0, (bbox[2] + bbox[5]) / 2.0);
            }
        }

        // The frame is put into face space using the component transform when a component is
        // given. It stays null when the sketch frame cannot be read, and every later probe and
        // correction is skipped.
        SketchDatum.Frame? readFrame = PlacementSketchFrame.InFaceSpace(
            SketchDatum.TryReadFrame(sketchMgr.ActiveSketch),
            component is null ? null : ComponentTransform.TryGetTransformArray(component),
            faceCentre);

        bool mirrored = false;
        SketchPointM datum = SketchPointM.Origin;
        if (anchorModelM is { } anchor)
        {
            // A face-relative datum: resolve the model point INTO the open sketch's frame
            // and shift every circle by it — without it the circles land at the sketch origin.
            if (!readFrame.HasValue)
            {
                AbandonPlacementSketch(sketchMgr, topDoc);
                return new Result
                {
                    Success = false,
                    FailureResult = OperationResult.Error(
                        "Could not read the placement sketch's coordinate frame " +
                        "(ISketch.ModelToSketchTransform), so the requested face-relative " +
                        "datum could not be resolved. Retry without the face-relative " +
                        "reference to place in raw sketch coordinates."),
                };
            }

            // Each requested centre is treated as an offset from the anchor. With the anchor at
            // (0.01, 0.02) in the sketch, a request of (0.005, 0) lands at (0.015, 0.02).
            SketchPointM anchorInSketch = SketchDatum.ModelToSketch(readFrame.Value, anchor);
            datum = anchorInSketch;

            var shifted = new List<SketchPointM>(centersM.Count);
            foreach (var c in centersM)
            {
                shifted.Add(c.Plus(anchorInSketch));
            }

            centersM = shifted;
        }
        else if (centersM.Count == 1 && readFrame.HasValue && faceBbox is not null)
        {
            // A single face-local offset is corrected onto the face when the placement
            // frame is mirrored — see SketchDatum.CorrectOffsetOntoFace for the contract.
            var corrected = SketchDatum.CorrectOffsetOntoFace(readFrame.Value, faceBbox, centersM[0]);
            mirrored = corrected.Mirrored;
            // The list is replaced only when the point moved, so an unmoved request keeps the
            // caller's list instance.
            if (corrected.Point != centersM[0])
            {
                centersM = new List<SketchPointM> { corrected.Point };
            }
        }

        // ON-MATERIAL GUARD + RELOCATE-OR-FAIL — applied to the FINAL (post-datum-shift)
        // centres. A centre over void abandons the sketch and returns a precise failure;
        // a moved centre is disclosed through the placement note.
        string? placementNote = null;
        PlacementMaterial placementMaterial = PlacementMaterial.NotProbed;
        if (readFrame.HasValue)
        {
            var frame = readFrame.Value;
            var adjusted = new List<SketchPointM>(centersM.Count);
            foreach (var c in centersM)
            {
                // A relocation is allowed when the centres were explicitly requested or when there
                // are several holes. A lone defaulted centre is probed without that allowance.
                OnMaterialPlacementResult placement = OnMaterialPlacement.Resolve(
                    placementFace, frame, c, diameterM, centresRequested || centersM.Count > 1);
                placementMaterial = OnMaterialPlacement.Accumulate(placementMaterial, placement.Verdict);
                // One centre over void fails the whole batch before any circle is drawn, so the
                // sketch stays empty and closing it is enough.
                if (placement.Verdict == OnMaterialVerdict.OverVoid)
                {
                    AbandonPlacementSketch(sketchMgr, topDoc);
                    return new Result
                    {
                        Success = false,
                        FailureResult = OperationResult.PreconditionFailed(
                            $"Ø{UnitConvert.MetersToMm(diameterM):F1} mm circle: {placement.Note}, " +
                            "so the cut would remove nothing there.",
                            "Reissue at the nearest on-face point named above, or pick a different face. " +
                            "get_body_topology reports every face's loops[] and box so a clear position can be chosen."),
                    };
                }

                adjusted.Add(placement.Centre);
                // Only the first relocation note is kept. Later moves still update the achieved
                // centres and the aggregated verdict.
                placementNote ??= placement.Verdict == OnMaterialVerdict.Moved ? placement.Note : null;
            }

            centersM = adjusted;
        }

        // Capture the sketch's name BEFORE attempting the cut, when the active-sketch
        // interface exposes IFeature.
        string? sketchName = null;
        IFeature? sketchFeature = null;
        try
        {
            // The name is captured while the sketch is still active because it is the only handle
            // for deleting the sketch or re-selecting it for the cut after it closes.
            if (sketchMgr.ActiveSketch is IFeature sketchF)
            {
                sketchFeature = sketchF;
                sketchName = sketchF.Name;
            }
        }
        catch { /* best effort — name capture failure is non-fatal */ }

        // True only when the captured sketch name is still in the target doc's tree, or in the top
        // doc's tree when the two differ. With no captured name it is false, so
        // TryDeleteOwnedSketch cannot claim a deletion it never checked.
        bool SketchStillPresent() =>
            !string.IsNullOrWhiteSpace(sketchName)
            && (CollectTopLevelSketchNames(targetDoc).Contains(sketchName)
                || (!ReferenceEquals(targetDoc, topDoc) && CollectTopLevelSketchNames(topDoc).Contains(sketchName)));

        // Deletes the placement sketch by name, trying the top doc first and then the target doc,
        // and deletes its children with it. Success is judged by walking the tree again, not by
        // the DeleteSelection2 result.
        bool TryDeleteOwnedSketch()
        {
            if (string.IsNullOrWhiteSpace(sketchName))
            {
                return false;
            }

            try
            {
                topDoc.ClearSelection2(true);
                bool selected = topDoc.Extension.SelectByID2(sketchName, "SKETCH", 0.0, 0.0, 0.0, false, 0, null, 0);
                IModelDoc2 owner = topDoc;
                // The sketch can live in the component's part rather than in the assembly, so the
                // second SelectByID2 tries the target doc and records which doc owns the delete.
                if (!selected && !ReferenceEquals(topDoc, targetDoc))
                {
                    targetDoc.ClearSelection2(true);
                    selected = targetDoc.Extension.SelectByID2(sketchName, "SKETCH", 0.0, 0.0, 0.0, false, 0, null, 0);
                    if (selected)
                    {
                        owner = targetDoc;
                    }
                }

                if (selected)
                {
                    owner.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children);
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
            }

            // A throw returns false before this line runs, so a half-done delete is reported as
            // leftover debris, never as a clean model.
            return !SketchStillPresent();
        }

        // Runs the delete and returns the sentence that goes into the failure text, so the message
        // says whether the tree was left untouched. It is called only on paths where the circles
        // were drawn.
        string CleanUpOwnedArtifacts() =>
            TryDeleteOwnedSketch()
                ? "No cut was made and the placement sketch was deleted, so the model is unchanged."
                : $"No cut was made, but the placement sketch '{sketchName ?? "(unnamed)"}' is still in the tree — delete it before retrying, or the retry can cut through it.";

        // CreateCircle is given a rim point, not a radius, so r is half the diameter. For example,
        // Ø10 mm gives a rim point 5 mm out on X.
        double r = diameterM / 2.0;
        var failedCenters = new List<SketchPointM>();
        var circleSegments = new List<ISketchSegment>(centersM.Count);
        using SketchDbCapture circleOwned = SketchDbCapture.AtExactCoordinates(
            SwApplicationContext.Current, sketchMgr);
        // The finally clause disposes the capture even when an early return leaves the loop. The
        // `using` declaration then disposes it a second time at scope end.
        try
        {
            for (int i = 0; i < centersM.Count; i++)
            {
                var c = centersM[i];
                c.Deconstruct(out double cxLocal, out double cyLocal);

                // CreateCircle takes the centre and a point on the circle: put that point
                // one radius out on X.
                double cx = cxLocal;
                double cy = cyLocal;
                try
                {
                    ISketchSegment? segment = sketchMgr.CreateCircle(cx, cy, 0.0, cx + r, cy, 0.0);
                    if (segment is not null)
                    {
                        circleSegments.Add(segment);
                    }
                    else
                    {
                        // A null segment is recorded and the loop carries on, so the failure
                        // message can list every refused centre at once and not just the first
                        // one.
                        failedCenters.Add(centersM[i]);
                    }
                }
                catch (Exception ex)
                {
                    // The sketch is closed before CleanUpOwnedArtifacts runs, so the sketch is no
                    // longer active when the delete selects it by name.
                    AbandonPlacementSketch(sketchMgr, topDoc);
                    return new Result
                    {
                        Success = false,
                        FailureResult = OperationResult.Error(
                            $"CreateCircle failed at hole {i + 1}/{centersM.Count} " +
                            $"(centre=({UnitConvert.MetersToMm(cx):F2},{UnitConvert.MetersToMm(cy):F2}) mm, " +
                            $"Ø{UnitConvert.MetersToMm(diameterM):F1} mm): {ex.Message} " +
                            CleanUpOwnedArtifacts()),
                    };
                }
            }
        }
        finally
        {
            circleOwned.Dispose();
        }

        // Even one refused circle fails the hole set, because cutting a partial set would differ
        // from the request.
        if (failedCenters.Count > 0)
        {
            AbandonPlacementSketch(sketchMgr, topDoc);
            string where = string.Join(
                ", ",
                failedCenters.Select(c =>
                    $"({UnitConvert.MetersToMm(c.XM):F2}, {UnitConvert.MetersToMm(c.YM):F2}) mm"));
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.Error(
                    $"The placement sketch refused {failedCenters.Count} of {centersM.Count} circles " +
                    $"(ISketchManager.CreateCircle returned nothing at {where}, sketch coordinates). " +
                    $"{CleanUpOwnedArtifacts()} " +
                    "This is a sketch refusal, NOT a face boundary problem — the positions " +
                    "themselves may be perfectly on the face."),
            };
        }

        // === DEFINE THE HOLES, NOT JUST DRAW THEM ==========================
        IReadOnlyList<string> definitionNotes = PlacementSketchDefinition.DefineHoles(
            topDoc, sketchMgr, circleSegments, layout, datum);

        IFeature? cutFeat = null;
        bool cutThrew = false;
        string? threwMsg = null;

        // The selection left by DefineHoles is cleared so it cannot become an extra input when the
        // sketch closes or the cut fires.
        topDoc.ClearSelection2(true);

        // CLOSE THE CIRCLE SKETCH FIRST — the cut is fired from the closed sketch.
        try
        {
            // If the close throws, this path returns without deleting anything, and the message
            // says nothing about the sketch.
            sketchMgr.InsertSketch(true);
        }
        catch (Exception ex)
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.Error(
                    $"Failed to exit the placement sketch: {ex.Message}"),
            };
        }

        // Resolve the sketch name candidates only AFTER the close.
        string? newSketchFromTree = NewlyAddedSketchName(targetDoc, sketchesBefore);
        // Candidates are kept in priority order with duplicates removed: the name found by the
        // tree diff, then the captured name, then the last sketch in the target doc, then the last
        // sketch in the top doc. The first one that selects and cuts wins.
        var nameCandidates = new List<string>();
        void AddName(string? n)
        {
            if (!string.IsNullOrWhiteSpace(n) && !nameCandidates.Contains(n))
            {
                nameCandidates.Add(n);
            }
        }

        AddName(newSketchFromTree);
        AddName(sketchName);
        AddName(FindLastTopLevelSketchName(targetDoc));
        if (!ReferenceEquals(targetDoc, topDoc))
        {
            AddName(FindLastTopLevelSketchName(topDoc));
        }

        // Used only to label the failure message. Selection goes through nameCandidates, not
        // through cutContour.
        string cutContour = nameCandidates.Count > 0 ? nameCandidates[0] : sketchName ?? "Sketch";
        // A sketch feature with no resolvable name can still be selected directly in step (2), so
        // the cut is refused only when both handles are missing.
        if (nameCandidates.Count == 0 && sketchFeature is null)
        {
            // Neither the tree walk nor the active sketch resolved the sketch — there is
            // nothing for FeatureCut4 to cut from.
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.Error(
                    "Placement sketch was created but its tree name could not be resolved. The sketch may have been auto-consumed or rolled back."),
            };
        }

        // Through-All for anything but Blind; Blind carries the depth (at least 1 mm).
        int t1 = endCondition != HoleEndCondition.Blind ? 1 : 0;
        // Blind depth is clamped to at least 1 mm. A zero or negative depth becomes 0.001 m, and
        // through-all passes a depth of 0.
        double d1 = endCondition == HoleEndCondition.Blind ? Math.Max(depthM, 0.001) : 0.0;

        // === THE SELECTION LADDER =============================================
        // (1) each name candidate selected in the target doc; (2) the sketch feature
        // itself; (3) each name candidate selected in the top doc. The first fire that
        // adds a feature wins; a throw ends the ladder.
        var guard = new FeatureCountGuard(targetDoc);
        var topGuard = ReferenceEquals(targetDoc, topDoc) ? guard : new FeatureCountGuard(topDoc);
        // The guard counts features in the target doc from this point, so "added" means added by
        // this cut and not by the earlier sketch.
        cutFeat = null;
        var errBuf = SwErrorMessages.Open();
        bool cutFired = false;

        // Every attempt starts from a cleared selection in both docs, so a failed select cannot
        // leave a stray entity that the next FeatureCut4 would consume.
        bool TryFireCut(Func<bool> select, IModelDoc2 featDoc)
        {
            if (cutThrew)
            {
                return false;
            }

            try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
            if (!ReferenceEquals(targetDoc, topDoc))
            {
                try { targetDoc.ClearSelection2(true); } catch { /* best effort */ }
            }

            bool selected;
            try { selected = select(); } catch { selected = false; }
            if (!selected)
            {
                return false;
            }

            try
            {
                cutFeat = featDoc.FeatureManager.FeatureCut4(
                    true, false, false,
                    t1, 0, d1, 0.0,
                    false, false, false, false,
                    0.0, 0.0,
                    false, false, false, false,
                    false, true, true, false, false, false,
                    0, 0.0, false, false);
            }
            catch (Exception ex)
            {
                cutThrew = true; // a throw never recovers via the next selection state
                threwMsg = ex.Message;
                return false;
            }

            // Success is measured by the feature count, not by the return value, because
            // FeatureCut4 can return null even when it has added a feature.
            return (ReferenceEquals(featDoc, topDoc) ? topGuard : guard).FeatureWasAdded;
        }

        foreach (string name in nameCandidates)
        {
            if (TryFireCut(() => targetDoc.Extension.SelectByID2(name, "SKETCH", 0.0, 0.0, 0.0, false, 0, null, 0), targetDoc))
            {
                cutFired = true;
                break;
            }
        }

        if (!cutFired && sketchFeature is not null)
        {
            cutFired = TryFireCut(() => sketchFeature!.Select2(false, 0), targetDoc);
        }

        if (!cutFired && !ReferenceEquals(targetDoc, topDoc))
        {
            foreach (string name in nameCandidates)
            {
                if (TryFireCut(() => topDoc.Extension.SelectByID2(name, "SKETCH", 0.0, 0.0, 0.0, false, 0, null, 0), topDoc))
                {
                    cutFired = true;
                    break;
                }
            }
        }

        try { topDoc.ClearSelection2(true); } catch { /* best effort */ }
        if (!ReferenceEquals(targetDoc, topDoc))
        {
            try { targetDoc.ClearSelection2(true); } catch { /* best effort */ }
        }

        // The throw path reports without calling CleanUpOwnedArtifacts, so the placement sketch
        // can remain in the tree.
        if (cutThrew)
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.Error($"FeatureCut4 threw: {threwMsg}"),
            };
        }

        // A feature can be added even when no attempt reported success, so the guard is checked
        // once more before calling the cut a silent failure.
        if (!cutFired && !guard.FeatureWasAdded && !topGuard.FeatureWasAdded)
        {
            return new Result
            {
                Success = false,
                FailureResult = OperationResult.SilentFailure(
                    $"FeatureCut4 returned no feature for placement sketch '{cutContour}'; " +
                    $"{errBuf.Reported()}. {CleanUpOwnedArtifacts()}"),
            };
        }

        return new Result
        {
            Success = true,
            CutFeature = cutFeat,
            CutFeatureName = cutFeat?.Name ?? (guard.FeatureWasAdded ? guard : topGuard).FindNewFeatureName() ?? string.Empty,
            FeatureCountDelta = (guard.FeatureWasAdded ? guard : topGuard).Delta,
            AchievedCentersM = centersM,
            PlacementFrame = readFrame,
            PlacementMirrored = mirrored,
            PlacementNote = placementNote,
            DefinitionNotes = definitionNotes,
            Material = placementMaterial,
        };
    }

    /// <summary>The name of the last top-level sketch feature in tree order, or null.</summary>
    private static string? FindLastTopLevelSketchName(IModelDoc2 doc)
    {
        // Despite the variable name, the last match is kept, because every sketch found in tree
        // order overwrites it.
        string? first = null;
        try
        {
            for (IFeature? f = (IFeature?)doc.FirstFeature(); f is not null; f = (IFeature?)f.GetNextFeature())
            {
                try
                {
                    if (SketchTreeHelper.IsSketchFeature(f))
                    {
                        first = f.Name;
                    }
                }
                catch { /* per-feature best effort */ }
            }
        }
        catch { /* tree walk best effort */ }

        return first;
    }

    /// <summary>Top-level sketch names in <paramref name="doc"/> — the before/after baseline for debris detection.</summary>
    private static HashSet<string> CollectTopLevelSketchNames(IModelDoc2 doc)
    {
        // Ordinal comparison is used because feature names are matched exactly by SelectByID2.
        // Blank names are skipped so they can never match a candidate.
        var names = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            for (IFeature? f = (IFeature?)doc.FirstFeature(); f is not null; f = (IFeature?)f.GetNextFeature())
            {
                try
                {
                    if (SketchTreeHelper.IsSketchFeature(f))
                    {
                        string n = f.Name;
                        if (!string.IsNullOrWhiteSpace(n))
                        {
                            names.Add(n);
                        }
                    }
                }
                catch { /* per-feature best effort */ }
            }
        }
        catch { /* tree walk best effort */ }

        return names;
    }

    /// <summary>The last top-level sketch NAME absent from <paramref name="before"/>, or null.</summary>
    private static string? NewlyAddedSketchName(IModelDoc2 doc, HashSet<string> before)
    {
        // Keeps the last unseen name in tree order, so if more than one new sketch appeared, the
        // one furthest down the tree wins.
        string? added = null;
        try
        {
            for (IFeature? f = (IFeature?)doc.FirstFeature(); f is not null; f = (IFeature?)f.GetNextFeature())
            {
                try
                {
                    if (!SketchTreeHelper.IsSketchFeature(f))
                    {
                        continue;
                    }

                    string n = f.Name;
                    if (!string.IsNullOrWhiteSpace(n) && !before.Contains(n))
                    {
                        added = n;
                    }
                }
                catch { /* per-feature best effort */ }
            }
        }
        catch { /* tree walk best effort */ }

        return added;
    }
}
