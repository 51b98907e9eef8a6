namespace Vellafen.Drawings.Families;

/// <summary>
/// The clauses a family table answers, by name.
/// </summary>
public static class FamilyClauses
{
    /// <summary>The learned rule the first dimension offset and the pitch are read from.</summary>
    private const string LearnedOffsets = "learn.dimensions.offsets";

    /// <summary>
    /// Carries no RulePath, like every clause declared without one, so it is always read from the
    /// family table and never learned.
    /// </summary>
    public static readonly FamilyClause SheetDefaultSize = new FamilyClause("sheet.defaultSize");

    /// <summary>The size a sheet grows to when its content will not fit the one it was given.</summary>
    public static readonly FamilyClause SheetSizeLadder = new FamilyClause("sheet.sizeLadder");

    /// <summary>
    /// The projection a view is drawn in where the arrangement does not state one.
    /// </summary>
    public static readonly FamilyClause SheetProjection = new FamilyClause("sheet.projection",
        RulePath: "learn.sheet.projection");

    /// <summary>
    /// The distance between the sheet's edge and its border.
    /// </summary>
    public static readonly FamilyClause SheetBorderMarginMm = new FamilyClause("sheet.borderMarginMm");

    /// <summary>
    /// The margin a sheet grows beyond its content's extent rather than drawing
    /// content that close to its edge.
    /// </summary>
    public static readonly FamilyClause SheetFitMarginMm = new FamilyClause("sheet.fitMarginMm");

    /// <summary>The distance a layout's content box is inset from the border.</summary>
    public static readonly FamilyClause SheetEdgeMarginMm = new FamilyClause("sheet.edgeMarginMm");

    /// <summary>The title block's width.</summary>
    public static readonly FamilyClause TitleBlockWidthMm = new FamilyClause("sheet.titleBlockWidthMm");

    /// <summary>The title block's height on the family's smallest size.</summary>
    public static readonly FamilyClause TitleBlockHeightMm = new FamilyClause("sheet.titleBlockHeightMm");

    /// <summary>The size <see cref="TitleBlockHeightMm"/> is given on.</summary>
    public static readonly FamilyClause TitleBlockMeasuredOnSize = new FamilyClause("sheet.titleBlockMeasuredOnSize");

    /// <summary>
    /// Read from the table only. How the exponent is applied to TitleBlockHeightMm across sizes is
    /// up to its consumer.
    /// </summary>
    public static readonly FamilyClause TitleBlockGrowthExponent = new FamilyClause("sheet.titleBlockGrowthExponent");

    /// <summary>
    /// The scales a view may finally be drawn at.
    /// </summary>
    public static readonly FamilyClause ScaleLadder = new FamilyClause("scale.ladder");

    /// <summary>
    /// The smallest gap the placer keeps between two views or a view and a border.
    /// </summary>
    public static readonly FamilyClause ViewMinGapMm = new FamilyClause("views.minGapMm");

    /// <summary>
    /// A gap's design value as a share of the sheet: between views, and from an
    /// annotation band to the view beyond it.
    /// </summary>
    public static readonly FamilyClause ViewComfortGapSheetFraction = new FamilyClause("views.comfortGapSheetFraction");

    /// <summary>
    /// The same gap as a multiple of the standard's minimum.
    /// </summary>
    public static readonly FamilyClause ViewComfortGapFloorMultiple = new FamilyClause("views.comfortGapFloorMultiple");

    /// <summary>
    /// The ceiling on the same gap.
    /// </summary>
    public static readonly FamilyClause ViewComfortGapCeilingMm = new FamilyClause("views.comfortGapCeilingMm");

    /// <summary>
    /// The gaps the fitter falls back to, in order, only when the design value
    /// does not fit the scaled sheet.
    /// </summary>
    public static readonly FamilyClause ViewFitGapMm = new FamilyClause("views.fitGapMm");

    /// <summary>The share of the sheet envelope the isometric may grow to.</summary>
    public static readonly FamilyClause IsometricShareOfEnvelope = new FamilyClause("views.isometricShareOfEnvelope");

    /// <summary>
    /// The enlargement factors a feature too small to read at the view's scale is
    /// detailed at.
    /// </summary>
    public static readonly FamilyClause DetailEnlargementLadder = new FamilyClause("views.detailEnlargementLadder");

    /// <summary>
    /// A detail circle's smallest radius.
    /// </summary>
    public static readonly FamilyClause DetailMinRadiusMm = new FamilyClause("views.detailMinRadiusMm");

    /// <summary>
    /// The multiple of the sheet text height a feature must measure to be legible.
    /// </summary>
    public static readonly FamilyClause LegibleFeatureFactorOfTextHeight = new FamilyClause("views.legibleFeatureFactorOfTextHeight");

    /// <summary>Whether the standard draws a pictorial where no arrangement says otherwise.</summary>
    public static readonly FamilyClause ArrangementDrawsAPictorial = new FamilyClause("arrangement.drawsAPictorial");

    /// <summary>Where the side view goes when the selection does not say.</summary>
    public static readonly FamilyClause ArrangementSideViewSide = new FamilyClause("arrangement.sideViewSide");

    /// <summary>Where the pictorial goes when the selection does not say.</summary>
    public static readonly FamilyClause ArrangementPictorialCorner = new FamilyClause("arrangement.pictorialCorner");

    /// <summary>
    /// The gap beside a projection, as a share of the drawable's width.
    /// </summary>
    public static readonly FamilyClause ArrangementSideGapOfDrawableWidth = new FamilyClause("arrangement.sideGapOfDrawableWidth");

    /// <summary>The gap below a projection, as a share of the drawable's height.</summary>
    public static readonly FamilyClause ArrangementPlanGapOfDrawableHeight = new FamilyClause("arrangement.planGapOfDrawableHeight");

    /// <summary>
    /// Whether the pictorial is drawn shaded where the selection does not say.
    /// </summary>
    public static readonly FamilyClause ArrangementPictorialDisplayMode = new FamilyClause("arrangement.pictorialDisplayMode");

    /// <summary>
    /// The height dimension text is drawn at; a learned value wins over the table's.
    /// </summary>
    public static readonly FamilyClause DimensionTextHeightMm = new FamilyClause("dimensions.textHeightMm",
        RulePath: "learn.dimensions.textHeightMm");

    /// <summary>
    /// The least height dimension text may be drawn at.
    /// </summary>
    public static readonly FamilyClause DimensionMinimumTextHeightMm = new FamilyClause("dimensions.minimumTextHeightMm");

    /// <summary>
    /// The dimension line's least distance from the view it measures; the median
    /// of the learned first offset wins over the table's.
    /// </summary>
    public static readonly FamilyClause DimensionFirstOffsetMinimumMm = new FamilyClause("dimensions.firstOffsetMinimumMm",
        RulePath: LearnedOffsets,
        RuleIsScoped: true,
        RuleValuePath: new[] { "firstOffsetMm", "median" });

    /// <summary>
    /// The distance the first dimension line is drawn at beyond the view.
    /// </summary>
    public static readonly FamilyClause DimensionFirstOffsetDrawnMm = new FamilyClause("dimensions.firstOffsetDrawnMm");

    /// <summary>
    /// The distance between successive dimension lines; the median of the learned
    /// pitch wins over the table's.
    /// </summary>
    public static readonly FamilyClause DimensionPitchMm = new FamilyClause("dimensions.pitchMm",
        RulePath: LearnedOffsets,
        RuleIsScoped: true,
        RuleValuePath: new[] { "pitchMm", "median" });

    /// <summary>The least band worth drawing where measurements are available.</summary>
    public static readonly FamilyClause DimensionBandDrawableMinMm = new FamilyClause("dimensions.bandDrawableMinMm");

    /// <summary>The widest the first offset may grow before the band outgrows the sheet.</summary>
    public static readonly FamilyClause DimensionOffsetDrawableMaxMm = new FamilyClause("dimensions.offsetDrawableMaxMm");

    /// <summary>The same limit on the pitch.</summary>
    public static readonly FamilyClause DimensionPitchDrawableMaxMm = new FamilyClause("dimensions.pitchDrawableMaxMm");

    /// <summary>
    /// How many rows of the dimension budget each side of a view takes.
    /// </summary>
    public static readonly FamilyClause DimensionBudgetRowsPerSide = new FamilyClause("dimensions.budgetRowsPerSide");

    /// <summary>
    /// Table-only, like its companion EdgeBreakNote.
    /// </summary>
    public static readonly FamilyClause EdgeBreakNoteThresholdMm = new FamilyClause("dimensions.edgeBreakNoteThresholdMm");

    /// <summary>
    /// The most dimensions one view may carry.
    /// </summary>
    public static readonly FamilyClause MaxDimensionsPerView = new FamilyClause("annotations.maxDimensionsPerView");

    /// <summary>
    /// The room reserved between two facings' bands for annotations; stepped down
    /// in <see cref="AnnotationLaneShrinkSteps"/> when the sheet cannot spare it.
    /// </summary>
    public static readonly FamilyClause AnnotationLaneReserveMm = new FamilyClause("annotations.laneReserveMm");

    /// <summary>
    /// Table-only. It is read beside AnnotationLaneReserveMm, but how the two combine is set by
    /// their consumer.
    /// </summary>
    public static readonly FamilyClause AnnotationLanePlainSideFraction = new FamilyClause("annotations.lanePlainSideFraction");

    /// <summary>
    /// The reserve steps, the design value first.
    /// </summary>
    public static readonly FamilyClause AnnotationLaneShrinkSteps = new FamilyClause("annotations.laneShrinkSteps");

    /// <summary>
    /// The longest leader the placer asks for.
    /// </summary>
    public static readonly FamilyClause MaxLeaderMm = new FamilyClause("annotations.maxLeaderMm");

    /// <summary>A balloon's diameter.</summary>
    public static readonly FamilyClause BalloonDiameterMm = new FamilyClause("annotations.balloonDiameterMm");

    /// <summary>
    /// How far a leader note's text stands past the leader's end.
    /// </summary>
    public static readonly FamilyClause LeaderNoteTextOffsetMm = new FamilyClause("annotations.leaderNoteTextOffsetMm");

    /// <summary>
    /// How close to the sheet's border a leader note may stand.
    /// </summary>
    public static readonly FamilyClause LeaderNoteSheetMarginMm = new FamilyClause("annotations.leaderNoteSheetMarginMm");

    /// <summary>A parts list row's height.</summary>
    public static readonly FamilyClause BomRowHeightMm = new FamilyClause("tables.bomRowHeightMm");

    /// <summary>What one wrapped line adds to a parts list row.</summary>
    public static readonly FamilyClause BomWrappedLineMm = new FamilyClause("tables.bomWrappedLineMm");

    /// <summary>The parts list's cell text height.</summary>
    public static readonly FamilyClause BomTextHeightMm = new FamilyClause("tables.bomTextHeightMm");

    /// <summary>The parts list's width.</summary>
    public static readonly FamilyClause BomWidthMm = new FamilyClause("tables.bomWidthMm");

    /// <summary>The columns a parts list is drawn with.</summary>
    public static readonly FamilyClause BomColumns = new FamilyClause("tables.bomColumns");

    /// <summary>
    /// How many characters the description column wraps at.
    /// </summary>
    public static readonly FamilyClause BomDescriptionCharsPerLine = new FamilyClause("tables.bomDescriptionCharsPerLine");

    /// <summary>
    /// How many characters the part number column wraps at.
    /// </summary>
    public static readonly FamilyClause BomPartNumberCharsPerLine = new FamilyClause("tables.bomPartNumberCharsPerLine");

    /// <summary>
    /// The callout clauses from here down are table-only strings, so a family's notation never
    /// changes through learned rules.
    /// </summary>
    public static readonly FamilyClause CalloutGrammar = new FamilyClause("callout.grammar");

    public static readonly FamilyClause CalloutQuantityPrefix = new FamilyClause("callout.quantityPrefix");

    public static readonly FamilyClause CalloutDiameterSymbol = new FamilyClause("callout.diameterSymbol");

    public static readonly FamilyClause CalloutThroughSuffix = new FamilyClause("callout.throughSuffix");

    public static readonly FamilyClause CalloutDepthPrefix = new FamilyClause("callout.depthPrefix");

    public static readonly FamilyClause CalloutCounterborePrefix = new FamilyClause("callout.counterborePrefix");

    public static readonly FamilyClause CalloutCountersinkPrefix = new FamilyClause("callout.countersinkPrefix");

    public static readonly FamilyClause CalloutRadiusPrefix = new FamilyClause("callout.radiusPrefix");

    /// <summary>
    /// The word a chamfer keeps in its own note.
    /// </summary>
    public static readonly FamilyClause CalloutChamferText = new FamilyClause("callout.chamferText");

    /// <summary>
    /// Table-only.
    /// </summary>
    public static readonly FamilyClause CalloutCarriesDepth = new FamilyClause("callout.carriesDepth");

    /// <summary>
    /// Table-only note text.
    /// </summary>
    public static readonly FamilyClause FilletGroupNote = new FamilyClause("notes.filletGroup");

    public static readonly FamilyClause EdgeBreakNote = new FamilyClause("notes.edgeBreak");

    /// <summary>
    /// Table-only.
    /// </summary>
    public static readonly FamilyClause LetterSequence = new FamilyClause("labels.letterSequence");

    /// <summary>
    /// The placeholder a title block's date field is written with.
    /// </summary>
    public static readonly FamilyClause DatePattern = new FamilyClause("dates.pattern");

    /// <summary>
    /// Table-only, like MetricTolerances.
    /// </summary>
    public static readonly FamilyClause InchTolerances = new FamilyClause("tolerances.inch");

    public static readonly FamilyClause MetricTolerances = new FamilyClause("tolerances.metric");

    /// <summary>Every clause, ordered by name.</summary>
    public static readonly IReadOnlyList<FamilyClause> All = typeof(FamilyClauses)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .Where(field => field.FieldType == typeof(FamilyClause))
        .Select(field => (FamilyClause)field.GetValue(null)!)
        .OrderBy(clause => clause.Name, StringComparer.Ordinal)
        .ToList();
}
