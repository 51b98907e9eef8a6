using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.ReplaceComponent;

/// <summary>
/// The path a swap is driven at, an optional warning to report to the caller, and whether the
/// swap may go ahead.
/// </summary>
internal readonly record struct ReplacementChoice(string Path, string? Warning, PreconditionResult Check);
