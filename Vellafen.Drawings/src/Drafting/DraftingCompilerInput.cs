using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Inputs for compiling a drawing: the model summary, the optional standard
/// rules and part-type decision, the drafting standard and optional requested
/// front view, sheet and scale.
/// </summary>
public sealed class DraftingCompilerInput
{
    /// <summary>
    /// Required: an object initializer that omits Model does not compile, so every input carries a
    /// model summary.
    /// </summary>
    public required ModelContextSummary Model { get; init; }
    public StandardRuleSet? Rules { get; init; }
    public PartTypeDecision? PartType { get; init; }
    /// <summary>
    /// Defaults to "ASME" when the caller sets no standard.
    /// </summary>
    public string DraftingStandard { get; init; } = "ASME";
    public string? PreferredFrontView { get; init; }
    public string? RequestedSheet { get; init; }
    /// <summary>
    /// Null leaves the scale unspecified.
    /// </summary>
    public double? RequestedScale { get; init; }
}
