/*
 * Creates a SolidWorks reference plane, or reports why it could not. The spec is checked first,
 * and an assembly component is entered for editing when a path is given. Then the references are
 * selected at marks 0–2 according to the plane type, and InsertRefPlane is called with the
 * constraint triplet from BuildInsertRefPlaneConstraints. For angle planes without an explicit
 * hinge, a reference axis is materialized through ReferenceAxisFactory, and every axis created is
 * tracked so unused ones can be reported. Success is judged by FeatureCountGuard rather than by
 * the returned feature, and a parameter-readback receipt is attached. ExecuteCore must set
 * _componentScope before any TrySelectReference call, because name candidates depend on it.
 */
using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// Plane types are ordinal, case-sensitive strings, and the same five are listed in ValidateSpec,
/// BuildInsertRefPlaneConstraints, both switches in ExecuteCore and the hint switches, so a new
/// type must be added to each of them.
/// </summary>
public sealed class RefPlaneExecutor : FeatureOperatorBase<RefPlaneSpec>
{
    /// <summary>
    /// Constraint codes passed to InsertRefPlane. Distance and OppositeSide are combined with
    /// bitwise OR, so a flipped offset sends 8 | 256 = 264 as the first constraint.
    /// </summary>
    private const int Parallel = 1;
    private const int Coincident = 4;
    private const int Distance = 8;
    private const int Angle = 16;
    private const int MidPlane = 128;
    private const int OppositeSide = 256;
    /// <summary>
    /// Entity types tried, in this order, when a reference must be a point (the threePoint marks
    /// and the parallelThroughPoint mark 1).
    /// </summary>
    private static readonly string[] ThreePointVertexTypes =
    [
        "VERTEX",
        "SKETCHPOINT",
        "EXTSKETCHPOINT",
        "DATUMPOINT"
    ];

    /// <summary>
    /// Instance name of the component being edited, used to scope standard plane name candidates.
    /// </summary>
    private string? _componentScope;

    /// <summary>
    /// Only the document is checked here: a null document fails, and so does any document that is
    /// neither a part nor an assembly; the spec is not read.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, RefPlaneSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");

        var isPart = DocumentContext.IsPart(doc);
        var isAssembly = DocumentContext.IsAssembly(doc);
        if (!isPart && !isAssembly)
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("create_reference_plane"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Returns null when the spec is acceptable. Unknown plane types pass here and are rejected by
    /// the default branch of ExecuteCore.
    /// </summary>
    protected override IOperationResult? ValidateSpec(RefPlaneSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.Reference1))
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("reference1"));

        // The offset must be strictly positive; the direction is chosen with FlipOffset, not with
        // the sign. For example, 0 or -0.01 fails, while 0.01 passes.
        if (spec.PlaneType == "offset" && spec.OffsetMeters <= 0)
            return OperationResult.ValidationFailed(
                $"offsetMeters must be > 0 for planeType='offset'. Received: {spec.OffsetMeters:F6} m.");

        if (spec.PlaneType == "angle")
        {
            // The bounds form an open interval: 0.7854 rad (45°) passes, but 0 and 6.2832 (at or
            // above 2π ≈ 6.28319) are rejected.
            if (spec.AngleRadians <= 0 || spec.AngleRadians >= 2 * Math.PI)
                return OperationResult.ValidationFailed(
                    $"angleRadians must be in range (0, 2π). Received: {spec.AngleRadians:F6} rad " +
                    $"({UnitConvert.RadiansToDegrees(spec.AngleRadians):F2}°).");
        }

        if (spec.PlaneType == "threePoint")
        {
            if (string.IsNullOrWhiteSpace(spec.Reference2))
                return OperationResult.ValidationFailed("reference2 (second vertex PID) is required for planeType='threePoint'.");
            if (string.IsNullOrWhiteSpace(spec.Reference3))
                return OperationResult.ValidationFailed("reference3 (third vertex PID) is required for planeType='threePoint'.");
        }

        return null;
    }

    /// <summary>
    /// Public wrappers that let callers outside the base pipeline run the same checks and the same
    /// constraint mapping.
    /// </summary>
    public IOperationResult? ValidateSpecPublic(RefPlaneSpec spec) => ValidateSpec(spec);
    public PreconditionResult CheckPreconditionsPublic(RefPlaneSpec spec) => CheckPreconditions(null, spec);
    public RefPlaneConstraints? BuildInsertRefPlaneConstraintsPublic(RefPlaneSpec spec) => BuildInsertRefPlaneConstraints(spec);

    /// <summary>
    /// Convenience readable tuple typing for InsertRefPlane constraint triplets.
    /// </summary>
    public readonly record struct RefPlaneConstraints(
        int FirstConstraint, double FirstValue,
        int SecondConstraint, double SecondValue,
        int ThirdConstraint, double ThirdValue);

    /// <summary>
    /// Maps the plane type to three (constraint, value) pairs for InsertRefPlane, one per selected
    /// reference in mark order (0, 1, 2); slots that are not used are (0, 0). For example, "angle"
    /// yields (16, angle, 4, 0, 0, 0): at an angle to the mark-0 plane and coincident with the
    /// mark-1 hinge. Unknown types return null.
    /// </summary>
    internal static RefPlaneConstraints? BuildInsertRefPlaneConstraints(RefPlaneSpec spec)
    {
        // Example: FlipOffset true with OffsetMeters 0.01 gives (264, 0.01, 0, 0, 0, 0); without
        // the flip it gives (8, 0.01, 0, 0, 0, 0).
        var offsetFlags = spec.FlipOffset ? Distance | OppositeSide : Distance;
        return spec.PlaneType switch
        {
            "offset" => new RefPlaneConstraints(offsetFlags, spec.OffsetMeters, 0, 0, 0, 0),
            "angle" => new RefPlaneConstraints(Angle, spec.AngleRadians, Coincident, 0, 0, 0),
            "threePoint" => new RefPlaneConstraints(Coincident, 0, Coincident, 0, Coincident, 0),
            "midplane" => new RefPlaneConstraints(MidPlane, 0, MidPlane, 0, 0, 0),
            "parallelThroughPoint" => new RefPlaneConstraints(Parallel, 0, Coincident, 0, 0, 0),
            _ => null
        };
    }

    /// <summary>
    /// Selects references by plane type, inserts the plane, then builds the result. Every failure
    /// path after selection begins clears the selection, so no partial marks are left for the next
    /// operation.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, RefPlaneSpec spec)
    {
        // The scope is disposed at the end of the method through using, so every return leaves it.
        // TopDoc receives the selections and the insertion, while TargetDoc is used for feature
        // counting and name lookups.
        using var scope = AssemblyEditPartScope.Enter(doc, spec.ComponentPath);
        if (!scope.Success) return scope.FailureResult!;
        // This must happen before any TrySelectReference call, because the candidate names are
        // scoped to this instance name; it is null when no component is resolved.
        _componentScope = ComponentInstanceName(scope.Component);
        var targetDoc = scope.TopDoc;
        // Clearing up front keeps stale selections from occupying marks that InsertRefPlane would
        // read.
        targetDoc.ClearSelection2(true);

        // materializedAxis holds the name from the latest axis-creation attempt, which is the
        // hinge when that attempt succeeded. materializedAxes collects every axis created, so
        // those not used as the hinge can be reported.
        string? materializedAxis = null;
        var materializedAxes = new List<string>();

        switch (spec.PlaneType)
        {
            case "offset":
                // Reference1 may be a standard plane name ("Front Plane", "Top Plane", "Right Plane")
                // or a planar face PID. TrySelectReference normalizes standard plane aliases in both.
                if (!TrySelectReference(targetDoc, spec.Reference1, append: false, mark: 0, preferredTypes: ["PLANE", "REFPLANE", "FACE"]))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select reference entity '{spec.Reference1}' for offset plane (mark 0). " +
                        "Ensure the plane name is correct — e.g. 'Top Plane', 'Front Plane', 'Right Plane' — " +
                        "or supply a planar face PID from get_selection(). " +
                        "Call list_features(typeFilter='plane') for user-defined plane names.");
                }
                break;

            case "angle":
                // The reference plane goes to mark 0 first, replacing any selection, and the hinge
                // is appended at mark 1.
                if (!TrySelectReference(targetDoc, spec.Reference1, append: false, mark: 0, preferredTypes: ["PLANE", "REFPLANE", "FACE"]))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error(
                        $"Could not select reference plane '{spec.Reference1}' for angle plane (mark 0). " +
                        "Use a plane name like 'Front Plane' or call list_features(typeFilter='plane').");
                }

                bool hingeSelected = false;
                // Anything other than a standard plane name is treated as a linear hinge (an axis
                // name or an edge PID) and is tried as AXIS, EDGE, then LINE.
                if (IsExplicitHingeReference(spec.Reference2))
                {
                    hingeSelected = TrySelectReference(targetDoc, spec.Reference2!, append: true, mark: 1,
                        preferredTypes: ["AXIS", "EDGE", "LINE"]);
                    if (!hingeSelected)
                    {
                        targetDoc.ClearSelection2(true);
                        return OperationResult.Error(
                            $"Could not select hinge reference '{spec.Reference2}' for angle plane (mark 1). " +
                            RefPlaneHingeRecovery.For(spec.Reference1));
                    }
                }
                else
                {
                    // With no explicit hinge, the plane maps to two candidate axes, tried in turn.
                    // If there is no mapping (for example, a user plane with no reference2),
                    // hingeSelected stays false and the precondition failure below is returned.
                    var mappedAxis = ReferenceAxisFactory.HingeAxisLettersForPlane(spec.Reference1);
                    if (mappedAxis is not null)
                    {
                        hingeSelected = ReferenceAxisFactory.TryCreateAndSelectAxis(
                            targetDoc, mappedAxis.Value.Item1, mark: 1, append: true, out materializedAxis);
                        // The name is recorded even when selection failed, so an axis that was
                        // created but not selected is still reported as left in the tree.
                        RecordMaterializedAxis(materializedAxes, materializedAxis);
                        if (!hingeSelected)
                        {
                            // The second attempt overwrites materializedAxis, but the first name
                            // stays in materializedAxes, so UnusedAxisNote reports it because it
                            // no longer matches the hinge name.
                            hingeSelected = ReferenceAxisFactory.TryCreateAndSelectAxis(
                                targetDoc, mappedAxis.Value.Item2, mark: 1, append: true, out materializedAxis);
                            RecordMaterializedAxis(materializedAxes, materializedAxis);
                        }
                        // After a hinge is selected, Reference1 is selected again at mark 0 in
                        // append mode, trying only PLANE and FACE. On failure the created axis is
                        // left in the tree, and the error tells the caller to delete it.
                        if (hingeSelected &&
                            !TrySelectReference(targetDoc, spec.Reference1, append: true, mark: 0,
                                preferredTypes: ["PLANE", "FACE"]))
                        {
                            targetDoc.ClearSelection2(true);
                            return OperationResult.Error(
                                $"Created hinge axis '{materializedAxis}' but could not re-select " +
                                $"'{spec.Reference1}' at mark 0 afterwards. That axis REMAINS in the tree — " +
                                "delete it with delete_feature before retrying." +
                                UnusedAxisNote(materializedAxes, materializedAxis));
                        }
                    }
                }

                // This is reached when no mapping existed or both axis attempts failed; an
                // explicit hinge that failed has already returned.
                if (!hingeSelected)
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.PreconditionFailed(
                        $"An angle plane needs a hinge axis at mark 1 and none could be selected for " +
                        $"'{spec.Reference1}'. A plane-plus-plane pair does NOT define an angle plane in " +
                        "SolidWorks — mark 1 must be a LINEAR entity (an edge, a reference axis, or a " +
                        "sketch line). Either create the axis yourself with create_reference_axis " +
                        "(axisType='twoPlanes', reference1='Front Plane', reference2='Right Plane') and " +
                        "pass its name as reference2, or pass an edge PID from get_selection()." +
                        UnusedAxisNote(materializedAxes, hingeName: null),
                        "Call create_reference_axis(axisType='twoPlanes', …) then retry create_reference_plane with reference2='<the new axis name>'.");
                }
                break;

            // Reference2 and Reference3 are non-null here because ValidateSpec requires them for
            // this type. Each vertex gets its own mark, 0, 1 and 2.
            case "threePoint":
                if (!TrySelectReference(targetDoc, spec.Reference1, append: false, mark: 0, preferredTypes: ThreePointVertexTypes))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select first vertex '{spec.Reference1}' (mark 0) for 3-point plane. " +
                                                 "Provide vertex PIDs from get_selection() or get_body_topology().vertices[i].pid.");
                }
                if (!TrySelectReference(targetDoc, spec.Reference2!, append: true, mark: 1, preferredTypes: ThreePointVertexTypes))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select second vertex '{spec.Reference2}' (mark 1) for 3-point plane.");
                }
                if (!TrySelectReference(targetDoc, spec.Reference3!, append: true, mark: 2, preferredTypes: ThreePointVertexTypes))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select third vertex '{spec.Reference3}' (mark 2) for 3-point plane.");
                }
                break;

            // Both references take the MidPlane constraint, so both must select as planes or
            // planar faces at marks 0 and 1.
            case "midplane":
                if (!TrySelectReference(targetDoc, spec.Reference1, append: false, mark: 0, preferredTypes: ["PLANE", "REFPLANE", "FACE"]))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select first reference '{spec.Reference1}' for midplane (mark 0). " +
                                                 "Both references must be planes or planar faces — e.g. 'Front Plane' and 'Plane1', " +
                                                 "or two planar face PIDs from get_body_topology().");
                }
                if (!TrySelectReference(targetDoc, spec.Reference2!, append: true, mark: 1, preferredTypes: ["PLANE", "REFPLANE", "FACE"]))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select second reference '{spec.Reference2}' for midplane (mark 1). " +
                                                 "Call list_features(typeFilter='plane') for plane names, or pass a planar face PID.");
                }
                break;

            // The plane is at mark 0 and takes the Parallel constraint; the point is at mark 1,
            // tried with the point types, and takes Coincident.
            case "parallelThroughPoint":
                if (!TrySelectReference(targetDoc, spec.Reference1, append: false, mark: 0, preferredTypes: ["PLANE", "REFPLANE", "FACE"]))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select reference plane '{spec.Reference1}' for parallelThroughPoint (mark 0). " +
                                                 "Use a plane name like 'Front Plane' or a planar face PID.");
                }
                if (!TrySelectReference(targetDoc, spec.Reference2!, append: true, mark: 1, preferredTypes: ThreePointVertexTypes))
                {
                    targetDoc.ClearSelection2(true);
                    return OperationResult.Error($"Could not select point '{spec.Reference2}' for parallelThroughPoint (mark 1). " +
                                                 "Pass a vertex PID from get_body_topology().vertices[i].pid or get_selection().");
                }
                break;

            // Selection was already cleared at the start, so nothing needs clearing before this
            // return.
            default:
                return OperationResult.PreconditionFailed(
                    $"Unknown planeType '{spec.PlaneType}'. Valid values: 'offset', 'angle', 'threePoint', 'midplane', 'parallelThroughPoint'.",
                    "Provide planeType as 'offset' (default), 'angle', 'threePoint', 'midplane' (halfway between two planes/planar faces), or 'parallelThroughPoint'.");
        }

        // The switch above already rejects every type that this mapping does not know, so a null
        // here means the two lists have fallen out of step.
        var constraintsOpt = BuildInsertRefPlaneConstraints(spec);
        if (constraintsOpt is null)
        {
            targetDoc.ClearSelection2(true);
            return OperationResult.Error($"Unhandled planeType '{spec.PlaneType}'.");
        }

        var (firstConstraint, firstValue, secondConstraint, secondValue, thirdConstraint, thirdValue) = constraintsOpt.Value;
        var fm = targetDoc.FeatureManager;
        // The guard is created after any hinge axis was materialized, so its delta counts only
        // what InsertRefPlane adds.
        var featureCountGuard = new FeatureCountGuard(scope.TargetDoc);
        IFeature? feature;
        try
        {
            // If the call returns null, feature is null and the count guard decides success.
            feature = (IFeature)fm.InsertRefPlane(
                firstConstraint: firstConstraint,
                firstDistance: firstValue,
                secondConstraint: secondConstraint,
                secondDistance: secondValue,
                thirdConstraint: thirdConstraint,
                thirdDistance: thirdValue);
        }
        catch (Exception ex)
        {
            targetDoc.ClearSelection2(true);
            return OperationResult.Error($"IFeatureManager.InsertRefPlane threw: {ex.Message}");
        }

        // The selection is cleared on every path after insertion, whether or not the plane was
        // made.
        targetDoc.ClearSelection2(true);

        // Success is judged by the feature count, not by the return value, so a null return with a
        // new feature still counts as success.
        if (!featureCountGuard.FeatureWasAdded)
        {
            // The hint names the inputs for the plane type. For angle planes it also states the
            // hinge: an explicit reference, a materialized axis that remains in the tree, or none.
            var reasonHint = string.Empty;
            switch (spec.PlaneType)
            {
                case "offset":
                    reasonHint = $"offset={UnitConvert.MetersToMm(spec.OffsetMeters):F1} mm from '{spec.Reference1}'. " +
                                 "Verify the reference entity is a valid plane or planar face.";
                    break;
                case "angle":
                    reasonHint = $"angle={UnitConvert.RadiansToDegrees(spec.AngleRadians):F1}° from '{spec.Reference1}'. " +
                                 (IsExplicitHingeReference(spec.Reference2)
                                     ? $"Hinge: '{spec.Reference2}'. "
                                     : materializedAxis is not null
                                         ? $"Hinge: axis '{materializedAxis}' was materialized for " +
                                           $"'{spec.Reference1}' and REMAINS in the tree — delete it with " +
                                           "delete_feature before retrying, or a retry will stack another axis. "
                                         : $"Hinge: no axis was materialized for '{spec.Reference1}'. ") +
                                 "Verify reference1 is a valid plane. If the hinge is not what you intended: " +
                                 RefPlaneHingeRecovery.For(spec.Reference1) +
                                 " Do not pass a second plane name." +
                                 UnusedAxisNote(materializedAxes, materializedAxis);
                    break;
                case "threePoint":
                    reasonHint = "Verify all three vertex PIDs are valid and the vertices are not collinear.";
                    break;
                case "midplane":
                    reasonHint = $"midplane between '{spec.Reference1}' and '{spec.Reference2}'. " +
                                 "Both references must be planes or planar faces, and they must not be coincident.";
                    break;
                case "parallelThroughPoint":
                    reasonHint = $"parallel to '{spec.Reference1}' through '{spec.Reference2}'. " +
                                 "reference1 must be a plane or planar face and reference2 a vertex/sketch point.";
                    break;
            }

            return OperationResult.SilentFailure(
                $"InsertRefPlane returned no feature. {reasonHint} " +
                "Selection marks must be reference1=0, reference2=1, reference3=2. " +
                "The reference entity may be invalid, or the plane definition is geometrically degenerate.");
        }

        // The name comes from the returned feature when there is one, otherwise from the guard's
        // search for the new feature. If neither finds it, the receipt name is empty and the label
        // is generic.
        var newName = feature?.Name ?? featureCountGuard.FindNewFeatureName();
        var receiptFeatureName = newName ?? string.Empty;
        var featureLabel = newName ?? "the new reference plane";
        // The handle is looked up by name only when InsertRefPlane returned null but a new feature
        // name was found.
        var featureHandle = feature
            ?? (newName is null ? null : SketchEditHelper.FindFeatureByName(scope.TargetDoc, newName));
        // Example: OffsetMeters 0.025 from 'Top Plane' gives "offset 25.0 mm from 'Top Plane'".
        string mode;
        switch (spec.PlaneType)
        {
            case "offset": mode = $"offset {UnitConvert.MetersToMm(spec.OffsetMeters):F1} mm from '{spec.Reference1}'"; break;
            case "angle": mode = $"at {UnitConvert.RadiansToDegrees(spec.AngleRadians):F1}° relative to '{spec.Reference1}'"; break;
            case "threePoint": mode = "through 3 vertices"; break;
            case "midplane": mode = $"midway between '{spec.Reference1}' and '{spec.Reference2}'"; break;
            case "parallelThroughPoint": mode = $"parallel to '{spec.Reference1}' through '{spec.Reference2}'"; break;
            default: mode = spec.PlaneType; break;
        }

        // The hinge axis is reported because it is an extra feature that the plane now depends on.
        var warnings = new List<string>();
        if (materializedAxis is not null)
        {
            warnings.Add(
                $"Reference axis '{materializedAxis}' was created as the rotation hinge and remains in the " +
                "feature tree; the plane's angle constraint depends on it.");
        }
        // UnusedAxisNote begins with a space for appending to error text, so the space is trimmed
        // off for the warning list.
        var unusedAxisNote = UnusedAxisNote(materializedAxes, materializedAxis);
        if (unusedAxisNote.Length > 0)
            warnings.Add(unusedAxisNote.Trim());

        var commitResult = new OperationResult
        {
            Success = true,
            FeatureName = receiptFeatureName,
            FeatureCountDelta = featureCountGuard.Delta,
            Warnings = warnings
        };
        commitResult.UserFacingMessage =
            $"Reference Plane **{featureLabel}** created ({mode})" +
            (materializedAxis is not null ? $", hinged on new axis **{materializedAxis}**." : ".");
        // The "N" format gives 32 hex digits with no hyphens. The same id is passed to both the
        // receipt and the readback so they match.
        var receiptId = Guid.NewGuid().ToString("N");
        return CommittedParameterReadback.AttachReceipt(
            commitResult,
            "create_reference_plane",
            MutationIntentPolicy.Infer("create_reference_plane"),
            spec.ComponentPath,
            receiptFeatureName,
            receiptId,
            RefPlaneParameterReadback.For(
                featureHandle,
                constraintsOpt.Value,
                receiptId,
                spec.ComponentPath,
                "create_reference_plane"));
    }

    /// <summary>
    /// Null or empty names are skipped, so a failed creation that produced no name adds nothing.
    /// </summary>
    private static void RecordMaterializedAxis(List<string> materialized, string? axisName)
    {
        if (!string.IsNullOrEmpty(axisName))
            materialized.Add(axisName);
    }

    /// <summary>
    /// Axes this tool created but did NOT use as the plane's hinge. A successful create
    /// tells the caller "one feature changed"; without this the extra axis is invisible.
    /// </summary>
    private static string UnusedAxisNote(IReadOnlyList<string> materialized, string? hingeName)
    {
        // Names are compared ordinally against the hinge. With ['Axis1', 'Axis2'] and hinge
        // 'Axis2', the result is " Also left in the tree, unused: 'Axis1' — delete with
        // delete_feature before retrying."; a null hinge lists every axis.
        var unused = new List<string>();
        foreach (var name in materialized)
        {
            if (!string.Equals(name, hingeName, StringComparison.Ordinal))
                unused.Add($"'{name}'");
        }
        if (unused.Count == 0)
            return "";
        return " Also left in the tree, unused: " +
               string.Join(", ", unused) +
               " — delete with delete_feature before retrying.";
    }

    /// <summary>
    /// The component's instance name, or null when there is no component or its name cannot be read.
    /// </summary>
    private static string? ComponentInstanceName(IComponent2? component)
    {
        // Any exception from reading Name2 is swallowed, and the result is null, as for a blank
        // name.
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
    /// The reference is normalized, expanded into component-scoped name candidates, and each
    /// candidate is tried with each preferred type in order; the first SelectByID2 that succeeds
    /// wins. If no name matches, the reference is tried as a PID.
    /// </summary>
    private bool TrySelectReference(IModelDoc2 doc, string? reference, bool append, int mark, string[] preferredTypes)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return false;
        foreach (var candidate in StandardPlaneNames.ComponentScopedCandidates(
                     NormalizeStandardPlaneName(reference!), _componentScope))
        {
            foreach (var type in preferredTypes)
            {
                // The coordinates are zero and the callout is null, so selection depends only on
                // the name, the type, the append flag and the mark.
                if (doc.Extension.SelectByID2(candidate, type, 0, 0, 0, append, mark, null, 0))
                    return true;
            }
        }

        // PID selection is the fallback, reached only after every candidate and type combination
        // has failed.
        return PidEntitySelector.TrySelectByPid(doc, reference!, append, mark);
    }

    private static string NormalizeStandardPlaneName(string planeName)
        => StandardPlaneNames.Normalize(planeName);

    /// <summary>
    /// True for any non-empty reference other than a standard plane name (e.g. an axis name or an edge PID).
    /// </summary>
    private static bool IsExplicitHingeReference(string? reference)
    {
        // A blank reference is not explicit, so an angle plane without reference2 goes to axis
        // materialization.
        if (string.IsNullOrWhiteSpace(reference))
            return false;

        // Trimming plus a case-insensitive comparison means " top plane " also counts as a
        // standard plane, not as a hinge.
        var trimmed = reference!.Trim();
        // Standard plane names are not rotation hinges; they route through the axis
        // materialization branch in ExecuteCore instead.
        if (trimmed.Equals("Right Plane", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Equals("Top Plane", StringComparison.OrdinalIgnoreCase))
            return false;
        if (trimmed.Equals("Front Plane", StringComparison.OrdinalIgnoreCase))
            return false;
        // For example, "Axis1" or an edge PID returns true and is selected directly as the hinge.
        return true;
    }
}
