using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Keeps SolidWorks from asking about a dimension while one is given
/// one.
/// </summary>
public static class SketchDimensionPrompts {
    /// <summary>
    /// The reason a suppressed sketch can decline: SolidWorks opens a
    /// dialog for every dimension a command adds when this is on, and
    /// a session with nobody at it waits in one beneath the detector —
    /// it times out without ever seeing it.
    /// </summary>
    public const string StayedOn =
        "SolidWorks' dimension-entry prompts could not be switched off, "
        + "so each dimension would have opened a dialog.";

    /// <summary>
    /// Switches the two dialogs off for as long as the session holds —
    /// the one confirming a dimension a command is about to give, and
    /// the one a typed expression is checked against — and puts them
    /// back when it disposes, whichever verb the session belonged to.
    /// </summary>
    public static SystemOptionScope Suppress(ISldWorks app) {
        // The out value is discarded. Whether the options were actually held is left to the
        // returned scope, and a caller that cannot hold them can decline with StayedOn.
        return SystemOptionScope.TryHold(app, out _, Suppressed);
    }

    /// <remarks>
    /// The dimension-entry confirmation is switched off because it is
    /// the one that opens a dialog; the expression check, which keeps
    /// the same confirmation from following, because typing what is
    /// held would otherwise call up the mixed-units confirmation — one
    /// more dialog between a name and the leaf the session is about to
    /// give it. The document-error dialog is switched on, because a
    /// dialog nobody answers stalls the session holding the gate: a
    /// leaf lost to damage in the part is answered with no, and the
    /// leaf given fails, which is what a verb reports.
    /// </remarks>
    private static readonly SystemOptionWrite[] Suppressed = [
        SystemOptions.Toggle(swUserPreferenceToggle_e.swExpressionEvaluationCheck).To(false),
        SystemOptions.Toggle(swUserPreferenceToggle_e.swInputDimValOnCreate).To(false),
        SystemOptions.Toggle(swUserPreferenceToggle_e.swStopProcessingOnModelDataLoadingErrors).To(true),
    ];
}
