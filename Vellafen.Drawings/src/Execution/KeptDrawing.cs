namespace Vellafen.Drawings.Execution;

/// <summary>A drawing left in place, and why it was kept.</summary>
public sealed record KeptDrawing(string Path, WhyKept Why);
