namespace Vellafen.FeatureEngine.Operations.FilletCreate;

/// <summary>
/// An edge whose group the host refused, with the host's own report attached, so a
/// caller sees what it asked for and what the host refused, per edge.
/// </summary>
/// <param name="TargetId">
/// The PID of the edge: the selector the caller asked for, returned verbatim.
/// </param>
/// <param name="SolidWorksReport">
/// The host's report verbatim.
/// </param>
internal sealed record RefusedFilletEdge(string TargetId, string SolidWorksReport);
