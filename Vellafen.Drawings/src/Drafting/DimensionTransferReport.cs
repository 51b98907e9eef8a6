namespace Vellafen.Drawings.Drafting;

/// <summary>
/// What a transfer of a drawing's dimensions did about a reference: how closely the
/// correspondence held, and how many dimensions were matched, added, dropped and skipped.
/// </summary>
public sealed record DimensionTransferReport(string Reference, double Correspondence, int Matched, int Added, int Dropped, int Skipped);
