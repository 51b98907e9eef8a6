/*
 * Chooses the result in three tiers. First, a refusal derived from the pass's return code. Next, a
 * sketch that is still not fully defined, reported as an error if the pass faulted and as a silent
 * failure otherwise. Last, success with a readback receipt that compares the status before and
 * after the pass against an expected status. Every tier carries the same details dictionary, so
 * callers see the statuses, anchoring, restore counts and return code whichever branch is taken.
 */
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Turns a <see cref="SketchAutoConstrainOutcome"/> and the sketch's before/after solver
/// status into the <see cref="OperationResult"/> the caller acts on.
/// </summary>
internal static class FullyDefineSketchReport
{
    /// <summary>
    /// The quantity label recorded in the success receipt.
    /// </summary>
    private const string ConstrainedStatusQuantity = "constrained status";

    public static OperationResult Build(
        string sketchName,
        int statusBefore,
        int? statusAfter,
        FullyDefineSketchSpec spec,
        SketchAutoConstrainOutcome outcome)
    {
        var details = Details(statusBefore, statusAfter, outcome);

        // A refusal is checked before the status, so a recognised refusal code wins even when the
        // status after the pass would count as fully defined.
        var refusal = SketchAutoDefineStatus.Refusal(outcome.ReturnCode, sketchName);
        if (refusal is not null)
        {
            return refusal with { Details = details };
        }

        // This judges the status read after the pass, not outcome.StatusReached, which appears
        // only in the details.
        if (!SketchSolveStatus.IsFullyDefined(statusAfter))
        {
            string detail = Unresolved(sketchName, statusAfter, spec, outcome);
            // Only a Faulted pass becomes an Error. Every other outcome becomes a SilentFailure,
            // and both use code 0.
            return (outcome.Result == AutomaticDefinition.Faulted
                ? OperationResult.Error(detail, 0)
                : OperationResult.SilentFailure(detail, 0)) with
            {
                Details = details
            };
        }

        // The readback expects the literal status 3, and a mismatch with it is marked as a
        // contradiction.
        return new OperationResult
        {
            Success = true,
            FeatureName = sketchName,
            FeatureCountDelta = 0,
            MutationReceipt = ValueReadbackEvidence.Receipt(
                "fully_define_sketch",
                ConstrainedStatusQuantity,
                new ValueReadback(
                    sketchName,
                    SketchSolveStatus.Describe(statusBefore),
                    SketchSolveStatus.Describe(statusAfter),
                    SketchSolveStatus.Describe(3),
                    MismatchIsContradiction: true)),
            UserFacingMessage =
                $"Fully defined sketch '{sketchName}' — SolidWorks auto-added {Added(spec)} so it can be " +
                "hand-edited and parametrically resized.",
            Details = details
        };
    }

    /// <summary>
    /// The message joins the failure description, the cause and a remedy. The remedy is told
    /// whether both kinds of addition were enabled.
    /// </summary>
    private static string Unresolved(
        string sketchName,
        int? statusAfter,
        FullyDefineSketchSpec spec,
        SketchAutoConstrainOutcome outcome)
        => string.Concat(
            $"fully_define_sketch could not fully define sketch '{sketchName}' with {Added(spec)}. " +
            $"{SketchAutoConstrain.DescribeFailure(outcome, statusAfter)} {Cause(spec, outcome)}",
            SketchAutoConstrain.RemedyAfter(
                outcome, statusAfter, sketchName, spec.AddRelations && spec.AddDimensions));

    /// <summary>
    /// Only the first matching cause is reported. Each non-empty cause ends with a space so it
    /// joins cleanly with the remedy that follows.
    /// </summary>
    private static string Cause(FullyDefineSketchSpec spec, SketchAutoConstrainOutcome outcome)
    {
        // A pass that never started has no cause worth naming here.
        if (outcome.Result == AutomaticDefinition.NotAttempted)
        {
            return "";
        }

        if (!spec.AddRelations)
        {
            return "addRelations was false, so no geometric relations were added. ";
        }

        if (!spec.AddDimensions)
        {
            return "addDimensions was false, so no driving dimensions were added. ";
        }

        // This is reached only with both flags on. The cause is then whether the dimensions were
        // anchored to an origin datum.
        if (!outcome.DimensionsAnchored)
        {
            return "No origin datum could be selected, so the auto-dimensions are not anchored " +
                   "to the origin and the profile can still move as a whole. ";
        }

        return "";
    }

    /// <summary>
    /// With only AddRelations false, this gives "dimensions". Both flags false would also give
    /// "dimensions", but ValidateSpec refuses that case earlier.
    /// </summary>
    private static string Added(FullyDefineSketchSpec spec)
    {
        if (spec.AddRelations && spec.AddDimensions)
        {
            return "relations and dimensions";
        }

        return spec.AddRelations ? "relations" : "dimensions";
    }

    /// <summary>
    /// A null Restore gives takenBack false and zero for all three counts.
    /// </summary>
    private static Dictionary<string, object?> Details(
        int statusBefore,
        int? statusAfter,
        SketchAutoConstrainOutcome outcome)
        => new()
        {
            ["statusBefore"] = SketchSolveStatus.Describe(statusBefore),
            ["statusReached"] = SketchSolveStatus.Describe(outcome.StatusReached),
            ["statusAfter"] = SketchSolveStatus.Describe(statusAfter),
            ["fullyDefined"] = SketchSolveStatus.IsFullyDefined(statusAfter),
            ["dimensionsAnchored"] = outcome.DimensionsAnchored,
            ["takenBack"] = outcome.Restore is not null,
            ["dimensionsRemoved"] = outcome.Restore?.DimensionsRemoved ?? 0,
            ["relationsRemoved"] = outcome.Restore?.RelationsRemoved ?? 0,
            ["relationsPutBack"] = outcome.Restore?.RelationsPutBack ?? 0,
            ["returnCode"] = outcome.ReturnCode
        };
}
