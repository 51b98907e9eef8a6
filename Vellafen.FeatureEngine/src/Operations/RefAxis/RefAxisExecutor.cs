using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.RefAxis;

/// <summary>
/// Creates a Reference Axis using InsertAxis2(False) with entity selection
/// dependent on axis type. Supports cylinder (via facePid), two planes,
/// edge (via edgePid), and two points modes.
/// </summary>
public sealed class RefAxisExecutor : FeatureOperatorBase<RefAxisSpec>
{
    /// <summary>
    /// Instance name of the component being edited, or null for a plain part; set in ExecuteCore
    /// and read by every TrySelectReference call so plane names resolve inside that component.
    /// </summary>
    private string? _componentScope;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, RefAxisSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");

        if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("create_reference_axis"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Repeats the normalizer's checks so a spec built without it still fails before any selection
    /// is made.
    /// </summary>
    protected override IOperationResult? ValidateSpec(RefAxisSpec spec)
    {
        // reference1 is always required (set by normalizer).
        if (string.IsNullOrWhiteSpace(spec.Reference1))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("reference1"));

        // Two-reference modes require reference2.
        if (spec.AxisType is "twoPlanes" or "twoPoints")
        {
            if (string.IsNullOrWhiteSpace(spec.Reference2))
                return OperationResult.ValidationFailed(
                    $"reference2 is required for axisType='{spec.AxisType}'.");
        }

        return null;
    }

    /// <summary>Exposed for unit-test boundary coverage without a SolidWorks instance.</summary>
    public IOperationResult ValidateSpecPublic(RefAxisSpec spec) => ValidateSpec(spec);

    /// <summary>Exposed for unit-test boundary coverage without a SolidWorks instance.</summary>
    public PreconditionResult CheckPreconditionsPublic(RefAxisSpec spec) => CheckPreconditions(null, spec);

    /// <summary>
    /// Selects the references twice: first with marks 1 and 2 to report which one failed, then
    /// again at mark 0 for InsertAxis2, which reads the selection as it stands at call time.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, RefAxisSpec spec)
    {
        // componentPath is an INPUT (component instance name), resolved via the
        // shared assembly edit-part scope. Subsequent selections are routed to
        // the component-file coordinate space through _componentScope.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success)
            return scope.FailureResult!;
        // Stored on the instance, so one executor must not run two specs at once; the tool creates
        // a new one per call.
        _componentScope = ComponentInstanceName(scope.Component);
        // From here on selections go through the top document, with component names carried by
        // _componentScope.
        doc = scope.TopDoc;

        // Clear existing selection before proceeding.
        doc.ClearSelection2(true);

        // Select entities based on axis type (marks 1 and 2).
        switch (spec.AxisType)
        {
            case "cylinder":
                // Select ONLY the cylindrical face — facePid must identify a cylindrical face.
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 1, preferredTypes: ["FACE"]))
                {
                    // Every failure path clears the selection so a half-built set is not left for
                    // the next tool call.
                    doc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select cylindrical face '{spec.Reference1}' (mark 1) for axis from cylinder. " +
                        "Ensure reference1 is a cylindrical face PID from get_selection() — " +
                        "select the cylindrical face in SolidWorks, call get_selection(), then pass the facePid.");
                }
                break;

            case "twoPlanes":
                // reference1 = first plane (Front/Right/Top or "Plane12[Name]" alias or plane FACE PID).
                // reference2 = second plane.
                // Intersection of two planes gives the axis of their line of intersection.
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 1, preferredTypes: ["PLANE", "FACE"]))
                {
                    doc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select first plane '{spec.Reference1}' (mark 1) for twoPlanes axis. " +
                        "Use a standard plane name: 'Front Plane', 'Right Plane', 'Top Plane'. " +
                        "Call list_features(typeFilter='plane') for user-defined planes.");
                }
                break;

            case "edge":
                // Select straight edge or linked axis.
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 1, preferredTypes: ["EDGE", "LINE", "AXIS"]))
                {
                    doc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select edge '{spec.Reference1}' (mark 1) for edge-based axis. " +
                        "Provide an edge PID from get_selection() or a named linear edge.");
                }
                break;

            case "twoPoints":
                // Select the first vertex.
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 1, preferredTypes: ["VERTEX"]))
                {
                    doc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select first vertex '{spec.Reference1}' (mark 1) for twoPoints axis. " +
                        "Provide vertex PIDs from get_selection().");
                }
                break;

            // Returns before the feature snapshot, so an unknown axis type leaves the model
            // unchanged.
            default:
                return OperationResult.PreconditionFailed(
                    $"Unknown axisType '{spec.AxisType}'. Valid values: 'cylinder', 'twoPlanes', 'edge', 'twoPoints'.",
                    "Provide axisType as 'cylinder' (default), 'twoPlanes', 'edge', or 'twoPoints'.");
        }

        // Select reference2 for two-entity modes.
        // For twoPlanes: reference2 is the second plane.
        // For twoPoints: reference2 is the second vertex.
        if (spec.AxisType == "twoPlanes")
        {
            if (!TrySelectReference(doc, spec.Reference2, append: true, mark: 2, preferredTypes: ["PLANE", "FACE"]))
            {
                doc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Could not select second plane '{spec.Reference2}' (mark 2) for twoPlanes axis. " +
                    "Use a standard plane name: 'Front Plane', 'Right Plane', 'Top Plane'.");
            }
        }
        else if (spec.AxisType == "twoPoints")
        {
            if (!TrySelectReference(doc, spec.Reference2, append: true, mark: 2, preferredTypes: ["VERTEX"]))
            {
                doc.ClearSelection2(true);
                return OperationResult.Error(
                    $"Could not select second vertex '{spec.Reference2}' (mark 2) for twoPoints axis.");
            }
        }

        // Snapshot feature tree before axis creation.
        _ = doc.FeatureManager;
        // Taken after the trial selections and before InsertAxis2, so Delta counts only the
        // features the axis call adds.
        var count0 = new FeatureCountGuard(scope.TargetDoc);

        IFeature? axisFeature;
        try
        {
            // Clear selection before executing — InsertAxis2 uses the selection stack
            // at call time.
            doc.ClearSelection2(true);

            // Re-select with mark 0 for all axis types.
            bool reselectOk = ReselectAtMarkZero(doc, spec);

            if (!reselectOk)
            {
                doc.ClearSelection2(true);
                return OperationResult.Error(
                    "Could not re-select the axis references for InsertAxis2. " +
                    "Refresh the PIDs via get_selection() and retry.");
            }

            // userChosenParameters = false — let SolidWorks determine axis name.
            var axisSuccess = doc.InsertAxis2(false);

            // Cleared straight after the call, whatever it returned, so the selection does not
            // outlive the operation.
            doc.ClearSelection2(true);

            if (!axisSuccess)
            {
                return OperationResult.SilentFailure(
                    "IModelDoc2.InsertAxis2 returned false — the selected references do not " +
                    "define an axis. Two PARALLEL planes never intersect; a single plane is not " +
                    "enough; a planar face cannot stand in for a cylindrical one.");
            }

            // Find the new Axis feature dynamically.
            axisFeature = count0.FeatureWasAdded
                ? FindFeatureByName(doc, count0.FindNewFeatureName())
                : null;
        }
        catch (Exception ex)
        {
            doc.ClearSelection2(true);
            return OperationResult.Error($"Reference Axis creation threw: {ex.Message}");
        }

        doc.ClearSelection2(true);

        // Verify a feature was actually added. No new feature means the selected
        // entities didn't form a valid axis reference — treat as a silent failure.
        if (count0.FeatureWasAdded == false)
        {
            var diagHint = spec.AxisType switch
            {
                "cylinder"  => $"reference1='{spec.Reference1}'. Verify the face is cylindrical or conical (not planar). Refresh facePid via get_selection() if the model was rebuilt.",
                "twoPlanes" => $"planes='{spec.Reference1}' and '{spec.Reference2}'. Verify both are valid planes. Parallel planes have no intersection.",
                "edge"      => $"edge='{spec.Reference1}'. Verify the edge is linear (not curved).",
                "twoPoints" => $"vertices. Verify both PIDs are valid and non-coincident.",
                _ => ""
            };
            return OperationResult.SilentFailure(
                $"Reference Axis creation returned no feature. {diagHint} " +
                "The reference entity may be the wrong type or geometrically degenerate.");
        }

        // Falls back to the name found by the count guard when the lookup by name returns nothing;
        // may still be null.
        var newName = axisFeature?.Name ?? count0.FindNewFeatureName();
        // FeatureName is never null in the result; it is empty when no name could be found.
        var resolvedName = newName ?? string.Empty;
        var createdDescription = spec.AxisType switch
        {
            "cylinder" => "from cylindrical face",
            "twoPlanes" => $"at intersection of '{spec.Reference1}' and '{spec.Reference2}'",
            "edge" => $"along edge '{spec.Reference1}'",
            "twoPoints" => "through 2 vertices",
            _ => spec.AxisType
        };

        return new OperationResult
        {
            Success = true,
            FeatureName = resolvedName,
            FeatureCountDelta = count0.Delta,
            UserFacingMessage =
                $"Reference Axis **{newName ?? "the new reference axis"}** created ({createdDescription})."
        };
    }

    /// <summary>Returns the component's instance name, or null when it is unavailable.</summary>
    private static string? ComponentInstanceName(IComponent2 component)
    {
        // Any failure reading Name2 is treated like a missing name, so the scope falls back to
        // unscoped plane names.
        if (component is null) return null;
        try
        {
            var name = component.Name2;
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Must select the same references as the marked pass; twoPoints also accepts sketch points
    /// here, which the first pass does not try.
    /// </summary>
    private bool ReselectAtMarkZero(IModelDoc2 doc, RefAxisSpec spec)
    {
        switch (spec.AxisType)
        {
            case "cylinder":
                // Cylindrical face selected at mark 0 for the single-entity path.
                return TrySelectReference(doc, spec.Reference1, append: false, mark: 0, preferredTypes: ["FACE"]);

            case "twoPlanes":
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 0,
                        preferredTypes: ["PLANE", "FACE"]))
                    return false;
                // The null-forgiving operator is safe here because ValidateSpec has already
                // rejected an empty reference2 for the two-reference modes.
                return TrySelectReference(doc, spec.Reference2!, append: true, mark: 0,
                    preferredTypes: ["PLANE", "FACE"]);

            case "edge":
                return TrySelectReference(doc, spec.Reference1, append: false, mark: 0,
                    preferredTypes: ["EDGE", "LINE", "AXIS"]);

            case "twoPoints":
                if (!TrySelectReference(doc, spec.Reference1, append: false, mark: 0,
                        preferredTypes: ["VERTEX", "SKETCHPOINT", "EXTSKETCHPOINT"]))
                    return false;
                return TrySelectReference(doc, spec.Reference2!, append: true, mark: 0,
                    preferredTypes: ["VERTEX", "SKETCHPOINT", "EXTSKETCHPOINT"]);

            default:
                return false;
        }
    }

    /// <summary>
    /// Locates the newly added Axis feature. Cross-doc-safe via
    /// <see cref="FeatureLookup.ByName"/>.
    /// </summary>
    private static IFeature? FindFeatureByName(IModelDoc2 doc, string? name) =>
        FeatureLookup.ByName(doc, name);

    /// <summary>
    /// Tries to select a reference using several strategies:
    /// 1. Standard plane name candidates → IModelDocExtension.SelectByID2 with each preferred type.
    /// 2. Anything else → PidEntitySelector.
    /// </summary>
    private bool TrySelectReference(
        IModelDoc2 doc,
        string reference,
        bool append,
        int mark,
        string[] preferredTypes)
    {
        // Blank references fail at once instead of reaching SelectByID2 or the PID selector.
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        // Tries each standard-plane candidate with each preferred type in order; the first
        // SelectByID2 that succeeds wins.
        foreach (var candidate in StandardPlaneNames.ComponentScopedCandidates(
                     StandardPlaneNames.Normalize(reference), _componentScope))
        {
            foreach (var type in preferredTypes)
            {
                if (doc.Extension.SelectByID2(candidate, type, 0, 0, 0, append, mark, null, 0))
                    return true;
            }
        }

        // Anything that isn't a literal standard-plane name resolves through PidEntitySelector.
        return PidEntitySelector.TrySelectByPid(doc, reference, append, mark);
    }
}
