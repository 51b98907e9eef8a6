using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.DimensionEdit;

/// <summary>
/// Sets the value of a named driving dimension (LINEAR or ANGULAR) in a part
/// or assembly, optionally inside a component's part and inside a named
/// configuration.
///
/// WHICH ONE: <see cref="DimensionEditSpec.DimensionName"/> identifies it.
/// Ordered, case-insensitive resolution via <see cref="ResolveDimension"/>:
/// (1) a name containing '@' resolved directly through doc.Parameter();
/// (2) a unique exact match among the collected driving dimensions;
/// (3) a unique match on the name portion before '@';
/// (4) several name-portion matches → <see cref="OperationResult.PreconditionFailed"/>
///     asking for the fully-qualified name (never silently picks one);
/// (5) not found → <see cref="OperationResult.PreconditionFailed"/>
///     listing up to eight available names.
/// Collection spans every top-level feature AND every one-level sub-feature,
/// de-duplicated by dimension name so the same dimension isn't collected twice.
///
/// LINEAR CONVENTION: <c>SetSystemValue3</c> treats the supplied value as
/// metres. A radial dimension stores the circle's RADIUS, so a requested
/// diameter is halved (and a requested radius is doubled for a diameter
/// dimension); <see cref="SystemValueFor"/> picks the stored value. When the
/// dimension cannot be typed, the value is written through unchanged and the
/// executor SAYS SO in its warnings.
///
/// ANGULAR CONVENTION: an angular dimension is stored in RADIANS and
/// <c>SetSystemValue3</c> interprets the supplied value in radians — never
/// metres. <see cref="SetAngularDimension"/> converts the caller's degrees,
/// and refuses a linear value for an angular dimension with a precondition
/// failure that names the dimension and a degrees example.
///
/// When the old value could be read, a restore point writes it back on
/// rollback and verifies it by reading the dimension again.
/// </summary>
public sealed class DimensionEditExecutor : FeatureOperatorBase<DimensionEditSpec>
{
    private const int SwThisConfig = (int)swInConfigurationOpts_e.swThisConfiguration;
    // Physical sanity ceiling for the value a relative change resolves to.
    private const double MaxDimensionMeters = 10.0;
    // Parameter type reported for an angular dimension, whose system value
    // is in RADIANS rather than metres.
    private const int AngularDimensionParamType = (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular;
    // Post-set read-back tolerances used by the restore point. Linear values
    // are metres; angular values are radians.
    private const double RestoreToleranceMeters = 0.000001;
    private const double RestoreToleranceRadians = 0.000001;

    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    /// <summary>
    /// Only the document type is checked here. Dimension, configuration and value checks happen in
    /// ExecuteCore, because they need the resolved model.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, DimensionEditSpec spec)
    {
        // Only parts and assemblies carry feature dimensions; anything else
        // is refused here. A null doc is left to the base class.
        if (doc is not null &&
            !DocumentContext.IsPart(doc) &&
            !DocumentContext.IsAssembly(doc))
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPartOrAssembly("set_dimension"),
                "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
        }

        return PreconditionResult.Ok();
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, DimensionEditSpec spec)
    {
        var model = doc;
        string? componentName = null;
        string? componentRefCfg = null;
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            // A component is honoured only in an assembly; in a part, a ComponentPath is ignored
            // and the document itself is edited. From here on, model is the component's part
            // document, not the assembly.
            var target = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath!);
            if (target.Error != null) return target.Error;
            model = target.Document!;
            componentName = target.Component!.Name2;
            // The referenced configuration is optional. If reading it throws, the value stays
            // null, and the configuration target falls back to the active configuration.
            try { componentRefCfg = target.Component.ReferencedConfiguration; } catch { }
        }

        int whichConfig = SwThisConfig;
        // An empty name together with swThisConfiguration targets the active configuration. Both
        // are replaced together when a specific configuration is chosen.
        object? configNamesArg = "";
        string? explicitConfigUsed = null;
        var (target2, explicitCfg) = DetermineConfigurationTarget(spec.Configuration, componentRefCfg);
        if (target2 == ConfigurationTarget.Explicit)
        {
            // The name check runs against the component's part when a component was given, because
            // model was already reassigned.
            var (resolved, cfgError) = ResolveExplicitConfiguration(
                TryGetConfigurationNames(model), explicitCfg!);
            if (cfgError is not null) return cfgError;
            whichConfig = (int)swInConfigurationOpts_e.swSpecifyConfiguration;
            configNamesArg = new[] { resolved! };
            explicitConfigUsed = resolved;
        }
        else if (target2 == ConfigurationTarget.ComponentReferenced)
        {
            // The component's referenced configuration is passed without checking it against the
            // part's list, unlike an explicit configuration. explicitConfigUsed stays null, so no
            // configuration warning or detail is produced.
            whichConfig = (int)swInConfigurationOpts_e.swSpecifyConfiguration;
            configNamesArg = new[] { explicitCfg! };
        }

        var (dim, displayDim, resolvedName, resolveError) = ResolveDimension(model,
            spec.DimensionName, spec.FeatureScope);
        if (resolveError is not null) return resolveError;
        // This check also covers a dimension found directly by its '@' name, which never passes
        // through the collection filter.
        if (dim!.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven)
        {
            // A driven (reference) dimension's value is calculated by
            // SOLIDWORKS FROM other geometry rather than driving it, so
            // changing it would have no effect. Refuse up front.
            return OperationResult.PreconditionFailed(
                $"Dimension '{resolvedName}' is a driven (reference) dimension and " +
                "cannot be changed. Only driving dimensions have a direct effect on " +
                "model geometry.",
                "Delete the dimension's reference role in the sketch, or target a " +
                "different dimension that drives the geometry.");
        }

        // Angular dimensions are stored internally in RADIANS and
        // SetSystemValue3 interprets the supplied value in radians — never
        // metres. A degree value or an angular-only relative change is
        // routed to the angular path as well, which converts degrees and
        // refuses a linear value for an angular dimension.
        var paramType = DimensionKindReader.TryReadParameterType(dim);
        // Any one of three conditions routes to the angular path, even for a dimension that reads
        // as linear. The conditions are a reported angular parameter type, a degree value, or an
        // angular-only relative change. The angular path then refuses what does not fit.
        if (paramType == AngularDimensionParamType ||
            spec.ValueDegrees.HasValue ||
            (spec.IsRelative && spec.HasAngularRelative && !spec.HasLinearRelative))
        {
            return SetAngularDimension(
                dim, resolvedName, spec,
                whichConfig, configNamesArg, componentName, componentRefCfg,
                explicitConfigUsed);
        }

        var displayType = DimensionKindReader.DisplayTypeOf(displayDim);
        bool storesRadius = StoresRadius(displayType);

        if (spec.IsRelative)
        {
            if (!spec.HasLinearRelative)
            {
                return OperationResult.PreconditionFailed(
                    $"Dimension '{resolvedName}' is linear, but only an angular " +
                    "relative change (deltaDeg) was given. Use deltaMm or a " +
                    "percentage/scale for a linear dimension.",
                    $"e.g. set_dimension(dimensionName='{resolvedName}', " +
                    "reduceByPercent=10) or deltaMm=-5.");
            }
        }
        else if (spec.ValueMeters <= 0)
        {
            // On the linear path `ValueDegrees` is always null, so
            // valueMm == 0 OR a degree-only request both land here. Say what
            // is actually wrong instead of a blanket "must be greater than zero".
            return OperationResult.PreconditionFailed(
                $"Dimension '{resolvedName}' is a linear dimension; " +
                "provide its value in millimetres via 'valueMm' (you supplied " +
                "only an angular value).",
                $"Retry with valueMm, e.g. set_dimension(dimensionName='{resolvedName}', " +
                "valueMm=150).");
        }

        double oldMm = 0;
        double oldMeters = 0;
        bool oldRead = false;
        try
        {
            // The dimension's system value is a length in metres.
            var u = ReadFirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
            if (u is not null)
            {
                oldMeters = u.Value;
                oldMm = UnitConvert.MetersToMm(oldMeters);
                oldRead = true;
            }
        }
        catch
        {
            // Unreadable: the old value stays unknown.
        }

        // Snapshot the dimension's CURRENT value for the rollback restore
        // point. SetSystemValue3 is a value setter, not a SOLIDWORKS undo
        // operation: rollback does NOT revert it on its own. The captured
        // value is the metres-denominated value read above, and the restore
        // re-reads the dimension and fails unless SOLIDWORKS returns to that
        // value. Angular dimensions get their own closure.
        if (oldRead && double.IsFinite(oldMeters))
        {
            // The restore point is registered before the new value is written. A failed write or a
            // failed read-back check still leaves the original value restorable on rollback.
            double restoreMeters = oldMeters;
            RegisterRestorePoint(
                $"dimension '{resolvedName}' back to {oldMm:F2} mm",
                () =>
                {
                    // A nonzero SetSystemValue3 code, or a read-back outside the tolerance,
                    // reports the restore as failed rather than assuming it worked.
                    if (dim.SetSystemValue3(restoreMeters, whichConfig, configNamesArg) != 0)
                        return false;
                    var verifyRead = DimensionValueReader.FirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
                    return verifyRead is { } value &&
                           Math.Abs(value - restoreMeters) <= RestoreToleranceMeters;
                });
        }

        double newMeters;
        if (spec.IsRelative)
        {
            // Driven against the measured value read back above, NOT against
            // the caller: a +10% request must mean +10% of what is there.
            if (!oldRead || !double.IsFinite(oldMeters))
            {
                // A relative change with no readable current value is refused outright, not
                // computed against zero.
                return OperationResult.Error(
                    $"Cannot apply a relative change to '{resolvedName}': its " +
                    "current value could not be read. Retry with an absolute valueMm.");
            }

            newMeters = spec.ResolveRelativeLinearMeters(oldMeters);

            // A shrink larger than the current value, such as a 15 mm delta off a 10 mm dimension,
            // resolves to a negative value and is refused here before any write.
            if (!double.IsFinite(newMeters) || newMeters <= 0)
            {
                return OperationResult.PreconditionFailed(
                    $"The relative change resolves '{resolvedName}' to " +
                    $"{UnitConvert.MetersToMm(newMeters):F3} mm, " +
                    "which is not a valid positive dimension.",
                    "");
            }

            // The ceiling applies only to relative changes. An absolute valueMm is not capped by
            // this constant.
            if (newMeters > MaxDimensionMeters)
            {
                // Physical sanity ceiling — a delta or scale can produce a
                // value the caller never meant and that SetSystemValue3
                // below would happily apply as a real geometry change.
                return OperationResult.PreconditionFailed(
                    $"The relative change resolves '{resolvedName}' to {newMeters:F3} m " +
                    $"({UnitConvert.MetersToMm(newMeters):F0} mm) — implausibly large " +
                    $"(limit {MaxDimensionMeters:F0} m). " +
                    "Check the scale/delta, or set an absolute valueMm.",
                    "");
            }
        }
        else
        {
            // Convert the caller's value into SetSystemValue3's
            // metres-denominated unit for the dimension's own measurement
            // type — a radial dimension stores the RADIUS, so a requested
            // diameter is halved (see class doc).
            newMeters = SystemValueFor(spec.TargetKind, displayType, spec.ValueMeters);
        }
        int ret = dim.SetSystemValue3(newMeters, whichConfig, configNamesArg);
        if (ret != 0)
        {
            return OperationResult.Error(
                $"SetSystemValue3 returned error code {ret} for dimension '{resolvedName}'. " +
                "This may indicate the value is out of range or conflicts with another constraint.",
                0L);
        }

        // newMm is derived from the value actually written. On a radial dimension it is the
        // radius, so it is compared with the read-back like for like.
        var newMm = UnitConvert.MetersToMm(newMeters);
        double actualMm = newMm;
        bool confirmedActual = false;
        try
        {
            // Read the value back as SOLIDWORKS returns it (metres).
            var confirm = ReadFirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
            if (confirm is not null)
            {
                actualMm = UnitConvert.MetersToMm(confirm.Value);
                confirmedActual = true;
            }
        }
        catch
        {
            // Defensive — confirmation is informational; the set already succeeded.
        }

        // A driven dimension accepts SetSystemValue3 yet is recalculated from
        // its driving relation/equation/constraint, so the change never lands.
        // Refuse explicitly when the read-back shows the dimension did not
        // take it. Reachable only when the re-read actually succeeded
        // (`confirmedActual`) — a failed confirmation is reported separately
        // below.
        const double takenTolerance = RestoreToleranceMeters;
        // Both values are in millimetres, yet the tolerance constant is 0.000001 named for metres.
        // As written, the read-back must agree to about a millionth of a millimetre, or the call
        // is reported as not taken.
        if (confirmedActual && Math.Abs(actualMm - newMm) > takenTolerance)
        {
            return OperationResult.Error(
                $"Dimension '{resolvedName}' did not take the requested value: asked " +
                $"for {newMm:F3} mm but the model holds {actualMm:F3} mm. It is " +
                "likely driven by a relation, equation, or constraint — change " +
                "the driver instead of the dimension.",
                0L);
        }

        string message = oldRead
            ? $"Set '{resolvedName}' from {FormatLinear(oldMm, storesRadius)} to {FormatLinear(actualMm, storesRadius)}."
            : $"Set '{resolvedName}' to {FormatLinear(actualMm, storesRadius)}.";
        if (explicitConfigUsed is not null)
            message += $" (configuration '{explicitConfigUsed}')";
        var warnings = new List<string>();
        // The comparison ignores case, so a case-only difference is not reported. A request that
        // resolved through its name portion, such as "D1" to "D1@Sketch1", is reported.
        if (!string.Equals(resolvedName, spec.DimensionName, StringComparison.OrdinalIgnoreCase))
            warnings.Add(
                $"Fuzzy-matched '{spec.DimensionName}' → '{resolvedName}'. " +
                "Use the exact name to avoid ambiguity on future calls.");
        if (!confirmedActual)
        {
            // The value write may still be correct — only our ability to
            // confirm it is gone. Say so explicitly.
            warnings.Add(
                $"Could not read '{resolvedName}' back to confirm it took " +
                $"{FormatLinear(newMm, storesRadius)} — treat this dimension as unverified.");
        }
        // The warning fires only when a radius or diameter was asked for and the display type is
        // unknown. In that case SystemValueFor passed the value through unchanged.
        if (spec.TargetKind is DimensionTargetKind.Radius or DimensionTargetKind.Diameter
            && displayType is null)
        {
            warnings.Add(
                $"'{resolvedName}' could not be typed as radial or diameter, so " +
                $"'{(spec.TargetKind == DimensionTargetKind.Diameter ? "diameterMm" : "radiusMm")}' was " +
                "written as the dimension's own value with no conversion. If this " +
                "dimension drives a circle the result is half or twice the requested " +
                "size — verify it, or use set_hole_diameter.");
        }
        if (explicitConfigUsed is not null)
        {
            warnings.Add(
                $"Value written into configuration '{explicitConfigUsed}', NOT the active " +
                $"configuration. The active configuration is unchanged; call " +
                $"manage_configuration(action=\"activate\", name=\"{explicitConfigUsed}\") to view this value.");
            // This extra warning needs all three: a component, a known referenced configuration,
            // and an explicit configuration that differs from it ignoring case.
            if (componentName is not null &&
                !string.IsNullOrWhiteSpace(componentRefCfg) &&
                !string.Equals(explicitConfigUsed, componentRefCfg, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(
                    $"Component '{componentName}' references configuration '{componentRefCfg}', but the " +
                    $"explicit 'configuration' parameter ('{explicitConfigUsed}') was used instead — explicit " +
                    "configuration always takes precedence over the component's referenced configuration.");
            }
        }
        if (componentName is not null)
        {
            // The described configuration follows the same precedence as
            // DetermineConfigurationTarget, so the message names the configuration that was
            // actually written.
            var cfgDescription = explicitConfigUsed is not null
                ? $"configuration '{explicitConfigUsed}'"
                : (!string.IsNullOrWhiteSpace(componentRefCfg)
                    ? $"configuration '{componentRefCfg}'"
                    : "the part's active configuration");
            warnings.Add(
                $"'{resolvedName}' belongs to the shared part behind {componentName}. This change applies " +
                $"to that part in {cfgDescription} and therefore affects EVERY assembly and instance that " +
                "reuses the part in that configuration, not just this one.");
        }
        return new OperationResult
        {
            Success = true,
            FeatureName = resolvedName,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage = message,
            // Uniform MutationReceipt so the dispatcher emits one stable envelope.
            MutationReceipt = DimensionEditReceipt.Linear(confirmedActual, resolvedName, oldMm, actualMm, newMm, storesRadius),
            Details = explicitConfigUsed is null
                ? null
                : new() { ["configuration"] = explicitConfigUsed }
        };
    }

    /// <summary>
    /// Handles angular dimensions entirely in radians at the API boundary. All validation, messages
    /// and receipts are in degrees.
    /// </summary>
    private IOperationResult SetAngularDimension(
        IDimension dim,
        string resolvedName,
        DimensionEditSpec spec,
        int whichConfig,
        object? configNamesArg,
        string? resolvedComponent,
        string? referencedConfig,
        string? explicitConfigUsed = null)
    {
        double oldDeg = 0;
        double oldRad = 0;
        bool oldRead = false;
        try
        {
            var u = ReadFirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
            if (u is not null)
            {
                oldRad = u.Value;
                oldDeg = UnitConvert.RadiansToDegrees(oldRad);
                oldRead = true;
            }
        }
        catch { /* informational only — the set below is what matters */ }

        // Resolve the TARGET ANGLE once, in degrees, before anything is
        // written. A relative change must be driven against this
        // dimension's OWN current measured angle, not against the
        // caller's number — and it must be refused, not guessed, when
        // that current angle could not be read at all.
        double newDeg;
        if (spec.IsRelative)
        {
            if (!spec.HasAngularRelative)
            {
                return OperationResult.PreconditionFailed(
                    $"Angular dimension '{resolvedName}' was given only a linear " +
                    "relative change (deltaMm). Use deltaDeg or a percentage/scale " +
                    "for an angle.",
                    $"e.g. set_dimension(dimensionName='{resolvedName}', " +
                    "increaseByPercent=10) or deltaDeg=5.");
            }
            // This comes after the HasAngularRelative check, so a wrong kind of delta is reported
            // as a precondition failure before an unreadable angle is reported as an error.
            if (!oldRead || !double.IsFinite(oldDeg))
            {
                return OperationResult.Error(
                    $"Cannot apply a relative change to angular dimension '{resolvedName}': " +
                    "its current angle could not be read. Retry with an absolute valueDeg.");
            }
            newDeg = spec.ResolveRelativeAngularDegrees(oldDeg);
        }
        else if (spec.ValueDegrees is { } deg)
        {
            newDeg = deg;
        }
        else
        {
            // This is reached when the spec carries no degree value and is not relative. It
            // rejects the spec's linear value outright rather than treating its number as degrees.
            return OperationResult.PreconditionFailed(
                $"Dimension '{resolvedName}' is ANGULAR and was given only a linear value " +
                $"({UnitConvert.MetersToMm(spec.ValueMeters):F2} mm). Reading that magnitude as a " +
                "degree count would silently write an angle nobody asked for, and the read-back " +
                "would agree with it.",
                $"Pass the angle in degrees, e.g. set_dimension(dimensionName='{resolvedName}', " +
                "valueDeg=30). If you meant a linear dimension, list_features or " +
                "get_feature_dimensions will name the linear one on this feature.");
        }

        // This check applies to absolute and relative angles alike. For example, a +10% change on
        // 350° resolves to 385° and is refused here, before anything is written.
        if (!double.IsFinite(newDeg) || newDeg <= 0 || newDeg > 360)
        {
            return OperationResult.PreconditionFailed(
                $"Angular dimension '{resolvedName}' needs an angle in (0, 360] degrees. " +
                $"Received: {newDeg:F2}°.",
                $"Pass the angle in degrees, e.g. set_dimension(dimensionName='{resolvedName}', " +
                "valueDeg=30).");
        }

        // DEGREES → RADIANS for the actual write: SOLIDWORKS stores an
        // angular dimension in radians.
        double newRad = UnitConvert.DegreesToRadians(newDeg);

        // Rollback restore point, angular-aware: SetSystemValue3 is not a
        // SOLIDWORKS undo operation, so rollback does not revert it unless
        // this closure does so explicitly. The captured value is in RADIANS,
        // the unit SetSystemValue3 actually wrote.
        if (oldRead && double.IsFinite(oldRad))
        {
            // The old value is copied into a local so the closure captures the value read now. The
            // closure reuses the same config arguments as the forward write.
            double restoreRad = oldRad;
            RegisterRestorePoint(
                $"angular dimension '{resolvedName}' back to {oldDeg:F2}°",
                () =>
                {
                    if (dim.SetSystemValue3(restoreRad, whichConfig, configNamesArg) != 0)
                        return false;
                    var verifyRead = DimensionValueReader.FirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
                    return verifyRead is { } value &&
                           Math.Abs(value - restoreRad) <= RestoreToleranceRadians;
                });
        }

        int ret = dim.SetSystemValue3(newRad, whichConfig, configNamesArg);
        if (ret != 0)
        {
            return OperationResult.Error(
                $"SetSystemValue3 returned error code {ret} for angular dimension '{resolvedName}'. " +
                "The angle may be out of range or conflict with another constraint.",
                0L);
        }

        // Read back as SOLIDWORKS returned it — an angular dimension is
        // returned in RADIANS.
        double actualDeg = newDeg;
        bool confirmedActual = false;
        try
        {
            var confirm = ReadFirstDouble(dim.GetSystemValue3(whichConfig, configNamesArg));
            if (confirm is not null)
            {
                actualDeg = UnitConvert.RadiansToDegrees(confirm.Value);
                confirmedActual = true;
            }
        }
        catch { /* informational only */ }

        // A driven dimension accepts SetSystemValue3 yet is recalculated from
        // its driving relation/equation/constraint, so the change never lands.
        // Refuse explicitly when the read-back shows the dimension did not
        // take it. Reachable only when the re-read actually succeeded.
        const double angularTakenTolerance = 0.01;
        // This tolerance is 0.01 degrees, compared after converting both sides to degrees. It is
        // far looser than the restore check, which compares radians within 0.000001.
        if (confirmedActual && Math.Abs(actualDeg - newDeg) > angularTakenTolerance)
        {
            return OperationResult.Error(
                $"Angular dimension '{resolvedName}' did not take the requested value: " +
                $"asked for {newDeg:F2}° but the model holds {actualDeg:F2}°. It is likely " +
                "driven by a relation, equation, or constraint — change the driver instead " +
                "of the dimension.",
                0L);
        }

        string message = oldRead
            ? $"Set '{resolvedName}' from {oldDeg:F2}° to {actualDeg:F2}°."
            : $"Set '{resolvedName}' to {actualDeg:F2}°.";
        if (explicitConfigUsed is not null)
            message += $" (configuration '{explicitConfigUsed}')";
        var warnings = new List<string>();
        if (!string.Equals(resolvedName, spec.DimensionName, StringComparison.OrdinalIgnoreCase))
            warnings.Add(
                $"Fuzzy-matched '{spec.DimensionName}' → '{resolvedName}'. " +
                "Use the exact name to avoid ambiguity on future calls.");
        if (!confirmedActual)
        {
            // The angle write may still be correct — only our ability to
            // confirm it is gone. Say so explicitly.
            warnings.Add(
                $"Could not read '{resolvedName}' back to confirm it took {newDeg:F2}° — " +
                "treat this dimension as unverified.");
        }
        if (explicitConfigUsed is not null)
        {
            warnings.Add(
                $"Value written into configuration '{explicitConfigUsed}', NOT the active " +
                $"configuration. The active configuration is unchanged; call " +
                $"manage_configuration(action=\"activate\", name=\"{explicitConfigUsed}\") to view this value.");
            if (resolvedComponent is not null &&
                !string.IsNullOrWhiteSpace(referencedConfig) &&
                !string.Equals(explicitConfigUsed, referencedConfig, StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add(
                    $"Component '{resolvedComponent}' references configuration '{referencedConfig}', but the " +
                    $"explicit 'configuration' parameter ('{explicitConfigUsed}') was used instead — explicit " +
                    "configuration always takes precedence over the component's referenced configuration.");
            }
        }
        if (resolvedComponent is not null)
        {
            var cfgDescription = explicitConfigUsed is not null
                ? $"configuration '{explicitConfigUsed}'"
                : (!string.IsNullOrWhiteSpace(referencedConfig)
                    ? $"configuration '{referencedConfig}'"
                    : "the part's active configuration");
            warnings.Add(
                $"'{resolvedName}' belongs to the shared part behind {resolvedComponent}. This change applies " +
                $"to that part in {cfgDescription} and therefore affects EVERY assembly and instance that " +
                "reuses the part in that configuration, not just this one.");
        }
        return new OperationResult
        {
            Success = true,
            FeatureName = resolvedName,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage = message,
            // Uniform MutationReceipt so the dispatcher emits one stable envelope.
            MutationReceipt = DimensionEditReceipt.Angular(confirmedActual, resolvedName, oldRead, oldDeg, actualDeg, newDeg),
            Details = explicitConfigUsed is null
                ? null
                : new() { ["configuration"] = explicitConfigUsed }
        };
    }

    private static double? ReadFirstDouble(object getResult) =>
        DimensionValueReader.FirstDouble(getResult);

    // Display type 5 is a radial dimension, whose system value is the
    // circle's RADIUS; 6 is a diameter dimension, whose system value is the
    // diameter.
    internal static bool StoresRadius(int? displayType) =>
        displayType == 5;

    internal static bool StoresDiameter(int? displayType) => displayType == 6;

    // PURE target-kind → SetSystemValue3-value conversion, dimension-TYPE
    // aware. The caller speaks the kind it means; the value handed to
    // SetSystemValue3 is whatever SOLIDWORKS stores.
    internal static double SystemValueFor(
        DimensionTargetKind kind, int? displayType, double askedMeters)
    {
        switch (kind)
        {
            case DimensionTargetKind.Radius:
                // A radius request on a diameter dimension is doubled. Any display type other than
                // 6 writes the value as given.
                return StoresDiameter(displayType) ? askedMeters * 2 : askedMeters;
            case DimensionTargetKind.Diameter:
                // A diameter request on a radial dimension is halved. A null or other display type
                // writes the value as given, which the warning above reports.
                return StoresRadius(displayType) ? askedMeters / 2 : askedMeters;
            default:
                return askedMeters;
        }
    }

    // Human unit label for the RESULT message and warnings: a radial
    // dimension reads back as its diameter. `systemMm` is the stored value
    // in millimetres.
    internal static string FormatLinear(double systemMm, bool storesRadius) =>
        storesRadius ? $"Ø{systemMm * 2:F2} mm" : $"{systemMm:F2} mm";

    // PURE configuration-target precedence, isolated for direct test
    // coverage: an explicit caller `configuration` wins outright; otherwise
    // the component's own `ReferencedConfiguration` is used (when a
    // componentPath is given and that value is known); otherwise the
    // caller falls back to SOLIDWORKS' own active-configuration semantics
    // (`swThisConfiguration` with an empty configuration name).
    private enum ConfigurationTarget { ActiveConfig, Explicit, ComponentReferenced }

    private static (ConfigurationTarget Target, string? RequestedName) DetermineConfigurationTarget(
        string? explicitConfiguration,
        string? componentReferencedConfiguration)
    {
        // Whitespace-only names count as absent at both levels. An explicit "  " falls through to
        // the component's configuration, or to the active one.
        if (!string.IsNullOrWhiteSpace(explicitConfiguration))
            return (ConfigurationTarget.Explicit, explicitConfiguration);
        if (!string.IsNullOrWhiteSpace(componentReferencedConfiguration))
            return (ConfigurationTarget.ComponentReferenced, componentReferencedConfiguration);
        return (ConfigurationTarget.ActiveConfig, null);
    }

    // Thin tuple-string adapter over <see cref="DetermineConfigurationTarget"/>
    // so pure xUnit coverage can exercise the precedence rules without a
    // SOLIDWORKS process or a private nested enum.
    public static (string Target, string? RequestedName) DetermineConfigurationTargetPublic(
        string? explicitConfiguration, string? componentReferencedConfiguration)
    {
        var (target, requested) = DetermineConfigurationTarget(
            explicitConfiguration, componentReferencedConfiguration);
        string targetName = target switch
        {
            ConfigurationTarget.Explicit => "explicit",
            ConfigurationTarget.ComponentReferenced => "componentReferenced",
            _ => "activeConfig",
        };
        return (targetName, requested);
    }

    // PURE configuration-name resolution against an explicit caller value:
    // match the requested name against the document's configuration names,
    // case-insensitively. Returns the matched name on a hit; a clear
    // precondition failure on a miss, listing what exists so the caller can
    // correct the spelling — never a silent fall-through to the active
    // configuration.
    private static (string? Resolved, IOperationResult? Error) ResolveExplicitConfiguration(
        IReadOnlyList<string> existingConfigurations, string requestedConfiguration)
    {
        // The first case-insensitive match wins, and the document's own spelling is returned, not
        // the caller's.
        string? match = existingConfigurations.FirstOrDefault(n =>
            string.Equals(n, requestedConfiguration, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            // An empty configuration list still produces the failure, just without the list of
            // available names.
            string available = existingConfigurations.Count > 0
                ? " Available configurations: " + string.Join(", ", existingConfigurations) + "."
                : "";
            return (null, OperationResult.PreconditionFailed(
                $"set_dimension received configuration '{requestedConfiguration}', which was not found.{available}",
                $"Call list_configurations() to confirm the exact name, or " +
                $"manage_configuration(action=\"add\", name=\"{requestedConfiguration}\") to create it, then retry."));
        }
        return (match, null);
    }

    public static (string? Resolved, IOperationResult? Error) ResolveExplicitConfigurationPublic(
        IReadOnlyList<string> existingConfigurations, string requestedConfiguration) =>
        ResolveExplicitConfiguration(existingConfigurations, requestedConfiguration);

    private static IReadOnlyList<string> TryGetConfigurationNames(IModelDoc2 doc) =>
        ConfigurationNameReader.Read(doc);

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    // CONTRACT: lookup is case-insensitive and ordered —
    // (1) a name containing '@' resolved directly via doc.Parameter() when
    //     the parameter resolves;
    // (2) exact match against the full dimension name (unique);
    // (3) name-portion match (text before '@') against the same dimension
    //     set (unique);
    // (4) a name portion that matches MORE than one dimension is a
    //     PRECONDITION FAILURE, never a silent first-match: the caller must
    //     disambiguate with the fully-qualified name;
    // (5) otherwise not found, listing up to eight available names.
    private static (IDimension? Dim, IDisplayDimension? DisplayDim, string ResolvedName, IOperationResult? Error) ResolveDimension(IModelDoc2 doc, string requestedName, string? featureScope)
    {
        // First chance — fully-qualified "name@feature" resolved directly via
        // the document parameter table when the caller supplies one. This
        // path does not apply the featureScope filter.
        if (requestedName.Contains('@'))
        {
            // This direct hit skips both the featureScope filter and the driven-state filter in
            // CollectFromFeature. The driven check in ExecuteCore is what still refuses a
            // reference dimension reached this way.
            var direct = doc.Parameter(requestedName) as IDimension;
            if (direct is not null)
                return (direct, OwnerDisplayDimension.Of(direct), requestedName, null);
        }

        var all = CollectAllDimensions(doc, featureScope);
        if (all.Count == 0)
        {
            return (null, null, requestedName,
                OperationResult.PreconditionFailed(
                    $"No driving dimensions exist{(featureScope is not null ? $" for feature '{featureScope}'" : " in this document")}, " +
                    "so set_dimension has nothing to change. To resize a sketch, ADD a " +
                    "driving dimension with sketch_set_dimension(sketchName=..., valueMm=..., " +
                    "orientation='horizontal' for length/width | 'vertical' for height/depth), " +
                    "or resize geometry with sketch_scale_entities / scale_part.",
                    "Call sketch_set_dimension to add and drive a dimension; do not retry " +
                    "set_dimension with a guessed name."));
        }

        // Exact matching runs before name-portion matching. A fully-qualified name that
        // doc.Parameter() could not resolve can still win here, because d.Name carries the '@'
        // suffix.
        var exact = all
            .Where(d => string.Equals(d.Name, requestedName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Two or more exact matches fall through to the portion step rather than failing. A
        // request with an '@' then matches no portion and ends as "not found".
        if (exact.Count == 1)
            return (exact[0].Dim, exact[0].DisplayDim, exact[0].Name, null);

        var byPortion = all
            .Where(d =>
            {
                int at = d.Name.IndexOf('@');
                // With no '@' the whole name is the portion. For "D1@Sketch1" the portion is "D1",
                // so a request for "D1" matches it.
                string portion = at >= 0 ? d.Name[..at] : d.Name;
                return string.Equals(portion, requestedName, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
        if (byPortion.Count == 1)
            return (byPortion[0].Dim, byPortion[0].DisplayDim, byPortion[0].Name, null);

        if (byPortion.Count > 1)
        {
            var candidates = string.Join(", ", byPortion.Select(d => $"'{d.Name}'"));
            return (null, null, requestedName,
                OperationResult.PreconditionFailed(
                    $"Ambiguous dimension name '{requestedName}' — found {byPortion.Count} matches: " +
                    $"{candidates}. Use the fully-qualified name (e.g. 'D1@Sketch1') to identify the exact dimension.",
                    "Call get_sketch_introspection(sketchName=...) to see dimension names with their feature context."));
        }

        // Only the first eight collected names are listed, in feature-tree order. An empty list
        // cannot happen here, because an empty collection already returned earlier.
        string availableNames = string.Join(", ",
            all.Take(8).Select(d => $"'{d.Name}'"));
        string assemblyHint = DocumentContext.IsAssembly(doc)
            ? " This searched ASSEMBLY-LEVEL dimensions only (mates, assembly features); " +
              "for a dimension inside a component part, retry with componentPath='<instance name>' " +
              "(see list_components)."
            : "";
        return (null, null, requestedName,
            OperationResult.PreconditionFailed(
                $"Dimension '{requestedName}' not found. Available dimensions (up to 8): {availableNames}.{assemblyHint}",
                "Call get_feature_dimensions(name=...) or get_sketch_introspection(sketchName=...) to list dimension names, then retry with the exact name."));
    }

    private static List<(IDimension Dim, IDisplayDimension? DisplayDim, string Name)> CollectAllDimensions(
        IModelDoc2 doc,
        string? featureScope)
    {
        var result = new List<(IDimension Dim, IDisplayDimension? DisplayDim, string Name)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If the tree walk throws, whatever was collected so far is returned. A partial walk
            // can therefore surface as "not found" or as a wrongly unique match.
            var feat = doc.FirstFeature() as IFeature;
            while (feat is not null)
            {
                if (featureScope is null || string.Equals(feat.Name, featureScope, StringComparison.OrdinalIgnoreCase))
                    CollectFromFeature(feat, result, seen);

                // Also walk one level of sub-features — dimensions on a
                // sub-feature (e.g. a sketch under a feature) are not
                // reachable from the parent feature alone.
                try
                {
                    // A failure while walking sub-features is confined to that feature. The outer
                    // walk continues with the next top-level feature.
                    var sub = feat.GetFirstSubFeature() as IFeature;
                    while (sub is not null)
                    {
                        // A sub-feature is collected when either it or its parent feature matches
                        // the scope. Scoping to a parent such as an extrude therefore also finds
                        // the dimensions of the sketch under it, one level deep only.
                        if (featureScope is null ||
                            string.Equals(sub.Name, featureScope, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(feat.Name, featureScope, StringComparison.OrdinalIgnoreCase))
                            CollectFromFeature(sub, result, seen);
                        sub = sub.GetNextSubFeature() as IFeature;
                    }
                }
                catch { /* backend quirk for some feature types */ }

                feat = feat.GetNextFeature() as IFeature;
            }
        }
        catch
        {
            // Defensive: return whatever we've collected so far rather than
            // failing the whole set_dimension call on a feature tree walk hiccup.
        }
        return result;
    }

    private static void CollectFromFeature(
        IFeature feat,
        List<(IDimension Dim, IDisplayDimension? DisplayDim, string Name)> result,
        HashSet<string> seen)
    {
        // OwnerDisplayDimension.Read() yields the feature's dimensions; drop
        // those whose IDimension.DrivenState is swDimensionDriven
        // (calculated FROM geometry by SOLIDWORKS — they cannot be set).
        foreach (var (displayDim, dim, name) in OwnerDisplayDimension.Read(feat))
        {
            // Membership is recorded before the driven-state filter, so a name first met as a
            // driven dimension is never collected later from another feature either. The HashSet
            // ignores case, matching the case-insensitive lookup in ResolveDimension.
            if (!seen.Add(name)) continue; // same physical dim reachable from multiple iterators
            try
            {
                // A dimension that throws on DrivenState is left out, but its name is already
                // marked as seen.
                if (dim.DrivenState != (int)swDimensionDrivenState_e.swDimensionDriven)
                    result.Add((dim, displayDim, name));
            }
            catch { /* skip dimensions that throw on DrivenState access */ }
        }
    }
}
