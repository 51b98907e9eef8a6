/*
 * Creates a SolidWorks shell feature from a create_shell request. ShellCreateFeatureTool parses
 * the JSON input and passes the spec to a new ShellCreateExecutor, which overrides the base
 * operator's precondition, validation and execution hooks. ExecuteCore gathers the faces to open,
 * first from the live selection and otherwise by resolving each named pid or selector. InsertShell
 * then checks the wall against a measured inward maximum and re-marks those faces inside an
 * edit-part scope. It stages any per-face thicknesses, inserts the shell, and confirms the outcome
 * from the feature count and a read-back of the opened faces. Each refusal carries a concrete wall
 * value to retry with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Vellafen.FeatureEngine.Operations.ShellCreate
{
    public sealed class ShellCreateExecutor : FeatureOperatorBase<ShellCreateSpec>
    {
        /// <summary>
        /// Selection type that ReadSelectedFaces keeps as a face; selected objects reporting any
        /// other type are skipped.
        /// </summary>
        private const int SwSelFaces = 2;
        /// <summary>
        /// The two marks let open faces and alternate-thickness faces share one selection while
        /// staying distinguishable to the shell insertion calls.
        /// </summary>
        private const int OpenFaceMark = 1;
        private const int AlternateThicknessMark = 2;

        protected override GeometricEffect ExpectedEffect => GeometricEffect.RemovesMaterial;

        /// <summary>
        /// Checks run in order: document kind, component scope, no open sketch, and then the
        /// selection fallback. With a null document every check is skipped and Ok is returned.
        /// </summary>
        protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ShellCreateSpec spec)
        {
            if (doc is not null)
            {
                var isPart = DocumentContext.IsPart(doc);
                var isAssembly = DocumentContext.IsAssembly(doc);
                if (!isPart && !isAssembly)
                    return PreconditionResult.Fail(
                        FeatureEngineErrors.RequiresPartOrAssembly("create_shell") + " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                        "Open or activate a Part or Assembly document, then retry.");

                var scopeCheck = DocumentContext.RequireComponentPathInAssembly(doc, "create_shell", spec.ComponentPath, "the shell");
                if (!scopeCheck.IsMet) return scopeCheck;

                var sketchCheck = DocumentContext.RequireNoActiveSketch(doc, "create_shell");
                if (!sketchCheck.IsMet)
                    return sketchCheck;

                // Neither a pid nor a selector was named and SolidWorks holds no
                // selection, so there is no face to open.
                if (spec.OpenFaces.Count == 0)
                {
                    // If reading the live selection throws, the empty catch lets the call go on.
                    // InsertShell still refuses later if no face was gathered.
                    try
                    {
                        var live = doc.SelectionManager as ISelectionMgr;
                        // A missing selection manager counts as zero selected objects. The -1 mark
                        // argument counts selections under any mark.
                        if ((live?.GetSelectedObjectCount2(-1) ?? 0) == 0)
                            return PreconditionResult.Fail(
                                "No faces are selected in SolidWorks and no openFaceSelector/openFacePid was provided. "
                                + "Name the face(s) to open in the call — openFaceSelector='front', or openFaceSelectors=['front','back'] for several — "
                                + "so create_shell picks them itself. Do NOT emit a face-selection macro and do NOT ask the user to click.",
                                "Retry with openFaceSelector='front' (or openFaceSelectors=['front','back'], or back/top/bottom/left/right, +z/-z, 'largest').");
                    }
                    catch { }
                }
            }
            return PreconditionResult.Ok();
        }

        protected override IOperationResult ValidateSpec(ShellCreateSpec spec)
        {
            // Zero and negative walls are refused. The message converts back to millimetres, so a
            // spec of -0.002 m reports -2.000 mm.
            if (spec.ThicknessMeters <= 0.0)
                return OperationResult.ValidationFailed(
                    $"thicknessMm must be greater than zero for create_shell. Received: {UnitConvert.MetersToMm(spec.ThicknessMeters):F3} mm via thicknessMm.");

            // Null means the spec passed validation.
            return null;
        }

        /// <summary>
        /// Because a null document is passed, every document check is skipped and this always
        /// returns Ok.
        /// </summary>
        public PreconditionResult CheckPreconditionsPublic(ShellCreateSpec spec) => CheckPreconditions(null, spec);
        public IOperationResult ValidateSpecPublic(ShellCreateSpec spec) => ValidateSpec(spec);

        protected override IOperationResult ExecuteCore(IModelDoc2 doc, ShellCreateSpec spec)
        {
            // Snapshot selected faces BEFORE entering Edit Part
            var savedFaceEntities = ReadSelectedFaces(doc);
            // Holds only resolutions of named faces. A face taken from the live selection adds
            // nothing here, so no resolution detail is attached for it.
            var faceResolutions = new List<FaceResolution>();

            // Named faces are resolved only when nothing was selected and the document is a part.
            // In an assembly with an empty selection the list stays empty, and InsertShell
            // refuses.
            if (savedFaceEntities.Count == 0 && spec.OpenFaces.Count > 0 && DocumentContext.IsPart(doc))
            {
                // The same resolver every other selector tool uses.
                foreach (var named in spec.OpenFaces)
                {
                    // The field names are passed so that failure messages refer to
                    // openFaceSelector and openFacePid.
                    if (!FaceTargetResolver.TryResolve(doc, named.Pid, named.Selector, "create_shell",
                            FaceTargetFields.For("openFaceSelector", "openFacePid"),
                            out var resolution, out var failure))
                    {
                        // Fall back to auto-resolution when it yields a single coplanar opening.
                        if (AutoFaceResolver.Resolve(doc, named.Pid, named.Selector) is { } auto
                            && auto.Face is not null
                            && AutoFaceResolver.IsSingleCoplanarOpening(auto))
                        {
                            // The auto resolver is accepted only when it gives a face and that
                            // face forms a single coplanar opening.
                            resolution = auto;
                        }
                        else
                        {
                            // Returns before anything is selected or inserted. Faces resolved
                            // earlier in the loop are still reported as detail.
                            return WithOpenFaceEvidence(failure, faceResolutions);
                        }
                    }
                    faceResolutions.Add(resolution);
                    // AddFaceOnce drops a face already gathered, whether from the selection or
                    // from an earlier name.
                    AddFaceOnce(savedFaceEntities, resolution.Face);

                    // Only the SELECTOR path completes a coincident opening. A
                    // PID marks its one face and nothing else.
                    if (string.IsNullOrWhiteSpace(named.Pid))
                        foreach (var cofacing in AutoFaceResolver.CollectCoplanarCofacing(
                                     doc, resolution.Face, resolution.BodyIndex))
                            AddFaceOnce(savedFaceEntities, cofacing);
                }
            }

            // Resolution detail is attached to the shell result whether it succeeded or failed.
            return WithOpenFaceEvidence(InsertShell(doc, spec, savedFaceEntities), faceResolutions);
        }

        /// <summary>
        /// SolidWorks selection indices start at 1, so the loop runs from 1 through the count. Any
        /// entry that throws while being read is skipped rather than failing the whole read.
        /// </summary>
        private static List<(object Com, IEntity Typed)> ReadSelectedFaces(IModelDoc2 doc)
        {
            var selMgr = (ISelectionMgr)doc.SelectionManager;
            var selCount = selMgr.GetSelectedObjectCount2(-1);
            var faces = new List<(object Com, IEntity Typed)>();

            for (var i = 1; i <= selCount; i++)
            {
                try
                {
                    var sel = selMgr.GetSelectedObject6(i, -1);
                    if (sel is null) continue;
                    var type = selMgr.GetSelectedObjectType3(i, -1);
                    if (type != SwSelFaces) continue;
                    var typed = sel as IEntity;
                    // If the object is not exposed as IEntity, it is cast through IFace2. When
                    // both fail, Typed stays null and InsertShell selects the face late-bound
                    // through the raw handle.
                    if (typed is null && sel is IFace2 f) typed = (IEntity)f;
                    // Keep the raw COM handle alongside the typed one.
                    faces.Add((sel, typed));
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return faces;
        }

        /// <summary>
        /// Attaches the resolved open face(s) to the result as detail.
        /// </summary>
        internal static IOperationResult WithOpenFaceEvidence(IOperationResult result,
            List<FaceResolution> faceResolutions)
        {
            // When no resolutions were made, as on the selection path, the result passes through
            // untouched.
            if (faceResolutions.Count == 0) return result;
            var outcome = OperationResult.From(result);
            // A single face is reported as resolvedFace along with its warning. Several faces
            // become a resolvedFaces list with no warning.
            return faceResolutions.Count == 1
                ? outcome.WithDetail("resolvedFace",
                    faceResolutions[0].ToResultDetail(),
                    faceResolutions[0].WarningTheDetailDoesNotAlreadyState())
                : outcome.WithDetail("resolvedFaces",
                    faceResolutions.ConvertAll(static r => r.ToResultDetail()), null);
        }

        /// <summary>
        /// Order matters. The wall is checked and PIDs are read before the edit scope is entered.
        /// Open faces are marked before alternate thicknesses, both are staged before
        /// InsertFeatureShell, and the result is judged by feature count and then by read-back.
        /// </summary>
        private static IOperationResult InsertShell(IModelDoc2 doc, ShellCreateSpec spec,
            List<(object com, IEntity typed)> savedFaceEntities)
        {
            // This is reached when the selection was empty and no named face was resolved, for
            // example in an assembly.
            if (savedFaceEntities.Count == 0)
                return OperationResult.PreconditionFailed(
                    "create_shell requires a face to open: select one in SolidWorks, or pass openFaceSelector='front' (or similar) / openFacePid for autonomous selection.",
                    "Provide openFaceSelector/openFacePid or select a face, then retry create_shell.");

            // For example, 0.002 m becomes 2 mm, the value used for every comparison and message
            // below.
            var attemptedWallMm = UnitConvert.MetersToMm(spec.ThicknessMeters);

            // The maximum inward wall the named faces can take, measured before
            // any selection is staged. A wall at or past it is refused here by
            // name. `null` means the maximum is not determinable.
            var maxWallMm = spec.Outward
                ? null
                : ShellWallLimit.MaxInwardWallMm(ShellWallLimit.Measure(doc, OpenFacesOf(savedFaceEntities)));

            // Outward shells leave maxWallMm null and are never refused here. Inward, with a
            // measured maximum of 2.5 mm, a 3 mm wall is refused while a 2 mm wall proceeds.
            var tooThick = WallExceedsOpening(attemptedWallMm, maxWallMm, savedFaceEntities.Count);
            if (tooThick is not null) return tooThick;

            // Read the open faces' PIDs before entering the scope, so a rejected
            // shell can re-select them for the thickness probe.
            List<string> openFacePids = savedFaceEntities
                .ConvertAll(face => EntityPidReader.TryGetEntityPid(doc, face.com));

            // The scope is disposed when the method returns. TopDoc receives the selections and
            // insert calls, while TargetDoc is where the new feature is counted and read back.
            using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
            if (!scope.Success) return scope.FailureResult!;

            // This selection manager belongs to the top document, where the faces are re-selected.
            var topSelMgr = (ISelectionMgr)scope.TopDoc!.SelectionManager;

            // Clear any leftover selection before marking the open faces.
            scope.TopDoc.ClearSelection2(true);

            // Re-select each face with the open-face mark before calling
            // InsertFeatureShell.
            var selectedOpenFaceCount = 0;
            // Returns true only when Select4 reports success. Any exception counts as a face that
            // was not selected.
            static bool TryAddMarkedFace(ISelectionMgr selMgr, object com, IEntity typed, bool append, int mark)
            {
                // A face without a typed IEntity is selected late-bound on the raw COM object.
                object target = typed ?? com;
                bool selected;
                try
                {
                    // The mark travels to the selection through SelectData, so the shell call can
                    // tell open faces from thickness faces.
                    var selData = (SelectData)selMgr.CreateSelectData();
                    selData.Mark = mark;
                    selected = typed is not null
                        ? typed.Select4(append, selData)
                        : LateBoundSelection.TrySelect4LateBound(target, append, selData);
                }
                catch (Exception)
                {
                    return false;
                }
                return selected;
            }
            foreach (var (faceCom, faceTyped) in savedFaceEntities)
            {
                // Append is false until the first face succeeds, so that face starts a fresh
                // selection and later ones add to it.
                if (TryAddMarkedFace(topSelMgr, faceCom, faceTyped, selectedOpenFaceCount > 0, OpenFaceMark))
                    selectedOpenFaceCount++;
            }

            // Shelling with only part of the requested openings would report
            // success on a different feature than asked for, so refuse instead.
            if (selectedOpenFaceCount != savedFaceEntities.Count)
            {
                // The partial selection is cleared so that no half-marked set is left behind for a
                // later command.
                scope.TopDoc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Only {selectedOpenFaceCount} of the {savedFaceEntities.Count} face(s) to open could be re-selected with "
                    + $"Mark={OpenFaceMark} for InsertFeatureShell, so no shell was attempted. "
                    + "The face reference may have become invalid after entering Edit Part mode.");
            }

            // Baseline the feature count on the target document so the shell's
            // addition can be confirmed.
            var guard = new FeatureCountGuard(scope.TargetDoc);

            // Per-face alternate thicknesses: each face is selected under the
            // multi-thickness mark and staged with InsertFeatureShellAddThickness.
            // Entries with a blank PID or a non-positive thickness are skipped;
            // a face that will not select fails the call.
            var appliedAlternates = new List<double>();
            // Each alternate face is selected and then immediately staged with its own thickness
            // before the next one. The open faces stay selected through all of this.
            foreach (var thickness in spec.MultiThicknessFaces)
            {
                if (string.IsNullOrWhiteSpace(thickness.FacePid) || thickness.ThicknessMeters <= 0.0)
                    continue;
                // Appending keeps the open-face marks made above.
                if (!FacePidSelector.TrySelectFace(scope.TopDoc, thickness.FacePid,
                        append: true, AlternateThicknessMark))
                {
                    scope.TopDoc.ClearSelection2(true);
                    return OperationResult.PreconditionFailed(
                        $"Could not select the multi-thickness face '{Truncate(thickness.FacePid)}'. "
                        + "Refresh the PID via locate_face/get_selection — a stale reference cannot be marked.",
                        "Re-read the face PID and retry create_shell.");
                }

                try
                {
                    scope.TopDoc.InsertFeatureShellAddThickness(thickness.ThicknessMeters);
                }
                catch (Exception ex)
                {
                    scope.TopDoc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"InsertFeatureShellAddThickness({thickness.ThicknessMm:0.##} mm) threw: {ex.Message}");
                }
                // Records millimetres only for faces actually staged, for the success message.
                appliedAlternates.Add(thickness.ThicknessMm);
            }

            try
            {
                // The insert consumes every face currently marked, using the spec thickness in
                // metres and the outward flag.
                scope.TopDoc.InsertFeatureShell(spec.ThicknessMeters, spec.Outward);
            }
            catch (Exception ex)
            {
                scope.TopDoc.ClearSelection2(true);
                return OperationResult.Error("InsertFeatureShell threw an exception: " + ex.Message);
            }
            // The selection is cleared whether or not a feature resulted.
            scope.TopDoc.ClearSelection2(true);

            // The verdict is carried by the document's own feature inventory.
            if (!guard.FeatureWasAdded)
            {
                // Used by the thickness probe to rebuild the open-face selection from PIDs. One
                // unreadable PID aborts it: with PIDs [a, null], a is selected and then false is
                // returned.
                bool ReselectOpenFaces()
                {
                    for (var i = 0; i < openFacePids.Count; i++)
                    {
                        var pid = openFacePids[i];
                        if (pid is null || !FacePidSelector.TrySelectFace(scope.TopDoc, pid, i > 0, OpenFaceMark))
                            return false;
                    }
                    return true;
                }

                // The probe builds trial shells only when no maximum was measured. Otherwise the
                // default probe, which has nothing found and no trials, is passed along.
                var probe = maxWallMm.HasValue
                    ? default(FeasibleThicknessProbe)
                    : ShellFeasibleThickness.LargestAccepted(scope.TopDoc, scope.TargetDoc, attemptedWallMm,
                        spec.Outward, ReselectOpenFaces);
                return ShellWasRejected(attemptedWallMm, maxWallMm, selectedOpenFaceCount, probe);
            }

            // May be null. The messages then fall back to the text "the new shell".
            var newFeatureName = guard.FindNewFeatureName();

            // What the shell actually opened, read back from the feature.
            var shellDefinition = ShellDefinitionReadback.Read(scope.TargetDoc, newFeatureName);
            // Null when the feature could not be read back.
            var openedFaces = shellDefinition?.FacesRemoved;

            // Only an exact read-back of zero opened faces counts as collapsed. A null read-back
            // passes through to the warnings.
            var collapsed = ShellOpenedNoFace(openedFaces, selectedOpenFaceCount,
                newFeatureName ?? "the new shell", maxWallMm);
            if (collapsed is not null) return collapsed;

            // Reconcile the selection with the read-back count; a mismatch or a
            // missing read-back is reported as a warning.
            var openedReconcile = openedFaces.GetValueOrDefault(selectedOpenFaceCount);
            // When the read-back is missing, the reported count falls back to the number selected.
            // The warning below says that the count was not measured.
            var countWarnings = new List<string>();
            if (openedFaces is null)
                countWarnings.Add("could not read the shell back to confirm how many faces it opened — "
                    + "the reported count is the number selected, not measured. Confirm with get_feature_details "
                    + "before relying on it.");
            else if (openedReconcile != selectedOpenFaceCount)
                countWarnings.Add($"{selectedOpenFaceCount} face(s) were marked to open but the shell holds {openedFaces.Value}. "
                    + "SolidWorks dropped or merged one of them — re-check which faces are actually open before building on this wall.");

            // For example, a 2 mm inward wall with one opening reads "2.0 mm wall (inward), 1
            // face(s) opened", plus the alternate-thickness note and the component when the scope
            // entered one.
            var outcome = new OperationResult
            {
                Success = true,
                FeatureName = newFeatureName ?? string.Empty,
                FeatureCountDelta = guard.Delta,
                Warnings = countWarnings,
                UserFacingMessage =
                    $"Shell **{(newFeatureName ?? "the new shell")}** created: {attemptedWallMm:F1} mm wall"
                    + $"{(spec.Outward ? " (outward)" : " (inward)")}, {openedReconcile} face(s) opened{AlternateThicknessNote(spec, appliedAlternates)}"
                    + $"{(scope.Component is not null ? $" (component: {spec.ComponentPath})" : string.Empty)}.",
            };
            // A single id ties the receipt to the definition read-back built for it.
            var correlationId = Guid.NewGuid().ToString("N");
            return CommittedParameterReadback.AttachReceipt(
                outcome,
                "create_shell",
                MutationIntentPolicy.Infer("create_shell"),
                spec.ComponentPath,
                newFeatureName ?? string.Empty,
                correlationId,
                ShellDefinitionReadback.For(shellDefinition, spec,
                    savedFaceEntities.Count, correlationId, "create_shell"));
        }

        /// <summary>
        /// The faces the shell is asked to open, as IFace2, for the wall-headroom
        /// guard. Read off the raw COM object of each saved entry.
        /// </summary>
        private static List<IFace2> OpenFacesOf(List<(object com, IEntity typed)> savedFaceEntities)
        {
            // Only entries whose raw handle is IFace2 are measured, so the measured set can be
            // smaller than the saved one.
            var faces = new List<IFace2>(savedFaceEntities.Count);
            foreach (var (com, _) in savedFaceEntities)
                if (com is IFace2 face) faces.Add(face);
            return faces;
        }

        /// <summary>
        /// For example, with 3 requested and [1.5, 2] applied, the note reads ", with 2 face(s) at
        /// 1.5/2 mm instead of the wall thickness (1 requested face(s) were skipped…)". Selection
        /// and insert failures return early, so the difference counts only skipped entries.
        /// </summary>
        private static string AlternateThicknessNote(ShellCreateSpec spec, IReadOnlyList<double> applied)
        {
            if (spec.MultiThicknessFaces.Count == 0) return string.Empty;
            var noun = applied.Count == 0
                ? $", and NONE of the {spec.MultiThicknessFaces.Count} requested per-face thickness(es) were applied"
                : $", with {applied.Count} face(s) at {string.Join("/", applied.Select(mm => $"{mm:0.##}"))} mm instead of the wall thickness";
            if (applied.Count != spec.MultiThicknessFaces.Count)
                noun += $" ({spec.MultiThicknessFaces.Count - applied.Count} requested face(s) were skipped as "
                    + "unusable — a blank PID or a non-positive thickness)";
            return noun;
        }

        /// <summary>
        /// Refuses before any selection is staged when the requested inward wall
        /// is at or past <paramref name="maxWallMm"/> — the most the named open
        /// faces can take, measured off the body's own geometry.
        /// <para>
        /// Null means the maximum was not determinable, and nothing is refused.
        /// </para>
        /// </summary>
        internal static IOperationResult? WallExceedsOpening(double attemptedMm, double? maxWallMm, int openFaceCount)
        {
            // The boundary is inclusive. With a 2.4 mm maximum, 2.4 mm is refused and 2.39 mm
            // passes. A null maximum never refuses.
            if (maxWallMm is not { } max || attemptedMm < max) return null;

            return OperationResult.PreconditionFailed(
                $"A {attemptedMm:0.##} mm inward wall does not fit: the {openFaceCount} face(s) marked to open "
                + $"admit at most {max:0.##} mm, measured from the opening's own boundary and the body depth "
                + "behind it. An inward shell erodes the opening by the wall thickness from every side, so at or "
                + "above that maximum the cavity closes on itself and SolidWorks creates no feature.",
                NextWallToTry(null, max))
                .WithDetail("maxInwardWallMm", Math.Round(max, 3))
                .WithDetail("attemptedWallMm", Math.Round(attemptedMm, 3));
        }

        /// <summary>
        /// The result when InsertFeatureShell added no feature.
        /// <para>
        /// <paramref name="probe"/>, when run, says where the accepted wall limit is.
        /// </para>
        /// </summary>
        internal static IOperationResult ShellWasRejected(
            double attemptedMm, double? maxWallMm, int selectedFaceCount, FeasibleThicknessProbe probe = default)
        {
            // The with expression adds a Resolution. A completed probe that found a wall gives a
            // hard ceiling, and an unfinished one gives only a proven lower bound. With neither,
            // the advice comes from NextWallToTry.
            var rejected = OperationResult.SilentFailure(
                $"InsertFeatureShell rejected a {attemptedMm:0.##} mm wall over {selectedFaceCount} open face(s) — no "
                + "Shell feature was created. An inward shell must fit twice its thickness across the narrowest wall it keeps, so a thin rib, a small fillet or a groove caps the wall well below the part's overall size. "
                + WallEvidence(maxWallMm, probe)
                + "Other causes: the body is not a solid, or an inner face was opened instead of an outer one.")
                with
                {
                    Resolution = probe.Found && probe.Completed
                        ? $"Retry with thicknessMm={probe.LargestAcceptedMm:0.##} or less — that wall was built on this "
                            + "body and removed again, so nothing thicker will ever take. Re-thin the part if the design needs a heavier wall."
                        : probe.Found
                            ? $"thicknessMm={probe.LargestAcceptedMm:0.##} was built on this body; the probe did not finish, "
                                + "so a thicker wall may also take."
                            : NextWallToTry(attemptedMm, maxWallMm),
                };

            // Detail values are rounded to three decimals. The measured maximum and the probe
            // result are added only when present.
            rejected = rejected.WithDetail("attemptedWallMm", Math.Round(attemptedMm, 3));
            if (maxWallMm is { } max)
                rejected = rejected.WithDetail("maxInwardWallMm", Math.Round(max, 3));
            if (!probe.Found) return rejected;
            return rejected.WithDetail("largestAcceptedWallMm", Math.Round(probe.LargestAcceptedMm, 3));
        }

        /// <summary>
        /// A measured maximum takes precedence over any probe data. After that come an unfinished
        /// probe, then a completed probe that found a wall, then no trials run at all, and finally
        /// trials that all failed.
        /// </summary>
        private static string WallEvidence(double? maxWallMm, FeasibleThicknessProbe probe)
        {
            if (maxWallMm is { } max)
                return $"The opening itself admits up to {max:0.##} mm, so the cap is a thinner region further "
                    + "inside the body. ";
            if (!probe.Completed)
                return $"A trial-wall probe stopped after {probe.TrialsRun} trial(s) because {probe.StoppedBecause}"
                    + (probe.Found ? $"; the largest wall built before that was {probe.LargestAcceptedMm:0.##} mm. " : ". ");
            if (probe.Found)
                return $"{probe.TrialsRun} trial shell(s) were built and removed on this body, and the largest wall "
                    + $"it accepts is about {probe.LargestAcceptedMm:0.##} mm. ";
            if (probe.TrialsRun <= 0)
                return "The opening could not be measured, so this tool cannot name the maximum. ";
            return $"{probe.TrialsRun} trial shell(s) down to a fraction of that were rejected too, so this is not a "
                + "thickness problem: the opened face or the body itself is the blocker. ";
        }

        /// <summary>
        /// One concrete number to retry with, derived from the measured maximum.
        /// </summary>
        private static string NextWallToTry(double? attemptedMm, double? maxWallMm)
        {
            // With no measured maximum there is nothing to derive a number from, so the caller is
            // sent to measure the body instead.
            if (maxWallMm is not { } max)
                return "Call get_bounding_box for this body and choose a wall well under half its smallest extent. "
                    + "Do not halve the failed value blindly — nothing has measured it against the geometry.";

            // A null recommendation means no usable inward wall fits, so the advice switches to
            // another face, an outward wall, or thicker geometry.
            if (ShellWallLimit.RecommendedWallMm(maxWallMm, attemptedMm) is not { } next)
                return "No machinable inward wall fits this body. Open a different face, pass outward=true to add "
                    + "the wall outside instead, or thicken the part before shelling.";

            // The wording depends on whether a failed value was passed. WallExceedsOpening and
            // ShellOpenedNoFace pass null, while ShellWasRejected passes the attempted wall.
            return attemptedMm is { } failed
                ? $"Retry with thicknessMm={next:0.##} — half of the smaller of the measured maximum and the value that "
                    + "just failed."
                : $"Retry once with thicknessMm={next:0.##} — half the measured maximum. Do not bisect: that maximum was "
                    + "measured on this body, not guessed.";
        }

        /// <summary>
        /// The feature was added but SolidWorks opened no face — the shell is a
        /// sealed hollow, reported as a failure.
        /// </summary>
        internal static IOperationResult? ShellOpenedNoFace(
            int? openedFaces, int selectedFaceCount, string displayName, double? maxWallMm)
        {
            // A null read-back, meaning unknown, and any nonzero count both return null. Only a
            // confirmed zero is reported.
            if (openedFaces != 0) return null;

            return OperationResult.SilentFailure(
                $"Shell **{displayName}** was added to the tree but it opened NO faces: {selectedFaceCount} face(s) "
                + "were marked to open and SolidWorks kept every one of them, so the result is a sealed hollow, not "
                + "an open shell. Nothing can be mated, cut or built against a wall that is not open.")
                with
                {
                    // Repeats the wall advice in case a thickness problem caused the collapse.
                    Resolution = "Call locate_face for the face that must be open and retry create_shell with "
                        + "openFacePid=<that pid>, so the face is named by durable reference instead of by selector. "
                        + "If the opening keeps collapsing, the wall is too thick for it: "
                        + NextWallToTry(null, maxWallMm),
                };
        }

        private static void AddFaceOnce(List<(object Com, IEntity Typed)> faces, IFace2? face)
        {
            // Compared as COM objects: the same face can arrive as two
            // different proxies, and collecting it twice marks it twice.
            if (faces.Exists(f => FaceEdgeWalker.AreSameComObject(f.Com, face)))
            {
                return;
            }
            // The same object is stored as both the raw handle and the typed entity.
            faces.Add((face, (IEntity)face));
        }

        /// <summary>
        /// For example, a 30-character PID shows its first 24 characters followed by "…".
        /// </summary>
        private static string Truncate(string value)
            => value.Length <= 24 ? value : value[..24] + "…";
    }

    /// <summary>
    /// Registered as create_shell. Parsing goes to the input normalizer and execution to the
    /// executor.
    /// </summary>
    public sealed class ShellCreateFeatureTool : NativeFeatureTool<ShellCreateSpec>
    {
        /// <summary>
        /// A single shared instance; the private constructor prevents others from being created.
        /// </summary>
        public static readonly ShellCreateFeatureTool Instance = new();

        private ShellCreateFeatureTool() { }

        public override string Name => "create_shell";
        public override NativeToolContract Contract => ShellCreateContracts.CreateShell;

        /// <summary>
        /// The normalizer returns both the spec and any parse error, which are passed straight on.
        /// </summary>
        protected override (ShellCreateSpec Spec, IOperationResult? Error) Parse(string inputJson)
        {
            var parsed = ShellCreateInputNormalizer.Parse(inputJson);
            return (parsed.Spec, parsed.Error);
        }

        /// <summary>
        /// A fresh executor is created per call. It holds no instance state beyond constants.
        /// </summary>
        protected override IOperationResult Execute(IModelDoc2 doc, ShellCreateSpec spec) => new ShellCreateExecutor().Execute(doc, spec);
    }
}
