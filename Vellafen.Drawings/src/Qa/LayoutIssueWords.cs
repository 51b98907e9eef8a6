/*
 * Renders layout issues as the sentences they are reported in. FindingOf resolves an issue's note
 * and dimension ids into subjects through SheetWords. Said then fills a wording template, chosen
 * by issue code, with the sheet's wording for the view, note and dimension, and capitalizes the
 * result. Of chains these two steps, and Knows tells callers whether a code has its own wording.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// One <see cref="LayoutIssue"/> put into the words it is reported in.
/// </summary>
public static class LayoutIssueWords
{
    /// <summary>
    /// True only for codes in the wording table. Said still returns a sentence for any other code,
    /// but only the generic one.
    /// </summary>
    public static bool Knows(string code)
    {
        return Findings.ContainsKey(code);
    }

    public static LayoutFinding FindingOf(LayoutIssue issue, DrawingLayoutSnapshot sheet)
    {
        ArgumentNullException.ThrowIfNull(issue);

        // Both ids are looked up on the given sheet, while the view name is only passed through
        // Supplied.Text.
        NoteSubject note = SheetWords.NoteSubjectOf(issue.NoteId, sheet);
        DimensionSubject dimension = SheetWords.DimensionSubjectOf(issue.DimensionId, sheet);

        return new LayoutFinding(issue.Code, Supplied.Text(issue.ViewName), note, dimension);
    }

    public static string Of(LayoutIssue issue, DrawingLayoutSnapshot sheet) => Said(FindingOf(issue, sheet));

    public static string Said(LayoutFinding finding)
    {
        string note = SheetWords.Said(finding.Note);
        string dimension = SheetWords.Said(finding.Dimension);

        // Text serves templates that may be about either kind of text. It takes the dimension's
        // wording when the finding's dimension reports IsNamed, and the note's wording otherwise,
        // so one template such as text_crosses_border reads for whichever slot the issue filled.
        Subjects subjects = new(
            View: SheetWords.View(finding.View),
            Note: note,
            Dimension: dimension,
            Text: finding.Dimension.IsNamed ? dimension : note);

        // A code missing from the table falls back to a generic phrase instead of failing, so an
        // unknown code still produces a sentence.
        string reason = Findings.TryGetValue(finding.Code, out Func<Subjects, string> worded)
            ? worded(subjects)
            : "a layout problem";

        // Only the first character is raised and the rest is kept as given, so 'a table crosses
        // the border' becomes 'A table crosses the border'. When a template starts with a subject,
        // this capitalizes the start of that subject's wording.
        return char.ToUpperInvariant(reason[0]) + reason.Substring(1);
    }

    /// <summary>
    /// Pre-worded subjects handed to each template. A template uses only the ones it names.
    /// </summary>
    private sealed record Subjects(string View, string Note, string Dimension, string Text);

    /// <summary>
    /// Maps each issue code to a template over Subjects. Lookups are ordinal and case-sensitive, so
    /// a code must match its key exactly. Every code that GateFindingsOnTheSheet can build has an
    /// entry here. Templates written with an underscore parameter ignore the subjects and read the
    /// same on every sheet.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<Subjects, string>> Findings = new Dictionary<string, Func<Subjects, string>>(StringComparer.Ordinal)
    {
        ["view_off_sheet"] = p => $"{p.View} runs off the sheet",
        ["view_outside_safe_area"] = p => $"{p.View} crosses the border",
        ["view_too_close_to_border"] = p => $"{p.View} sits tight against the border",
        ["view_overlaps_view"] = p => $"{p.View} overlaps another view",
        ["view_overlaps_title_block"] = p => $"{p.View} overlaps the title block",
        ["view_overlaps_table"] = p => $"{p.View} overlaps a table",
        ["projected_view_wrong_side"] = p => $"{p.View} sits on the wrong side of the view it is projected from",
        ["planned_view_missing"] = _ => "a view the drawing needs is missing",
        ["formed_view_shows_the_blank"] = p => $"{p.View} shows the flat blank, not the formed part",
        ["planned_sheet_unidentified"] = _ => "the views on the sheet could not be matched to the drawing's plan",
        ["section_artifacts_detached"] = p => $"the section line for {p.View} no longer sits on its parent view",

        ["text_crosses_border"] = p => $"{p.Text} crosses the border",
        ["note_overlaps_view"] = p => $"{p.Note} sits inside {p.View}",
        ["text_over_format"] = p => $"{p.Text} prints over the sheet format",
        ["note_overlaps_note"] = p => $"{p.Note} overlaps another note",
        ["sheet_scale_mismatch"] = _ => "the sheet scale does not match the scale of the views",
        ["template_placeholder_unfilled"] = _ => "the sheet format still shows a template placeholder",
        ["title_block_field_unresolved"] = _ => "a title-block property is stored on the drawing but no title-block cell shows it",
        ["title_block_filename_overflow"] = _ => "the drawing number overflows its title-block cell",
        ["material_cell_unresolved"] = _ => "the material cell in the title block is not filled",
        ["weight_cell_unresolved"] = _ => "the weight cell in the title block is not filled",
        ["weight_unit_mismatch"] = _ => "the title-block weight has no unit",
        ["weight_without_evidence"] = p => $"{p.Note} states a weight the drawing standard does not call for",
        ["dimension_text_unresolved_token"] = p => $"{p.Dimension} prints a variable instead of a value",
        ["dimension_overlaps_dimension"] = p => $"{p.Dimension} overlaps another dimension",
        ["dimension_overlaps_other_view"] = p => $"{p.Dimension} runs into another view",
        ["dimension_duplicate_value"] = p => $"a size in {p.View} is dimensioned more than once",
        ["dimension_text_inside_arrows"] = p => $"{p.Dimension} has its text squeezed between its arrows",
        ["dimension_text_overlaps_text"] = p => $"{p.Dimension} overlaps other text",
        ["dimension_text_over_geometry"] = p => $"{p.Dimension} is printed over the part",
        ["dimension_line_crosses_text"] = p => $"another dimension's line runs through {p.Dimension}",
        ["section_line_crosses_text"] = p => $"the section line runs through {p.Dimension}",
        ["dimension_overlaps_note"] = p => $"{p.Dimension} overlaps {p.Note}",
        ["dimension_leader_too_long"] = p => $"{p.Dimension} sits far from what it measures",
        ["dimension_far_from_view"] = p => $"{p.Dimension} sits far from its view",
        ["dimension_cluster_too_dense"] = p => $"{p.View} has more dimensions on one side than fit there",
        ["table_off_sheet"] = _ => "a table is off the sheet",
        ["table_outside_safe_area"] = _ => "a table crosses the border",
        ["bom_overlaps_title_block"] = _ => "the bill of materials overlaps the title block",
        ["balloon_overlaps_table"] = _ => "a balloon sits on a table",
        ["balloon_overlaps_balloon"] = _ => "two balloons overlap",
        ["balloon_on_reference_view"] = p => $"balloons sit on {p.View}, which is a reference view",
        ["balloon_coverage_incomplete"] = _ => "not every bill-of-materials item has a balloon",
        ["symbol_unmeasured"] = p => $"a symbol in {p.View} could not be measured, so its overlaps are unchecked",
        ["symbol_overlaps_symbol"] = p => $"two symbols in {p.View} overlap",
        ["symbol_overlaps_dimension"] = p => $"a symbol prints over {p.Dimension}",
        ["symbol_overlaps_note"] = p => $"a symbol in {p.View} prints over {p.Note}",
        ["symbol_off_sheet"] = p => $"a symbol in {p.View} is off the sheet"
    };
}
