using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations;

/// <summary>
/// Resolves whether a sketch-consuming operation receives an explicit sketch reference or the
/// driver's deterministic exactly-one-sketch auto-pick.
/// </summary>
/// <remarks>
/// Holds the chosen sketch's name, a provenance note when the sketch was picked automatically, and
/// the refusal when no single sketch could be chosen.
/// </remarks>
public sealed record ProfileSketchChoice(string? SketchName, string? AutoPickNote, OperationResult? Refusal);
