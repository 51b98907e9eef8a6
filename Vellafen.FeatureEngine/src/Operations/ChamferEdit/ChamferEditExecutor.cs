using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ChamferEdit;

/// <summary>
/// Executes <see cref="ChamferEditSpec"/> against a live <c>IModelDoc2</c>.
///
/// <para><b>The SolidWorks flow.</b> A chamfer's parameters live on its <c>IChamferFeatureData2</c>
/// definition rather than on the feature itself, so the edit runs through a
/// <see cref="FeatureDefinitionLease"/>: acquire the definition, change it, commit it with
/// <c>ModifyDefinition</c>, and release the lease at scope exit.</para>
///
/// <para><b>Which parameters exist depends on the chamfer's subtype.</b> SolidWorks' chamfer
/// <c>Type</c> — read as <c>IChamferFeatureData2.Type</c> — is what decides which getters/setters are
/// meaningful: a single distance, two distances, a distance + angle, or a vertex chamfer
/// (three-leg). The engine dispatches on the chamfer type itself instead of assuming one shape for
/// every chamfer.</para>
///
/// <para><b>The result is judged on the value the API actually reported.</b> When the requested
/// distance is not kept exactly as given, the model may hold a different value rather than error.
/// The executor therefore verifies the post-commit distance/angle against what was asked and
/// reports the honest outcome rather than re-echoing the request.</para>
///
/// <para><b>Distances are strictly positive and magnitude-scaled.</b> A chamfer distance is a
/// positive length, and <c>relative</c> resolves against its CURRENT distance magnitude (D1; D2 too
/// when it can be read). A change that resolves to a zero or negative distance is an unbuildable
/// chamfer, so it is refused outright.</para>
/// </summary>
public sealed class ChamferEditExecutor : FeatureOperatorBase<ChamferEditSpec>
{
    /// <summary>Angle-distance chamfer.</summary>
    private const int SwChamferAngleDistance = 1;

    /// <summary>Distance-distance chamfer (two independent distances).</summary>
    private const int SwChamferDistanceDistance = 2;

    /// <summary>Vertex chamfer (one chamfer at a corner, three legs of equal distance).</summary>
    private const int SwChamferVertex = 3;

    /// <summary>Equal-distance chamfer code.</summary>
    private const int SwChamferEqualDistance = 16;

    /// <summary>The number of per-leg distance slots a vertex chamfer exposes.</summary>
    private const int VertexChamferLegs = 3;

    /// <summary>Tolerance comparing a post-commit distance against the request (metres).</summary>
    private const double DistToleranceM = 1e-6;

    /// <summary>Tolerance comparing a post-commit angle against the request (radians).</summary>
    private const double AngleToleranceRad = 1e-4;

    /// <inheritdoc/>
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    /// <inheritdoc/>
    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ChamferEditSpec spec)
    {
        // A null document comes only from CheckPreconditionsPublic. The part/assembly and
        // component-path checks are then skipped, so a spec-only classification always passes this
        // gate.
        if (doc is not null)
        {
            var isPart = DocumentContext.IsPart(doc);
            var isAssembly = DocumentContext.IsAssembly(doc);
            if (!isPart && !isAssembly)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("edit_chamfer"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
            }

            var componentCheck = DocumentContext.RequireComponentPathInAssembly(
                doc, "edit_chamfer", spec.ComponentPath, "the chamfer edit");
            if (!componentCheck.IsMet) return componentCheck;
        }

        return PreconditionResult.Ok();
    }

    /// <inheritdoc/>
    protected override IOperationResult? ValidateSpec(ChamferEditSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
            return OperationResult.ValidationFailed(FeatureEngineErrors.MustBeNonEmpty("featureName"));
        // A relative change on its own is enough to pass this gate, even with no absolute distance
        // or angle.
        if (!spec.DistanceMeters.HasValue && !spec.Distance2Meters.HasValue && !spec.AngleRadians.HasValue
            && !spec.Relative.IsSpecified)
        {
            return OperationResult.ValidationFailed(
                "At least one of distanceMm, distance2Mm, angleDeg, or a relative size change must be provided.");
        }

        // Chamfer distances are strictly-positive lengths — a zero distance is a degenerate,
        // unbuildable chamfer, so every present numeric value must be greater than zero rather than
        // merely finite. An explicit zero fails loudly here, naming the offending parameter, instead
        // of silently round-tripping a zero the model then rejects.
        if (spec.DistanceMeters.HasValue && spec.DistanceMeters.Value <= 0d)
        {
            return OperationResult.ValidationFailed("distanceMm must be greater than zero.");
        }

        if (spec.Distance2Meters.HasValue && spec.Distance2Meters.Value <= 0d)
        {
            return OperationResult.ValidationFailed("distance2Mm must be greater than zero.");
        }

        // The angle must lie strictly between 0 and π radians, so both 0° and 180° are refused.
        // Either end would give a degenerate chamfer.
        if (spec.AngleRadians.HasValue && (spec.AngleRadians.Value <= 0d || spec.AngleRadians.Value >= Math.PI))
        {
            return OperationResult.ValidationFailed("angleDeg must be between 0° and 180°.");
        }

        return null;
    }

    /// <summary>Evaluates the preconditions without a live doc — used by the type list-builder to classify edits.</summary>
    public PreconditionResult CheckPreconditionsPublic(ChamferEditSpec spec) => CheckPreconditions(null!, spec);

    /// <summary>Validates the spec without a live doc — used by the type list-builder to classify edits.</summary>
    public IOperationResult ValidateSpecPublic(ChamferEditSpec spec) => ValidateSpec(spec);

    /// <summary>
    /// Applies <paramref name="spec"/> then re-reads the definition and decides what actually changed.
    /// Split out of <see cref="ExecuteCore"/> so the apply → read-back → verify pipeline can be
    /// exercised directly against a fake <see cref="IChamferFeatureData2"/>, without a live doc or lease.
    /// The caller is responsible for committing or rolling back; this method only mutates the definition
    /// and classifies what came back.
    ///
    /// <para>The single-snapshot overload writes to and reads back from the same definition.</para>
    /// </summary>
    public ChamferVerification ApplyAndEvaluatePublic(
        IChamferFeatureData2 defObj, ChamferEditSpec spec, int chamferType)
        => ApplyAndEvaluatePublic(defObj, defObj, spec, chamferType);

    /// <summary>
    /// Full form of <see cref="ApplyAndEvaluatePublic(IChamferFeatureData2, ChamferEditSpec, int)"/>:
    /// the pre-edit values (and the relative-resize base) are read from <paramref name="writeTarget"/>,
    /// the changes are applied to it, and the post-edit values are read back from
    /// <paramref name="committedState"/>.
    /// </summary>
    public ChamferVerification ApplyAndEvaluatePublic(
        IChamferFeatureData2 writeTarget, IChamferFeatureData2 committedState,
        ChamferEditSpec spec, int chamferType)
    {
        // The pre-edit values and the relative base come from writeTarget before any setter runs.
        // Reading them after ApplyChanges would scale against the new value.
        var committedOld = ReadCurrentValues(writeTarget, chamferType);
        var (resolved, resolveFailure) = ResolveRelative(spec, committedOld);
        if (resolveFailure is not null)
            return new ChamferVerification(false, "", resolveFailure, Array.Empty<string>());
        var apply = ApplyChanges(writeTarget, resolved, chamferType);
        if (!apply.AnyApplied)
            return new ChamferVerification(false, "", "no requested change could be applied", Array.Empty<string>());
        // The post-edit values come from committedState, which may be a separate snapshot of the
        // committed definition. This is how a value the model did not keep is detected.
        var post = ReadCurrentValues(committedState, chamferType);
        return EvaluateChamferEdit(post, resolved, chamferType, apply, committedOld);
    }

    /// <inheritdoc/>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ChamferEditSpec spec)
    {
        // -- 0. Resolve the component document when the chamfer lives in a sub-component -----------
        var workingDoc = doc;
        IComponent2? component = null;

        // ComponentPath is ignored for a part document, and the edit then runs on the document
        // itself.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) && DocumentContext.IsAssembly(doc))
        {
            var (comp, compDoc, failure) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (failure is not null) return failure;
            component = comp;
            workingDoc = compDoc!;
        }

        // -- 1. Find the feature by name in the target document's tree ------------------------------
        var (feat, allFeatureNames) = WalkFeatureTree(workingDoc, spec.FeatureName);
        if (feat is null)
        {
            var nearest = FindNearestNames(spec.FeatureName, allFeatureNames);
            // The component path is named only when the search ran inside a resolved component
            // document.
            var locationNote = component is not null ? $" in component '{spec.ComponentPath}'" : "";
            var hint = nearest.Count > 0
                ? $" Did you mean: {string.Join(", ", nearest.ConvertAll(n => $"'{n}'"))}?"
                : " Call list_features(typeFilter='chamfer') to see all chamfer feature names.";
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' not found{locationNote}.{hint}");
        }

        // -- 2. Acquire the definition lease --------------------------------------------------------
        if (!FeatureDefinitionLease.TryAcquire(
                feat, ChamferDefinitionAccessor.Instance,
                doc, component, spec.FeatureName,
                out var lease, out var leaseFailure))
        {
            return leaseFailure!;
        }

        using (lease)
        {
            var defObj = (IChamferFeatureData2)lease!.Definition;
            // The subtype is read once and drives the getters, the setters, the verification and
            // the undo closure.
            var chamferType = defObj.Type;

            var locationLabel = component is not null ? $" in {spec.ComponentPath}" : "";
            var old = new ChamferSnapshot();
            var verification = default(ChamferVerification);

            // -- 3. Read current values -------------------------------------------------------------
            old = ReadCurrentValues(defObj, chamferType);

            // -- 3b. Resolve a relative size change, then apply the request exactly as asked.
            // A relative factor maps to an absolute distance against the current value first, so the
            // verification below compares against an absolute target just like a direct distance
            // request.
            var (resolved, resolveFailure) = ResolveRelative(spec, old);
            // A relative change that cannot be resolved is refused before any setter runs, so the
            // definition is not modified.
            if (resolveFailure is not null)
                return OperationResult.PreconditionFailed(resolveFailure, $"Send an absolute distance instead: edit_chamfer(featureName='{spec.FeatureName}', distanceMm=3)");
            var apply = ApplyChanges(defObj, resolved, chamferType);

            // Returning here disposes the lease without a commit, and no undo point has been
            // registered yet.
            if (!apply.AnyApplied)
            {
                return OperationResult.Error(
                    $"'{spec.FeatureName}'{locationLabel} did not accept any requested change. " +
                    $"Its chamfer subtype does not expose the requested distance/angle slots, so the definition was left untouched.");
            }

            // -- 3c. Register the undo point BEFORE commit ------------------------------------------
            // undo_feature must be able to put the previous chamfer values back. Whatever the original
            // sent was, we restore the RESOLVED value of each slot that actually changed — restoring
            // the original sent value (a relative string) or re-running a relative factor against the
            // larger live value would leave the undo wrong. The closure captures the values by value.
            var priorSpec = BuildPriorRestoreSpec(resolved, apply, old);
            if (priorSpec is not null)
            {
                // The chamfer type is copied into a local so the undo closure keeps the subtype
                // seen at edit time. It then uses the same getters and setters when it restores.
                var restoreChamferType = chamferType;
                // The restore point is registered before Commit, so it exists even if the commit
                // or the read-back fails afterwards. The closure holds feat, doc and component and
                // re-acquires its own lease when it runs.
                RegisterRestorePoint(
                    DescribePriorValues(spec.FeatureName, priorSpec),
                    () => RestoreChamferValues(feat, doc, component, priorSpec, restoreChamferType));
            }

            // -- 4. Commit the changed definition ---------------------------------------------------
            if (!lease.Commit(feat))
            {
                return OperationResult.Error(
                    $"ModifyDefinition returned false for '{spec.FeatureName}'. " +
                    $"The chamfer could not be updated — verify that the new values are geometrically valid.");
            }

            // -- 5. Verification --------------------------------------------------------------------
            // Read the values back out of the committed model and judge what changed against what
            // was asked — never a blind echo. A distance the model did not keep surfaces as a
            // read-back mismatch, not a confirmed success.
            var post = TryReadCommittedValues(feat, doc, component, chamferType);
            // This result is returned after a successful commit, so the model may already hold the
            // new values. The undo point was registered in step 3c and is still in place.
            if (post is null)
            {
                return new OperationResult
                {
                    Success = false,
                    ErrorType = "ERROR",
                    FeatureName = spec.FeatureName,
                    UserFacingMessage = $"edit_chamfer could not read '{spec.FeatureName}' back after the edit, so the committed chamfer is unverified.",
                    Resolution = "Call get_feature_dimensions to inspect the chamfer, then retry.",
                };
            }

            verification = EvaluateChamferEdit(post, resolved, chamferType, apply, old);

            if (!verification.Success)
            {
                return OperationResult.Error(
                    $"Chamfer '{spec.FeatureName}'{locationLabel} was not updated as requested: {verification.FailureDetail}. " +
                    "The chamfer subtype may not support these parameters, or a relation/constraint overrode them.");
            }

            // -- 6. Success result -------------------------------------------------------------------
            var successMessage =
                $"Chamfer **{spec.FeatureName}**{locationLabel} updated: {verification.ChangeNote}.";

            // Warnings is set only when there is at least one, so a clean success carries none.
            return verification.Warnings.Count > 0
                ? new OperationResult
                {
                    Success = true,
                    FeatureName = spec.FeatureName,
                    FeatureCountDelta = 0,
                    UserFacingMessage = successMessage,
                    Warnings = verification.Warnings,
                }
                : new OperationResult
                {
                    Success = true,
                    FeatureName = spec.FeatureName,
                    FeatureCountDelta = 0,
                    UserFacingMessage = successMessage,
                };
        }
    }

    // -----------------------------------------------------------------------------------------------
    // Tree-walk helpers.
    // -----------------------------------------------------------------------------------------------

    private static (IFeature? feature, List<string> chamferNames) WalkFeatureTree(
        IModelDoc2 doc, string name)
    {
        var chamferNames = new List<string>();
        IFeature? found = null;
        try
        {
            var f = doc.FirstFeature() as IFeature;
            while (f is not null)
            {
                // A feature with a null name is compared as an empty string. The match ignores
                // case, and the first match in tree order wins.
                var fName = f.Name ?? "";
                if (found is null && string.Equals(fName, name, StringComparison.OrdinalIgnoreCase))
                    found = f;

                try
                {
                    var typeName = f.GetTypeName2() ?? "";
                    // The chamfer list used for hints is built from type names containing
                    // "Chamfer", in any case. A type-name failure only drops that feature from the
                    // hints, and the walk continues.
                    if (typeName.IndexOf("Chamfer", StringComparison.OrdinalIgnoreCase) >= 0)
                        chamferNames.Add(fName);
                }
                catch { /* best-effort */ }

                f = f.GetNextFeature() as IFeature;
            }
        }
        catch { /* feature enumeration failure — surface as not-found */ }

        return (found, chamferNames);
    }

    /// <summary>Finds feature names in <paramref name="names"/> that loosely match <paramref name="input"/> for "did you mean" hints.</summary>
    private static List<string> FindNearestNames(string input, List<string> names)
    {
        var lower = input.ToLowerInvariant();
        var matches = new List<string>();
        foreach (var n in names)
        {
            var nLower = n.ToLowerInvariant();
            // Containment is tested both ways, ignoring case. For example, "chamfer" suggests
            // "Chamfer1", and "Chamfer12" suggests "Chamfer1".
            if (nLower.Contains(lower) || lower.Contains(nLower))
                matches.Add(n);
        }
        // With no loose match, up to five chamfer names are all offered. Beyond five, the hint
        // instead points to list_features.
        if (matches.Count == 0 && names.Count <= 5)
            matches.AddRange(names);
        return matches;
    }

    // -----------------------------------------------------------------------------------------------
    // Chamfer distance/angle read helpers.
    // -----------------------------------------------------------------------------------------------

    /// <summary>
    /// Reads the currently-set distance and angle for a chamfer of the given subtype.
    ///
    /// <para>The D1 getter depends on the subtype: a vertex chamfer reads the first leg through
    /// <c>GetVertexChamferDistance</c>, while every other subtype uses <c>GetEdgeChamferDistance</c>.
    /// D2 is read only on a distance-distance chamfer and the angle only on an angle-distance chamfer.
    /// A getter can still throw against an unseeded definition on any subtype, which reads as
    /// "could not be read" (<c>null</c>) rather than failing the whole read.</para>
    /// </summary>
    private static ChamferSnapshot ReadCurrentValues(IChamferFeatureData2 definition, int chamferType)
    {
        double? Read(Func<double> read)
        {
            // A throwing getter yields null for that slot, so one unreadable value does not abort
            // the whole read.
            try { return read(); }
            catch { return null; }
        }

        // A vertex chamfer reads D1 from leg 0 only. The legs are assumed equal because
        // ApplyChanges writes the same value to all three.
        var d1 = chamferType == SwChamferVertex
            ? Read(() => definition.GetVertexChamferDistance(0))
            : Read(() => definition.GetEdgeChamferDistance(0));
        var d2 = chamferType == SwChamferDistanceDistance
            ? Read(() => definition.GetEdgeChamferDistance(1))
            : null;
        var angle = chamferType == SwChamferAngleDistance
            ? Read(() => definition.EdgeChamferAngle)
            : null;

        return new ChamferSnapshot(d1, d2, angle);
    }

    /// <summary>Best-effort read-back of the just-committed definition. Null when it could not be read.</summary>
    private static ChamferSnapshot? TryReadCommittedValues(
        IFeature feat, IModelDoc2 doc, IComponent2? component, int chamferType)
    {
        object definition;
        try
        {
            definition = feat.GetDefinition();
        }
        catch { return null; }

        // The raw definition is type-checked before a second lease is taken. A feature whose
        // definition is no longer a chamfer reads as unverified rather than throwing on the cast.
        if (definition is not IChamferFeatureData2) return null;
        if (!FeatureDefinitionLease.TryAcquire(
                feat, ChamferDefinitionAccessor.Instance,
                doc, component, feat.Name ?? "",
                out var lease, out _) || lease is null)
        {
            return null;
        }
        using (lease)
        {
            try
            {
                return ReadCurrentValues((IChamferFeatureData2)lease.Definition, chamferType);
            }
            catch { return null; }
        }
    }

    // -----------------------------------------------------------------------------------------------
    // Relative size resolution — scale the chamfer's CURRENT distance(s) by the caller's factor.
    // -----------------------------------------------------------------------------------------------

    /// <summary>
    /// Returns the spec with its <see cref="ChamferEditSpec.Relative"/> resolved into absolute
    /// distances against the chamfer's CURRENT distance magnitude(s) — D1, and D2 when it could be
    /// read, are each scaled by the same relative change. Angles are never scaled. The resolved spec
    /// is plain absolute data, so the verification and the restore pipeline treat a relative resize
    /// exactly like a direct distance request — and <c>undo_feature</c> restores the resolved previous
    /// value, never the literal <c>{"relative":1.5}</c> a model round-trip would re-interpret against
    /// the LARGER live value. Internal for direct testing.
    /// </summary>
    internal static (ChamferEditSpec Resolved, string? Failure) ResolveRelative(
        ChamferEditSpec spec, ChamferSnapshot old)
    {
        if (!spec.Relative.IsSpecified) return (spec, null);

        if (old.D1 is not { } d1Old)
        {
            return (spec, $"'{spec.FeatureName}' has a relative size change requested, but its current chamfer " +
                          $"distance could not be read, so there is nothing to scale.");
        }

        var d1 = RelativeMagnitudeMeters.ResolveMeters(spec.Relative, d1Old);
        // D2 is scaled by the same relative change as D1, and only when it was readable. For
        // example, a change that takes a 2 mm D1 to 3 mm applies the same rule to a 4 mm D2.
        double? d2 = old.D2 is { } d2Old ? RelativeMagnitudeMeters.ResolveMeters(spec.Relative, d2Old) : null;

        // This refuses NaN, infinities and non-positive results on either distance before anything
        // is written, so the definition stays untouched.
        if (!double.IsFinite(d1) || d1 <= 0 || (d2 is { } d2v && (!double.IsFinite(d2v) || d2v <= 0)))
        {
            return (spec, $"the relative change on '{spec.FeatureName}' resolves to a non-positive chamfer distance " +
                          $"({UnitConvert.MetersToMm(d1):0.###} mm from {UnitConvert.MetersToMm(d1Old):0.###} mm), " +
                          $"which is not a buildable chamfer.");
        }

        // The resolved relative values replace any DistanceMeters/Distance2Meters already in the
        // spec, and the angle is left as sent. When D2 could not be read, Distance2Meters becomes
        // null, so D2 is neither written nor verified.
        return (spec with { DistanceMeters = d1, Distance2Meters = d2 }, null);
    }

    /// <summary>
    /// Which requested slots the definition actually accepted, as returned by
    /// <see cref="ApplyChanges"/>.
    /// </summary>
    public readonly record struct ApplyOutcome(bool D1Applied, bool D2Applied, bool AngleApplied)
    {
        /// <summary>Whether at least one requested slot was applied — the "no slot accepted" gate.</summary>
        public bool AnyApplied => D1Applied || D2Applied || AngleApplied;
    }

    /// <summary>
    /// Applies the requested distance/angle values to <paramref name="definition"/> — safely,
    /// returning which changes the subtype actually accepted. Each setter is wrapped in its own
    /// <c>try</c> so a setter the definition rejects just leaves that slot untouched.
    ///
    /// <para>The D1 setter depends on the chamfer subtype exactly as the getter does: a vertex
    /// chamfer sets its single distance across all three legs (<c>SetVertexChamferDistance</c> per
    /// leg), while every other subtype uses <c>SetEdgeChamferDistance</c>. D2 is written only on a
    /// distance-distance chamfer and the angle only on an angle-distance chamfer.</para>
    /// </summary>
    private static ApplyOutcome ApplyChanges(
        IChamferFeatureData2 definition, ChamferEditSpec spec, int chamferType)
    {
        bool Write(Action write)
        {
            try { write(); return true; }
            catch { return false; }
        }

        var applied1 = false;
        var applied2 = false;
        var appliedAngle = false;

        if (spec.DistanceMeters.HasValue)
        {
            var d1Meters = spec.DistanceMeters.Value;
            if (chamferType == SwChamferVertex)
            {
                // A vertex chamfer counts D1 as applied only if all three legs accept the value.
                // One rejected leg makes applied1 false, even though the other legs were written.
                applied1 = true;
                for (var leg = 0; leg < VertexChamferLegs; leg++)
                {
                    // Each lambda gets its own copy of the leg index and writes that leg.
                    var side = leg;
                    applied1 &= Write(() => definition.SetVertexChamferDistance(side, d1Meters));
                }
            }
            else
            {
                applied1 = Write(() => definition.SetEdgeChamferDistance(0, d1Meters));
            }
        }
        // D2 and the angle are never written on a subtype that lacks them. EvaluateChamferEdit
        // reports such a request as a mismatch instead.
        if (spec.Distance2Meters.HasValue && chamferType == SwChamferDistanceDistance)
        {
            applied2 = Write(() => definition.SetEdgeChamferDistance(
                1, spec.Distance2Meters.Value));
        }
        if (spec.AngleRadians.HasValue && chamferType == SwChamferAngleDistance)
        {
            appliedAngle = Write(() => definition.EdgeChamferAngle = spec.AngleRadians.Value);
        }

        return new ApplyOutcome(applied1, applied2, appliedAngle);
    }

    /// <summary>
    /// Judges whether the requested distance/angle actually landed, comparing the model's own
    /// read-back (<paramref name="post"/>) against what was asked and the pre-edit value — never a
    /// blind echo. A value the model did not keep surfaces as a read-back mismatch; a value that
    /// could not be read back lands as a warning instead of a confirmed change.
    /// </summary>
    private static ChamferVerification EvaluateChamferEdit(
        ChamferSnapshot post, ChamferEditSpec spec, int chamferType, ApplyOutcome apply,
        ChamferSnapshot old)
    {
        // "?" stands for an old value that could not be read before the edit.
        string FromMm(double? oldM) => oldM is { } v ? $"{UnitConvert.MetersToMm(v):F2} mm" : "?";
        string FromDeg(double? oldR) => oldR is { } v ? $"{UnitConvert.RadiansToDegrees(v):F1}°" : "?";

        var mismatches = new List<string>();
        var notes = new List<string>();
        var warnings = new List<string>();

        if (spec.DistanceMeters.HasValue)
        {
            var asked = spec.DistanceMeters.Value;
            if (!apply.D1Applied)
            {
                mismatches.Add(chamferType == SwChamferVertex
                    ? "D1 could not be set (definition rejected SetVertexChamferDistance)"
                    : "D1 could not be set (definition rejected SetEdgeChamferDistance)");
            }
            else if (post.D1 is not { } p1)
            {
                warnings.Add("Could not read D1 back to confirm it took — treat as unverified.");
                notes.Add($"D1: {FromMm(old.D1)} → {UnitConvert.MetersToMm(asked):F2} mm (unverified)");
            }
            else if (Math.Abs(p1 - asked) > DistToleranceM)
            {
                // The model kept a different value than the one requested.
                mismatches.Add($"D1 asked {UnitConvert.MetersToMm(asked):F2} mm but the model holds {UnitConvert.MetersToMm(p1):F2} mm");
            }
            else
            {
                notes.Add($"D1: {FromMm(old.D1)} → {UnitConvert.MetersToMm(p1):F2} mm");
            }
        }
        if (spec.Distance2Meters.HasValue)
        {
            var asked = spec.Distance2Meters.Value;
            if (chamferType != SwChamferDistanceDistance)
            {
                mismatches.Add($"D2 was requested but '{spec.FeatureName}' is not a distance-distance chamfer");
            }
            else if (!apply.D2Applied)
            {
                mismatches.Add("D2 could not be set (definition rejected SetEdgeChamferDistance)");
            }
            else if (post.D2 is not { } p2)
            {
                warnings.Add("Could not read D2 back to confirm it took — treat as unverified.");
                notes.Add($"D2: {FromMm(old.D2)} → {UnitConvert.MetersToMm(asked):F2} mm (unverified)");
            }
            else if (Math.Abs(p2 - asked) > DistToleranceM)
            {
                mismatches.Add($"D2 asked {UnitConvert.MetersToMm(asked):F2} mm but the model holds {UnitConvert.MetersToMm(p2):F2} mm");
            }
            else
            {
                notes.Add($"D2: {FromMm(old.D2)} → {UnitConvert.MetersToMm(p2):F2} mm");
            }
        }
        if (spec.AngleRadians.HasValue)
        {
            var asked = spec.AngleRadians.Value;
            if (chamferType != SwChamferAngleDistance)
            {
                mismatches.Add($"angle was requested but '{spec.FeatureName}' is not an angle-distance chamfer");
            }
            else if (!apply.AngleApplied)
            {
                mismatches.Add("angle could not be set (definition rejected EdgeChamferAngle)");
            }
            else if (post.Angle is not { } pa)
            {
                warnings.Add("Could not read the angle back to confirm it took — treat as unverified.");
                notes.Add($"angle: {FromDeg(old.Angle)} → {UnitConvert.RadiansToDegrees(asked):F1}° (unverified)");
            }
            else if (Math.Abs(pa - asked) > AngleToleranceRad)
            {
                mismatches.Add($"angle asked {UnitConvert.RadiansToDegrees(asked):F1}° but the model holds {UnitConvert.RadiansToDegrees(pa):F1}°");
            }
            else
            {
                notes.Add($"angle: {FromDeg(old.Angle)} → {UnitConvert.RadiansToDegrees(pa):F1}°");
            }
        }

        // Any mismatch fails the whole edit. Warnings about unverified read-backs alone still
        // return success.
        if (mismatches.Count > 0)
        {
            // The change notes are kept even on failure, so slots that did land are still
            // described.
            return new ChamferVerification(false, string.Join(", ", notes), string.Join("; ", mismatches), warnings);
        }

        return new ChamferVerification(true, string.Join(", ", notes), null, warnings);
    }

    /// <summary>
    /// Builds the spec that restores the chamfer to its pre-edit state. Every slot that actually
    /// changed is restored to its RESOLVED previous value (absolute metres / radians): restoring the
    /// original sent value instead would, after a relative resize, be the literal string
    /// <c>{"relative":1.5}</c> — and a model round-trip re-interprets that against the LARGER
    /// just-written value, compounding up each undo/redo. Returns null when no applied slot has a
    /// known previous value.
    /// </summary>
    internal static ChamferEditSpec? BuildPriorRestoreSpec(
        ChamferEditSpec spec, ApplyOutcome apply, ChamferSnapshot old)
    {
        // A slot enters the restore spec only if it was requested, accepted, and its old value was
        // read. An accepted slot with an unknown old value is left out of the undo.
        var priorD1 = spec.DistanceMeters is not null && apply.D1Applied ? old.D1 : null;
        var priorD2 = spec.Distance2Meters is not null && apply.D2Applied ? old.D2 : null;
        var priorAngle = spec.AngleRadians is not null && apply.AngleApplied ? old.Angle : null;

        // Null means nothing can be restored, so no undo point is registered.
        if (priorD1 is null && priorD2 is null && priorAngle is null) return null;

        return new ChamferEditSpec
        {
            FeatureName = spec.FeatureName,
            DistanceMeters = priorD1,
            Distance2Meters = priorD2,
            AngleRadians = priorAngle,
            ComponentPath = spec.ComponentPath,
        };
    }

    /// <summary>Human-readable record of the resolved pre-edit values — what an undo entry shows before it is applied.</summary>
    private static string DescribePriorValues(string featureName, ChamferEditSpec prior)
    {
        var parts = new List<string>();
        if (prior.DistanceMeters is { } d1) parts.Add($"D1 {UnitConvert.MetersToMm(d1):F2} mm");
        if (prior.Distance2Meters is { } d2) parts.Add($"D2 {UnitConvert.MetersToMm(d2):F2} mm");
        if (prior.AngleRadians is { } angle) parts.Add($"angle {UnitConvert.RadiansToDegrees(angle):F1}°");
        // The prior spec always holds at least one value, so this never produces an empty list.
        return $"chamfer '{featureName}' back to {string.Join(", ", parts)}";
    }

    /// <summary>
    /// Re-acquires the chamfer definition and re-applies <paramref name="priorSpec"/> (the values it
    /// had before the edit). Used by the undo registry to revert geometry; after committing, it reads
    /// the model's own state back and returns true only when every restored value matches within
    /// tolerance.
    /// </summary>
    private static bool RestoreChamferValues(
        IFeature feat, IModelDoc2 doc, IComponent2? component, ChamferEditSpec priorSpec,
        int chamferType)
    {
        try
        {
            if (!FeatureDefinitionLease.TryAcquire(
                    feat, ChamferDefinitionAccessor.Instance,
                    doc, component, priorSpec.FeatureName,
                    out var lease, out _)
                || lease is null)
            {
                return false;
            }

            using (lease)
            {
                var defObj = (IChamferFeatureData2)lease.Definition;
                var apply = ApplyChanges(defObj, priorSpec, chamferType);
                if (!apply.AnyApplied) return false;
                // A restore that applies no slot, or whose commit is refused, reports false
                // without reading back.
                if (!lease.Commit(feat)) return false;
            }

            // Read the restored state back out of the model and compare it against the prior values.
            // The bare "modify definition returned" signal is not enough on its own.
            var post = TryReadCommittedValues(feat, doc, component, chamferType);
            if (post is null) return false;

            // Only the slots present in the prior spec are checked. A slot that cannot be read
            // back after restoring counts as failure.
            return (priorSpec.DistanceMeters is null
                    || (post.D1 is { } p1 && Math.Abs(p1 - priorSpec.DistanceMeters.Value) <= DistToleranceM))
                && (priorSpec.Distance2Meters is null
                    || (post.D2 is { } p2 && Math.Abs(p2 - priorSpec.Distance2Meters.Value) <= DistToleranceM))
                && (priorSpec.AngleRadians is null
                    || (post.Angle is { } pa && Math.Abs(pa - priorSpec.AngleRadians.Value) <= AngleToleranceRad));
        }
        finally
        {
            // Close the restored chamfer's in-place edit context for an assembly component.
            AssemblyEditPartScope.ExitInPlaceEditContext(doc, component);
        }
    }

    /// <summary>The chamfer distances/angle read back from a definition, using the subtype-appropriate
    /// getters.</summary>
    public record ChamferSnapshot(double? D1 = null, double? D2 = null, double? Angle = null);

    /// <summary>The verification result <see cref="EvaluateChamferEdit"/> returns.</summary>
    public readonly record struct ChamferVerification(bool Success, string ChangeNote, string? FailureDetail, IReadOnlyList<string> Warnings);
}
