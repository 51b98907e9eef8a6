using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// One planned view on a layout sheet. Box is the placement rectangle read through RectGeometry, so
/// Centre is recomputed from it on every access and a new array is returned each time.
/// </summary>
public sealed record ReferenceLayoutView(
    string Name,
    ReferenceViewRole Role,
    string Kind,
    string Parent,
    string Side,
    double[] Box,
    double ScaleFactor,
    string DisplayMode,
    string? Label = null,
    bool LabelAbove = false,
    bool BendNotes = false,
    ViewOverallSize? OverallSize = null,
    int? Dimensions = null,
    DdmTextFormat? LabelFormat = null,
    ReferenceViewFrame? Frame = null)
{
    /// <summary>Box centre.</summary>
    public double[] Centre => new[] { RectGeometry.CentreX(Box), RectGeometry.CentreY(Box) };
}

/// <summary>
/// A planned sheet and its contents. ShowsAPartsList is true with balloons alone, even when Bom is
/// null.
/// </summary>
public sealed record ReferenceLayoutSheet(
    int Number,
    double WidthMm,
    double HeightMm,
    string PaperToken,
    double? Scale,
    string Projection,
    string? SheetFormatFile,
    IReadOnlyList<ReferenceLayoutView> Views,
    IReadOnlyList<double[]> KeepOuts,
    ReferenceTable? RevisionTable = null,
    ReferenceTable? Bom = null,
    bool Balloons = false)
{
    /// <summary>True when the sheet carries a parts list: a BOM table, or balloons
    /// that refer to one.</summary>
    public bool ShowsAPartsList => Bom is not null || Balloons;

    /// <summary>
    /// Defaults to an empty list, so readers never see null unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<ReferenceSheetNote> GeneralNotes { get; init; }
        = Array.Empty<ReferenceSheetNote>();

    public IReadOnlyList<ReferenceLeaderNote> LeaderNotes { get; init; }
        = Array.Empty<ReferenceLeaderNote>();

    /// <summary>Number of weld symbols on the sheet. 0 = none.</summary>
    public int WeldSymbols { get; init; }
}

/// <summary>One view's label text plus the anchor box the label is measured toward,
/// and the text format it is drawn with.</summary>
internal sealed record LabelCandidate(string Text, double[] Box, DdmTextFormat Format);
