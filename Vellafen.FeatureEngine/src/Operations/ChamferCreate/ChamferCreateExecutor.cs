/*
 * Creates a chamfer feature in a part or assembly from a spec that names its targets by edge pids,
 * an edge selector or vertex pids, or else uses the live viewport selection. CheckPreconditions
 * and ValidateSpec reject the wrong document kind, an active sketch, an empty selection and bad
 * numbers. PrepareSelection re-picks any explicit targets and stores its outcome in three instance
 * fields. ExecuteCore reads those fields, sorts the selection into edges, faces and vertices and
 * may widen it. It then re-selects the targets, inserts the feature, judges success by the feature
 * count and reads the values back against the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ChamferCreate;

/// <summary>
/// Chamfer operator whose state lives in the three fields below. PrepareSelection writes them and
/// ExecuteCore reads them, so both must run on the same instance for the same spec.
/// </summary>
public sealed class ChamferCreateExecutor : FeatureOperatorBase<ChamferCreateSpec>
{
    /// <summary>
    /// Selection-type codes compared against GetSelectedObjectType3 to sort each selected item into
    /// the edge, face or vertex list.
    /// </summary>
    private const int SwSelEdges = 1;
    private const int SwSelFaces = 2;
    private const int SwSelVertices = 3;
    /// <summary>
    /// Chamfer-type codes that MapInsertChamferArgs passes as the ChamferType argument of
    /// InsertFeatureChamfer.
    /// </summary>
    private const int SwChamferAngleDistance = 1;
    private const int SwChamferDistanceDistance = 2;
    private const int SwChamferVertex = 3;
    private const int SwChamferEqualDistance = 16;
    /// <summary>
    /// Read-back tolerances: 1e-6 m is 0.001 mm, and 1e-4 rad is about 0.0057°. A read-back value
    /// within them counts as matching the request.
    /// </summary>
    private const double DistanceToleranceMeters = 1e-6;
    private const double AngleToleranceRadians = 1e-4;
    /// <summary>
    /// Prefix for evidence source names; CommittedValues appends ".Distance", ".Distance2",
    /// ".Angle" or ".EdgeCount".
    /// </summary>
    private const string ReadbackSource = "ChamferCreateExecutor.IChamferFeatureData2";

    /// <summary>
    /// Field descriptor passed to SelectVertices so that vertex pid problems are reported under the
    /// name vertexPids.
    /// </summary>
    private static readonly EdgeTargetFields VertexPidFields = EdgeTargetFields.For("", pidField: "vertexPids");

    /// <summary>
    /// Set by PrepareSelection only when vertex pids were given; null otherwise, so the stale and
    /// dropped checks in ExecuteCore apply only to vertex pids.
    /// </summary>
    private IReadOnlyList<EdgeSelectionDiagnostics.PidBatch>? _pidBatches;
    /// <summary>
    /// First failure from edge or vertex re-picking; ExecuteCore returns it unchanged before
    /// touching the model.
    /// </summary>
    private IOperationResult? _edgeSelectorFailure;
    /// <summary>
    /// Number of edges the pid or selector path selected; ExecuteCore uses it only to word the
    /// failure message when several edges went into one failed feature.
    /// </summary>
    private int _selectedEdgeCount;

    /// <summary>
    /// Declares that a chamfer changes body topology by adding faces and edges.
    /// </summary>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesTopology;

    /// <summary>
    /// With a null document every check is skipped and the result is Ok; the public wrapper below
    /// relies on this.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, ChamferCreateSpec spec)
    {
        // Document-agnostic selection helpers may require doc == null.
        if (doc != null)
        {
            // Drawings and other document kinds are rejected before any selection is read.
            if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("create_chamfer") +
                    " Open a Part (.sldprt) or Assembly (.sldasm) and try again.",
                    resolution: "Open or activate a Part or Assembly document, then retry.");

            // In an assembly, a spec without a usable component path stops here.
            var componentGuard = DocumentContext.RequireComponentPathInAssembly(doc, "create_chamfer", spec.ComponentPath, "the new chamfer");
            if (!componentGuard.IsMet) return componentGuard;

            var sketchGuard = DocumentContext.RequireNoActiveSketch(doc, "create_chamfer");
            if (!sketchGuard.IsMet) return sketchGuard;

            // Explicit targets are re-picked later by PrepareSelection, so the live selection does
            // not matter for them.
            bool hasSelectorEdges = spec.EdgePids.Count > 0 || !string.IsNullOrWhiteSpace(spec.EdgeSelector);
            bool hasVertexPids = spec.VertexPids.Count > 0;

            // Only when the spec names no targets must the viewport already hold something. An
            // empty selection fails early with guidance for edge, face and vertex chamfers.
            if (!hasSelectorEdges && !hasVertexPids)
            {
                // Any COM failure while counting is swallowed and falls through to Ok; ExecuteCore
                // re-checks the selection contents anyway.
                try
                {
                    var selMgr = doc.SelectionManager as ISelectionMgr;
                    if (selMgr != null)
                    {
                        // A mark of -1 counts selections of every mark, so a count of zero means
                        // nothing at all is selected.
                        int selectedCount = selMgr.GetSelectedObjectCount2(-1);
                        if (selectedCount == 0)
                        {
                            return PreconditionResult.Fail(
                                "No edges, faces, or vertices are selected in SolidWorks. " +
                                "• Edge chamfer: click an EDGE in the viewport, OR pass edgePids=['<pid>'] " +
                                "(obtain from locate_edge(direction='...') or select_entity_by_geometry(entityType='edge')).\n" +
                                "• Chamfer all top edges: pass edgeSelector='all top' — no selection needed — or click the TOP FACE and call with selectFaceEdges=true.\n" +
                                "• Vertex chamfer: click the VERTEX in the viewport, OR pass vertexPids=['<pid>'] " +
                                "(obtain from locate_vertex(direction='top front right') or get_body_topology → vertices[i].pid).",
                                resolution: "Call locate_edge(direction='...') to select the edge and get its pid, " +
                                             "then retry create_chamfer with edgePids or vertexPids directly.");
                        }
                    }
                }
                catch { }
            }
        }

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Checks only numbers; target presence waits for ExecuteCore. Returns null when valid, else a
    /// validation failure.
    /// </summary>
    protected override IOperationResult? ValidateSpec(ChamferCreateSpec spec)
    {
        // NaN fails here because IsFinite is false for it, even though NaN <= 0 is also false.
        // Infinity fails the same way.
        if (spec.DistanceMeters <= 0 || !double.IsFinite(spec.DistanceMeters))
            return OperationResult.ValidationFailed(
                $"distanceMm must be a positive, finite number. Received: {UnitConvert.MetersToMm(spec.DistanceMeters):F3} mm.");

        switch (spec.ChamferType)
        {
            // The angle must lie strictly inside (0, π). For example, 45° is 0.785 rad and passes,
            // while 180° is π and fails.
            case ChamferCreateType.AngleDistance:
                if (spec.AngleRadians <= 0 || spec.AngleRadians >= double.Pi || !double.IsFinite(spec.AngleRadians))
                    return OperationResult.ValidationFailed(
                        "angleDeg must be a finite value between 0° and 180° for angle-distance chamfers. " +
                        $"Received: {UnitConvert.RadiansToDegrees(spec.AngleRadians):F1}°.");
                break;

            // Only this type needs a second distance. EqualDistance and Vertex need only the first
            // distance, checked above.
            case ChamferCreateType.DistanceDistance:
                if (spec.Distance2Meters <= 0 || !double.IsFinite(spec.Distance2Meters))
                    return OperationResult.ValidationFailed(
                        "distance2Mm must be a positive, finite number for distance-distance chamfers.");
                break;
        }

        // Edge/face/vertex presence is resolved in ExecuteCore because
        // selectSimilarEdges can expand the seed selection at runtime.

        return null; // valid
    }

    /// <summary>
    /// Passes a null document, so CheckPreconditions returns Ok without checking anything.
    /// </summary>
    public PreconditionResult CheckPreconditionsPublic(ChamferCreateSpec spec) => CheckPreconditions(null, spec);

    /// <summary>
    /// Exposes the spec number checks without a document.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(ChamferCreateSpec spec) => ValidateSpec(spec);

    // Re-picks the requested edges/vertices; without explicit targets the active viewport selection is used as is.
    protected override void PrepareSelection(IModelDoc2? doc, ChamferCreateSpec spec)
    {
        // Clears the previous run's outcome so a new spec starts from no failure and no pid
        // batches.
        _pidBatches = null;
        _edgeSelectorFailure = null;
        bool hasEdgeTargets = spec.EdgePids.Count > 0 || !string.IsNullOrWhiteSpace(spec.EdgeSelector);
        // With no targets, the later steps use whatever the user clicked.
        if (!hasEdgeTargets && spec.VertexPids.Count == 0) return; // nothing to re-pick; the active viewport selection stands

        // Reached only with explicit targets, which need a document. Clearing first makes the
        // selection hold exactly the re-picked entities.
        doc!.ClearSelection2(true);
        var selection = new EdgeTargetSelection(doc, "create_chamfer");
        if (hasEdgeTargets)
        {
            // Returns null on success or a ready failure result. The out value is discarded.
            _edgeSelectorFailure = selection.SelectEdges(
                spec.EdgePids,
                spec.EdgeSelector,
                EdgeTargetFields.Default,
                out _);
            // On an edge failure the vertex pids are not tried, so only the first failure is
            // reported.
            if (_edgeSelectorFailure != null) return;
            // Taken from the selection after the edges are picked, before any vertices are added
            // to it.
            _selectedEdgeCount = selection.SelectedCount;
        }

        // Called even when no vertex pids were given. Any failure shares the edge failure field,
        // so ExecuteCore returns it the same way.
        var vertexFailure = selection.SelectVertices(spec.VertexPids, VertexPidFields);
        if (vertexFailure != null) { _edgeSelectorFailure = vertexFailure; return; }
        // Without vertex pids no batch is recorded and _pidBatches stays null.
        if (spec.VertexPids.Count == 0) return;

        // One batch pairs the requested vertex pid count with the count actually selected.
        // AllStale and DroppedNote later compare the two, for example 3 requested and 0 selected.
        _pidBatches = new[] { new EdgeSelectionDiagnostics.PidBatch("vertexPids", spec.VertexPids.Count, selection.VerticesSelected, "call locate_vertex(direction='...') or get_body_topology for a fresh vertex pid") };
    }

    protected override IOperationResult ExecuteCore(IModelDoc2? doc, ChamferCreateSpec spec)
    {
        // Re-picking already failed, so the live selection cannot be trusted.
        if (_edgeSelectorFailure != null) return _edgeSelectorFailure;
        // Every supplied (non-empty) pid failed to resolve → the model changed since locate; report that precisely instead of falling through to "no edges selected".
        if (_pidBatches is { } staleCheckBatches && EdgeSelectionDiagnostics.AllStale(staleCheckBatches))
            return EdgeSelectionDiagnostics.AllStaleFailure(staleCheckBatches, "create_chamfer");

        // The selection now holds either the re-picked targets or the user's own clicks.
        var selMgr = (ISelectionMgr)doc!.SelectionManager;

        int selectedCount = selMgr.GetSelectedObjectCount2(-1);

        // Each list keeps the raw COM object next to the entity cast, because the cast can yield
        // null. ReselectEntities then falls back to late-bound selection on the raw object.
        var edges = new List<(object? ComObject, IEntity? Entity, int SelType)>();
        var faces = new List<(object? ComObject, IEntity? Entity)>();
        var vertices = new List<(object? ComObject, IEntity? Entity)>();

        // Enumerate each selected item. Selection types handled: - 1 (swSelEDGES) → edge chamfer - 2 (swSelFACES) → resolved to rim edges when selectFaceEdges is set - 3 (swSelVERTICES) → vertex chamfer
        for (int i = 1; i <= selectedCount; i++)
        {
            // A failure on one item skips only that item, so the count of classified items can be
            // lower than selectedCount.
            try
            {
                // Selection indices are 1-based, which is why the loop runs from 1 to
                // selectedCount inclusive.
                object selectedObj = selMgr.GetSelectedObject6(i, -1);
                if (selectedObj == null) continue;

                int selType = selMgr.GetSelectedObjectType3(i, -1);
                var entity = selectedObj as IEntity;

                // When the blanket entity cast fails, fall back to the typed interface (IEdge/IFace2/IVertex) for a known selType.
                if (entity == null && selType == SwSelEdges && selectedObj is IEdge rawEdge)
                    entity = (IEntity)rawEdge;
                else if (entity == null && selType == SwSelFaces && selectedObj is IFace2 rawFace)
                    entity = (IEntity)rawFace;
                else if (entity == null && selType == SwSelVertices && selectedObj is IVertex rawVertex)
                    entity = (IEntity)rawVertex;

                // Items of any other selection type are dropped silently.
                if (selType == SwSelEdges)
                    edges.Add((selectedObj, entity, selType));
                else if (selType == SwSelFaces)
                    faces.Add((selectedObj, entity));
                else if (selType == SwSelVertices)
                    vertices.Add((selectedObj, entity));
            }
            catch
            {
                // Type-check or cast failed — skip this selection
            }
        }

        // -- selectFaceEdges: expand face selection → all rim edges ─────────────── Each selected face contributes its edges; without faces, the first selected edge's face is used. The found edges replace the edges captured above.
        if (spec.SelectFaceEdges)
        {
            // Rim edges collect here and replace the edge list only if at least one is found.
            var additionalEdges = new List<(object? ComObject, IEntity? Entity, int SelType)>();
            // Selected faces take priority. Explicit edges selected alongside faces are then
            // replaced by the faces' rim edges.
            if (faces.Count > 0)
            {
                // A face whose entity cast failed adds nothing, since the rim walk needs an
                // entity.
                foreach (var (_, entity) in faces)
                {
                    if (entity is not IEntity seedEntity)
                        continue;
                    // AddEdgeOnce drops an edge shared by two selected faces, so it is chamfered
                    // once.
                    foreach (var edge in FindFaceEdges(seedEntity, SwSelFaces))
                        AddEdgeOnce(additionalEdges, edge);
                }
            }
            else if (edges.Count > 0)
            {
                // selectFaceEdges with only edges selected: walk one edge to an adjacent face and take all its rim edges — "chamfer the whole face" with one click.
                var seedEntity = edges[0].Entity;
                // Only the first selected edge is used as the seed; other selected edges are
                // dropped when rim edges are found.
                if (seedEntity is not null)
                {
                    foreach (var edge in FindFaceEdges(seedEntity, SwSelEdges))
                        AddEdgeOnce(additionalEdges, edge);
                }
            }
            // If no rim edges were found, the originally selected edges stay in place.
            if (additionalEdges.Count > 0)
            {
                edges = additionalEdges;
            }
            else if (faces.Count > 0 && edges.Count == 0)
            {
                // Fails only when faces were selected, none yielded edges, and no edges were
                // selected either. With edges present, those edges are used as they are.
                return OperationResult.PreconditionFailed(
                    "selectFaceEdges=true but could not extract edges from the selected face. " +
                    "Ensure a solid face is selected (not a surface body or sketch entity).",
                    resolution: "Select a solid face in SolidWorks, then retry create_chamfer(selectFaceEdges=true).");
            }
        }

        // -- selectSimilarEdges: take the seed edge's direction for the parallel-edge expansion below ----------------------------------------
        (double X, double Y, double Z)? seedDirection = null;
        // The direction comes from the first edge, before the part scope is entered. It stays null
        // when that edge has no entity, and then no expansion happens later.
        if (spec.SelectSimilarEdges && edges.Count > 0)
        {
            if (edges[0].Entity is IEntity firstSeedEntity)
                seedDirection = SeedEdgeExpansion.Direction(firstSeedEntity);
        }

        // An equal-distance request with only vertices selected becomes a vertex chamfer. For
        // example, EqualDistance with 2 vertices and 0 edges chamfers the 2 vertices.
        var chamferType = spec.ChamferType;
        if (chamferType == ChamferCreateType.EqualDistance && vertices.Count > 0 && edges.Count == 0)
            chamferType = ChamferCreateType.Vertex;

        // For a vertex chamfer any selected edges are ignored; only the vertices are re-selected
        // later.
        if (chamferType == ChamferCreateType.Vertex)
        {
            if (vertices.Count == 0)
            {
                return OperationResult.PreconditionFailed(
                    "Vertex chamfer requires at least one vertex selected. " +
                    $"Found {edges.Count} edge(s) and 0 vertices. " +
                    "Select a VERTEX (not a face or edge) in the SolidWorks viewport, then retry.",
                    resolution: "Click on a vertex in SolidWorks, then retry create_chamfer.");
            }
        }
        else if (!spec.SelectSimilarEdges)
        {
            // Without expansion, at least one selected or rim edge is required.
            if (edges.Count == 0)
            {
                return OperationResult.PreconditionFailed(
                    $"create_chamfer ({chamferType}) requires at least one edge selected. " +
                    $"Found {faces.Count} face(s), {vertices.Count} vertex/vertices, 0 edges. " +
                    "Select an EDGE (not a face) in SolidWorks, then retry create_chamfer.",
                    resolution: "Click on an edge in the SolidWorks viewport, then retry create_chamfer.");
            }
        }
        else
        {
            // selectSimilarEdges needs at least one edge as a seed
            if (edges.Count == 0)
            {
                // Expansion needs a seed. Parallel edges are looked up only from an existing
                // edge's direction.
                return OperationResult.PreconditionFailed(
                    "selectSimilarEdges=true requires at least one seed edge selected. Click on ONE edge — the tool automatically finds all parallel edges.",
                    resolution: "Select one seed edge in SolidWorks, then retry create_chamfer with selectSimilarEdges=true.");
            }
        }

        // ── Enter the component-local part scope ────────────────────────────────
        using var edgePartScope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        // The scope is disposed when the method returns, on every path below.
        if (!edgePartScope.Success) return edgePartScope.FailureResult!;

        // Capture the explicit edge count before the auto-expansion step.
        int explicitEdges = edges.Count;
        // The seed count is saved just above so messages and details can report how much the
        // expansion grew the edge list.
        if (spec.SelectSimilarEdges && seedDirection is { } seedDir)
        {
            // Parallel edges are searched in the component's own part document, not the top
            // assembly.
            var parallelEdges = SeedEdgeExpansion.ParallelEdges(edgePartScope.TargetDoc, seedDir);
            // The list is replaced only when the search finds more edges than are already held.
            // For example, 1 seed and 4 parallel edges gives 4 targets; 1 seed and 1 found edge
            // keeps the seed.
            if (parallelEdges.Count > edges.Count)
            {
                edges = new List<(object? ComObject, IEntity? Entity, int SelType)>(parallelEdges.Count);
                foreach (var entity in parallelEdges)
                    edges.Add((entity, entity, SwSelEdges));
            }
        }

        if (chamferType != ChamferCreateType.Vertex && edges.Count == 0)
        {
            return OperationResult.PreconditionFailed(
                "No edges could be identified for chamfering. " +
                (spec.SelectSimilarEdges
                    ? "The seed edge may not be a straight line or the part body was inaccessible. "
                    : "Select at least one edge in SolidWorks. ") +
                "Retry after selecting an edge manually.",
                resolution: "Select one edge in SolidWorks, then retry create_chamfer.");
        }

        // The type decides which list becomes the feature's targets, so vertex chamfers never
        // carry edges.
        var selectedEntities = chamferType == ChamferCreateType.Vertex
            ? vertices.Select(v => (v.ComObject, v.Entity)).ToList()
            : edges.Select(e => (e.ComObject, e.Entity)).ToList();

        // Re-pick the targets into the top document's selection before inserting the feature.
        int reselected = ReselectEntities(edgePartScope.TopDoc, selectedEntities);
        // All or nothing: a partial re-selection would chamfer only some targets, so the insert is
        // skipped and the selection cleared.
        if (reselected != selectedEntities.Count)
        {
            edgePartScope.TopDoc.ClearSelection2(true);
            return OperationResult.Error(
                $"Only {reselected} of the {selectedEntities.Count} {(chamferType == ChamferCreateType.Vertex ? "vertices" : "edges")} " +
                "could be re-selected for InsertFeatureChamfer, so no chamfer was attempted. " +
                "The references may have become invalid after clearing selection.");
        }

        // The feature count is captured before the insert; FeatureWasAdded and Delta compare
        // against it later.
        var countGuard = new FeatureCountGuard(edgePartScope.TargetDoc);
        // Capture pre-mutation body topology on the part doc BEFORE the insert
        // runs, so a successful chamfer can report which faces and edges it created.
        var chamferPreTopo = CapturePreMutationTopology(edgePartScope.TargetDoc);
        // The insert goes through the top document's feature manager, using the selection made in
        // the top document.
        var featMgr = edgePartScope.TopDoc.FeatureManager;

        // SolidWorks error window opened right before the insert, so only errors
        // logged by this call are reported against it.
        var featureErrors = SwErrorMessages.Open();

        // InsertFeatureChamfer has no success/failure out-parameter, so success
        // is judged by the feature-count delta captured by `countGuard` above.
        IFeature? feat;
        // A thrown exception becomes an error result after clearing the selection, so no partial
        // selection is left behind.
        try
        {
            feat = CallInsertFeatureChamfer(featMgr, chamferType, spec);
        }
        catch (Exception ex)
        {
            edgePartScope.TopDoc.ClearSelection2(true);
            return OperationResult.Error($"InsertFeatureChamfer threw an exception: {ex.Message}");
        }
        // Cleared on the success path too, before any later check reads the model.
        edgePartScope.TopDoc.ClearSelection2(true);

        // When InsertFeatureChamfer adds no new feature, nothing was chamfered — fail instead of reporting success.
        if (!countGuard.FeatureWasAdded)
        {
            // Builds the failure hints: a generic distance note plus one matched to the chamfer
            // type.
            string unmeasured = UnmeasuredDressUpLimit.For("distance");
            // For example, a 2 mm leg at 30° gives a second leg of about 2 × tan 30° ≈ 1.15 mm.
            string thin = chamferType == ChamferCreateType.AngleDistance
                ? " The angle sets the second leg (distance x tan angle), so check that leg against its face too."
                : chamferType == ChamferCreateType.Vertex
                    ? " A vertex chamfer also needs a solid vertex selected."
                    : "";
            // Set only by the pid or selector path; edges from a viewport click or expansion do
            // not change it.
            string multi = _selectedEdgeCount > 1
                ? $" All {_selectedEdgeCount} edges were one chamfer feature, so none was chamfered. "
                + "Narrow the selector to the edges you want (a second direction, a shape, or 'longest'/'shortest') or chamfer them in groups."
                : "";
            // A silent failure carries the SolidWorks errors logged since the error window was
            // opened just before the insert.
            return OperationResult.SilentFailure(
                $"InsertFeatureChamfer returned no new feature for {chamferType} chamfer ({featureErrors.Reported()}). {unmeasured}" + thin + multi);
        }

        // The insert may return null even though a feature was added; the count guard then names
        // the newest feature.
        var resolvedFeatureName = feat?.Name ?? countGuard.FindNewFeatureName();
        var featureName = resolvedFeatureName ?? string.Empty;
        var featureNameForMessage = resolvedFeatureName ?? "the new chamfer";

        // Rebuilt with the same mapping as CallInsertFeatureChamfer, so the expected values match
        // what was sent, including Flip's distance swap.
        var insertArgs = MapInsertChamferArgs(chamferType, spec);
        // Fields that are unreadable or do not apply come back null and are skipped by the
        // comparisons below.
        var readback = ReadChamferBack(feat, edgePartScope.TopDoc, edgePartScope.Component, chamferType);

        // Compare the feature's own read-back values with what was requested, with a small absolute tolerance.
        double expectedDistance1 = chamferType == ChamferCreateType.Vertex
            ? insertArgs.VertexDim_Left
            : insertArgs.Distance1;
        // The second distance and the angle are expected only for the chamfer types that carry
        // them.
        double? expectedDistance2 = chamferType == ChamferCreateType.DistanceDistance ? insertArgs.Distance2 : null;
        double? expectedAngle = chamferType == ChamferCreateType.AngleDistance ? insertArgs.Angle : null;
        var valueMismatches = new List<string>();
        // Compares only when the read-back value exists. For example, asking 2 mm and reading 1.5
        // mm differs by 0.0005 m, which exceeds 1e-6 m and records a mismatch.
        if (readback.D1 is { } actualDistance1 &&
            Math.Abs(actualDistance1 - expectedDistance1) > DistanceToleranceMeters)
            valueMismatches.Add($"D1 asked {UnitConvert.MetersToMm(expectedDistance1):F2} mm but the feature holds {UnitConvert.MetersToMm(actualDistance1):F2} mm");
        if (expectedDistance2 is { } d2 &&
            readback.D2 is { } actualDistance2 &&
            Math.Abs(actualDistance2 - d2) > DistanceToleranceMeters)
            valueMismatches.Add($"D2 asked {UnitConvert.MetersToMm(d2):F2} mm but the feature holds {UnitConvert.MetersToMm(actualDistance2):F2} mm");
        if (expectedAngle is { } ang &&
            readback.Angle is { } actualAngle &&
            Math.Abs(actualAngle - ang) > AngleToleranceRadians)
            valueMismatches.Add($"angle asked {UnitConvert.RadiansToDegrees(ang):F1}° but the feature holds {UnitConvert.RadiansToDegrees(actualAngle):F1}°");

        // The feature stays in the model; the result reports the clamped values and asks for its
        // deletion.
        if (valueMismatches.Count > 0)
            return OperationResult.SilentFailure(
                $"Chamfer {featureNameForMessage} was created but does not hold the requested values: " +
                $"{string.Join("; ", valueMismatches)}. SolidWorks clamped or reinterpreted the input — " +
                "delete the feature and retry with a value the adjacent faces can carry.");

        // Values count as measured only when every field this chamfer type carries was read back.
        bool valuesMeasured = readback.D1 != null
            && (expectedDistance2 == null || readback.D2 != null)
            && (expectedAngle == null || readback.Angle != null);

        // The suffix appears only when the scope resolved a component.
        string componentSuffix = edgePartScope.Component is not null ? " (component: " + spec.ComponentPath + ")" : string.Empty;

        // This is the count of re-selected targets, vertices for a vertex chamfer and edges
        // otherwise.
        int actualEdgesTouched = selectedEntities.Count;
        string expansionSuffix = string.Empty;
        // Face expansion is reported only when it produced more than one edge; similar-edge
        // expansion only when the count grew past the seeds.
        if (spec.SelectFaceEdges && actualEdgesTouched > 1)
            expansionSuffix = $" (auto-expanded from face selection to {actualEdgesTouched} edges)";
        else if (spec.SelectSimilarEdges && actualEdgesTouched > explicitEdges)
            expansionSuffix = $" (selectSimilarEdges expanded {explicitEdges} seed to {actualEdgesTouched} parallel edges)";

        // Empty unless vertex pids were requested and DroppedNote finds some of them missing.
        string droppedNote = _pidBatches is { } narrowCheckBatches ? EdgeSelectionDiagnostics.DroppedNote(narrowCheckBatches) ?? string.Empty : string.Empty;

        // What was actually made, per chamfer mode: read-back values, falling back to the requested ones.
        double displayF1 = UnitConvert.MetersToMm(readback.D1 ?? expectedDistance1);
        // The value falls back from read-back to requested to 0.0, so a field that does not apply
        // shows 0.
        double displayF2 = UnitConvert.MetersToMm(readback.D2 ?? expectedDistance2 ?? 0.0);
        double displayAngle = UnitConvert.RadiansToDegrees(readback.Angle ?? expectedAngle ?? 0.0);
        // An equal-distance chamfer shows its single distance on both legs.
        string chamferDesc = chamferType switch
        {
            ChamferCreateType.EqualDistance => $"{displayF1:F2} mm × {displayF1:F2} mm",
            ChamferCreateType.AngleDistance => $"{displayF1:F2} mm at {displayAngle:F1}°",
            ChamferCreateType.DistanceDistance => $"{displayF1:F2} mm × {displayF2:F2} mm",
            ChamferCreateType.Vertex => $"{displayF1:F2} mm (vertex)",
            _ => string.Empty
        };
        // Flags the description when any value this type carries came from the request rather than
        // the feature.
        if (!valuesMeasured) chamferDesc += " (unverified)";
        // The noun follows the chamfer type so the message counts vertices or edges correctly.
        string targetNoun = chamferType == ChamferCreateType.Vertex ? "vertex/vertices" : "edge(s)";

        // Warnings travel with a successful result; none of them turn it into a failure.
        var readbackWarnings = new List<string>();
        if (!valuesMeasured)
            readbackWarnings.Add("could not read the chamfer back to confirm its dimensions — the reported values are the ones requested, not measured. Confirm with get_feature_details before relying on them.");
        // The advisory compares seed and expanded counts, and may return null when there is
        // nothing to say.
        if (spec.SelectSimilarEdges && chamferType != ChamferCreateType.Vertex)
        {
            string expansionWarning = EdgeSelectionDiagnostics.ExpansionAdvisory(explicitEdges, actualEdgesTouched, "chamfer");
            if (expansionWarning is not null) readbackWarnings.Add(expansionWarning);
        }
        // MapInsertChamferArgs ignores Flip for angle-distance, so the user is told the request
        // had no effect.
        if (spec.Flip && chamferType == ChamferCreateType.AngleDistance)
            readbackWarnings.Add(
                "flip was requested but create_chamfer does not apply it to angle-distance chamfers; " +
                "the chamfer was created in the default direction.");

        // Created-topology diff against the pre-insert snapshot of the chamfer's part doc.
        var chamferCreated = BodyTopologyHelper.Diff(edgePartScope.TargetDoc, chamferPreTopo);

        // FeatureName may be empty when no name could be found, while the message falls back to
        // "the new chamfer".
        var chamferResult = new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = countGuard.Delta,
            Warnings = readbackWarnings,
            UserFacingMessage =
                $"Chamfer **{featureNameForMessage}** created: {chamferDesc} on {actualEdgesTouched} {targetNoun}{expansionSuffix}{droppedNote}{componentSuffix}."
        };

        // Seed and expanded counts let callers see how far selectSimilarEdges reached.
        if (spec.SelectSimilarEdges && chamferType != ChamferCreateType.Vertex)
            chamferResult = chamferResult.WithDetail("seedEdgeCount", explicitEdges)
                                         .WithDetail("expandedEdgeCount", actualEdgesTouched);

        // Only a non-empty topology diff is attached.
        if (chamferCreated.HasAny)
            chamferResult = chamferResult.WithDetail("createdFaces", chamferCreated.CreatedFacesForResult)
                             .WithDetail("createdEdges", chamferCreated.CreatedEdgesForResult);

        // Committed read-back: attach evidence for every value read off the new feature's definition.
        var committedMutationId = Guid.NewGuid().ToString("N");
        // Vertex chamfers pass no edge count, so their edge count is never checked.
        var committedValues = CommittedValues(
            readback, expectedDistance1, expectedDistance2, expectedAngle,
            chamferType == ChamferCreateType.Vertex ? null : actualEdgesTouched,
            committedMutationId, spec.ComponentPath);
        // A receipt is attached only when at least one value was read back; otherwise the plain
        // result is returned.
        return committedValues.Count == 0
            ? chamferResult
            : CommittedParameterReadback.AttachReceipt(
                chamferResult, "create_chamfer", MutationIntent.Create, spec.ComponentPath!,
                featureName, committedMutationId, committedValues);
    }

    // Evidence for every parameter read back off the new feature; fields that
    // could not be read are left out.
    private static IReadOnlyList<VerificationEvidence> CommittedValues(
        ChamferReadback measured, double expectedD1, double? expectedD2, double? expectedAngle, int? selectedEdges,
        string mutationId, string? componentPath)
    {
        // Builds one evidence entry per read-back field, with the expected and measured values in
        // display units.
        var values = new List<VerificationEvidence>();
        // The distance tolerance in mm: 1e-6 m becomes 0.001 mm.
        double tolerance = UnitConvert.MetersToMm(DistanceToleranceMeters);
        // D1 is reported whenever it was read, because every chamfer type carries a first
        // distance.
        if (measured.D1 is double d1)
            values.Add(CommittedParameterReadback.Evidence(
                ReadbackSource + ".Distance", mutationId, componentPath,
                "create_chamfer", "distance", UnitConvert.MetersToMm(expectedD1), UnitConvert.MetersToMm(d1),
                tolerance, "mm"));
        // Both an expected and a measured second distance are needed; otherwise the entry is left
        // out.
        if (expectedD2 is double d2 && measured.D2 is double actualD2)
            values.Add(CommittedParameterReadback.Evidence(
                ReadbackSource + ".Distance2", mutationId, componentPath,
                "create_chamfer", "second distance", UnitConvert.MetersToMm(d2), UnitConvert.MetersToMm(actualD2),
                tolerance, "mm"));
        // The angle tolerance in degrees is 1e-4 rad, about 0.0057°.
        if (expectedAngle is double angle && measured.Angle is double actualAngle)
            values.Add(CommittedParameterReadback.Evidence(
                ReadbackSource + ".Angle", mutationId, componentPath,
                "create_chamfer", "angle", UnitConvert.RadiansToDegrees(angle), UnitConvert.RadiansToDegrees(actualAngle),
                UnitConvert.RadiansToDegrees(AngleToleranceRadians), "deg"));
        // Edge count has a tolerance of 0, so any difference between selected and applied edges
        // shows as a mismatch.
        if (selectedEdges is { } expectedEdges)
            if (measured.EdgeCount is { } actualEdges)
                values.Add(CommittedParameterReadback.Evidence(
                    ReadbackSource + ".EdgeCount", mutationId, componentPath,
                    "create_chamfer", "edge count", expectedEdges, actualEdges,
                    0, "edge(s)"));
        // May be empty, in which case ExecuteCore attaches no receipt.
        return values;
    }

    // Reads the actually-applied chamfer parameters off the new feature's own
    // definition. AccessSelections receives the top document and the owning
    // component; ReleaseSelectionAccess is called afterwards whenever access
    // was granted. Any failure yields an empty read-back, never assumed values.
    private static ChamferReadback ReadChamferBack(IFeature? feat, IModelDoc2 topDoc, IComponent2? component, ChamferCreateType type)
    {
        // A null feature or a definition of another type yields the default value, with every
        // field null.
        if (feat?.GetDefinition() is not IChamferFeatureData2 chamferData)
            return default;

        // Tracked outside the try so the finally block releases access only when it was granted.
        bool accessed = false;
        try
        {
            // Access is requested with the top document and the owning component, which is null
            // outside an assembly.
            accessed = chamferData.AccessSelections(topDoc, component);
            if (!accessed)
                return default;

            // Index 0 is the first distance for both vertex and edge chamfers. Measured turns
            // non-positive or NaN values into null.
            double? distance = type == ChamferCreateType.Vertex
                ? Measured(chamferData.GetVertexChamferDistance(0))
                : Measured(chamferData.GetEdgeChamferDistance(0));
            // Index 1 is read only for distance-distance, where it holds the second leg.
            double? distance2 = type == ChamferCreateType.DistanceDistance
                ? Measured(chamferData.GetEdgeChamferDistance(1))
                : null;
            double? angle = type == ChamferCreateType.AngleDistance
                ? Measured(chamferData.EdgeChamferAngle)
                : null;
            // The edge count does not go through Measured, so a count of 0 is kept and compared.
            int? edgeCount = type == ChamferCreateType.Vertex
                ? null
                : chamferData.GetEdgeCount();

            // Fields left null here show up as "(unverified)" values and get no evidence entry.
            return new ChamferReadback(distance, distance2, angle, edgeCount);
        }
        catch (Exception)
        {
            // COM/cast/null failure → unreadable value; never fabricated.
            return default;
        }
        finally
        {
            // Release is attempted only after access was granted, and its own failure is swallowed
            // so it cannot replace the read-back result.
            if (accessed)
            {
                try { chamferData.ReleaseSelectionAccess(); }
                catch { }
            }
        }
    }

    // A read-back field counts as "measured" only when it is greater than zero —
    // NaN or 0 collapse to null so the caller omits the field.
    private static double? Measured(double value) => value > 0 ? value : null;

    // Calls InsertFeatureChamfer with the argument set built by MapInsertChamferArgs.
    private static IFeature CallInsertFeatureChamfer(IFeatureManager featMgr, ChamferCreateType type, ChamferCreateSpec spec)
    {
        // Uses the same mapping that ExecuteCore later rebuilds for its comparisons, so sent and
        // expected values agree.
        var args = MapInsertChamferArgs(type, spec);
        // The feature manager acts on the current selection, so ReselectEntities must have run
        // just before this call.
        return featMgr.InsertFeatureChamfer(
            args.Options, args.ChamferType, args.Distance1, args.Angle, args.Distance2,
            args.VertexDim_Left, args.VertexDim_Right, args.VertexDim_Origin);
    }

    // Maps a chamfer request onto the InsertFeatureChamfer arguments. Equal-distance
    // chamfers are inserted as 45° angle-distance chamfers; for distance-distance
    // chamfers Flip swaps the two distances.
    internal static (int Options, int ChamferType, double Distance1, double Angle, double Distance2, double VertexDim_Left, double VertexDim_Right, double VertexDim_Origin)
        MapInsertChamferArgs(ChamferCreateType type, ChamferCreateSpec spec)
    {
        // All three spec values are read up front; each type uses only some of them.
        double distance = spec.DistanceMeters;
        double distance2 = spec.Distance2Meters;
        double angle = spec.AngleRadians;
        // Options is always 0. For example, distance-distance with 2 mm, 3 mm and Flip sends
        // Distance1 = 0.003 and Distance2 = 0.002. A vertex chamfer sends the one distance as all
        // three vertex dimensions. The default arm covers EqualDistance and any other value as
        // angle-distance at π/4.
        return type switch
        {
            ChamferCreateType.AngleDistance => (0, SwChamferAngleDistance, distance, angle, 0.0, 0.0, 0.0, 0.0),
            ChamferCreateType.DistanceDistance => spec.Flip
                ? (0, SwChamferDistanceDistance, distance2, 0.0, distance, 0.0, 0.0, 0.0)
                : (0, SwChamferDistanceDistance, distance, 0.0, distance2, 0.0, 0.0, 0.0),
            ChamferCreateType.Vertex => (0, SwChamferVertex, 0.0, 0.0, 0.0, distance, distance, distance),
            _ => (0, SwChamferAngleDistance, distance, Math.PI / 4, 0.0, 0.0, 0.0, 0.0)
        };
    }

    /// <summary>
    /// Exposes the argument mapping so it can be checked without a document.
    /// </summary>
    public static (int Options, int ChamferType, double Distance1, double Angle, double Distance2, double VertexDim_Left, double VertexDim_Right, double VertexDim_Origin)
        MapInsertChamferArgsPublic(ChamferCreateType type, ChamferCreateSpec spec) => MapInsertChamferArgs(type, spec);

    /// <summary>
    /// A null face from ResolveSeedFace is passed through to FaceEdgeWalker unchanged.
    /// </summary>
    private static List<IEdge> FindFaceEdges(IEntity seedEntity, int seedSelType)
        => FaceEdgeWalker.GetFaceEdges(ResolveSeedFace(seedEntity, seedSelType));

    // A face seed is used directly; for an edge seed, the adjacent face whose
    // normal has the largest Y component is taken (else the first adjacent face).
    private static IFace2? ResolveSeedFace(IEntity seedEntity, int seedSelType)
    {
        // A face seed is returned as is, or null when the cast fails.
        if (seedSelType == SwSelFaces)
            return seedEntity as IFace2;
        // Any other selection type, or an edge seed that is not an IEdge, gives no face.
        if (seedSelType != SwSelEdges || seedEntity is not IEdge seedEdge)
            return null;

        object[] adjacentFaces;
        try
        {
            // A COM failure or a non-array result gives no face rather than an exception.
            if (seedEdge.GetTwoAdjacentFaces2() is not object[] faces)
                return null;
            adjacentFaces = faces;
        }
        catch (Exception)
        {
            return null;
        }

        // Starting at -1 means the first face with a readable normal always beats it, since an
        // absolute value is at least 0.
        IFace2? bestFace = null;
        IFace2? firstFace = null;
        double bestNormalY = -1.0;
        foreach (object candidate in adjacentFaces)
        {
            if (candidate is not IFace2 face)
                continue;
            // The first face is kept as the fallback when no face's normal can be read.
            firstFace ??= face;
            try
            {
                // The strict comparison keeps the earlier face on ties. For example, normals
                // (0,0,1) and (0,1,0) pick the second face, with |Y| = 1.
                if (face.Normal is double[] normal && normal.Length >= 3 && Math.Abs(normal[1]) > bestNormalY)
                {
                    bestNormalY = Math.Abs(normal[1]);
                    bestFace = face;
                }
            }
            catch (Exception) { }
        }
        // Returns null only when neither adjacent face cast to IFace2.
        return bestFace ?? firstFace;
    }

    /// <summary>
    /// Adds an edge unless the same COM object is already in the list, so rim walks over faces that
    /// share edges add each edge once.
    /// </summary>
    private static void AddEdgeOnce(List<(object? ComObject, IEntity? Entity, int SelType)> edges, IEdge edge)
    {
        // Identity is compared on the COM object rather than by reference equality of the
        // wrappers.
        if (edges.Exists(e => FaceEdgeWalker.AreSameComObject(e.ComObject, edge)))
            return;
        // The edge is stored as both the raw object and the entity, with the edge selection type.
        edges.Add((edge, edge as IEntity, SwSelEdges));
    }

    // Selects the entities again (first one replacing the selection, the rest appended)
    // and returns how many were selected.
    private static int ReselectEntities(IModelDoc2 topDoc, List<(object? ComObject, IEntity? Entity)> entities)
    {
        // Counts successful selections; the caller compares this with the list length.
        int selected = 0;
        // Stays true until a selection succeeds. If the first item fails, the next one replaces
        // the selection instead of appending to it.
        bool first = true;
        foreach (var (comObject, entity) in entities)
        {
            try
            {
                // Entities select through Select4; items whose entity cast failed use late-bound
                // Select4 on the raw COM object.
                bool ok = entity != null
                    ? entity.Select4(!first, null)
                    : LateBoundSelection.TrySelect4LateBound(comObject, !first, null);
                // A false return or an exception leaves the count unchanged, so the caller sees
                // the shortfall.
                if (ok)
                {
                    first = false;
                    selected++;
                }
            }
            catch { }
        }
        // This is at most the list length, and equals it only when every target was selected.
        return selected;
    }

    /// <summary>
    /// The actually-applied values read back off a chamfer feature's
    /// <c>IChamferFeatureData2</c> definition. Each field is <c>null</c> when it
    /// does not apply to the chamfer's type or could not be read.
    /// </summary>
    private readonly record struct ChamferReadback(
        double? D1,
        double? D2,
        double? Angle,
        int? EdgeCount);
}
