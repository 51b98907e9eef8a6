/*
 * Tests ReadabilityRepairs.Plan, which turns listed readability problems into planned edit
 * requests, and NoteLayoutRepair.Repair. Problems reach the planner only through a
 * ReadabilityWorkList, built either from a DrawingOutcome carrying DdmChecker gate findings or
 * from a layout snapshot's own issues. An empty list yields no repairs. The fixtures build a
 * drawing model with two overlapping notes, and an A3 layout with a BOM past its border and an
 * anchored revision table.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Gates;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Readability repairs (ReadabilityRepairs.Plan): what the gates and the layout read list is planned as edits.</summary>
public class ReadabilityRepairsTests
{
    /// <summary>
    /// An A3 sheet in metres; the overlap test needs only its size.
    /// </summary>
    private static readonly DrawingLayoutSnapshot A3 = new() { Sheet = new SheetLayoutInfo { WidthMetres = 0.42, HeightMetres = 0.297 } };

    /// <summary>One view and two notes, the second printed over the first.</summary>
    private static DrawingDocumentModel Sheet()
    {
        var ddm = new DrawingDocumentModel();
        ddm.Sheets.Add(new DdmSheet { Id = "Sheet1", Index = 1, WidthM = 0.42, HeightM = 0.297 });
        ddm.Views.Add(new DdmView { Id = "Sheet1/Front", Sheet = "Sheet1", Name = "Front", OutlineM = [0.05, 0.05, 0.2, 0.15], RefModelIsAssembly = false });
        // n1 spans x 0.25 to 0.33 and y 0.2 to 0.206, and n2 spans x 0.27 to 0.35 and y 0.201 to
        // 0.207, so the two boxes intersect.
        ddm.Notes.Add(new DdmNote { Id = "n1", Sheet = "Sheet1", OwnerKind = "view", OwnerView = "Front", Text = "DEBURR ALL EDGES", ExtentM = [0.25, 0.2, 0.33, 0.206], PositionM = [0.25, 0.206] });
        ddm.Notes.Add(new DdmNote { Id = "n2", Sheet = "Sheet1", OwnerKind = "view", OwnerView = "Front", Text = "BREAK SHARP CORNERS", ExtentM = [0.27, 0.201, 0.35, 0.207], PositionM = [0.27, 0.207] });
        return ddm;
    }

    [Fact]
    public void Text_printed_over_text_is_moved_clear_once_the_gates_list_it()
    {
        var ddm = Sheet();
        // The gate findings are attached to an outcome so the work list can read them from it.
        var judged = DrawingOutcomeBuilder.WithGates(new DrawingOutcome(), DdmChecker.Check(ddm));

        var repair = Assert.Single(ReadabilityRepairs.Plan(ddm, A3, new DrawingPlan(), ReadabilityWorkList.Of(judged)));

        // The planner moves n1 and names n2 as the note it covered.
        Assert.Equal(("move_drawing_note", "n1"), (repair.Request.Tool, repair.Request.NoteId));
        Assert.Equal("it printed over n2", repair.Why);
        // The position is a fraction of the sheet; carried there, the note no longer buries the other.
        var (dx, dy) = (repair.Request.Position![0] * 0.42 - 0.25, repair.Request.Position[1] * 0.297 - 0.206);
        // n1's box is shifted by the same dx, dy and the checker runs again, which shows the new
        // place is clear.
        var box = ddm.Notes[0].ExtentM!;
        ddm.Notes[0].ExtentM = [box[0] + dx, box[1] + dy, box[2] + dx, box[3] + dy];
        Assert.DoesNotContain(DdmChecker.Check(ddm).Findings, finding => finding.Code.StartsWith("overlap.text_"));
        // Nothing listed, nothing planned.
        Assert.Empty(ReadabilityRepairs.Plan(Sheet(), A3, new DrawingPlan(), ReadabilityWorkList.Of(new DrawingOutcome())));
    }

    /// <summary>
    /// Four border lines, each given as x1, y1, x2, y2 in metres, 0.01 m inside the A3 edges.
    /// </summary>
    private static readonly double[][] Border = [[0.01, 0.01, 0.41, 0.01], [0.41, 0.01, 0.41, 0.287], [0.41, 0.287, 0.01, 0.287], [0.01, 0.287, 0.01, 0.01]];

    /// <summary>An A3 sheet at 1:10 with a BOM past its border and an anchored revision table, both listed.</summary>
    private static DrawingLayoutSnapshot WithTables(params ViewLayoutInfo[] views) => new()
    {
        Sheet = new SheetLayoutInfo { Name = "Sheet1", WidthMetres = 0.42, HeightMetres = 0.297, ScaleDecimal = 0.1, FormatRulesM = [.. Border] },
        Views = [.. views],
        Tables = [new TableLayoutInfo { Type = "bom", Extent = [0.8, 0.8, 1.02, 0.95] }, new TableLayoutInfo { Type = "revision", Extent = [0.8, 0.1, 1.02, 0.2], Anchored = true }],
        Issues = [new LayoutIssue { Severity = "error", Code = "table_outside_safe_area", TableType = "bom" }, new LayoutIssue { Severity = "error", Code = "table_outside_safe_area", TableType = "revision" }],
    };

    private static readonly DrawingPlan OneSheet = new() { Sheets = [new DrawingSheetPlan { Name = "Sheet1", Size = "A3" }] };

    [Fact]
    public void A_table_past_the_border_is_seated_inside_it_and_an_anchored_table_stays()
    {
        var sheet = WithTables();

        // The drawing model argument is null, so the planner works from the snapshot alone.
        var repair = Assert.Single(ReadabilityRepairs.Plan(null, sheet, OneSheet, ReadabilityWorkList.Of(sheet)));

        Assert.Equal(("move_drawing_table", "bom"), (repair.Request.Tool, repair.Request.TableType));
        // The BOM is 0.22 of the sheet wide. Added to the new left edge, that puts its right edge
        // between 0.9 and the border at 0.41/0.42.
        Assert.InRange(repair.Request.Position![0] + 0.22, 0.9, 0.41 / 0.42);
    }

    [Fact]
    public void Views_too_small_to_read_are_drawn_larger_first_and_the_tables_wait_for_a_later_round()
    {
        // At 1:10 the views are 0.04 and 0.02 of the sheet wide, and the second is projected from
        // the first.
        var sheet = WithTables(
            new ViewLayoutInfo { Name = "Drawing View1", Type = "front", Outline = [0.2, 0.2, 0.24, 0.24] },
            new ViewLayoutInfo { Name = "Drawing View2", Type = "right", BaseViewName = "Drawing View1", Outline = [0.3, 0.2, 0.32, 0.24] });

        var repairs = ReadabilityRepairs.Plan(null, sheet, OneSheet, ReadabilityWorkList.Of(sheet));

        // The scale is raised first, and then both views are moved; the table repairs are not part
        // of this round.
        Assert.Equal(["set_sheet_scale", "move_drawing_view", "move_drawing_view"], repairs.Select(repair => repair.Request.Tool));
        Assert.True(repairs[0].Request.Scale > 0.1);
        Assert.Equal(["Drawing View1", "Drawing View2"], repairs.Skip(1).Select(repair => repair.Request.ViewName));
    }

    [Fact]
    public void A_note_moved_off_the_title_block_into_the_notes_column_clears_a_note_already_there()
    {
        var safeArea = new SheetFormatCatalog.Zone(0.02, 0.02, 0.98, 0.98);
        var titleBlock = new SheetFormatCatalog.Zone(0.55, 0.02, 0.98, 0.2);
        // The second note, at 0.7, 0.1, falls inside the title block zone, so the repair relocates
        // it. The first note, at 0.535, 0.05, is the one it must then not cover.
        var notes = new List<PlannedNote>
        {
            new() { Text = "DEBURR ALL EDGES", NormalizedPosition = [0.535, 0.05] },
            new() { Text = "BREAK SHARP CORNERS", NormalizedPosition = [0.7, 0.1] },
        };

        NoteLayoutRepair.Repair(notes, safeArea, titleBlock);

        // With no font height given a note is one line of 0.022 of the sheet, hung from its anchor.
        Assert.Equal(NoteLayoutRepair.NotesColumnSource, notes[1].PlacementSource);
        Assert.True(notes[1].NormalizedPosition![1] - 0.022 >= notes[0].NormalizedPosition![1],
            $"the moved note's anchor {notes[1].NormalizedPosition[1]} prints over the note anchored at {notes[0].NormalizedPosition[1]}");
    }
}
