using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What the company standard says about a number the drawings tool leaves blank to be typed in SolidWorks
/// — the date and a parts-list table — handed down with the request.
/// </summary>
/// <param name="DatePattern">
/// The <c>.NET</c> date format the company standard's title block carries, or <c>null</c> where it carries none.
/// </param>
/// <param name="BomColumns">
/// The parts-list table's columns, left to right, as the standard draws them. Empty where the standard
/// draws none.
/// </param>
public sealed record EditConventions(
    string DatePattern,
    IReadOnlyList<string> BomColumns,
    string BomType,
    TableForm BomForm = null)
{
    /// <summary>
    /// Whether the tool's output is decided by these conventions, and so whether they travel with it.
    /// </summary>
    public static bool Consulted(string tool)
        => tool != null && ConsultingTools.Contains(tool);

    /// <summary>
    /// Tool names match without regard to case, so "Add_BOM_Table" consults the conventions as
    /// "add_bom_table" does.
    /// </summary>
    private static readonly HashSet<string> ConsultingTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "update_drawing_revision",
        "add_bom_table",
    };

    /// <summary>What governs this document — nothing, for one the conventions cannot govern.</summary>
    public static readonly EditConventions None = new(null, [], null);

    /// <summary>
    /// The document's conventions, out of the standard that learned them: the title block's date format and
    /// the assembly layout's parts table. <c>DrawsToTheDefaults</c> travels with them, set where the
    /// standard learned nothing.
    /// </summary>
    public static EditConventions Of(CompanyDrawingStandard standard)
    {
        // A missing standard yields the shared empty conventions rather than failing, so callers
        // need no null check.
        if (standard is null)
            return None;
        // Only the assembly policy's layout feeds the parts table; a standard without one leaves
        // the columns empty and the type and form null.
        var assembly = standard.PoliciesFor("assembly").Layout;
        // Blank strings become null and blank column titles drop out, so an empty title in the
        // standard never reaches a table as a column.
        return new EditConventions(
            Supplied.Text(standard.Common.Metadata?.DateFormat),
            assembly?.BomTableColumns.Where(title => Supplied.Text(title) is not null).ToList() ?? [],
            Supplied.Text(assembly?.BomTableType),
            assembly?.BomTableForm)
        { DrawsToTheDefaults = standard.LearnedNothing };
    }

    /// <summary>The date format, or <c>null</c> where the standard carries none.</summary>
    public string DatePattern { get; init; } = DatePattern;

    /// <summary>
    /// The parts table's columns, left to right, as the company standard draws them; empty where the
    /// standard draws no table.
    /// </summary>
    public IReadOnlyList<string> BomColumns { get; init; } = BomColumns;

    /// <summary>
    /// What the parts table is, or <c>null</c> where the standard draws none.
    /// </summary>
    public string BomType { get; init; } = BomType;

    /// <summary>
    /// The parts table's form, or <c>null</c> where the standard draws none.
    /// </summary>
    public TableForm BomForm { get; init; } = BomForm;

    /// <summary>
    /// Whether this deployment's model marks carry the date the reading was taken under, or none.
    /// </summary>
    public DatingContext Dating { get; init; } = DatingContext.None;

    /// <summary>Whether the standard learned nothing, so the library's defaults stand.</summary>
    public bool DrawsToTheDefaults { get; init; } = true;

    /// <summary>
    /// How the deployment labels view scales, where it supplies a plan.
    /// </summary>
    public ViewScaleLabelPlan ViewScaleLabels { get; init; }
}
