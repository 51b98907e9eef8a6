using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.RefPlane;

/// <summary>
/// Recovery guidance for hinge references. Kept pure (no SolidWorks/COM input) so it is
/// unit-testable without an interactive session. For a plane with a known hinge axis the
/// recovery is to omit reference2 and let the tool materialize that plane's hinge axis.
/// </summary>
internal static class RefPlaneHingeRecovery
{
    /// <summary>
    /// Stock axis names do not resolve as features.
    /// </summary>
    internal const string NamedAxesDoNotResolve =
        "'X Axis', 'Y Axis' and 'Z Axis' are not features on a stock part and never resolve by name.";

    /// <summary>
    /// Advice depends on whether reference1 maps to hinge axis letters: if it does, omit
    /// reference2; if not, create an axis or pass an edge first. Both versions end with the note
    /// about named stock axes.
    /// </summary>
    internal static string For(string? reference1)
    {
        if (ReferenceAxisFactory.HingeAxisLettersForPlane(reference1) is null)
        {
            return "Create the hinge first with create_reference_axis(axisType='twoPlanes', ...) " +
                   "and pass its name as reference2, or pass an edge PID from get_selection(). " +
                   NamedAxesDoNotResolve;
        }

        return $"Omit reference2 — for '{reference1}' this tool materializes the hinge " +
               "axis itself. Pass reference2 only for an edge PID from get_selection() or " +
               $"an axis that already exists in the tree. {NamedAxesDoNotResolve}";
    }
}
