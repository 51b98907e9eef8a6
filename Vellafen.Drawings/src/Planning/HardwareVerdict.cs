namespace Vellafen.Drawings.Planning;

/// <summary>
/// Why a part was kept off the manufactured list; <paramref name="Authoritative"/> is true when
/// the evidence is certain rather than a name suggestion.
/// </summary>
public sealed record HardwareVerdict(string Path, string Reason, bool Authoritative);
