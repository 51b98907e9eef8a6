/*
 * Shared vocabulary for drawing review: string constants naming where a finding comes from, how
 * severe it is, a drawing's final status, a plan's outcome, the revision actions a review can ask
 * for and the kinds of drawing symbol, plus enums naming element kinds, scopes, filters and value
 * shapes. None of the types holds state or methods; each is only a set of names. The string values
 * use different styles, so text must match the exact spelling. Sources and severities are single
 * lowercase words, statuses, outcomes and symbol kinds use snake_case, and revision actions use
 * camelCase.
 */
namespace Vellafen.Drawings.Contracts;

/// <summary>
/// Each value is a const string, so C# copies it into every assembly that references it at compile
/// time; a changed spelling reaches those assemblies only after they are rebuilt.
/// </summary>
public static class DrawingReviewSources
{
    /// <summary>
    /// Every value here is its member name in lowercase, for example Planner is "planner".
    /// </summary>
    public const string Checker = "checker";
    public const string Layout = "layout";
    public const string Rubric = "rubric";
    /// <summary>The model the asker's words chose, the standard the model fixed, and what the drawing shows.</summary>
    public const string Fidelity = "fidelity";
    /// <summary>What the asking pinned exactly: the sheet, the scale, the standard.</summary>
    public const string Expectation = "expectation";
    /// <summary>How the outcome was reached - a rejected revision - not what the drawing checks as.</summary>
    public const string Process = "process";
    public const string Generation = "generation";
    public const string Planner = "planner";
    public const string Critic = "critic";
    public const string Reviewer = "reviewer";
}

/// <summary>
/// These constants carry no ordering; as plain strings they compare only for equality, so nothing
/// here ranks Blocker above Review or Info.
/// </summary>
public static class DrawingReviewSeverities
{
    public const string Blocker = "blocker";
    public const string Review = "review";
    public const string Info = "info";
}

public static class DrawingOutcomeStatuses
{
    /// <summary>
    /// NeedsReview is written "needs_review" in snake_case, unlike the camelCase revision actions,
    /// and must be matched with the underscore.
    /// </summary>
    public const string Released = "released";
    public const string NeedsReview = "needs_review";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
}

public static class DrawingPlanOutcomes
{
    /// <summary>
    /// Failed here is "failed", the same text as DrawingOutcomeStatuses.Failed, so a bare string
    /// cannot tell which of the two sets it came from.
    /// </summary>
    public const string Ok = "ok";
    public const string Failed = "failed";
    public const string NeedsInput = "needs_input";
    /// <summary>
    /// ShowsNoGeometry is the one multi-word outcome and is spelled "shows_no_geometry".
    /// </summary>
    public const string ShowsNoGeometry = "shows_no_geometry";
}

/// <summary>
/// ExactlyOne is the zero value, so an unset AddedCount reads as ExactlyOne rather than AtLeastOne.
/// </summary>
public enum AddedCount { ExactlyOne, AtLeastOne }

/// <summary>The revision actions a drawing review can ask for.</summary>
public static class DrawingRevisionActions
{
    // View placement on the sheet
    public const string ViewInsideSheet = "viewInsideSheet";
    /// <summary>
    /// Every action value is its member name with the first letter lowered, for example ViewMargin
    /// is "viewMargin" and CallOutHoles is "callOutHoles". A new action should keep that form so it
    /// stays in the same style as the rest.
    /// </summary>
    public const string ViewMargin = "viewMargin";
    public const string ViewsApart = "viewsApart";
    public const string ViewOffTitleBlock = "viewOffTitleBlock";
    public const string ViewOffTable = "viewOffTable";
    // incomplete-representation
    public const string AddMissingView = "addMissingView";
    public const string MatchStandardViews = "matchStandardViews";
    public const string AddSection = "addSection";
    public const string AddFlatPattern = "addFlatPattern";
    public const string ShowFormedPart = "showFormedPart";
    public const string RecreateSection = "recreateSection";
    public const string AddSectionForCutLine = "addSectionForCutLine";
    public const string UniqueViewLabels = "uniqueViewLabels";
    public const string AlignProjectedViews = "alignProjectedViews";
    public const string ProjectedViewSide = "projectedViewSide";
    public const string AddPictorial = "addPictorial";
    public const string EnlargeSmallFeatures = "enlargeSmallFeatures";
    // Sheet area use
    public const string EnlargeViews = "enlargeViews";
    public const string RebalanceSheet = "rebalanceSheet";
    // Choosing about the part
    public const string ChooseFrontView = "chooseFrontView";
    public const string RemoveRedundantView = "removeRedundantView";
    public const string DeclutterView = "declutterView";
    // View placement check
    public const string PlaceSectionView = "placeSectionView";
    public const string AddTrueShapeView = "addTrueShapeView";
    public const string ViewPlacementStandard = "viewPlacementStandard";
    // Text and line clearance
    public const string FillCalloutValue = "fillCalloutValue";
    public const string SeparateText = "separateText";
    public const string TextOffGeometry = "textOffGeometry";
    public const string LineClearOfText = "lineClearOfText";
    public const string LeaderClearOfText = "leaderClearOfText";
    public const string TextOffSectionLine = "textOffSectionLine";
    public const string TextOutsideArrows = "textOutsideArrows";
    // Dimension placement
    public const string DimensionOffNote = "dimensionOffNote";
    public const string DimensionWithItsView = "dimensionWithItsView";
    public const string RemoveDuplicateDimension = "removeDuplicateDimension";
    public const string ShortenLeader = "shortenLeader";
    public const string DimensionNearView = "dimensionNearView";
    public const string SpreadDimensions = "spreadDimensions";
    // Dimension coverage
    public const string AddOverallDimensions = "addOverallDimensions";
    public const string AddMissingDimensions = "addMissingDimensions";
    public const string DimensionEveryView = "dimensionEveryView";
    public const string CallOutHoles = "callOutHoles";
    public const string FixDimensionValue = "fixDimensionValue";
    public const string ReattachDimension = "reattachDimension";
    public const string RaiseTextHeight = "raiseTextHeight";
    public const string DimensionStyleStandard = "dimensionStyleStandard";
    public const string UprightText = "uprightText";
    public const string PlaceDimensionOutside = "placeDimensionOutside";
    public const string UncrossLeaders = "uncrossLeaders";
    // Annotation completeness
    public const string FillGeneralTolerances = "fillGeneralTolerances";
    public const string SeparateSymbols = "separateSymbols";
    public const string SymbolOnSheet = "symbolOnSheet";
    public const string TextInsideBorder = "textInsideBorder";
    public const string NoteOffView = "noteOffView";
    public const string TextOffFormat = "textOffFormat";
    public const string NotesApart = "notesApart";
    public const string AddStandardNotes = "addStandardNotes";
    public const string AddFeatureCallouts = "addFeatureCallouts";
    public const string RemoveStrayWeight = "removeStrayWeight";
    public const string AddBendNotes = "addBendNotes";
    /// <summary>
    /// This action spells "center", while DrawingSymbolKinds.CentreMark spells "centre_mark", so
    /// the two strings do not compare equal.
    /// </summary>
    public const string AddCenterMarks = "addCenterMarks";
    public const string NotesReadable = "notesReadable";
    public const string NoteStyleStandard = "noteStyleStandard";
    public const string FillTitleBlock = "fillTitleBlock";
    public const string ReplacePlaceholder = "replacePlaceholder";
    public const string StateMaterial = "stateMaterial";
    public const string ShowWeight = "showWeight";
    public const string WeightUnit = "weightUnit";
    public const string ScaleMatchesViews = "scaleMatchesViews";
    public const string FitTitleText = "fitTitleText";
    public const string ClearUnsignedDate = "clearUnsignedDate";
    public const string ShowDrawingIdentity = "showDrawingIdentity";
    public const string TitleBlockStandard = "titleBlockStandard";
    // Callouts, tables and format read by placement
    public const string TableOnSheet = "tableOnSheet";
    public const string BomOffTitleBlock = "bomOffTitleBlock";
    public const string AddBom = "addBom";
    public const string BalloonAllItems = "balloonAllItems";
    public const string BalloonsClearOfTables = "balloonsClearOfTables";
    public const string BalloonsApart = "balloonsApart";
    public const string BalloonsOnItemView = "balloonsOnItemView";
    public const string RecordRevision = "recordRevision";
    public const string BomColumns = "bomColumns";
    public const string RevisionTableColumns = "revisionTableColumns";
    public const string TablePlacementStandard = "tablePlacementStandard";
    public const string UseStandardProjection = "useStandardProjection";
    public const string UseSheetFormat = "useSheetFormat";
    public const string UseStandardSheetSize = "useStandardSheetSize";
    public const string OrientSheet = "orientSheet";
    // Sheet scale, units + format styling
    public const string UseStandardScale = "useStandardScale";
    public const string DeclareUnits = "declareUnits";
    public const string UnitsMatch = "unitsMatch";
    public const string MatchPrecision = "matchPrecision";
    public const string UseDraftingStandard = "useDraftingStandard";
}

public static class DrawingSymbolKinds
{
    /// <summary>
    /// Each value is the member name split into lowercase words joined by underscores, for example
    /// GeometricTolerance becomes "geometric_tolerance".
    /// </summary>
    public const string DatumTag = "datum_tag";
    public const string GeometricTolerance = "geometric_tolerance";
    public const string SurfaceFinish = "surface_finish";
    /// <summary>
    /// CentreMark and CentreLine use the "centre" spelling, which differs from the revision action
    /// AddCenterMarks.
    /// </summary>
    public const string CentreMark = "centre_mark";
    public const string CentreLine = "centre_line";
    public const string WeldSymbol = "weld_symbol";
    public const string DatumTarget = "datum_target";
    public const string Other = "other";
}

/// <summary>
/// Members take values in declaration order, Document 0 through Hatches 16. Inserting a member
/// mid-list renumbers every member after it, which matters wherever these numbers are stored.
/// </summary>
public enum DdmElementKind
{
    Document, Property, Preference, TextFormat, Sheet, TitleBlockCell, View,
    Dimension, Note, Table, WeldSymbols, GeometricTolerances, DatumTags,
    DatumTargets, SurfaceFinishes, CentreMarks, Hatches,
}

/// <summary>
/// Target is 0 and is the default, and Everywhere is 12. DdmScope.Document is 11, while
/// DdmElementKind.Document is 0, so the two are distinct despite the shared name.
/// </summary>
public enum DdmScope
{
    Target,
    OwnedByTarget,
    AlignedToTarget,
    DescendantsOfTarget,
    DependentsOfTarget,
    SectionsCutOnTarget,
    ParentOfTarget,
    FollowingSheetScale,
    FollowingTargetScale,
    ReprojectedSheet,
    TargetSheet,
    Document, Everywhere,
}

public enum DdmFilter
{
    /// <summary>
    /// None is the zero value, so an unset DdmFilter is None.
    /// </summary>
    None,
    Balloon, NotBalloon, FormatOwned,
    LinkedToSheetScale, LinkedToSheetCount, ViewLabel, RevisionTable,
}

/// <summary>
/// Text is 0 and the default, and Flag is 7. The same rule about inserting members applies here as
/// to the other enums.
/// </summary>
public enum DdmValueShape { Text, Point, Box, Scale, Length, Number, Count, Flag }
