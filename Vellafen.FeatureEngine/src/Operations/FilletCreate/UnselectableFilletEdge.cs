namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// An edge of a spec that the selection manager could not select, recorded instead
/// of throwing beside the fillets that did select, so a caller sees which of its
/// edge IDs went nowhere along with the rest of the outcome.
/// </summary>
/// <param name="TargetId">
/// The PID: the selector the caller asked for, returned verbatim.
/// </param>
/// <param name="Reason">
/// Why the edge was not selected.
/// </param>
internal sealed record UnselectableFilletEdge(string TargetId, string Reason);
