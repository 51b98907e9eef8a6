/*
 * Adds one driving dimension to sketch entities chosen by PID and reports the committed value.
 * ExecuteCore enters sketch edit, resolves and type-checks the segments, and selects them in
 * order. It then creates the dimension with prompts suppressed, checks what was created, and only
 * then writes the value. Every early exit goes through Leave, which clears the selection and
 * aborts the edit; only the success path closes the sketch with InsertSketch2. ValidateSpec
 * applies the same count and positive-value rules as the input normalizer to any spec that reaches
 * the executor.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Operations.SketchRelation;

namespace Vellafen.FeatureEngine.Operations.SketchDimAdd;

/// <summary>
/// Adds one driving dimension to chosen sketch entities: the entities are resolved by PID and their
/// kind checked before anything is created, the new dimension's kind and driven state are read
/// back before its value is written, and sketch edit is left on every path.
/// </summary>
public sealed class SketchDimAddExecutor : FeatureOperatorBase<SketchDimAddSpec>
{
    /// <summary>
    /// Passed as the configuration argument of SetSystemValue3 when the value is written.
    /// </summary>
    private const int SwThisConfig = 1;
    private const string Tool = "sketch_add_dimension";

    /// <summary>
    /// Nothing is checked up front: the sketch is found, and may fail to be found, inside
    /// ExecuteCore through TryEnterSketchEdit.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, SketchDimAddSpec spec) => PreconditionResult.Ok();

    protected override IOperationResult? ValidateSpec(SketchDimAddSpec spec)
    {
        // Holds the entity-count rule for any spec, however it was built. An angle needs two PIDs;
        // every other kind needs one.
        if (spec.EntityPids.Count != spec.EntitiesNeeded)
            return OperationResult.ValidationFailed(
                $"{Tool} dimensionType='{spec.DimensionType}' takes {spec.EntitiesNeeded} entityPid(s); got {spec.EntityPids.Count}.");
        // Value is in system units, metres or radians. NaN, infinity, zero and negatives are all
        // refused here.
        if (!double.IsFinite(spec.Value) || spec.Value <= 0)
            return OperationResult.ValidationFailed($"{Tool} needs a positive value.");
        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, SketchDimAddSpec spec)
    {
        // A failure here returns as it is, without Leave, because it happens before the try block
        // that Leave guards.
        var (sketch, failure) = SketchEditHelper.TryEnterSketchEdit(doc, spec.SketchName, spec.SketchPid);
        if (failure is not null) return failure;
        // Used only in messages: the name if given, else the PID, else the literal "sketch".
        var sketchLabel = spec.SketchName ?? spec.SketchPid ?? "sketch";

        try
        {
            var segments = new List<ISketchSegment>();
            foreach (var pid in spec.EntityPids)
            {
                // The first PID that does not resolve ends the call through Leave, so nothing has
                // been created or selected by then.
                if (!SketchSegmentPidSelector.TryResolveSegment(doc, pid, out var segment) || segment is null)
                    return Leave(doc, OperationResult.PreconditionFailed(
                        $"entityPid '{pid}' did not resolve to a segment of '{sketchLabel}'.",
                        "Refresh the PIDs with get_sketch_introspection(sketchName=...) and retry."));
                segments.Add(segment);
            }

            // The entity kind is measured before anything is created.
            var kinds = segments.Select(s => (swSketchSegments_e)s.GetType()).ToList();
            // Radius and Diameter need arcs. Linear, Horizontal, Vertical and Angle need lines, so
            // an angle takes two lines.
            bool wantsArc = spec.DimensionType is SketchDimensionType.Radius or SketchDimensionType.Diameter;
            var wanted = wantsArc ? swSketchSegments_e.swSketchARC : swSketchSegments_e.swSketchLINE;
            // Every segment must be the wanted kind. One line plus one arc for an angle fails, and
            // the message lists each kind through KindLabel.
            if (kinds.Any(k => k != wanted))
                return Leave(doc, OperationResult.PreconditionFailed(
                    $"A {spec.DimensionType.ToString().ToLowerInvariant()} dimension needs {(wantsArc ? "an arc or circle" : spec.EntitiesNeeded == 2 ? "two lines" : "a line")}, " +
                    $"but the entityPids name {string.Join(", ", kinds.Select(KindLabel))}.",
                    wantsArc ? "Pick an arc or circle PID, or use dimensionType='linear' for a line." : "Pick line PIDs, or use 'radius'/'diameter' for an arc."));

            // The label is placed from the first segment only.
            var (x, y) = LabelAt(segments[0], spec.DimensionType);
            // The selection is cleared, then the first Select2 starts a fresh selection and each
            // later one appends. Exactly the resolved segments end up selected, in PID order, for
            // the Add call to act on.
            doc.ClearSelection2(true);
            for (int i = 0; i < segments.Count; i++)
                segments[i].Select2(i > 0, 0);

            // The suppression lasts until this using scope ends, so every return below restores
            // the prompts, including those through Leave. A null handle means the prompts could
            // not be turned off, and no dimension is attempted.
            using var prompts = SketchDimensionPrompts.Suppress(SwApplicationContext.Current);
            if (prompts is null)
                return Leave(doc, OperationResult.Error(
                    $"No dimension was added to '{sketchLabel}': {SketchDimensionPrompts.StayedOn}", 0));

            // Linear and Angle both go to AddDimension2, which takes no kind; what it actually
            // made is read back below.
            var display = (spec.DimensionType switch
            {
                SketchDimensionType.Horizontal => doc.AddHorizontalDimension2(x, y, 0.0),
                SketchDimensionType.Vertical => doc.AddVerticalDimension2(x, y, 0.0),
                SketchDimensionType.Diameter => doc.AddDiameterDimension2(x, y, 0),
                SketchDimensionType.Radius => doc.AddRadialDimension2(x, y, 0),
                _ => doc.AddDimension2(x, y, 0),
            }) as IDisplayDimension;
            // Cleared straight after creation, so no later path leaves the segments selected.
            doc.ClearSelection2(true);
            // A null display or a display with no dimension is reported as a silent failure: the
            // call returned, but nothing usable was made.
            if (display?.GetDimension2(0) is not IDimension dim)
                return Leave(doc, OperationResult.SilentFailure(
                    $"SolidWorks created no {spec.DimensionType.ToString().ToLowerInvariant()} dimension on '{sketchLabel}'. " +
                    "The entity may already carry one; check get_sketch_introspection and set it by name."));

            // The created dimension's kind is compared with the request before its value is written.
            var kind = DimensionKindReader.FromParameterType(DimensionKindReader.TryReadParameterType(dim));
            bool wantsAngle = spec.DimensionType == SketchDimensionType.Angle;
            if (kind is not DimensionKind.Unknown && (kind is DimensionKind.Angular or DimensionKind.Angle) != wantsAngle)
                return Leave(doc, OperationResult.SilentFailure(
                    $"The new dimension on '{sketchLabel}' measures {kind}, not the {spec.DimensionType} asked for, so its value was not set."));

            // A driven (reference) dimension cannot drive geometry. The check comes before the
            // write, so the sketch geometry is untouched when it fails.
            if (dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven)
                return Leave(doc, OperationResult.PreconditionFailed(
                    $"The new dimension on '{sketchLabel}' came back DRIVEN (reference): a relation already fixes that size. The geometry is unchanged.",
                    "Remove the relation that fixes the size, or set the existing dimension by name."));

            // spec.Value is already in metres or radians, as the normalizer converted it. Any
            // non-zero return aborts the edit.
            int setResult = dim.SetSystemValue3(spec.Value, SwThisConfig, "");
            if (setResult != 0)
                return Leave(doc, OperationResult.Error($"SetSystemValue3 returned error {setResult} on the new dimension in '{sketchLabel}'.", 0));

            // Renaming is optional and best effort. The name read below reports whichever name
            // actually stuck.
            if (!string.IsNullOrWhiteSpace(spec.DimensionName))
            {
                try { dim.Name = spec.DimensionName; }
                catch { /* the default name stays; it is reported below */ }
            }

            var name = dim.GetNameForSelection() ?? "(new dimension)";
            // The measured value is read back and converted for display. It stays null when
            // unreadable, and the message then falls back to the requested value.
            double? measured = DimensionValueReader.TryReadSystemValue(dim, out var system) ? Reported(system, wantsAngle) : null;
            // Only the success path closes sketch edit this way, keeping the dimension. Every
            // failure path aborts instead.
            doc.InsertSketch2(true);

            var unit = wantsAngle ? "deg" : "mm";
            var requested = Reported(spec.Value, wantsAngle);
            // FeatureCountDelta is 0 because a dimension adds no feature to the tree. The receipt
            // carries one measurement with the measured and requested values in the reported unit.
            return new OperationResult
            {
                Success = true,
                FeatureName = name,
                FeatureCountDelta = 0,
                UserFacingMessage =
                    $"Added {spec.DimensionType.ToString().ToLowerInvariant()} driving dimension '{name}' to '{sketchLabel}' " +
                    $"at {(measured ?? requested):0.###} {unit}.",
                MutationReceipt = BatchReadbackEvidence.Receipt(Tool, true, "dimension",
                    [new BatchItemMeasurement(name, null, measured, requested, true)], unit),
            }
            .WithDetail("dimensionName", name)
            .WithDetail("dimensionType", spec.DimensionType.ToString().ToLowerInvariant())
            .WithDetail("requested", requested)
            .WithDetail("measured", measured);
        }
        catch (Exception ex)
        {
            // An exception at any step also goes through Leave, so sketch edit is not left open.
            return Leave(doc, OperationResult.Error($"{Tool} failed: {ex.Message}", 0));
        }
    }

    /// <summary>
    /// The selection clear is guarded on its own so that a failing clear cannot skip the abort. The
    /// result passed in is returned unchanged.
    /// </summary>
    private static IOperationResult Leave(IModelDoc2 doc, IOperationResult result)
    {
        try { doc.ClearSelection2(true); } catch { }
        SketchEditHelper.AbortSketchEdit(doc);
        return result;
    }

    /// <summary>
    /// Radians become degrees and metres become millimetres. For example, 0.5236 rad × 180 / π ≈
    /// 30.0 deg.
    /// </summary>
    private static double Reported(double system, bool angle) =>
        angle ? system * 180.0 / Math.PI : UnitConvert.MetersToMm(system);

    /// <summary>
    /// Used only to name the offending segment kinds in the precondition message.
    /// </summary>
    private static string KindLabel(swSketchSegments_e kind) => kind switch
    {
        swSketchSegments_e.swSketchLINE => "a line",
        swSketchSegments_e.swSketchARC => "an arc",
        _ => "another kind of segment",
    };

    /// <summary>Where the label goes: beside an arc's rim, or off a line's midpoint.</summary>
    private static (double X, double Y) LabelAt(ISketchSegment segment, SketchDimensionType type)
    {
        // For an arc, the label sits past the right of the rim and lifted by the offset. A centre
        // at (0, 0) with radius 0.01 puts it at (0.01 + offset, offset).
        if (segment is ISketchArc arc && arc.GetCenterPoint2() is ISketchPoint centre)
            return (centre.X + arc.GetRadius() + SketchDimensionLabel.OffsetMeters, centre.Y + SketchDimensionLabel.OffsetMeters);
        // For a line, the label starts at the midpoint: start (0, 0) and end (0.04, 0) give (0.02,
        // 0). The layout is horizontal for every kind except Vertical.
        if (segment is ISketchLine line && line.GetStartPoint2() is ISketchPoint sp && line.GetEndPoint2() is ISketchPoint ep)
            return SketchDimensionLabel.Place((sp.X + ep.X) / 2.0, (sp.Y + ep.Y) / 2.0, horizontal: type != SketchDimensionType.Vertical);
        // Any other segment, or an arc or line whose points cannot be read, puts the label at the
        // sketch origin.
        return (0, 0);
    }
}
