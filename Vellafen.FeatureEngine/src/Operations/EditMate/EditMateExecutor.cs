using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.EditMate;

/// <summary>
/// Edits an existing mate's value via IFeature.GetDefinition + ModifyDefinition.
///
/// The executor reads the prior state of every member it writes before mutating the feature.
/// If SolidWorks flags the mate after the write, the edit is reported as a conflict and a
/// restore point that writes that prior state back is registered.
/// </summary>
public sealed class EditMateExecutor : FeatureOperatorBase<EditMateSpec>
{
    /// <summary>
    /// Runs before ValidateSpec and ExecuteCore; a document that is not an assembly is rejected
    /// before any mate lookup happens.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, EditMateSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");

        if (!FeatureEngine.Context.DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                "edit_mate requires an active Assembly document (.sldasm). The current document is not an assembly.",
                "Activate the assembly document containing the mate and retry.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// These checks repeat the normalizer's checks so that a spec built without going through the
    /// JSON parser is still refused when it is empty or unnamed.
    /// </summary>
    protected override IOperationResult? ValidateSpec(EditMateSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.MateName))
            return OperationResult.ValidationFailed(
                "edit_mate: mateName is required. Use get_mate_details or list_component_features to find mate names.");

        if (spec.DistanceMm is null && spec.AngleDeg is null && spec.Alignment is null)
            return OperationResult.ValidationFailed(
                "edit_mate: provide at least one of distanceMm, angleDeg, or alignment. Nothing to edit.");

        return null;
    }

    /// <summary>
    /// Order matters: the prior values are read, then health is read, then the change is written
    /// and committed, then health is read again. Every early return before ModifyDefinition leaves
    /// the mate untouched.
    /// </summary>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, EditMateSpec spec)
    {
        // Locate the mate feature in the FeatureTree.
        var (found, availableNames) = MateTreeWalker.FindMateInstance(doc, spec.MateName);
        if (found is not { } located)
        {
            string hint = availableNames.Count > 0
                ? $" Known mate names: {string.Join(", ", availableNames)}."
                : " No mate features were found in this assembly.";
            return OperationResult.PreconditionFailed(
                $"edit_mate: mate '{spec.MateName}' was not found.{hint}",
                "Use get_mate_details to list available mates, then retry with a name it reports EXACTLY — a mate inside a sub-assembly is reported as 'SubAsm-1/Coincident1', and mate numbering restarts in every document, so dropping the prefix names a DIFFERENT mate at the top level.");
        }

        // The feature comes from the owning document, which may be a sub-assembly, so every write
        // below goes to that document and not to the top-level one.
        var feature = located.Feature;

        // A mate nested inside a sub-assembly lives in a component document, and
        // IFeature.ModifyDefinition only lands in the document it is handed. Use the
        // owning document from here on.
        doc = located.OwnerDocument;

        // Validate the feature is actually a mate type (extra safety check).
        string typeName = "";
        // A throwing GetTypeName2 leaves the type as an empty string, which IsMateType then
        // rejects, so the error is reported and not thrown.
        try { typeName = feature.GetTypeName2() ?? ""; } catch { }
        if (!IsMateType(typeName))
            return OperationResult.Error(
                $"edit_mate: '{spec.MateName}' is not a mate feature (type: '{typeName}'). " +
                "Only features of type MateDistance, MateAngle, MateCoincident, etc. can be edited by this tool.");

        object definition;
        try
        {
            definition = feature.GetDefinition();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"edit_mate: IFeature.GetDefinition threw an exception for '{spec.MateName}': {ex.Message}");
        }

        if (definition is null)
            return OperationResult.Error(
                $"edit_mate: IFeature.GetDefinition returned null for '{spec.MateName}'. " +
                "The mate may be suppressed or in an error state.");

        // Snapshot every member this call may write BEFORE writing any of it. The prior state
        // must be read from its own type: IMateReferenceFeatureData has no Distance or Angle
        // member.
        MateDefinitionValues prior = MateDefinitionValues.Read(definition, spec);

        // If any requested member cannot be read, the call aborts before writing anything, because
        // a member with no captured prior value could not be restored.
        IReadOnlyList<string>? unreadable = prior.UnreadableFor(spec);
        if (unreadable is { Count: > 0 })
            return OperationResult.Error(
                $"edit_mate: '{spec.MateName}' (type '{typeName}') does not expose " +
                $"{string.Join(" or ", unreadable)}, so nothing was written to it.");

        // Record what SolidWorks reports about the mate NOW, before the value changes. A mate
        // that was already at fault is not put back to this state, since reverting it to the
        // error it already had is no fix.
        MateHealthReading? healthBefore = MateHealth.Read(feature);

        // TryWriteRequested only edits the in-memory definition; nothing reaches the model until
        // ModifyDefinition commits it.
        if (!prior.TryWriteRequested(definition, spec, out List<string> applied))
            return OperationResult.Error(
                $"edit_mate: '{spec.MateName}' (type '{typeName}') refused a requested write, " +
                "so nothing was committed.");

        try
        {
            // The third argument is null, so the definition is applied in the owning document and
            // not through a component reference.
            bool ok = feature.ModifyDefinition(definition, doc, null);
            if (!ok)
            {
                return OperationResult.Error(
                    $"edit_mate: ModifyDefinition returned false for '{spec.MateName}'. " +
                    "The assembly may be over-defined after this change, or the edit is invalid for the current geometry. " +
                    "Check validate_mates for constraint errors.");
            }
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"edit_mate: IFeature.ModifyDefinition threw an exception for '{spec.MateName}': {ex.Message}");
        }

        // Read what SolidWorks reports about the mate after the commit. If the write put the
        // mate into an error state, the edit is reported as a conflict; the prior values are
        // registered for restore unless the mate was already at fault before the write.
        MateHealthReading? healthAfter = MateHealth.Read(feature);

        // A commit that succeeds can still leave the solver unable to satisfy the mate, so a
        // blocking health reading turns this call into a failure.
        if (healthAfter is { IsBlocking: true } failing)
        {
            // A restore point is registered when the mate was healthy beforehand or its health
            // could not be read (null). The restore counts as a success only when the mate reads
            // healthy again afterwards.
            if (healthBefore is not { IsHealthy: false })
                RegisterRestorePoint(
                    $"'{spec.MateName}' back to {prior.Describe()}",
                    () => prior.RestoreOnto(feature, doc) && MateHealth.Read(feature) is { IsHealthy: true });

            return OperationResult.Error(
                $"edit_mate: writing {string.Join(", ", applied)} to '{spec.MateName}' conflicts " +
                $"with the other mates on its components — SolidWorks flagged it {failing.Name} " +
                $"(error code {failing.Code}) and does not solve the assembly with it.") with
            {
                ErrorType = "FEATURE_REBUILD_ERROR",
                Resolution = "Change the mate that holds the same components the other way first (delete_mate or edit_mate on it), or delete_mate this mate and add it again with the value you want."
            };
        }

        // This reads back a single dimension; when both distance and angle were requested, the
        // receipt reports the distance.
        MateReading? committed = ReadCommittedValue(feature, spec);
        string what = string.Join(", ", applied);

        // A missing health reading is only a warning, because the commit itself succeeded.
        // Example: a distanceMm of 15 that reads back as 0.015 m gives Actual 15, paired with
        // Requested 15.
        return new OperationResult
        {
            Success = true,
            FeatureName = spec.MateName,
            FeatureCountDelta = 0,
            Warnings = healthAfter is null ? [MateHealth.UnreadWarning(spec.MateName)] : [],
            UserFacingMessage =
                $"Mate **{spec.MateName}** updated: {what}. " +
                "Assembly solver will refresh component positions on next rebuild.",

            // The receipt carries the actual/requested PAIR, so downstream can compare the
            // committed value against the requested one.
            MutationReceipt = committed is { } reading
                ? BatchReadbackEvidence.Receipt(
                    toolName: "edit_mate",
                    claimedSuccess: true,
                    quantity: reading.Quantity,
                    [new BatchItemMeasurement(spec.MateName, null, reading.Actual, reading.Requested)],
                    unit: reading.Unit)
                : null
        };
    }

    /// <summary>
    /// The value the mate now carries, in the UNIT IT WAS WRITTEN IN (metres go back out
    /// as mm), paired with the value requested. <see cref="ReadCommittedValue"/> returns null —
    /// no receipt at all — when neither distanceMm nor angleDeg was requested, or when the
    /// mate's dimension cannot be read.
    /// </summary>
    private readonly record struct MateReading(string Quantity, string Unit, double Actual, double Requested);

    /// <summary>
    /// Returns null whenever the value cannot be read, so the caller falls back to sending no
    /// receipt at all rather than failing the edit.
    /// </summary>
    private static MateReading? ReadCommittedValue(IFeature feature, EditMateSpec spec)
    {
        if (spec.DistanceMm is null && spec.AngleDeg is null) return null;

        try
        {
            if (feature.GetFirstDisplayDimension() is not IDisplayDimension display) return null;
            if (display.GetDimension() is not IDimension dimension) return null;
            // The system value is in SI units (metres for a distance, radians for an angle) and is
            // converted below according to which field was requested.
            if (!DimensionValueReader.TryReadSystemValue(dimension, out double metres)) return null;

            return spec.DistanceMm is null
                ? new MateReading("angle", "deg", UnitConvert.RadiansToDegrees(metres), spec.AngleDeg!.Value)
                : new MateReading("distance", "mm", UnitConvert.MetersToMm(metres), spec.DistanceMm.Value);
        }
        catch
        {
            return null;
        }
    }

    internal static bool IsMateType(string? typeName) => MateTreeWalker.IsMateType(typeName);
}
