namespace Vellafen.Drawings.Qa;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;

/// <summary>
/// Identifiers of the standard conformance checks — the bar a finished sheet answers to. There is one
/// definition of the bar, and these are its checks: a drawing answers to it or it does not.
/// </summary>
/// <remarks>
/// They are kept apart from the geometric checks the review statement also uses, because
/// the vocabulary is the organizing unit for findings: "the sheet is failing *documentation
/// conformance*".
/// </remarks>
public static class StandardCheckIds
{
    /// <summary>
    /// Every value except HasGeneralTolerances carries the "Standard" prefix; code that matches on
    /// the prefix rather than on All would miss that one.
    /// </summary>
    public const string NotesConformance = "StandardNotesConformance";
    public const string ProjectionConformance = "StandardProjectionConformance";

    /// <summary>
    /// The sheet declares general tolerances.
    /// </summary>
    public const string HasGeneralTolerances = "HasGeneralTolerances";
    public const string RequiredViews = "StandardRequiredViews";
    public const string TitleBlockFields = "StandardTitleBlockFields";
    public const string DimensionDensity = "StandardDimensionDensity";
    public const string DimensionTextHeight = "StandardDimensionTextHeight";
    public const string NoteTextHeight = "StandardNoteTextHeight";
    public const string DimensionTypeFace = "StandardDimensionTypeFace";
    public const string NoteTypeFace = "StandardNoteTypeFace";
    public const string ArrowStyle = "StandardArrowStyle";
    public const string UnitPrecision = "StandardUnitPrecision";
    public const string DualUnits = "StandardDualUnits";
    public const string SheetOrientation = "StandardSheetOrientation";
    public const string SheetTemplate = "StandardSheetTemplate";
    public const string ViewPlacement = "StandardViewPlacement";
    /// <summary>Title block, notes block, BOM table, revision table each in its own zone.</summary>
    public const string TitleBlockZone = "StandardTitleBlockZone";
    public const string NotesBlockZone = "StandardNotesBlockZone";
    public const string BomTableZone = "StandardBomTableZone";
    public const string RevisionTableZone = "StandardRevisionTableZone";
    public const string BomTableColumns = "StandardBomTableColumns";
    public const string RevisionTableColumns = "StandardRevisionTableColumns";
    public const string AnnotationVocabulary = "StandardAnnotationVocabulary";
    public const string HoleCallouts = "StandardHoleCallouts";
    public const string BendNotes = "StandardBendNotes";
    public const string DraftingStandard = "StandardDraftingStandard";
    public const string MassConvention = "StandardMassConvention";
    public const string DateFormat = "StandardDateFormat";
    public const string MaterialRequired = "StandardMaterialRequired";

    /// <summary>
    /// Collected by reflection from every public constant string, so a check added above joins the
    /// set without being listed twice. IsLiteral keeps only const fields, which leaves this
    /// readonly set out of itself.
    /// </summary>
    public static readonly IReadOnlySet<string> All = typeof(StandardCheckIds)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(field => field.IsLiteral)
        .Select(field => field.GetRawConstantValue())
        .OfType<string>()
        .ToHashSet(System.StringComparer.Ordinal).ToReadOnlySet();
}
