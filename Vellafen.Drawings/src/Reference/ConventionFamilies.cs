namespace Vellafen.Drawings.Reference;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The family names the observed convention summary reports a value under. One list, shared by the
/// emitting half and the consuming half so the two cannot drift apart. Each name is the sheet_drafting
/// column it aggregates.
///
/// Split by scope: a sheet-wide family is one printed attribute of the whole sheet, while a
/// part-type-scoped family is observed against one part type's model.
/// </summary>
public static class ConventionFamilies
{
    /// <summary>
    /// These strings are column names; renaming one breaks the match with stored sheet_drafting
    /// data.
    /// </summary>
    public const string DraftingStandard = "drafting_standard";
    public const string Units = "units";
    public const string Projection = "projection";
    public const string Decimals = "decimals";
    public const string Paper = "paper";
    public const string TitleBlockField = "titleblock_field";
    public const string TitleBlockFieldFilled = "titleblock_field_filled";
    public const string Note = "note";
    public const string RevisionTable = "revision_table";

    public const string Scale = "scale";
    public const string RequiredView = "required_view";
    public const string FlatPattern = "flat_pattern";
    public const string Bom = "bom";
    public const string BendNote = "bend_note";
    public const string HoleCalloutForm = "hole_callout_form";

    /// <summary>
    /// Not in either half, so IsSheetWide is false for it and Order never lists it.
    /// </summary>
    public const string Present = "present";

    /// <summary>The sheet-wide half: one printed attribute of the whole sheet.</summary>
    public static readonly IReadOnlyList<string> SheetWide = new[]
    {
        DraftingStandard, Units, Projection, Decimals, Paper,
        TitleBlockField, TitleBlockFieldFilled, Note, RevisionTable
    };

    /// <summary>The part-type half: what the print shows of one class of part's model.</summary>
    public static readonly IReadOnlyList<string> OfThePartType =
        new[] { Scale, RequiredView, FlatPattern, Bom, BendNote, HoleCalloutForm };

    /// <summary>
    /// Sheet-wide families always come first in reports, in declaration order.
    /// </summary>
    public static readonly IReadOnlyList<string> Order = SheetWide.Concat(OfThePartType).ToArray();

    /// <summary>
    /// Exact, case-sensitive match; an unknown or null family is treated as part-type scoped.
    /// </summary>
    public static bool IsSheetWide(string family) => SheetWide.Contains(family);
}
