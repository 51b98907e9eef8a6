using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Text.Json.Nodes;

namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// Creates constant or variable radius fillets on Part edges or Assembly component edges via IFeatureManager.FeatureFillet3.
/// Target resolution: edges are referenced by persisted edge pid (edgePids); faces by persisted face pid (facePids). Callers should first do load_model then locate_edge (or locate_face) to obtain the pid.
///
/// Regions handled:
///   - Constant-radius edge fillet.
///   - Variable-radius edge fillet — ramps from startRadius → endRadius.
///     Control-point layout:
///       open path:   (0, start), (1, end)
///       closed loop: (0, start), (0.5, end)
///   - Face fillet — exactly 2 faces, marks SideFace1=2, SideFace2=4.
///   - Full round fillet — exactly 3 faces, marks SideFace1=2, CenterFace=512, SideFace2=4.
///
/// SelectSimilarEdges expands the seed edge to every parallel edge of the target body.
/// </summary>
public sealed class FilletCreateExecutor : FeatureOperatorBase<FilletCreateSpec>
{
    // SelectData.Mark that FeatureFillet3 reads for fillet edges.
    private const Int32 ConstantFilletEdgeMark = 1;
    private const Int32 SwSelEdges = 1;
    private const Int32 SwSelFaces = 2;
    private const Int32 SwFilletPropagate = 1;
    private const Int32 SwFilletUniformRadius = 2;
    private const Int32 SwFilletAttachEdges = 64;
    private const Int32 SwFilletKeepFeatures = 128;
    private const Int32 SwFilletConstantOptions =
        SwFilletPropagate | SwFilletUniformRadius | SwFilletAttachEdges | SwFilletKeepFeatures;
    private const Int32 SwFmVarFillet = 23;
    private IReadOnlyList<EdgeSelectionDiagnostics.PidBatch>? _pidBatches;
    private EdgeResolution? _edgeResolution;
    private IOperationResult? _edgeSelectorFailure;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesTopology;

    /// <summary>Structured diagnostic ID for batch-selection remap failures.</summary>
    private const String SelectionRemapFailed = "fillet.selection-remap-failed";

    /// <summary>
    /// Handles an all-or-nothing batch failure.
    ///
    /// <c>IFeatureManager.FeatureFillet3</c> commits a multi-edge fillet as a
    /// whole or not at all. One edge where the requested radius cannot be
    /// rolled therefore takes the rest of its batch down with it. The
    /// persistent reference of each edge is read here; edges whose reference
    /// cannot be read are reported as unselectable, and the rest are handed to
    /// the group plan, which retries smaller groups against the body as it
    /// stands.
    /// </summary>
    private static FilletGroupOutcome FilletInTheFewestGroups(
        IModelDoc2 topDoc,
        IModelDoc2 targetDoc,
        IFeatureManager featMgr,
        FilletCreateSpec spec,
        IReadOnlyList<(Object Raw, IEntity? Entity)> edges,
        String wholeBatchReport)
    {
        var pids = new List<String>(edges.Count);
        var unselectable = new List<UnselectableFilletEdge>();
        for (var i = 0; i < edges.Count; i++)
        {
            var pid = EntityPidReader.TryGetEntityPid(topDoc, edges[i].Entity ?? edges[i].Raw);
            // An edge whose persistent reference cannot be read cannot take part in any group
            // retry. It is reported by its 1-based position in the batch instead of by a pid.
            if (pid is null) { unselectable.Add(new UnselectableFilletEdge($"edge #{i + 1}", ReferenceUnreadable)); continue; }
            pids.Add(pid);
        }

        var attempts = new FilletGroupAttempts(topDoc, targetDoc, featMgr, spec);
        var outcome = FilletGroupPlan.AfterTheWholeBatchWasRefused(
            pids,
            unselectable.Count == 0,
            wholeBatchReport,
            attempts.Read,
            attempts.Attempt);
        // Edges found unselectable here are listed ahead of those the group plan found.
        return outcome with { Unselectable = [.. unselectable, .. outcome.Unselectable] };
    }

    /// <summary>
    /// Why an edge could not even be asked for. An unreadable reference and a
    /// refused selection mean different things and must not be collapsed into
    /// one bucket.
    /// </summary>
    private const String ReferenceUnreadable = "its persistent reference could not be read";
    private const String SelectionRefused = "SolidWorks would not select it";

    /// <summary>
    /// The run-by-run account shown when the whole batch was refused. Each
    /// skipped chain hides its total behind the edges it contains, so the
    /// total is the one number a reader can reconcile against the request.
    /// </summary>
    internal static String DescribeGroups(
        FilletGroupOutcome outcome, Int32 requested, String batchReport, Double radiusMm)
    {
        var parts = new List<String>
        {
            $"SolidWorks refused all {requested} edges as one fillet ({batchReport}). " +
            $"Built instead: {String.Join(", ",
                outcome.Built.Select(
                    group => $"{group.FeatureName} ({group.EdgeCount} edges)"))}."
        };
        parts.AddRange(Leftovers(outcome, radiusMm));
        return String.Join(" ", parts);
    }

    /// <summary>
    /// The message for a fillet that built nothing. The whole-batch account
    /// has to survive it, together with what became of the leftover edges.
    /// </summary>
    internal static String DescribeNothingBuilt(
        FilletGroupOutcome outcome, Int32 requested, String batchReport, Double radiusMm)
    {
        var parts = new List<String>
        {
            $"SolidWorks refused all {requested} edges as one fillet ({batchReport}), and no smaller group of them " +
            "built either."
        };
        parts.AddRange(Leftovers(outcome, radiusMm));
        return String.Join(" ", parts);
    }

    private static IEnumerable<String> Leftovers(
        FilletGroupOutcome outcome, Double radiusMm)
    {
        if (outcome.RoundedBeforeTheirTurn.Count > 0)
        {
            yield return $"{outcome.RoundedBeforeTheirTurn.Count} requested edge(s) were already rounded when " +
                         "their group came up.";
        }

        if (outcome.UnresolvedBeforeTheirTurn.Count > 0)
        {
            yield return $"{outcome.UnresolvedBeforeTheirTurn.Count} requested edge(s) were no longer on the body " +
                         "when their group came up.";
        }

        if (outcome.Refused.Count > 0)
        {
            // Distinct drops repeated SolidWorks reports, so each reason appears once while the
            // count covers every refused edge.
            yield return $"SolidWorks refused {outcome.Refused.Count} edge(s) on their own at R={radiusMm:0.###} mm (" +
                         $"{String.Join("; ", outcome.Refused.Select(edge => edge.SolidWorksReport).Distinct())}).";
        }

        if (outcome.Unselectable.Count > 0)
        {
            yield return $"{outcome.Unselectable.Count} edge(s) could not be re-selected and were not attempted (" +
                         $"{String.Join("; ", outcome.Unselectable.Select(edge => edge.Reason).Distinct())}).";
        }

        // This line is always added, so every description ends with the still-sharp total.
        yield return $"Re-read after the build: {outcome.StillOpen} requested edge(s) are still sharp.";
    }

    /// <summary>
    /// Only constant and variable fillets take edges. Face and full-round fillets take faces.
    /// </summary>
    private static Boolean UsesEdges(FilletCreateType t) =>
        t is FilletCreateType.Constant or FilletCreateType.Variable;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, FilletCreateSpec spec)
    {
        if (doc is not null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_fillet") +
                    " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                    "Open or activate a Part or Assembly document, then retry.");
            }

            var componentTargetCheck = DocumentContext.RequireComponentPathInAssembly(
                doc,
                "create_fillet",
                spec.ComponentPath,
                "the new fillet");
            if (!componentTargetCheck.IsMet)
            {
                return componentTargetCheck;
            }

            var activeSketchMode = DocumentContext.RequireNoActiveSketch(doc, "create_fillet");
            if (!activeSketchMode.IsMet)
            {
                return activeSketchMode;
            }

            // An edge selector counts only for the edge kinds. For a face fillet it does not stand
            // in for faces.
            var hasPidFilletSelection = spec.EdgePids.Count > 0 || spec.FacePids.Count > 0 ||
                                        (!String.IsNullOrWhiteSpace(spec.EdgeSelector) && UsesEdges(spec.FilletType));
            if (!hasPidFilletSelection)
            {
                try
                {
                    var topSelMgr = doc.SelectionManager as ISelectionMgr;
                    // A null selection manager skips this check. An empty selection fails with a
                    // how-to message.
                    if (topSelMgr is not null && topSelMgr.GetSelectedObjectCount2(-1) == 0)
                    {
                        var isFace = spec.FilletType is FilletCreateType.Face or FilletCreateType.FullRound;
                        var entityNoun = isFace ? "faces" : "edges";
                        var pidParam = isFace ? "facePids" : "edgePids";
                        var idTool = isFace ? "locate_face(faceSelector='...')" : "locate_edge(direction='...') or select_entity_by_geometry(entityType='edge')";
                        var edgeAlt = isFace
                            ? ""
                            : " Best: (c) pass edgeSelector='all sharp' (or 'top', 'longest') — resolved at use time in ONE call, so no separate probe turn and nothing to go stale.";
                        return PreconditionResult.Fail(
                            $"No {entityNoun} are selected in SolidWorks. " +
                            $"Either: (a) click the {entityNoun.TrimEnd('s')} in the viewport then retry, or " +
                            $"(b) pass {pidParam}=[\"<pid>\"] — obtain the pid from {idTool}.{edgeAlt}",
                            isFace
                                ? $"Call {idTool} to get the pid, then retry with {pidParam}=['<pid>']."
                                : "Retry create_fillet with edgeSelector='all sharp' (no probe call needed).");
                    }
                }
                catch
                {
                }
            }
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(FilletCreateSpec spec)
    {
        switch (spec.FilletType)
        {
            case FilletCreateType.Constant or FilletCreateType.Face or FilletCreateType.FullRound:
                if (spec.RadiusMeters <= 0 || !Double.IsFinite(spec.RadiusMeters))
                {
                    return OperationResult.ValidationFailed(
                        $"radiusMm must be a positive, finite number for {spec.FilletType} fillets. " +
                        $"Received: {UnitConvert.MetersToMm(spec.RadiusMeters):F3} mm via radiusMm.");
                }

                break;

            case FilletCreateType.Variable
                when spec.StartRadiusMeters <= 0 || spec.EndRadiusMeters <= 0 ||
                     !Double.IsFinite(spec.StartRadiusMeters) || !Double.IsFinite(spec.EndRadiusMeters):
                return OperationResult.ValidationFailed(
                    "Variable-radius fillet requires both startRadiusMm and endRadiusMm to be positive, finite numbers.");
        }

        return null;
    }

    /// <summary>
    /// Exposes the protected <see cref="CheckPreconditions"/> publicly.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(FilletCreateSpec spec) => this.CheckPreconditions(null, spec);

    /// <summary>
    /// Exposes the protected <see cref="ValidateSpec"/> publicly.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(FilletCreateSpec spec) => this.ValidateSpec(spec);

    protected override void PrepareSelection(IModelDoc2 doc, FilletCreateSpec spec)
    {
        // The cached fields are reset on every call so nothing carries over from a previous run.
        _pidBatches = null;
        _edgeResolution = null;
        _edgeSelectorFailure = null;
        var needsEdgePids = UsesEdges(spec.FilletType) && (spec.EdgePids.Count > 0 || !String.IsNullOrWhiteSpace(spec.EdgeSelector));
        if (!needsEdgePids && spec.FacePids.Count == 0)
        {
            return;
        }

        // The selection is cleared only when pids or a selector will drive it. Otherwise the
        // user's preselection is kept.
        doc.ClearSelection2(true);

        var selection = new EdgeTargetSelection(doc, "create_fillet");
        if (needsEdgePids)
        {
            _edgeSelectorFailure = selection.SelectEdges(
                spec.EdgePids, spec.EdgeSelector, EdgeTargetFields.Default, out _edgeResolution);
            // The failure is carried to ExecuteCore so the selector's own message
            // reaches the caller unchanged.
            if (_edgeSelectorFailure is not null)
            {
                return;
            }
        }

        var selectedFaces = selection.SelectFaces(spec.FacePids);
        // Faces are selected even when there are no face pids, but no batch is recorded unless
        // facePids were given.
        if (spec.FacePids.Count == 0)
        {
            return;
        }

        _pidBatches =
        [
            new EdgeSelectionDiagnostics.PidBatch(
                "facePids", spec.FacePids.Count, selectedFaces, "call locate_face(faceSelector='...') for a fresh facePid")
        ];
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, FilletCreateSpec spec)
    {
        // Rebuilds are deferred while fillets are attempted: the group trial
        // alone can trigger many full model recomputes.
        using var deferral = RebuildDeferral.Begin();

        if (_edgeSelectorFailure is not null)
        {
            return _edgeSelectorFailure;
        }

        var runs = _pidBatches;
        // This check runs only when facePids were given, because _pidBatches is set only on that
        // path.
        if (runs is not null && EdgeSelectionDiagnostics.AllStale(runs))
        {
            // Malformed wins over stale: a malformed pid is reported as such
            // rather than as a reference that no longer resolves.
            var malformed = EdgeTargetResolver.FirstMalformedReason(spec.FacePids);
            return malformed is not null
                ? EdgeTargetResolver.UnusablePidFailure(malformed, "create_fillet", EdgeTargetFields.For("", "facePids"), spec.FacePids.Count)
                : EdgeSelectionDiagnostics.AllStaleFailure(runs, "create_fillet");
        }

        var topSelMgr = (ISelectionMgr)doc.SelectionManager;
        var preSelectedCount = topSelMgr.GetSelectedObjectCount2(-1);

        var savedEdgeEntities = new List<(Object Raw, IEntity? Entity)>();
        var savedFaceEntities = new List<(Object Raw, IEntity? Entity)>();
        var effectiveFilletType = spec.FilletType;
        var expandedFaceCount = 0;

        // Capture edges and faces from preselection; -1 reads every selection
        // regardless of the mark it carries.
        for (var i = 1; i <= preSelectedCount; i++)
        {
            var selectedObject = topSelMgr.GetSelectedObject6(i, -1);
            if (selectedObject is null)
            {
                continue;
            }

            var selType = topSelMgr.GetSelectedObjectType3(i, -1);
            var isEdge = selType == SwSelEdges;
            var isFace = selType == SwSelFaces;
            if (!isEdge && !isFace)
            {
                continue;
            }

            var entity = selectedObject as IEntity;

            if (isEdge)
            {
                savedEdgeEntities.Add((selectedObject, entity));
            }
            else
            {
                savedFaceEntities.Add((selectedObject, entity));
            }
        }

        (Double, Double, Double)? seedDirection = null;
        // Only the first captured edge seeds the expansion. Its direction is read before the
        // component scope is entered.
        if (spec.SelectSimilarEdges && savedEdgeEntities.Count > 0)
        {
            var seedEntity = savedEdgeEntities[0].Entity;
            if (seedEntity is not null)
            {
                seedDirection = SeedEdgeExpansion.Direction(seedEntity);
            }
        }

        if (spec.FilletType == FilletCreateType.Face)
        {
            // The message says exactly 2 faces, but only fewer than 2 is rejected. Any extra faces
            // are ignored when marks are assigned.
            if (savedFaceEntities.Count < 2)
            {
                return OperationResult.PreconditionFailed(
                    $"Face fillet requires exactly 2 faces selected. " +
                    $"Found {savedFaceEntities.Count} face(s) and {savedEdgeEntities.Count} edge(s). " +
                    "Either select two non-adjacent faces in SolidWorks (Ctrl+click the second face), or pass facePids=[\"<pid1>\",\"<pid2>\"] — obtain each pid from locate_face(faceSelector='...').",
                    "Call locate_face twice to get two face PIDs, then retry with facePids=['<pid1>','<pid2>'].");
            }
        }
        else if (spec.FilletType == FilletCreateType.FullRound)
        {
            if (savedFaceEntities.Count < 3)
            {
                return OperationResult.PreconditionFailed(
                    $"Full-round fillet requires exactly 3 faces (SideFace1, CenterFace, SideFace2). " +
                    $"Found {savedFaceEntities.Count} face(s). " +
                    "Either select three faces in SolidWorks, or pass facePids=[\"<side1>\",\"<center>\",\"<side2>\"] — obtain each pid from locate_face(faceSelector='...').",
                    "Call locate_face three times to get the face PIDs, then retry with facePids=['<p1>','<p2>','<p3>'].");
            }
        }
        else
        {
            if (!spec.SelectSimilarEdges)
            {
                // This branch applies only when no edges were selected. Every boundary edge of the
                // selected faces becomes a fillet target.
                if (savedEdgeEntities.Count == 0 && savedFaceEntities.Count > 0)
                {
                    // Only distinct edges — a face's seam edge can be visited
                    // twice, and that must not be filleted twice.
                    var boundaryEdges = new List<IEdge>();
                    foreach (var faceEntry in savedFaceEntities)
                    {
                        foreach (var candidate in FaceEdgeWalker.GetFaceEdges(faceEntry.Entity as IFace2))
                        {
                            if (!boundaryEdges.Any(seen => FaceEdgeWalker.AreSameComObject(seen, candidate)))
                            {
                                boundaryEdges.Add(candidate);
                            }
                        }
                    }

                    // When the faces yield no edges, the face list is kept as it is and the
                    // zero-edge check below rejects the request.
                    if (boundaryEdges.Count > 0)
                    {
                        savedEdgeEntities = new List<(Object Raw, IEntity? Entity)>(boundaryEdges.Count);
                        foreach (var boundaryEdge in boundaryEdges)
                        {
                            savedEdgeEntities.Add((boundaryEdge, boundaryEdge as IEntity));
                        }

                        expandedFaceCount = savedFaceEntities.Count;
                        // The faces are cleared so the remap selects only edges. expandedFaceCount
                        // keeps the count for the warning.
                        savedFaceEntities.Clear();
                    }
                }

                if (savedEdgeEntities.Count == 0)
                {
                    return OperationResult.PreconditionFailed(
                        $"create_fillet ({spec.FilletType}) requires at least one edge selected. " +
                        $"Found {savedFaceEntities.Count} face(s) but 0 edges. " +
                        "Best: pass edgeSelector='all sharp' (or 'top', 'longest') — resolved inside this tool at use time. " +
                        "Otherwise select an EDGE in SolidWorks, or pass edgePids=['<pid>'] from locate_edge(direction='...') or select_entity_by_geometry(entityType='edge').",
                        "Retry create_fillet with edgeSelector='all sharp' (no probe call needed).");
                }
            }
            else
            {
                if (savedEdgeEntities.Count == 0)
                {
                    return OperationResult.PreconditionFailed(
                        "selectSimilarEdges=true requires at least one seed edge to be selected. " +
                        "Click on ONE edge you want to fillet — the tool automatically finds all parallel ones.",
                        "Select one edge in SolidWorks, then retry create_fillet with selectSimilarEdges=true.");
                }
            }
        }

        // Everything from here on runs inside the component's edit scope, so the expansion and
        // selection act on the targeted part.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success)
        {
            return scope.FailureResult!;
        }

        var seedEdgeCount = savedEdgeEntities.Count;
        if (spec.SelectSimilarEdges && seedDirection is not null)
        {
            var expandedEdges = SeedEdgeExpansion.ParallelEdges(scope.TargetDoc, seedDirection.Value);
            // The expanded list replaces the selection only when it is larger than the original.
            // Otherwise the user's own edges stand.
            if (expandedEdges.Count > savedEdgeEntities.Count)
            {
                savedEdgeEntities = new List<(Object Raw, IEntity? Entity)>(expandedEdges.Count);
                foreach (var expanded in expandedEdges)
                {
                    // The expanded edges fill both the Raw and Entity slots.
                    savedEdgeEntities.Add((expanded, expanded));
                }
            }
        }

        if (effectiveFilletType is not (FilletCreateType.Face or FilletCreateType.FullRound) &&
            savedEdgeEntities.Count == 0)
        {
            return OperationResult.PreconditionFailed(
                "No edges could be identified for filleting. " +
                (spec.SelectSimilarEdges
                    ? "The seed edge may not be a straight line or the part body was inaccessible. "
                    : "Select at least one edge in SolidWorks. ") +
                "Retry after selecting an edge manually.",
                "Select one edge in SolidWorks, then retry create_fillet.");
        }

        var selMgr = (ISelectionMgr)scope.TopDoc.SelectionManager;

        // Clear all, then re-select edges or faces with the marks FeatureFillet3 reads:
        //   CONSTANT/VARIABLE: every edge mark=1
        //   FACE:              first face mark=2, second face mark=4 (face fillet)
        //   FULLROUND:         face1 mark=2, face2 mark=512, face3 mark=4 (full round fillet)
        if (!RemapSelectionWithMarks(selMgr, savedEdgeEntities, savedFaceEntities, effectiveFilletType))
        {
            // Remap failed — abort to avoid creating a fillet from empty selection.
            return OperationResult.Error(
                "Failed to re-select entities with required marks for FeatureFillet3. " +
                "The edge or face reference may have become invalid after clearing selection.");
        }

        // Both the guard and the topology snapshot must be taken before FeatureFillet3 runs. The
        // guard's delta and the created-faces diff are measured against this point.
        var guard = new FeatureCountGuard(scope.TargetDoc);
        // Topology snapshot taken BEFORE any FeatureFillet3 work, so the created
        // faces and edges can be reported afterwards.
        var pre = CapturePreMutationTopology(scope.TargetDoc);
        var featMgr = scope.TopDoc.FeatureManager;
        var isClosedLoopEdge = false;
        if (effectiveFilletType == FilletCreateType.Variable)
        {
            // A null result means some edge could not be read as an IEdge. The choice between the
            // open and closed control-point layouts would then be a guess, so the operation stops.
            var readClosedLoopEdge = ReadClosedLoopEdge(savedEdgeEntities);
            if (readClosedLoopEdge is null)
            {
                return OperationResult.TargetFailure(
                    "TARGET_STALE",
                    "A variable fillet needs to know whether the selected edges form a closed loop — SolidWorks would not hand back one of them as an edge, so the control-point layout cannot be decided.",
                    "Re-select the edges in SolidWorks and retry create_fillet, or use filletType='constant'.");
            }

            isClosedLoopEdge = readClosedLoopEdge is true;
        }

        // The error scope is opened just before the build, so Reported() returns only messages
        // from this attempt.
        var errorScope = SwErrorMessages.Open();

        IFeature? feat;
        try
        {
            feat = effectiveFilletType switch
            {
                FilletCreateType.Constant => CreateConstantFillet(featMgr, spec, savedEdgeEntities.Count),
                FilletCreateType.Variable => CreateVariableFillet(featMgr, scope.TopDoc, scope.Component, spec, savedEdgeEntities.Count, isClosedLoopEdge, () => RemapSelectionWithMarks(selMgr, savedEdgeEntities, savedFaceEntities, effectiveFilletType)),
                FilletCreateType.Face => CreateFaceFillet(featMgr, spec),
                FilletCreateType.FullRound => CreateFullRoundFillet(featMgr),
                _ => CreateConstantFillet(featMgr, spec, savedEdgeEntities.Count)
            };
        }
        catch (Exception ex)
        {
            // The selection is cleared on the exception path as well, so no marked entities are
            // left behind.
            scope.TopDoc.ClearSelection2(true);
            return OperationResult.Error("FeatureFillet3 threw an exception: " + ex.Message);
        }

        scope.TopDoc.ClearSelection2(true);

        // A whole-batch failure is not automatically final. One edge that
        // SolidWorks refuses to round takes every edge it shares a batch with
        // down too, so a constant fillet over several edges is retried in
        // smaller groups before giving up.
        var edgeCount = savedEdgeEntities.Count;
        var offeredRadiusMm = UnitConvert.MetersToMm(spec.RadiusMeters);
        FilletGroupOutcome? groups = null;
        var silentFailureReport = String.Empty;
        if (!guard.FeatureWasAdded)
        {
            silentFailureReport = errorScope.Reported();
            // Group retries apply only to constant fillets with more than one edge. Other kinds,
            // and single edges, fail with the batch report alone.
            if (effectiveFilletType == FilletCreateType.Constant && edgeCount > 1)
            {
                groups = FilletInTheFewestGroups(
                    scope.TopDoc, scope.TargetDoc, featMgr, spec, savedEdgeEntities, silentFailureReport);
            }

            // Retries that built no group at all still end as a silent failure, with the message
            // describing the leftovers.
            if (groups is null || groups.Built.Count == 0)
            {
                return OperationResult.SilentFailure(groups is null
                    ? BuildSilentFailureMessage(effectiveFilletType, silentFailureReport)
                    : DescribeNothingBuilt(groups, edgeCount, silentFailureReport, offeredRadiusMm));
            }
        }

        // After a group retry, the first built group's name takes precedence over the whole-batch
        // feature, which was never added.
        var featureName = groups?.Built[0].FeatureName ?? feat?.Name ?? guard.FindNewFeatureName();

        var componentNote = scope.Component is not null ? $" (component: {spec.ComponentPath})" : String.Empty;
        var similarNote = spec.SelectSimilarEdges && savedEdgeEntities.Count > seedEdgeCount
            ? $" (selectSimilarEdges expanded {seedEdgeCount} seed to {savedEdgeEntities.Count} parallel edges)"
            : String.Empty;

        var droppedNote = _pidBatches is { } batches
            ? EdgeSelectionDiagnostics.DroppedNote(batches) ?? String.Empty
            : String.Empty;
        var edgeResolutionNote = _edgeResolution is { Selector: not null } resolution
            ? $" via edgeSelector='{resolution.Selector}' ({resolution.Edges.Count} of {resolution.MatchedCount} matching edges, " +
              "resolved at use time)"
            : String.Empty;

        var operationDescriptor = effectiveFilletType switch
        {
            FilletCreateType.Variable => $"{UnitConvert.MetersToMm(spec.StartRadiusMeters):F1} mm → {UnitConvert.MetersToMm(spec.EndRadiusMeters):F1} mm (variable)",
            FilletCreateType.Face => $"R={UnitConvert.MetersToMm(spec.RadiusMeters):F1} mm (face fillet)",
            FilletCreateType.FullRound => "full round (geometry-determined)",
            _ => $"R={UnitConvert.MetersToMm(spec.RadiusMeters):F1} mm"
        };

        // A whole-batch failure that resolved group by group reports what was
        // actually built, not what the original request offered.
        var edgesFilleted = effectiveFilletType is FilletCreateType.Face or FilletCreateType.FullRound
            ? savedFaceEntities.Count
            : groups?.EdgesFilleted ?? savedEdgeEntities.Count;
        var edgeTypeWord = effectiveFilletType is FilletCreateType.Face or FilletCreateType.FullRound
            ? "face(s)"
            : "edge(s)";

        var warnings = new List<String>();
        if (effectiveFilletType is not (FilletCreateType.Face or FilletCreateType.FullRound))
        {
            var expansionNote = EdgeSelectionDiagnostics.ExpansionAdvisory(
                seedEdgeCount, savedEdgeEntities.Count, "fillet");
            if (expansionNote is not null)
            {
                warnings.Add(expansionNote);
            }
        }

        if (expandedFaceCount > 0)
        {
            warnings.Add(
                $"No edges were selected, so the boundary of the {expandedFaceCount} selected " +
                $"face(s) was expanded into {savedEdgeEntities.Count} edge(s) and filleted. If you meant " +
                "only SOME of those edges, pass edgePids or an edgeSelector instead of a face.");
        }

        if (groups is not null)
        {
            // One note, not two: it already names the whole-batch refusal,
            // the leftovers and their reasons.
            warnings.Add(DescribeGroups(
                groups, savedEdgeEntities.Count, silentFailureReport, offeredRadiusMm));
        }

        var resolved = _edgeResolution;
        if (resolved is not null && (resolved.SubstitutedForUnusablePid || resolved.InventoryTruncated))
        {
            warnings.Add(resolved.Summary());
        }

        var createdTopology = BodyTopologyHelper.Diff(scope.TargetDoc, pre);
        var fillet = groups is { Built.Count: > 1 }
            ? $"{groups.Built.Count} fillet features created"
            : "Fillet **" + (featureName ?? "the new fillet") + "** created";

        var result = new OperationResult
        {
            Success = true,
            FeatureName = featureName ?? String.Empty,
            FeatureCountDelta = guard.Delta,
            Warnings = warnings,
            UserFacingMessage =
                $"{fillet}: {operationDescriptor} on {edgesFilleted} {edgeTypeWord}{edgeResolutionNote}{similarNote}{droppedNote}{componentNote}."
        };
        if (resolved is not null)
        {
            result = result.WithDetail("resolvedEdges", resolved.ToResultDetail());
        }

        if (effectiveFilletType is not (FilletCreateType.Face or FilletCreateType.FullRound) && spec.SelectSimilarEdges)
        {
            result = result
                .WithDetail("seedEdgeCount", seedEdgeCount)
                .WithDetail("expandedEdgeCount", savedEdgeEntities.Count);
        }

        if (createdTopology.HasAny)
        {
            result = result
                .WithDetail("createdFaces", createdTopology.CreatedFacesForResult)
                .WithDetail("createdEdges", createdTopology.CreatedEdgesForResult);
        }

        var mutationId = Guid.NewGuid().ToString("N");
        // Every built group is looked up again by name, because Attempt may have renamed it.
        // Groups that cannot be found drop out of the evidence through OfType.
        var builtFeatures = groups is null
            ? new[] { feat }
            : [.. groups.Built.Select(group => FeatureErrorScanner.FindFeatureByName(scope.TargetDoc, group.FeatureName))];
        var evidence = builtFeatures
            .Select(built => FilletRadiusReadback.TryBuild(
                built, spec.RadiusMeters, mutationId, spec.ComponentPath, "create_fillet"))
            .OfType<VerificationEvidence>()
            .ToArray();
        // With no readable radius evidence, the result is returned without a receipt.
        if (evidence.Length == 0)
        {
            return result;
        }

        return CommittedParameterReadback.AttachReceipt(
            result, "create_fillet", MutationIntent.Create, spec.ComponentPath, featureName ?? String.Empty, mutationId, evidence);
    }

    /// <summary>
    /// Builds an actionable message explaining why FeatureFillet3 built no
    /// fillet, carrying the error SolidWorks reported.
    /// </summary>
    public static String BuildSilentFailureMessage(FilletCreateType filletType, String solidWorksReport)
    {
        var reason = filletType switch
        {
            FilletCreateType.Variable =>
                // Redirecting to a constant radius is not a fix for a variable fillet;
                // the message says what can be built instead.
                " VELLAFEN cannot create variable-radius fillets. Every documented API path was " +
                "measured to return no feature — CreateDefinition(swFmVarFillet) yields nothing, and " +
                "FeatureFillet3 with Ftyp=1 returns Nothing in every argument shape — while a " +
                "constant fillet on the same edge builds. This is NOT a radius problem, and no " +
                "macro reaches a path the API itself declines. create_fillet CAN build " +
                "constant-radius edge fillets (filletType='constant', radiusMm=N), face fillets " +
                "(filletType='face') and full-round fillets (filletType='fullround'). Use " +
                "filletType='constant' and tell the user the start-to-end taper was not applied.",
            FilletCreateType.FullRound =>
                " The three faces do not form a valid full-round region - recheck the SideFace1/CenterFace/SideFace2 order, then retry.",
            _ => " " + UnmeasuredDressUpLimit.For("radius")
        };

        return $"FeatureFillet3 could not build a {filletType} fillet at the requested radius " +
               $"({solidWorksReport}).{reason}";
    }

    internal static Boolean? ReadClosedLoopEdge(IReadOnlyList<(Object Raw, IEntity? Entity)> edges)
    {
        // The whole selection is treated as a closed loop if any one edge is closed. A single
        // IEdge cast failure returns null straight away.
        var any = false;
        foreach (var selected in edges)
        {
            var raw = selected.Raw;
            var edge = selected.Entity as IEdge ?? raw as IEdge;
            if (edge is null)
            {
                return null;
            }

            if (IsClosedLoopEdge(edge))
            {
                any = true;
            }
        }

        return any;
    }

    private static Boolean IsClosedLoopEdge(IEdge edge)
    {
        // A closed-loop edge (e.g. a full circle / closed spline) has no distinct start and end vertex.
        return edge.GetStartVertex() is null || edge.GetEndVertex() is null;
    }

    /// <summary>
    /// Re-selects edges or faces with the mark values required by FeatureFillet3
    /// (SelectData Mark parameter).
    /// </summary>
    private static Boolean RemapSelectionWithMarks(
        ISelectionMgr selMgr,
        List<(Object Raw, IEntity? Entity)> edges,
        List<(Object Raw, IEntity? Entity)> faces,
        FilletCreateType filletType)
    {
        var remapped = false;
        try
        {
            switch (filletType)
            {
                case FilletCreateType.Constant or FilletCreateType.Variable:
                    // Edge fillet: every edge mark=1, the first one replaces the selection.
                    var sd = selMgr.CreateSelectData();
                    sd.Mark = ConstantFilletEdgeMark;
                    var isFirstEdge = true;
                    foreach (var selected in edges)
                    {
                        var raw = selected.Raw;
                        var entity = selected.Entity;
                        // The first edge that succeeds replaces the current selection. If it
                        // fails, the next edge does the replacing, so no stale selection survives.
                        var appended = !isFirstEdge;
                        var select = entity is not null
                            ? entity.Select4(appended, sd)
                            : LateBoundSelection.TrySelect4LateBound(raw, appended, sd);
                        if (select)
                        {
                            isFirstEdge = false;
                            // A remap counts as successful when at least one edge was selected.
                            remapped = true;
                        }
                    }

                    break;

                case FilletCreateType.Face:
                    // Face fillet: exactly 2 faces, first Mark=2, second Mark=4.
                    var sd1 = selMgr.CreateSelectData();
                    var sd2 = selMgr.CreateSelectData();
                    sd1.Mark = 2;
                    sd2.Mark = 4;
                    if (faces.Count >= 1)
                    {
                        var face1Entity = faces[0].Entity;
                        if (face1Entity is not null
                                ? face1Entity.Select4(false, sd1)
                                : LateBoundSelection.TrySelect4LateBound(faces[0].Raw, false, sd1))
                        {
                            // Success depends only on the first face. A failed select of the
                            // second face is not reported.
                            remapped = true;
                        }
                    }

                    if (faces.Count >= 2)
                    {
                        var face2Entity = faces[1].Entity;
                        if (face2Entity is not null)
                        {
                            _ = face2Entity.Select4(true, sd2);
                        }
                        else
                        {
                            _ = LateBoundSelection.TrySelect4LateBound(faces[1].Raw, true, sd2);
                        }
                    }

                    break;

                case FilletCreateType.FullRound:
                    // Full round fillet: 3 faces with marks 2, 512, 4.
                    int[] fullRoundMarks = [2, 512, 4];
                    // At most three faces get marks, in the order 2, 512, 4. If fewer were
                    // captured, only the marks for those faces are used.
                    for (var fi = 0; fi < Math.Min(faces.Count, fullRoundMarks.Length); fi++)
                    {
                        var sdf = selMgr.CreateSelectData();
                        sdf.Mark = fullRoundMarks[fi];
                        var appended = fi > 0;
                        var fullRoundEntity = faces[fi].Entity;
                        if (fullRoundEntity is not null
                                ? fullRoundEntity.Select4(appended, sdf)
                                : LateBoundSelection.TrySelect4LateBound(faces[fi].Raw, appended, sdf))
                        {
                            remapped = true;
                        }
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            // Remap failed — structured diagnostic so callers can see what went wrong.
            BuildDiagnostics.Log(SelectionRemapFailed, new JsonObject
            {
                ["filletType"] = filletType.ToString(),
                ["edges"] = edges.Count,
                ["faces"] = faces.Count,
                ["error"] = ex.Message
            });
        }

        return remapped;
    }

    private static IFeature? CreateConstantFillet(IFeatureManager featMgr, FilletCreateSpec spec, Int32 edgeCount)
    {
        var radius = spec.RadiusMeters;
        var startRadiusObj = BuildPerEdgeStartRadii(radius, edgeCount);

        return (IFeature?)featMgr.FeatureFillet3(
            BuildConstantFilletOptions(spec.TangentPropagation),
            radius,
            radius,
            0.0,
            0,
            0,
            0,
            startRadiusObj,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing);
    }

    private static IFeature? CreateVariableFillet(
        IFeatureManager featMgr,
        IModelDoc2 workDoc,
        IComponent2? component,
        FilletCreateSpec spec,
        Int32 edgeCount,
        Boolean isClosedLoop,
        Func<Boolean> reselectEdges)
    {
        var created = TryCreateVariableFilletViaDefinition(featMgr, workDoc, component, spec, isClosedLoop);
        var definitionFeat = created.Feature;
        if (definitionFeat is not null)
        {
            // The definition-based feature is kept only if the ramp was confirmed and the feature
            // has no blocking error. Otherwise it is deleted and the FeatureFillet3 path is tried.
            if (created.RampApplied && !FeatureErrorScanner.FeatureHasBlockingError(definitionFeat, workDoc, out _))
            {
                return definitionFeat;
            }

            FeatureErrorScanner.TryDeleteFeatureByName(workDoc, definitionFeat.Name, AbsorbedSubFeatures.Keep);
            // Deleting the feature leaves the selection unusable, so edges are re-marked first. If
            // none can be re-marked, nothing is built.
            if (!reselectEdges())
            {
                return null;
            }
        }

        return CreateVariableFilletFeatureFillet3(featMgr, spec, edgeCount, isClosedLoop);
    }

    private static (IFeature? Feature, Boolean RampApplied) TryCreateVariableFilletViaDefinition(
        IFeatureManager featMgr,
        IModelDoc2 workDoc,
        IComponent2? component,
        FilletCreateSpec spec,
        Boolean isClosedLoop)
    {
        IFeature? feature = null;
        try
        {
            var definition = featMgr.CreateDefinition(SwFmVarFillet) as IVariableFilletFeatureData2;
            if (definition is null)
            {
                return (null, false);
            }

            definition.DefaultRadius = spec.StartRadiusMeters;
            definition.PropagateToTangentFaces = spec.TangentPropagation;

            feature = featMgr.CreateFeature(definition);
            if (feature is null)
            {
                return (null, false);
            }

            var rampApplied = ApplyVariableFilletRamp(feature, workDoc, component, spec, isClosedLoop);
            return (feature, rampApplied);
        }
        catch
        {
            // A feature created before the exception is returned with RampApplied set to false, so
            // the caller can delete it.
            return (feature, false);
        }
    }

    private static Boolean ApplyVariableFilletRamp(
        IFeature feature,
        IModelDoc2 workDoc,
        IComponent2? component,
        FilletCreateSpec spec,
        Boolean isClosedLoop)
    {
        var definition = feature.GetDefinition() as IVariableFilletFeatureData2;
        if (definition is null)
        {
            return false;
        }

        // Selection access is needed before the fillet edge can be read. It is released only when
        // the modify did not take.
        if (!definition.AccessSelections(workDoc, component))
        {
            return false;
        }

        var modified = false;
        try
        {
            var edge = definition.GetFilletEdgeAtIndex(0) as IEdge;
            if (edge is null)
            {
                return false;
            }

            var startVertex = edge.GetStartVertex();
            var endVertex = edge.GetEndVertex();

            // An open edge takes its ramp from radii set on its two end vertices.
            if (startVertex is not null && endVertex is not null)
            {
                definition.SetRadius(startVertex, spec.StartRadiusMeters);
                definition.SetRadius(endVertex, spec.EndRadiusMeters);
            }
            else
            {
                // Closed loops have no endpoint vertices — edge control points carry the ramp.
                var (spacings, radii) = BuildVariableFilletControlPoints(spec.StartRadiusMeters, spec.EndRadiusMeters, isClosedLoop);
                var controlPointCount = definition.GetControlPointsCount();
                if (controlPointCount <= 0)
                {
                    return false;
                }

                // Only as many points are written as both the layout and the feature provide.
                for (var i = 0; i < spacings.Length && i < controlPointCount; i++)
                {
                    _ = definition.SetControlPointRadiusAtIndex(i, radii[i], spacings[i]);
                }
            }

            modified = feature.ModifyDefinition(definition, workDoc, component);
        }
        finally
        {
            if (!modified)
            {
                try { definition.ReleaseSelectionAccess(); } catch { }
            }
        }

        return modified && VariableFilletRampApplied(feature, spec);
    }

    private static Boolean VariableFilletRampApplied(IFeature feature, FilletCreateSpec spec)
    {
        try
        {
            var definition = feature.GetDefinition() as IVariableFilletFeatureData2;
            if (definition is null)
            {
                return false;
            }

            var edge = definition.GetFilletEdgeAtIndex(0) as IEdge;
            if (edge is null)
            {
                // With no edge at index 0 there is nothing to compare, so the ramp counts as
                // applied.
                return true;
            }

            var startVertex = edge.GetStartVertex();
            var endVertex = edge.GetEndVertex();
            if (startVertex is null || endVertex is null)
            {
                // Closed-loop: the control points carry the ramp, not the (absent) endpoints.
                return true;
            }

            // Tolerance in meters: 0.000001 m is 1 µm.
            const Double tolerance = 0.000001;
            return Math.Abs(definition.GetRadius(startVertex) - spec.StartRadiusMeters) <= tolerance &&
                   Math.Abs(definition.GetRadius(endVertex) - spec.EndRadiusMeters) <= tolerance;
        }
        catch
        {
            return false;
        }
    }

    private static IFeature? CreateVariableFilletFeatureFillet3(
        IFeatureManager featMgr,
        FilletCreateSpec spec,
        Int32 edgeCount,
        Boolean isClosedLoop)
    {
        var (spacings, radii) = BuildVariableFilletControlPoints(spec.StartRadiusMeters, spec.EndRadiusMeters, isClosedLoop);
        var startRadiusObj = BuildPerEdgeStartRadii(spec.StartRadiusMeters, edgeCount);

        return (IFeature?)featMgr.FeatureFillet3(
            BuildVariableFilletOptions(spec.TangentPropagation),
            spec.StartRadiusMeters,
            spec.StartRadiusMeters,
            0.0,
            ConstantFilletEdgeMark,
            0,
            0,
            startRadiusObj,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            BoxDoubleArray(spacings),
            BoxDoubleArray(radii),
            Type.Missing);
    }

    // Face fillet: FeatureFillet3 fillet type 2 (face) with method 2.
    // Mark values: SideFace1=2; SideFace2=4.
    private static IFeature? CreateFaceFillet(IFeatureManager featMgr, FilletCreateSpec spec)
    {
        var radius = spec.RadiusMeters;
        var startRadiusObj = BuildPerEdgeStartRadii(radius, 1);
        return (IFeature?)featMgr.FeatureFillet3(
            2, // face fillet
            radius,
            radius,
            0.0,
            2, // face fillet method
            0,
            0,
            startRadiusObj,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing);
    }

    // Full round fillet: FeatureFillet3 with no options and method 3 (full round).
    // Mark values: SideFace1=2; CenterFace(middle)=512; SideFace2=4.
    private static IFeature? CreateFullRoundFillet(IFeatureManager featMgr) => (IFeature?)featMgr.FeatureFillet3(
            0,
            0.0,
            0.0,
            0.0,
            3, // full round method
            0,
            0,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing,
            Type.Missing);

    public static Int32 BuildConstantFilletOptions(Boolean tangentPropagation) =>
        tangentPropagation ? SwFilletConstantOptions : 194;

    public static Int32 BuildVariableFilletOptions(Boolean tangentPropagation) =>
        tangentPropagation ? ConstantFilletEdgeMark : 0;

    public static (Double[] Spacings, Double[] Radii) BuildVariableFilletControlPoints(
        Double startRadiusMeters,
        Double endRadiusMeters,
        Boolean isClosedLoop)
    {
        if (isClosedLoop)
        {
            // The first array holds positions along the loop and the second holds radii. A closed
            // loop puts the end radius halfway round. Example: 2 mm start and 5 mm end give
            // ([0.0, 0.5], [0.002, 0.005]).
            return ([0.0, 0.5], [startRadiusMeters, endRadiusMeters]);
        }

        return ([0.0, 1.0], [startRadiusMeters, endRadiusMeters]);
    }

    private static Object? BoxDoubleArray(Double[] values)
    {
        // A single value is passed unboxed rather than as a one-element array.
        if (values.Length == 1)
        {
            return values[0];
        }

        var boxed = new Object[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            boxed[i] = values[i];
        }

        return boxed;
    }

    // SolidWorks accepts either a single StartRadiusForEachEdge value
    // or one value per edge.
    public static Object? BuildPerEdgeStartRadii(Double radiusMeters, Int32 edgeCount)
    {
        // Zero or one edge passes a scalar radius. Example: 3 edges at 0.002 give [0.002, 0.002,
        // 0.002].
        if (edgeCount <= 1)
        {
            return radiusMeters;
        }

        var radii = new Double[edgeCount];
        for (var i = 0; i < edgeCount; i++)
        {
            radii[i] = radiusMeters;
        }

        return radii;
    }

    /// <summary>
    /// Runs one candidate group of a failed batch against the body as it stands
    /// now. A trial that is not kept is removed again, and one that cannot be
    /// removed stops the pass: the next trial would start on top of a fillet
    /// that is not the one measured.
    /// </summary>
    private sealed class FilletGroupAttempts
    {
        private readonly IModelDoc2 _topDoc;
        private readonly IModelDoc2 _targetDoc;
        private readonly IFeatureManager _featMgr;
        private readonly FilletCreateSpec _spec;

        /// <summary>
        /// Names of removed trials, earliest first. A kept fillet takes the
        /// earliest freed name so the names stay in the order they were built.
        /// </summary>
        private readonly List<String> _freedNames = [];

        internal FilletGroupAttempts(
            IModelDoc2 topDoc, IModelDoc2 targetDoc, IFeatureManager featMgr, FilletCreateSpec spec)
        {
            _topDoc = topDoc;
            _targetDoc = targetDoc;
            _featMgr = featMgr;
            _spec = spec;
        }

        /// <summary>
        /// Whether <paramref name="pid"/> still resolves to an edge, and whether
        /// that edge is still sharp. The three states must stay separate —
        /// collapsing an unresolved pid into "rounded" would report an edge as
        /// filleted when nothing changed.
        /// </summary>
        internal FilletTargetState Read(String pid)
        {
            // A pid that no longer resolves is Unresolved. It must not be read as Rounded, because
            // that would report an edge as filleted when nothing changed.
            if (!EdgePidSelector.TryResolveEdge(_topDoc, pid, out var edge) || edge is null)
            {
                return FilletTargetState.Unresolved;
            }

            var sharpness = BodyTopologyHelper.DescribeEdge(edge, pid, null)?.Sharpness;
            // Only Smooth counts as rounded. Any other sharpness, or a description that could not
            // be read (null), is treated as still open.
            return sharpness == EdgeSharpness.Smooth
                ? FilletTargetState.Rounded
                : FilletTargetState.Open;
        }

        /// <summary>
        /// Selects a group's edges by stored reference, builds one constant-radius
        /// fillet from them, and reports whether the document actually changed.
        /// The result is read through <see cref="FeatureCountGuard"/> and the
        /// feature's error state rather than inferred from the return value. In
        /// probe mode the trial is removed again; otherwise it is kept and takes
        /// the earliest freed name.
        /// </summary>
        internal FilletGroupAttempt Attempt(IReadOnlyList<String> group, FilletAttemptMode mode)
        {
            var unselectable = new List<UnselectableFilletEdge>();
            var selected = Select(group, unselectable);
            // When nothing in the group could be selected, no fillet is attempted. Calling
            // FeatureFillet3 on an empty selection would have nothing to round.
            if (selected == 0)
            {
                return new FilletGroupAttempt.Refused(SelectionRefused, unselectable);
            }

            var errorScope = SwErrorMessages.Open();
            var guard = new FeatureCountGuard(_targetDoc);
            // The per-edge radius array is sized to the edges actually selected, not to the group.
            // Some pids in the group may have failed to select.
            var feat = CreateConstantFillet(_featMgr, _spec, selected);
            // The selection is cleared straight away so the next trial's Select starts from an
            // empty set.
            _topDoc.ClearSelection2(true);

            var featureName = feat?.Name ?? guard.FindNewFeatureName();
            // An added feature that carries a blocking error counts as refused, the same as one
            // that was never added.
            if (!guard.FeatureWasAdded
                || FeatureErrorScanner.FeatureHasBlockingError(_targetDoc, featureName, out _))
            {
                // The error report is read before Remove runs, so it holds only what the fillet
                // call reported.
                var report = errorScope.Reported();
                // Only a feature that was actually added is deleted. Calling Remove on a refusal
                // that added nothing would throw on the null or missing name.
                if (guard.FeatureWasAdded)
                {
                    Remove(featureName);
                }

                return new FilletGroupAttempt.Refused(report, unselectable);
            }

            // A probe only measures whether the group can be built. The trial is deleted even
            // though it succeeded, and the edge count is still reported.
            if (mode == FilletAttemptMode.Probe)
            {
                Remove(featureName);
                return new FilletGroupAttempt.Built(featureName ?? String.Empty, selected, unselectable);
            }

            return new FilletGroupAttempt.Built(TakeEarliestFreedName(featureName), selected, unselectable);
        }

        /// <summary>
        /// Selects each of a group's edges independently, returning how many could
        /// be selected. A pid that no longer resolves, or names an edge SolidWorks
        /// refuses to select, is appended to <paramref name="unselectable"/> — but
        /// the group is not given up.
        /// </summary>
        private Int32 Select(
            IReadOnlyList<String> group, List<UnselectableFilletEdge> unselectable)
        {
            _topDoc.ClearSelection2(true);
            var selMgr = (ISelectionMgr)_topDoc.SelectionManager;

            var mark = selMgr.CreateSelectData();
            mark.Mark = ConstantFilletEdgeMark;
            var selected = 0;
            foreach (var pid in group)
            {
                // The first edge that selects replaces the selection and later edges append to it.
                // A failed first pid does not leave the next edge appending to stale items.
                var append = selected > 0;
                if (!EdgePidSelector.TryResolveEdge(_topDoc, pid, out var edge)
                    || edge is not IEntity entity
                    || !entity.Select4(append, mark))
                {
                    // Each failed pid is recorded and skipped. The rest of the group is still
                    // tried.
                    unselectable.Add(new UnselectableFilletEdge(pid, SelectionRefused));
                    continue;
                }

                selected++;
            }

            return selected;
        }

        /// <summary>
        /// Removes a trial and records its name as freed. A trial that cannot be
        /// removed stops the pass, because the edges left to fillet could no
        /// longer be told apart from what that trial rounded.
        /// </summary>
        private void Remove(String? featureName)
        {
            FeatureErrorScanner.TryDeleteFeatureByName(_targetDoc, featureName, AbsorbedSubFeatures.Keep);
            // A null name means the trial could not be identified at all, so it counts as not
            // removed. A name that is still found means the delete did not take.
            if (featureName is null || FeatureErrorScanner.FindFeatureByName(_targetDoc, featureName) is not null)
            {
                // Throwing here ends the whole group pass. The next trial would otherwise start on
                // a body that still carries this unmeasured fillet.
                throw new InvalidOperationException(
                    $"The trial fillet '{featureName}' could not be removed, so the edges left to " +
                    "fillet can no longer be told apart from what that trial rounded.");
            }

            // Names are appended in removal order, so index 0 is always the earliest freed name.
            _freedNames.Add(featureName);
        }

        private String TakeEarliestFreedName(String? keptName)
        {
            // With nothing freed, or with no kept feature to find by name, the fillet keeps the
            // name SolidWorks gave it.
            if (_freedNames.Count == 0 ||
                FeatureErrorScanner.FindFeatureByName(_targetDoc, keptName) is not { } kept)
            {
                return keptName ?? String.Empty;
            }

            // The kept fillet takes the oldest freed name. Example: trials Fillet3 and Fillet4
            // were removed and the kept fillet came out as Fillet5. It is renamed Fillet3, Fillet4
            // stays free, and Fillet5 joins the list behind it.
            var wanted = _freedNames[0];
            kept.Name = wanted;
            // If SolidWorks refused the rename, the kept fillet keeps its own name
            // and the freed name stays available.
            if (!String.Equals(kept.Name, wanted, StringComparison.Ordinal))
            {
                return kept.Name ?? String.Empty;
            }

            // The freed name is consumed only after the rename has been read back and matched.
            _freedNames.RemoveAt(0);
            if (keptName is not null)
            {
                // The kept fillet's original name is now unused, so it joins the back of the queue
                // for a later kept group.
                _freedNames.Add(keptName);
            }

            return wanted;
        }
    }
}
