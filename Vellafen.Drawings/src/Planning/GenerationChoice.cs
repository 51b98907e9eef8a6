using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>The standard choice and the assembly style a run is generated with.</summary>
public sealed record GenerationChoice(DrawingStandardChoice Choice, AssemblyStyle Style);
