using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The replica action of a reference element that shows nothing — hidden or dangling — which
/// builds nothing and is reported as skipped.
/// </summary>
internal static class ReplicaUnshown
{
    /// <summary>
    /// Only NotShown and Dangling produce an element. Null or any other value gives null, and the
    /// caller builds the element as usual.
    /// </summary>
    public static ReplicaElement? Element(string phase, string name, DdmUnshown? unshown) =>
        Why(unshown) is { } why
            ? new ReplicaElement(phase, name, context => context.Log.Skipped(phase, name, why), 1)
            : null;

    private static string? Why(DdmUnshown? unshown) => unshown switch
    {
        DdmUnshown.Hidden =>
            "SolidWorks hides it in the reference, so the reference shows nothing here to replicate",
        DdmUnshown.DanglingWithNothingDrawn =>
            "it is dangling in the reference and SolidWorks draws nothing for it, so the reference " +
            "shows nothing here to replicate",
        _ => null,
    };
}
