namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>One creation run, and the file it wrote.</summary>
internal sealed record DrawingCreation(DrawingsWriteAnswer Answer, string? DrawingPath);
