using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Planning;

/// <summary>What the part being drawn brings to a reference's arrangement: its model, whether a
/// flat pattern is drawn, the drawing decisions, the requested scale (null when the drawing works
/// it out), the scale to fall back on when the reference's sheet states none, the projection to
/// fall back on, and the keep-out zones the standard learned.</summary>
public sealed record ReferenceTarget(
    ModelContextSummary Model,
    bool MakesAFlatPattern,
    DrawingDecisions Decisions,
    double? RequestedScale,
    double FallbackScale,
    string Projection,
    IReadOnlyList<KeepOutZone>? LearnedKeepOuts);

/// <summary>The part's views arranged as a reference sheet arranges them: the views, the one sheet
/// they are drawn on, its projection and keep-outs, the reference followed, the palette and
/// revision table the reference prints, the warning when the arrangement only holds in part, and
/// whether the reference's own arrangement is held (false when the views were laid out by
/// projection on its sheet).</summary>
public sealed record ReferencePlacement(
    List<DrawingViewSpec> Views,
    DrawingSheetPlan Sheet,
    string Projection,
    List<KeepOutZone> KeepOuts,
    FollowedReference Followed,
    DocumentStyle Style,
    ReferenceTable? RevisionTable,
    string? FitWarning,
    bool HoldsTheReferencesArrangement);
