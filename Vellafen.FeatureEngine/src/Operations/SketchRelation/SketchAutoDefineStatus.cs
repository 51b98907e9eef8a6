/*
 * Turns the integer status of the automatic-definition call into a refusal for the caller. Status
 * 0 gives null. Any other value gives a failed OperationResult whose error type, reason and next
 * step come from Classify. Its message names the sketch, the status's swAutodimStatus_e name from
 * Name, and the raw number.
 */
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// What the automatic-definition pass returns, and the refusal each non-success value names.
/// </summary>
internal static class SketchAutoDefineStatus
{
    /// <summary>
    /// Zero is the only value counted as a run; every other value, negative ones included, leads to
    /// a refusal.
    /// </summary>
    public static bool Ran(int status) => status == 0;

    /// <summary>The refusal one non-success value stands for — same shape as a failed structural set: nothing partial, and what to do next.</summary>
    public static OperationResult? Refusal(int status, string sketchName)
    {
        if (Ran(status)) return null;
        var (errorType, why, resolution) = Classify(status);
        // The same text fills UserFacingMessage and the single Errors entry, so callers that read
        // either see identical wording.
        var message = $"fully_define_sketch did not run on '{sketchName}': SolidWorks refused the call with {Name(status)} ({status}). {why} No relation or dimension was added.";
        return new OperationResult
        {
            Success = false, ErrorType = errorType, FeatureName = sketchName,
            UserFacingMessage = message, Resolution = resolution, Errors = new[] { message },
        };
    }

    /// <summary>
    /// Enum.IsDefined guards the cast, so a value outside swAutodimStatus_e prints a fixed phrase
    /// instead of a bare number as its name; 99 reads "an undocumented status (99)".
    /// </summary>
    private static string Name(int status) =>
        Enum.IsDefined(typeof(swAutodimStatus_e), status) ? ((swAutodimStatus_e)status).ToString() : "an undocumented status";

    /// <summary>
    /// Any status matched by no listed arm, such as 17 or -1, falls to the discard arm and gets
    /// error type "ERROR".
    /// </summary>
    private static (string ErrorType, string Why, string Resolution) Classify(int status) => status switch
    {
        3 or 5 =>
            ("PRECONDITION_FAILED", "Auto-define works on a 2D sketch in a part or assembly only, and retrying refuses again.", ByHand),
        6 or 8 =>
            ("PRECONDITION_FAILED", "The sketch holds nothing to define.", "Draw the profile first, then call fully_define_sketch."),
        7 =>
            ("PRECONDITION_FAILED", "The sketch was already over-defined before the call, so auto-define declined to add more.", "Remove the redundant relation or dimension, then retry."),
        9 or 10 =>
            ("PRECONDITION_FAILED", "Auto-define cannot work with the entities this sketch contains.", ByHand),
        >= 11 and <= 16 =>
            ("PRECONDITION_FAILED", "The origin datum this tool pre-selects was not usable for the dimension pass.", "Retry with addDimensions=false to add relations only, then dimension the profile with sketch_set_dimension."),
        2 or 4 =>
            ("PRECONDITION_FAILED", "SolidWorks had no sketch open for editing when the call landed.", "Confirm the sketch name with list_features, then retry."),
        1 =>
            ("VALIDATION_FAILED", "SolidWorks rejected the auto-define options this tool sent.", ByHand),
        _ => ("ERROR", "The auto-define solver ran out of solutions for this profile.", ByHand),
    };

    /// <summary>
    /// Shared resolution for the statuses that have no more specific next step.
    /// </summary>
    private static string ByHand => "Define it by hand with add_sketch_relation / sketch_set_dimension.";
}
