/*
 * Repositions an assembly component by reading its transform, building a turned and/or translated
 * target from it, writing that target, rebuilding, and judging the outcome only from the transform
 * read back afterwards. CheckPreconditions and ValidateSpec reject requests before any COM write
 * is made. ExecuteCore keeps three arrays. `before` is the start, `rotated` is the orientation
 * target, and `after` is the read-back. The turn is measured from `before` and `rotated`, and the
 * translation from `rotated`, so a move is judged from the post-turn origin. Shortfalls come back
 * as silent-failure results that carry guidance, and successes merge read-back evidence into the
 * receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentMove;

/// <summary>
/// Repositions an existing assembly component — the operation behind the <c>move_component</c>
/// tool.
///
/// <para>It reads the component's 4x4 <c>IComponent2.Transform2</c>, optionally turns it about an axis
/// and pivot, optionally translates it or places it at an absolute position, and writes the new
/// transform back. A pure move adds no feature, so the expected geometric effect is none.</para>
///
/// <para>A mated or fixed component is not free to go anywhere: the mate solver may move it after the
/// write. So every check below is made on the transform read back after
/// <see cref="RebuildDeferral.RebuildForReadBack"/>, never on the value that was written:
/// <list type="bullet">
///   <item><description>A turn that changed nothing, or turned the wrong way, fails; a turn that
///   ended away from the requested orientation fails too.</description></item>
///   <item><description>A translation that did not move along the requested direction, or fell short
///   of the distance asked for, fails; a move perpendicular to the request merely warns.</description></item>
/// </list></para>
/// </summary>
public sealed class ComponentMoveExecutor : FeatureOperatorBase<ComponentMoveSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.None;

    /// <summary>
    /// A move must reach 95% of the requested distance along its direction. For example, 10 mm
    /// requested but 9.4 mm achieved fails.
    /// </summary>
    private const double ShortfallFraction = 0.95;
    /// <summary>
    /// Derived as 1 − 0.95 = 0.05. The read-back orientation may sit at most 5% of the requested
    /// angle away from the target, so a 90° turn tolerates 4.5°.
    /// </summary>
    private const double OrientationToleranceFraction = 1.0 - ShortfallFraction;
    /// <summary>
    /// Sideways drift above 5% of the requested distance only warns. For a 20 mm request, anything
    /// past 1 mm triggers the warning.
    /// </summary>
    private const double PerpendicularWarnFraction = 0.05;
    /// <summary>
    /// Movement along the request below 1 micrometre counts as no movement at all.
    /// </summary>
    private const double MinMovementMeters = 1e-06;
    /// <summary>
    /// A measured turn below 0.0001 rad counts as no turn, and a turn measured as negative falls
    /// below this as well.
    /// </summary>
    private const double MinRotationRadians = 0.0001;

    protected override PreconditionResult CheckPreconditions(IModelDoc2 doc, ComponentMoveSpec spec)
    {
        // The empty string is the remedy text; there is nothing to suggest without a document.
        if (doc == null)
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");

        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("move_component"),
                "Open or activate an Assembly file (.sldasm), then retry.");

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(ComponentMoveSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
            return OperationResult.ValidationFailed(
                "'componentPath' must be non-empty. Call list_components() to discover instance names.");

        // Rejected before resolving the component, so an all-zero request never reaches the
        // transform write. Returning null below means the spec passed.
        if (!spec.HasTranslation && !spec.HasRotation)
            return OperationResult.ValidationFailed(
                "move_component requires a non-zero deltaXMm/deltaYMm/deltaZMm or a non-zero rotationAngleDeg — an all-zero request is a no-op.");

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ComponentMoveSpec spec)
    {
        // A resolver error result is passed through unchanged. A null component without an error
        // is handled separately just below.
        var (component, resolveError) = AssemblyComponentResolver.ResolveComponent(doc, spec.ComponentPath);
        if (resolveError != null)
            return resolveError;

        if (component == null)
            return OperationResult.PreconditionFailed(
                "Component '" + spec.ComponentPath + "' could not be resolved.",
                "Call list_components() for the exact instance names, then retry.");

        // Name2 may be null, so the requested path stands in for messages and for the sub-assembly
        // lookup.
        string name = component.Name2 ?? spec.ComponentPath;

        // The application is needed only for its math utility, which turns the target array into a
        // writable transform.
        ISldWorks? app = SwApplicationContext.Current;
        if (app == null)
            return OperationResult.Error("move_component: no active SolidWorks application context.", 0L);

        // Indices 9–11 of this array hold the translation, as the position and text code below
        // reads them. With no array there is nothing to compute from, so the method stops before
        // writing.
        double[]? before = ComponentTransform.TryGetTransformArray(component);
        if (before == null)
            return OperationResult.PreconditionFailed(
                "Component '" + name + "' has no readable transform (it may be fixed at the assembly origin with an identity/undefined transform, be a virtual component, or the COM read may have failed).",
                "Verify the component is a real, positioned instance via get_component_details, then retry.");

        var delta = new Vec3(spec.DeltaXMeters, spec.DeltaYMeters, spec.DeltaZMeters);

        // Without a pivot the turn is about the component's own origin, so it rotates in place.
        double[] rotated = spec.HasRotation
            ? ComponentMoveTransform.Rotated(
                before,
                spec.RotationAxis,
                spec.RotationRadians,
                spec.PivotMeters ?? ComponentMoveTransform.OriginOf(before))
            : before;

        // Translation is applied after the turn, so the delta is added to the already-turned
        // transform.
        double[] target = spec.HasTranslation ? ComponentMoveTransform.Translated(rotated, delta) : rotated;
        // An absolute position replaces any translated target: PlacedAt starts from `rotated`, not
        // from the translated array.
        if (spec.PositionMeters is Vec3 position)
        {
            target = ComponentMoveTransform.PlacedAt(rotated, position);
            // The read-back is checked against the move that reaches the absolute position.
            delta = new Vec3(position.X - rotated[9], position.Y - rotated[10], position.Z - rotated[11]);
        }

        try
        {
            // CreateTransform returning null is treated as an error rather than writing an empty
            // transform.
            IMathTransform? transform = ComponentTransform.CreateTransform((IMathUtility)app.GetMathUtility(), target);
            if (transform == null)
                return OperationResult.Error(
                    "IMathUtility.CreateTransform returned null while building the new transform for '" + name + "'.", 0L);

            component.Transform2 = (MathTransform)transform;
            // The rebuild must follow the write so that mates are solved before the read-back.
            // Without it, the read-back would only echo the written value.
            RebuildDeferral.RebuildForReadBack(doc);
        }
        catch (Exception ex)
        {
            // Any exception from the write or the rebuild ends the call here, before any read-back
            // check.
            return OperationResult.Error($"Failed to apply the new transform to '{name}': {ex.Message}.", 0L);
        }

        // This read-back includes whatever the mate solver changed, and every check below uses it.
        double[]? after = ComponentTransform.TryGetTransformArray(component);
        if (after == null)
            return OperationResult.Error(
                "move_component wrote the new transform of '" + name + "' but the read-back returned no transform, so the move is UNVERIFIED — inspect it with get_component_details.", 0L);

        // When the name shows an owning sub-assembly, the note is appended to each failure message
        // below.
        string? parent = AssemblyComponentResolver.OwningSubAssembly(name);
        string subAssemblyNote = parent != null
            ? $" '{name}' is a child of sub-assembly '{parent}': a rigid sub-assembly moves as one unit, so "
              + $"move '{parent}' itself, or set the sub-assembly to flexible, to move this child."
            : "";

        var warnings = new List<string>();
        var evidence = new List<VerificationEvidence>();
        var summary = new List<string>();

        if (spec.HasRotation)
        {
            // If the direction is ambiguous (a half turn), the unsigned angle is used. Otherwise
            // the turn about the axis is multiplied by the sign of the request. For example,
            // requesting −30° and measuring −30° gives +30°, which passes, while turning +30°
            // instead gives −30°, which fails at the next check.
            double requested = ComponentTransform.NormalizedTurnRadians(spec.RotationRadians);
            ComponentTransform.RelativeTurn turn = ComponentTransform.MeasureTurn(before, after, spec.RotationAxis);
            double measured = turn.DirectionIsAmbiguous
                ? turn.AngleRadians
                : turn.AboutAxisRadians * Math.Sign(requested);
            double measuredDeg = UnitConvert.RadiansToDegrees(measured);
            double requestedDeg = UnitConvert.RadiansToDegrees(Math.Abs(requested));

            // This catches both "no turn" and "turned the wrong way", because both leave
            // `measured` below the threshold.
            if (measured < MinRotationRadians)
                return OperationResult.SilentFailure(
                    $"move_component reported no COM exception for '{name}', but the component did "
                    + $"not turn the way it was asked to: {requestedDeg:F2}° was requested about the given axis and the "
                    + $"read-back measures {measuredDeg:F2}° about it (a negative value means it turned the other way). "
                    + WhatItDidTurnBy(turn)
                    + OrientationHoldNote(component)
                    + subAssemblyNote, 0L);

            // Compares the read-back with the orientation that was written, so a partial or
            // overshooting turn fails even when it went the right way.
            double offTarget = ComponentTransform.MeasureTurn(rotated, after, spec.RotationAxis).AngleRadians;
            if (offTarget > Math.Abs(requested) * OrientationToleranceFraction)
                return OperationResult.SilentFailure(
                    $"move_component: '{name}' turned {measuredDeg:F2}° about the requested axis, "
                    + $"not the requested {requestedDeg:F2}° — it ended {UnitConvert.RadiansToDegrees(offTarget):F2}° "
                    + "away from the orientation this call asked for, because the mate solver moved it after the write. The component HAS turned; do not report the requested angle as done. Call validate_mates and remove or edit the constraint before retrying."
                    + subAssemblyNote, 0L);

            // Records the measured degrees against the requested magnitude as rotation evidence
            // for the merged receipt.
            evidence.AddRange(BatchReadbackEvidence.For(
                "move_component",
                string.Empty,
                "rotation",
                new[] { new BatchItemMeasurement(name, 0d, measuredDeg, requestedDeg, true, null) },
                "deg"));
            summary.Add($"turned {measuredDeg:F2}°");
        }

        if (spec.HasTranslation)
        {
            // Measured from `rotated`, so a translation-only request compares against `before` and
            // a combined request excludes any origin shift the turn caused.
            ComponentTransform.MoveDisplacement displacement = ComponentTransform.MeasureDisplacement(rotated, after, delta);
            string measuredText =
                $"({UnitConvert.MetersToMm(after[9] - rotated[9]):F2}, {UnitConvert.MetersToMm(after[10] - rotated[10]):F2}, {UnitConvert.MetersToMm(after[11] - rotated[11]):F2}) mm";
            string requestedText =
                $"({UnitConvert.MetersToMm(delta.X):F2}, {UnitConvert.MetersToMm(delta.Y):F2}, {UnitConvert.MetersToMm(delta.Z):F2}) mm";

            // The checks run in order: no movement fails, a short move fails, and sideways drift
            // only warns.
            if (displacement.AlongRequestMeters < MinMovementMeters)
                return OperationResult.SilentFailure(
                    $"move_component reported no COM exception for '{name}', but it did not move along the "
                    + $"requested direction: measured {measuredText} against a requested {requestedText}. Existing mates may be "
                    + "holding it in place — call validate_mates or find_mates_for_component to check, or fix_component/mate constraints may need to be removed before this component can move."
                    + subAssemblyNote, 0L);

            // For example, 9 mm achieved along a 10 mm request is below 9.5 mm, so it fails with
            // the achieved distance reported.
            if (displacement.AlongRequestMeters < displacement.RequestedMeters * ShortfallFraction)
                return OperationResult.SilentFailure(
                    $"move_component: '{name}' ended up at {measuredText} from where it started, not the "
                    + $"requested {requestedText} — only {UnitConvert.MetersToMm(displacement.AlongRequestMeters):F2} mm of "
                    + $"the requested {UnitConvert.MetersToMm(displacement.RequestedMeters):F2} mm was achieved along the "
                    + "requested direction, because the mate solver moved it to the nearest valid position after the write. The component HAS moved — do not report the requested distance as done. Call validate_mates and remove or edit the constraint before retrying."
                    + subAssemblyNote, 0L);

            // Warning only: the move still succeeds and the text goes into Warnings.
            if (displacement.PerpendicularMeters > displacement.RequestedMeters * PerpendicularWarnFraction)
                warnings.Add(
                    $"'{name}' also moved {UnitConvert.MetersToMm(displacement.PerpendicularMeters):F2} mm "
                    + $"PERPENDICULAR to the requested direction (measured {measuredText} against a requested {requestedText}) — the mate solver relocated it. Call validate_mates to review.");

            evidence.AddRange(BatchReadbackEvidence.For(
                "move_component",
                string.Empty,
                "displacement",
                new[]
                {
                    new BatchItemMeasurement(
                        name,
                        0d,
                        UnitConvert.MetersToMm(displacement.AlongRequestMeters),
                        UnitConvert.MetersToMm(displacement.RequestedMeters),
                        true,
                        null)
                },
                "mm"));
            summary.Add("moved " + measuredText);
        }

        // Reached only when every requested part passed. The message joins the summaries, for
        // example "turned 90.00° and moved (10.00, 0.00, 0.00) mm".
        return new OperationResult
        {
            Success = true,
            FeatureName = name,
            FeatureCountDelta = 0,
            Warnings = warnings.ToArray(),
            UserFacingMessage = $"Component **{name}** {string.Join(" and ", summary)}.",
            MutationReceipt = BatchReadbackEvidence.Merge("move_component", true, evidence),
        }.WithDetail("placement", ComponentPlacement.Row(component), null);
    }

    /// <summary>
    /// Describes the turn that actually happened for the no-turn failure. Below the threshold it
    /// reports no change; otherwise it gives the angle and how closely the measured axis aligns
    /// with the requested one, as a percentage.
    /// </summary>
    private static string WhatItDidTurnBy(ComponentTransform.RelativeTurn turn)
    {
        if (turn.AngleRadians < MinRotationRadians)
            return "Its orientation did not change at all. ";

        string halfTurnNote = turn.DirectionIsAmbiguous
            ? " A half turn has no direction: it is its own reverse."
            : "";

        return $"Its orientation DID change — {UnitConvert.RadiansToDegrees(turn.AngleRadians):F2}° about an axis "
            + $"that lines up {turn.AxisAlignment:P0} with the one you asked for.{halfTurnNote} The component is NOT where "
            + "it started, so re-read it with get_component_details before mating against it. ";
    }

    /// <summary>
    /// Picks guidance from the fixed state: fixed points to float_component, not fixed points to
    /// mates, and unreadable asks for both checks.
    /// </summary>
    private static string OrientationHoldNote(IComponent2 comp)
    {
        bool? isFixed = IsFixed(comp);
        if (isFixed.HasValue)
        {
            return isFixed.Value
                ? "It is FIXED in the assembly — call float_component before moving it."
                : "It is not fixed, so a mate is what holds it: call validate_mates or find_mates_for_component to identify the constraining mate, and remove or edit it before retrying.";
        }

        return "Whether it is fixed could not be read — check that with get_component_details, and the mates with validate_mates, before retrying.";
    }

    /// <summary>
    /// Any exception from the COM call becomes null, so building a failure message cannot itself
    /// throw.
    /// </summary>
    private static bool? IsFixed(IComponent2 comp)
    {
        try
        {
            return comp.IsFixed();
        }
        catch
        {
            return null;
        }
    }
}
