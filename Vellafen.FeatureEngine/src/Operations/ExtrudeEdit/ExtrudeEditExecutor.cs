using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

/// <summary>
/// Business logic for <c>edit_extrude</c>: changes the depth, end condition or direction of an
/// existing Boss-Extrude / Cut-Extrude feature, registers a restore point for the change and
/// attaches a committed-state readback receipt to the result.
/// </summary>
public sealed class ExtrudeEditExecutor : FeatureOperatorBase<ExtrudeEditSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    /// <summary>Tolerance (metres) for accepting a restored value.</summary>
    private const double RestoreToleranceMeters = 1e-6;

    private const string BossExtrudeKind = "Boss-Extrude";
    private const string CutExtrudeKind = "Cut-Extrude";

    /// <summary>
    /// Registers a single restore point that reverts every value changed on
    /// <paramref name="feat"/>'s definition back to its captured <paramref name="priors"/>.
    /// On restore, the closure re-acquires the feature's definition, writes every prior value
    /// back, calls <see cref="IFeature.ModifyDefinition"/> and reports whether the values took effect.
    /// </summary>
    private void RegisterDefinitionRestore(IFeature feat, IModelDoc2 doc, IComponent2? component,
        IReadOnlyList<PriorValue> priors)
    {
        // With nothing captured there is nothing to revert, so no empty restore point is
        // registered.
        if (priors.Count == 0)
        {
            return;
        }

        RegisterRestorePoint(
            string.Join("; ", priors.Select(p => p.Description)),
            () =>
            {
                try
                {
                    // A fresh definition is fetched on restore because the one used for the edit
                    // was consumed by the commit.
                    if (feat.GetDefinition() is not IExtrudeFeatureData2 def)
                    {
                        return false;
                    }

                    def.AccessSelections(doc, component);
                    bool ok = false;
                    try
                    {
                        foreach (var p in priors)
                        {
                            p.Apply(def);
                        }

                        ok = feat.ModifyDefinition(def, doc, component);
                    }
                    finally
                    {
                        if (!ok)
                        {
                            // The selection access is released here only on failure; when
                            // ModifyDefinition succeeds, that call takes over the access.
                            try { def.ReleaseSelectionAccess(); } catch { /* engine cleanup */ }
                        }
                    }

                    if (!ok)
                    {
                        return false;
                    }

                    // Verify the restored state by re-reading a fresh definition — a commit
                    // acknowledgement alone doesn't prove the values came back.
                    var after = feat.GetDefinition();
                    if (after is not IExtrudeFeatureData2 checkDef)
                    {
                        return false;
                    }

                    checkDef.AccessSelections(doc, component);
                    try
                    {
                        // Every prior must read back within tolerance; one mismatch marks the
                        // whole restore as failed.
                        return priors.All(p => p.Verify(checkDef));
                    }
                    finally
                    {
                        try { checkDef.ReleaseSelectionAccess(); } catch { /* engine cleanup */ }
                    }
                }
                finally
                {
                    // Always leaves the in-place edit context, including on the early false
                    // returns, so a restore can never strand the assembly inside a component edit.
                    AssemblyEditPartScope.ExitInPlaceEditContext(doc, component);
                }
            });
    }

    /// <summary>
    /// Precondition: a Part or Assembly must be open, and assembly context requires a component path.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, ExtrudeEditSpec spec)
    {
        if (doc is not null)
        {
            bool isPart = DocumentContext.IsPart(doc);
            bool isAsm = DocumentContext.IsAssembly(doc);

            if (!isPart && !isAsm)
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("edit_extrude"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");
            }

            // In an assembly the edit targets the file the extrude belongs to, so it needs a component path.
            var pathCheck = DocumentContext.RequireComponentPathInAssembly(doc, "edit_extrude", spec.ComponentPath, "the extrude edit");
            if (!pathCheck.IsMet)
            {
                return pathCheck;
            }
        }

        // A direction flip is a standalone request — it carries no depth change, so the
        // depth gate below doesn't apply to it.
        if (spec.ChangesDirection)
        {
            return PreconditionResult.Ok();
        }

        // A delta or relative change computes the depth from live geometry.
        if (spec.IsDelta || spec.Relative.IsSpecified)
        {
            return PreconditionResult.Ok();
        }

        // An endCondition change without any depth field is valid — the caller wants
        // to convert e.g. Blind → Through All without touching the depth value.
        if (spec.EndCondition.HasValue)
        {
            return PreconditionResult.Ok();
        }

        // A depth is required here only when none of the direction, delta, relative or
        // end-condition paths already returned.
        bool hasDepth1 = spec.DepthMeters > 0.0;
        bool hasDepth2 = spec.Depth2Meters > 0.0;

        if (!hasDepth1 && !hasDepth2)
        {
            return PreconditionResult.Fail(
                "Depth must be greater than zero (or pass flipDirection=true to reverse direction, deltaMm=<signed value> for a relative change, or endCondition='throughAll' to change the end condition).",
                "Provide a positive depthMm, use deltaMm=+10 to increase by 10 mm, or use endCondition='throughAll' to convert to a through-all cut.");
        }

        return PreconditionResult.Ok();
    }

    /// <summary>Spec-only validation: featureName non-empty, finite depths, at least one change requested.</summary>
    protected override IOperationResult? ValidateSpec(ExtrudeEditSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
        {
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("featureName"));
        }

        // Finiteness checks — NaN/Infinity must fail fast before reaching SetDepth().
        if (!double.IsFinite(spec.DepthMeters) ||
            !double.IsFinite(spec.Depth2Meters) ||
            !double.IsFinite(spec.DeltaDepthMeters))
        {
            return OperationResult.ValidationFailed(
                "Depth values (depthMeters, depth2Meters, deltaDepthMeters) must be finite numbers.");
        }

        // Gate: at least one of D1, D2, isDelta, a relative magnitude, or endCondition must be provided.
        // (Unless changesDirection is set, which needs no depth.)
        if (!spec.ChangesDirection &&
            !spec.IsDelta &&
            !spec.Relative.IsSpecified &&
            !spec.EndCondition.HasValue &&
            spec.DepthMeters <= 0.0 &&
            spec.Depth2Meters <= 0.0)
        {
            return OperationResult.ValidationFailed(
                "At least one of depthMeters (D1), depth2Meters (D2), isDelta, a relative change, or endCondition must be provided.");
        }

        return null;
    }

    public IOperationResult? ValidateSpecPublic(ExtrudeEditSpec spec) => ValidateSpec(spec);

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ExtrudeEditSpec spec)
    {
        // ── Resolve target document (part or component) ──────────────────
        IModelDoc2 targetDoc = doc;
        IComponent2? component = null;

        if (!string.IsNullOrWhiteSpace(spec.ComponentPath) &&
            DocumentContext.IsAssembly(doc))
        {
            var (resolved, resolvedDoc, resolveError) = ResolveComponent(doc, spec.ComponentPath);
            if (resolveError is not null)
            {
                return resolveError;
            }

            component = resolved;
            targetDoc = resolvedDoc;
        }

        // ── Find the named extrude feature ──────────────────────────────
        var (feat, allExtrudeNames) = WalkFeatureTree(targetDoc, spec.FeatureName);

        if (feat is null)
        {
            var suggestion = BuildSuggestion(spec.FeatureName, allExtrudeNames);
            return OperationResult.Error(
                $"Feature '{spec.FeatureName}' not found{(component is not null ? $" in component '{spec.ComponentPath}'" : "")}. " +
                $"{suggestion}" +
                "Call list_features() or list_component_features() to confirm feature names.");
        }

        // ── Get the extrude definition ────────────────────────────────────
        // IFeature.GetDefinition() returns an object; cast to IExtrudeFeatureData2.
        var rawDef = feat.GetDefinition();
        if (rawDef is not IExtrudeFeatureData2 Def)
        {
            // Feature exists but doesn't expose an extrude definition.
            return OperationResult.Error(
                $"'{spec.FeatureName}' does not expose IExtrudeFeatureData2. " +
                $"Confirm it is a Boss-Extrude or Cut-Extrude feature.");
        }

        // Direction 2 only exists on a bidirectional extrude — refuse the edit rather than
        // attempt a depth-2 set. Checked before lock acquisition so nothing needs releasing.
        if (!spec.Forward && !Def.BothDirections)
        {
            return OperationResult.PreconditionFailed(
                $"Feature '{spec.FeatureName}' is not a bidirectional extrude, so Direction 2 does not exist. " +
                "Use direction='forward' (Direction 1) or check the feature in the PropertyManager.",
                "Retry with direction='forward' or omit the direction field.");
        }

        // ── Lock the feature for editing ──────────────────────────────────
        // If locking fails, nothing needs releasing.
        if (!FeatureDefinitionLease.TryAcquire(feat, ExtrudeDefinitionAccessor.Instance,
            doc, component, spec.FeatureName,
            out var lease, out var lockError) || lease is null)
        {
            return lockError ?? OperationResult.Error(
                $"Could not lock '{spec.FeatureName}' for editing.");
        }

        // All edits go through the leased definition; Def above was read only to inspect
        // BothDirections.
        var Extrude = (IExtrudeFeatureData2)lease.Definition;

        try
        {
            var messageFacts = MessageFacts.Capture(Extrude);

            var priorValues = new List<PriorValue>();

            // ── Flip-direction request (optionally with an end-condition change) ──
            if (spec.ChangesDirection)
            {
                var wasReversed = Extrude.ReverseDirection;
                // An explicit Reversed value wins; without one the current direction is toggled.
                var requestedReversed = spec.Reversed ?? !wasReversed;
                Extrude.ReverseDirection = requestedReversed;
                priorValues.Add(new PriorValue(
                    Description: $"'{feat.Name}' direction back to {(wasReversed ? "reversed" : "forward")}",
                    Apply: d => d.ReverseDirection = wasReversed,
                    Verify: d => d.ReverseDirection == wasReversed
                ));

                var bothDirectionsMessage = "";

                if (spec.EndCondition is { } flipCond)
                {
                    var priorCond = Extrude.GetEndCondition(spec.Forward);
                    var priorCondName = SwEndCondition.Name(priorCond);
                    var newCondName = SwEndCondition.Name(flipCond);
                    priorValues.Add(new PriorValue(
                        Description: $"'{feat.Name}' end condition back to {priorCondName}",
                        Apply: d => d.SetEndCondition(spec.Forward, priorCond),
                        Verify: d => d.GetEndCondition(spec.Forward) == priorCond
                    ));
                    // The prior is recorded before the set, so the restore closure captures the
                    // original condition.
                    Extrude.SetEndCondition(spec.Forward, flipCond);
                    bothDirectionsMessage = $", end condition {priorCondName} → {newCondName}";
                }

                // One registration for everything the flip and the chained end-condition change touched.
                RegisterDefinitionRestore(feat, doc, component, priorValues);

                // The restore point is registered before the commit, so a commit that partly lands
                // can still be reverted.
                if (!lease.Commit(feat))
                {
                    return OperationResult.Error(
                        $"ModifyDefinition returned false when flipping direction on '{spec.FeatureName}'. " +
                        "The geometry may reject this direction change (e.g. it would leave no material).");
                }

                var inLbl      = component is not null ? $" in {spec.ComponentPath}" : "";
                var beforeDir  = wasReversed ? "reversed" : "forward";
                // The after-state is the one written, so a Reversed equal to the current state is
                // reported and read back as kept.
                var afterDir   = requestedReversed ? "reversed" : "forward";

                var flipMessage = $"{messageFacts.Kind} **{feat.Name}**{inLbl} direction {(afterDir == beforeDir ? "kept" : "flipped")}: {beforeDir} → {afterDir}{bothDirectionsMessage}.";

                var directionResult = new OperationResult { Success = true };
                directionResult.FeatureName = feat.Name ?? spec.FeatureName;
                directionResult.FeatureCountDelta = 0;
                directionResult.UserFacingMessage = flipMessage;
                var directionMutationId = NewMutationId();
                return WithReadbackReceipt(
                    directionResult,
                    directionMutationId,
                    spec.ComponentPath,
                    ExtrudeEditReadback.ReverseDirection(
                        feat,
                        requestedReversed: requestedReversed,
                        priorReversed: wasReversed,
                        directionMutationId,
                        spec.ComponentPath));
            }

            // ── SolidWorks end-condition + depth operations ───────────────

            var priorEnd1 = Extrude.GetEndCondition(true);
            var priorEnd2 = Extrude.GetEndCondition(false);

            bool symmetrical = priorEnd1 == (int)swEndConditions_e.swEndCondMidPlane;
            string? condNote = null;

            // End-condition change (applied before depth ops; composes naturally since
            // SupportsSettableDepth is checked against the NEW condition).
            int? priorEndCond = null;

            if (spec.EndCondition is { } newCond)
            {
                priorEndCond = spec.Forward ? priorEnd1 : priorEnd2;
                var priorCondName = SwEndCondition.Name(priorEndCond.Value);
                var newCondName   = SwEndCondition.Name(newCond);
                priorValues.Add(new PriorValue(
                    Description: $"'{feat.Name}' end condition back to {priorCondName}",
                    Apply: d => d.SetEndCondition(spec.Forward, priorEndCond.Value),
                    Verify: d => d.GetEndCondition(spec.Forward) == priorEndCond.Value
                ));
                Extrude.SetEndCondition(spec.Forward, newCond);
                // Tracking the new condition keeps the Mid Plane check and the settable-depth gate
                // below checking against what the feature will be after commit, not what it was.
                if (spec.Forward) { priorEnd1 = newCond; } else { priorEnd2 = newCond; }
                symmetrical = priorEnd1 == (int)swEndConditions_e.swEndCondMidPlane;
                condNote = $"{priorCondName} → {newCondName}";

                // If only an end-condition change was requested (no depth values), commit and
                // return early with an end-condition-specific message.
                bool endCondOnly = !spec.IsDelta
                                   && !spec.Relative.IsSpecified
                                   && spec.DepthMeters <= 0.0
                                   && spec.Depth2Meters <= 0.0;

                if (endCondOnly)
                {
                    var epCompLbl = component is not null ? $" in {spec.ComponentPath}" : "";
                    RegisterDefinitionRestore(feat, doc, component, priorValues);

                    if (!lease.Commit(feat))
                    {
                        return OperationResult.Error(
                            $"ModifyDefinition returned false when changing end condition of '{spec.FeatureName}' " +
                            $"from '{priorCondName}' to '{newCondName}'. " +
                            $"Verify that the model geometry supports this end condition.");
                    }

                    var epSuccess = new OperationResult { Success = true };
                    epSuccess.FeatureName = feat.Name ?? spec.FeatureName;
                    epSuccess.FeatureCountDelta = 0;
                    epSuccess.UserFacingMessage =
                        $"{messageFacts.Kind} **{feat.Name}**{epCompLbl} end condition changed: " +
                        $"{priorCondName} → {newCondName}.";
                    var endConditionMutationId = NewMutationId();
                    return WithReadbackReceipt(
                        epSuccess,
                        endConditionMutationId,
                        spec.ComponentPath,
                        ExtrudeEditReadback.EndCondition(
                            feat,
                            spec.Forward,
                            spec.EndCondition!.Value,
                            priorEndCond.Value,
                            endConditionMutationId,
                            spec.ComponentPath!));
                }
            }

            bool opD2Requested = spec.Depth2Meters > 0.0;

            // The D1 leg is edited on Direction 1 for Mid Plane or when a D2 depth is also requested.
            bool forwardDir = symmetrical || opD2Requested || spec.Forward;
            int d1DirectionCode = forwardDir ? priorEnd1 : priorEnd2;
            bool d1Requested = spec.IsDelta || spec.Relative.IsSpecified || spec.DepthMeters > 0.0;

            IOperationResult? UnsettableDepthError(int code, bool direction) =>
                SupportsSettableDepth(code)
                    ? null
                    : OperationResult.PreconditionFailed(
                        $"'{spec.FeatureName}' uses end condition '{SwEndCondition.Name(code)}' (code {code}) " +
                        $"on {ExtrudeEditReadback.DirectionName(direction)}, which does not support a directly settable depth. " +
                        "edit_extrude depth changes require Blind or Mid Plane end conditions.",
                        "Use endCondition='blind' to switch first, or omit depthMm/deltaMm.");

            // D2 is only checked on an already bidirectional extrude; a one-way extrude is
            // promoted to Blind in Direction 2 below, which is always settable.
            var unsettableError = (d1Requested ? UnsettableDepthError(d1DirectionCode, forwardDir) : null)
                ?? (opD2Requested && messageFacts.BothDirections ? UnsettableDepthError(priorEnd2, false) : null);

            // Unsettable conditions are rejected before any SetDepth runs, so the only definition
            // change already made is a possible end-condition write, which the lease release
            // discards.
            if (unsettableError is not null)
            {
                // Release the lock we hold before returning the error.
                lease.Release();
                return unsettableError;
            }

            // Apply depth changes (before committing).
            // A relative magnitude wins over a delta.
            double oldD1Mm;
            double newD1Meters;

            if (spec.IsDelta || spec.Relative.IsSpecified)
            {
                var currentDepthMeters = Extrude.GetDepth(forwardDir);
                oldD1Mm = UnitConvert.MetersToMm(currentDepthMeters);

                // A relative magnitude wins over a delta. For example, at a current depth of 20
                // mm, a delta of -5 mm gives 15 mm; a scale factor of 0.5 gives 10 mm.
                var resolvedMeters = spec.Relative.IsSpecified
                    ? RelativeMagnitudeMeters.ResolveMeters(spec.Relative, currentDepthMeters)
                    : currentDepthMeters + spec.DeltaDepthMeters;

                // Results of zero, below zero or not finite are refused, for example a 20 mm depth
                // with a -25 mm delta, because a depth must stay positive.
                if (!double.IsFinite(resolvedMeters) || resolvedMeters <= 0.0)
                {
                    lease.Release();
                    var changeDesc = spec.Relative.ScaleFactor is { } factor
                        ? $"Scaling the current depth {oldD1Mm:F1} mm by ×{factor:0.###}"
                        : $"Applying delta {UnitConvert.MetersToMm(spec.DeltaDepthMeters):+0.#;-0.#} mm to current depth {oldD1Mm:F1} mm";
                    return OperationResult.PreconditionFailed(
                        $"{changeDesc} would result in {UnitConvert.MetersToMm(resolvedMeters):F1} mm (≤ 0). " +
                        $"Use a smaller reduction or check the current feature depth.",
                        "Call list_features() or get_component_feature_details() to read the current depth first.");
                }

                newD1Meters = resolvedMeters;
            }
            else
            {
                oldD1Mm = UnitConvert.MetersToMm(Extrude.GetDepth(forwardDir));
                newD1Meters = spec.DepthMeters;
            }

            // newD1Meters is 0 when only D2 was requested with no D1 value, so D1 is left
            // untouched and no D1 prior is recorded.
            if (newD1Meters > 0.0)
            {
                var priorD1 = Extrude.GetDepth(forwardDir);
                // A non-finite reading is not recorded as a prior, so the restore will not try to
                // write it back; the new depth is still applied.
                if (double.IsFinite(priorD1))
                {
                    priorValues.Add(new PriorValue(
                        Description: $"'{feat.Name}' depth (D1) back to {UnitConvert.MetersToMm(priorD1):F2} mm",
                        Apply: d => d.SetDepth(forwardDir, priorD1),
                        Verify: d => Math.Abs(d.GetDepth(forwardDir) - priorD1) <= RestoreToleranceMeters
                    ));
                }
                Extrude.SetDepth(forwardDir, newD1Meters);
            }

            // Stays 0 when Direction 2 was just promoted, so the message reports D2 as going from
            // 0 mm.
            double priorD2Mm = 0.0;
            if (opD2Requested)
            {
                // A single-direction extrude has no D2 leg. Promote it to a bidirectional extrude
                // rather than setting a D2 depth on a one-way feature.
                if (!messageFacts.BothDirections)
                {
                    // Captured before promotion so the restore can put back the single-direction
                    // extrude's own Direction 2 condition, not the Blind written just below.
                    var priorEnd2Single = priorEnd2;
                    // Promotion flips BothDirections and forces Direction 2 to Blind, so the D2
                    // depth set below hits a settable end condition; the restore undoes both in
                    // reverse order.
                    Extrude.BothDirections = true;
                    Extrude.SetEndCondition(false, (int)swEndConditions_e.swEndCondBlind);
                    priorEnd2 = (int)swEndConditions_e.swEndCondBlind;
                    // No D2 depth prior is captured on this path, because Direction 2 did not
                    // exist before; turning BothDirections off is the whole undo, and priorD2Mm
                    // stays 0 for the message.
                    priorValues.Add(new PriorValue(
                        Description: $"'{feat.Name}' back to a single-direction extrude",
                        Apply: d => { d.SetEndCondition(false, priorEnd2Single); d.BothDirections = false; },
                        Verify: d => !d.BothDirections
                    ));
                }
                else
                {
                    // false here = Direction 2.
                    var priorD2 = Extrude.GetDepth(false);
                    priorD2Mm = UnitConvert.MetersToMm(priorD2);
                    if (double.IsFinite(priorD2))
                    {
                        priorValues.Add(new PriorValue(
                            Description: $"'{feat.Name}' depth (D2) back to {priorD2Mm:F2} mm",
                            Apply: d => d.SetDepth(false, priorD2),
                            Verify: d => Math.Abs(d.GetDepth(false) - priorD2) <= RestoreToleranceMeters
                        ));
                    }
                }
                Extrude.SetDepth(false, spec.Depth2Meters);
            }

            // Register the restore point before committing.
            RegisterDefinitionRestore(feat, doc, component, priorValues);

            // Commit.
            if (!lease.Commit(feat))
            {
                return OperationResult.Error(
                    $"ModifyDefinition returned false for '{spec.FeatureName}'. " +
                    $"The depth change could not be applied — the value may conflict with model geometry.");
            }

            // ── Build success message ─────────────────────────────────────
            var compLbl = component is not null ? $" in {spec.ComponentPath}" : "";

            string msg;
            if (opD2Requested && newD1Meters > 0.0)
            {
                var newMm = UnitConvert.MetersToMm(newD1Meters);
                var d2NewMm = UnitConvert.MetersToMm(spec.Depth2Meters);
                msg = $"{messageFacts.Kind} **{feat.Name}**{compLbl} updated: " +
                      $"D1 {oldD1Mm:F0} mm → {newMm:F0} mm, D2 {priorD2Mm:F0} mm → {d2NewMm:F0} mm.";
            }
            else if (opD2Requested)
            {
                var newMm = UnitConvert.MetersToMm(spec.Depth2Meters);
                msg = $"{messageFacts.Kind} **{feat.Name}**{compLbl} Direction 2 depth changed: {priorD2Mm:F0} mm → {newMm:F0} mm.";
            }
            else
            {
                var newMm = UnitConvert.MetersToMm(newD1Meters);
                // Mid Plane takes precedence in the note; Direction 2 is named only for a
                // bidirectional extrude edited on its reverse side.
                var symNote = symmetrical ? " (Mid Plane — symmetric)"
                            : (messageFacts.BothDirections && !spec.Forward) ? " (Direction 2)"
                            : "";

                var opNote = spec.IsDelta ? $" (Δ {UnitConvert.MetersToMm(spec.DeltaDepthMeters):+0.#;-0.#} mm)"
                           : spec.Relative.ScaleFactor is { } scaleFactor
                                 ? $" (×{scaleFactor:0.###})"
                                 : "";

                var condNoteStr = condNote is not null ? $" [end condition: {condNote}]" : "";
                msg = $"{messageFacts.Kind} **{feat.Name}**{compLbl} depth changed: {oldD1Mm:F0} mm → {newMm:F0} mm{symNote}{opNote}{condNoteStr}.";
            }

            var depthResult = new OperationResult { Success = true };
            depthResult.FeatureName = feat.Name ?? spec.FeatureName;
            depthResult.FeatureCountDelta = 0;
            depthResult.UserFacingMessage = msg;
            var depthMutationId = NewMutationId();
            return WithReadbackReceipt(
                depthResult,
                depthMutationId,
                spec.ComponentPath,
                ExtrudeEditReadback.Depth(
                    feat,
                    forwardDir,
                    d1DirectionCode,
                    newD1Meters,
                    depthMutationId,
                    spec.ComponentPath),
                opD2Requested
                    ? ExtrudeEditReadback.Depth(
                        feat,
                        false,
                        priorEnd2,
                        spec.Depth2Meters,
                        depthMutationId,
                        spec.ComponentPath)
                    : null,
                priorEndCond is int priorEndCondition && spec.EndCondition is not null
                    ? ExtrudeEditReadback.EndCondition(
                        feat,
                        spec.Forward,
                        spec.EndCondition.Value,
                        priorEndCondition,
                        depthMutationId,
                        spec.ComponentPath)
                    : null);
        }
        finally
        {
            // Dispose runs on every exit, including after Commit or an explicit Release.
            lease.Dispose();
        }
    }

    /// <summary>
    /// Returns <paramref name="result"/> with a MutationReceipt attached whose
    /// VerificationReceipt is <c>VerificationPending</c> and carries the committed-state readback
    /// evidence, to be evaluated by the host.
    /// </summary>
    /// <remarks>
    /// When no readback evidence is supplied, the result is returned unchanged without a receipt.
    /// </remarks>
    private static OperationResult WithReadbackReceipt(
        OperationResult result,
        string mutationId,
        string? componentPath,
        params VerificationEvidence?[] candidates)
    {
        var evidence = new List<VerificationEvidence>(candidates.Length);
        foreach (var candidate in candidates)
        {
            if (candidate is not null)
            {
                evidence.Add(candidate);
            }
        }

        // A depth edit always supplies D1 evidence, so this branch only fires when no evidence is
        // passed at all.
        if (evidence.Count == 0)
        {
            // No committed-state readback to witness, so emit a plain result.
            return result;
        }

        return result.WithMutationReceipt(new MutationReceipt
        {
            MutationId = mutationId,
            ToolName = "edit_extrude",
            ClaimedSuccess = true,
            Intent = MutationIntent.Edit,
            ComponentPath = componentPath,
            ExpectedFeatureName = result.FeatureName,
            Verification = new VerificationReceipt
            {
                State = VerificationState.VerificationPending,
                Summary = "Pending host evaluation of the committed-state readback.",
                Evidence = evidence
            }
        });
    }

    /// <summary>GUID mutation id (32 hex digits, no hyphens) — unique per operation.</summary>
    private static string NewMutationId() => Guid.NewGuid().ToString("N");

    // ── Static helpers ────────────────────────────────────────────────────

    /// <summary>
    /// Feature type names treated as extrusions. Any type name containing "Extrude" also counts.
    /// </summary>
    private static readonly HashSet<string> ExtrudeTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "BossExtrude", "Extrusion", "Boss", "CutExtrude", "Cut", "ICE"
    };

    /// <summary>
    /// Walk the FeatureManager tree in one pass, returning the first feature whose name
    /// matches <paramref name="targetName"/> and the names of every feature whose type
    /// indicates an extrusion.
    /// </summary>
    private static (IFeature? feature, List<string> extrudeNames) WalkFeatureTree(IModelDoc2 doc, string targetName)
    {
        var extrudeNames = new List<string>();
        IFeature? match = null;

        try
        {
            var cur = doc.FirstFeature() as IFeature;
            while (cur is not null)
            {
                var name = cur.Name ?? "";
                // The first case-insensitive name match wins; later duplicates are still scanned
                // only for the extrude-name list.
                if (match is null && string.Equals(name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    match = cur;
                }

                try
                {
                    var type = cur.GetTypeName2() ?? "";
                    // A type also counts as an extrude when its name contains "Extrude", on top of
                    // the fixed set.
                    if (ExtrudeTypeNames.Contains(type) ||
                        type.Contains("Extrude", StringComparison.OrdinalIgnoreCase))
                    {
                        extrudeNames.Add(name);
                    }
                }
                catch { /* skip features with unreadable TypeName2 */ }

                cur = cur.GetNextFeature() as IFeature;
            }
        }
        catch { /* swallow enumeration errors; return whatever we collected */ }

        return (match, extrudeNames);
    }

    private static string BuildSuggestion(string requested, List<string> extrudeNames)
    {
        if (extrudeNames.Count == 0) return "No extrude features found in the document. ";

        var similar = extrudeNames.FindAll(n =>
            n.Contains(requested, StringComparison.OrdinalIgnoreCase) ||
            requested.Contains(n, StringComparison.OrdinalIgnoreCase));

        // With no similar names, at most four extrude names are listed to keep the message short.
        return similar.Count > 0
            ? $"Did you mean: {string.Join(", ", similar)}? "
            : $"Available extrude features: {string.Join(", ", extrudeNames.Count <= 4 ? extrudeNames : extrudeNames.GetRange(0, 4))}. ";
    }

    // ── Per-mode helpers ──────────────────────────────────────────────────

    // Only Blind and Mid Plane end conditions have a directly settable depth.
    private static bool SupportsSettableDepth(int endCondition) =>
        endCondition == (int)swEndConditions_e.swEndCondBlind || endCondition == (int)swEndConditions_e.swEndCondMidPlane;

    private static (IComponent2? component, IModelDoc2 assemblyDoc, IOperationResult? error) ResolveComponent(
        IModelDoc2 assemblyDoc,
        string componentPath) =>
        AssemblyComponentResolver.Resolve(assemblyDoc, componentPath);

    /// <summary>A value changed on the definition, with how to write it back and how to check it.</summary>
    private sealed record PriorValue(
        string Description,
        Action<IExtrudeFeatureData2> Apply,
        Func<IExtrudeFeatureData2, bool> Verify);

    /// <summary>Facts about the extrude captured before editing, used in user-facing messages.</summary>
    private readonly record struct MessageFacts(bool IsBoss, bool BothDirections)
    {
        /// <summary>
        /// Captured before any edit, so Kind and BothDirections describe the feature as it was,
        /// even after a promotion to bidirectional.
        /// </summary>
        internal static MessageFacts Capture(IExtrudeFeatureData2 def) =>
            new(def.IsBossFeature(), def.BothDirections);

        internal string Kind => IsBoss ? BossExtrudeKind : CutExtrudeKind;
    }
}
