using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>What a resolved mirror source is typed as: its path and the part-type decision
/// taken for it.</summary>
/// <param name="Path">The resolved source's own path.</param>
public sealed record MirrorSourceTyping(string Path, PartTypeDecision Decision);
