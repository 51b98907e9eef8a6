using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Families;

namespace Vellafen.Drawings.Drafting;

/// <summary>What the view coverage decision is taken from: the model, its archetype and orientation, and the family's measures.</summary>
public sealed class ViewCoverageInput
{
    public required ModelContextSummary Model { get; init; }

    public required ArchetypeDecision Archetype { get; init; }

    public required OrientationDecision Orientation { get; init; }

    /// <summary>The view roles a learned overlay answered with, if it did.</summary>
    public IReadOnlyList<string>? LearnedViewRoles { get; init; }

    /// <summary>The rule a learned overlay answered the view roles with.</summary>
    public string? LearnedViewRuleId { get; init; }

    public bool TheStandardSaysWhatGetsADetail { get; init; }

    public bool FirstAngle { get; init; }

    /// <summary>The text height asked for; <c>null</c> takes the family's dimension text height.</summary>
    public double? TextHeightMm { get; init; }

    /// <summary>
    /// An explicit height always wins; otherwise the family's dimension text height applies.
    /// </summary>
    public double TextHeight => TextHeightMm ?? Family.Mm(FamilyClauses.DimensionTextHeightMm);

    /// <summary>
    /// These three derived measures read the family on each access, so replacing Family changes
    /// them too.
    /// </summary>
    public IReadOnlyList<double> DetailLadder => Family.Numbers(FamilyClauses.DetailEnlargementLadder);

    public double LegibleFeatureFactor => Family.Number(FamilyClauses.LegibleFeatureFactorOfTextHeight);

    public bool IncludeIsometric { get; init; } = true;

    /// <summary>
    /// Without a family given, measures come from the default family table.
    /// </summary>
    public FamilyTable Family { get; init; } = FamilyTables.Default;

    /// <summary>
    /// Defaults to full size when no scale is given.
    /// </summary>
    public double Scale { get; init; } = 1d;
}
