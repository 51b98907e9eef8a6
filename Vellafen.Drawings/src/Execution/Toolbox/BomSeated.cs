namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>Where the BOM ended up, and what the caller should be warned about.</summary>
internal sealed record BomSeated(string Where, IReadOnlyList<string> Warnings);
