/*
 * Checks the sheet QA gates and the reviewer critique against a small drawing model from
 * Drawing(): one sheet, a part front view whose decoded polylines hold no entities, a dimension,
 * and two notes, one of them owned by the sheet format. Each test builds its own fresh model, so
 * the change made in the unloaded-model test reaches no other test.
 */
using Vellafen.Drawings.Contracts.Critique;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Critique;
using Vellafen.Drawings.Qa.Gates;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>The sheet gates and reviewer critique, on a drawing's document model built here.</summary>
public class QaGatesAndCritiqueTests
{
    private static DrawingDocumentModel Drawing()
    {
        var ddm = new DrawingDocumentModel();
        ddm.Sheets.Add(new DdmSheet { Id = "S1", Index = 0 });
        ddm.Views.Add(new DdmView
        {
            Id = "v1", Sheet = "S1", Name = "Drawing View1", Type = "front", RefModelIsAssembly = false,
            OutlineM = [0.05, 0.05, 0.15, 0.12],
            Polylines = new DdmPolylineSet { Decoded = true, Entities = [] },
        });
        // The rubric test expects this value to be quoted to two places, as (12.35).
        ddm.Dimensions.Add(new DdmDimension { Id = "d1", Sheet = "S1", View = "Drawing View1", Value = 12.345, TextBoxM = [0.1, 0.13, 0.11, 0.135] });
        ddm.Notes.Add(new DdmNote { Id = "n1", Sheet = "S1", Text = "DEBURR", ExtentM = [0.02, 0.02, 0.05, 0.03] });
        // Because this note is format-owned, the rubric gives it no mark, so N1 is the only note
        // mark.
        ddm.Notes.Add(new DdmNote { Id = "n2", Sheet = "S1", Text = "TITLE", FormatOwned = true, ExtentM = [0.3, 0.0, 0.4, 0.05] });
        return ddm;
    }

    [Fact]
    public void A_part_view_that_drew_no_line_fails_the_view_content_gate()
    {
        var finding = Assert.Single(ViewContent.OfPartViews(Drawing()));

        Assert.Equal("sheet.view_shows_nothing", finding.Code);
        Assert.Equal(GateStatus.Fail, finding.Status);
    }

    [Fact]
    public void An_unloaded_model_leaves_its_empty_view_unchecked()
    {
        var ddm = Drawing();
        // The same empty view is now expected to be Unmeasured rather than Fail.
        ddm.Views[0].ModelUnloaded = true;

        Assert.Equal(GateStatus.Unmeasured, Assert.Single(ViewContent.OfPartViews(ddm)).Status);
    }

    [Fact]
    public void The_rubric_marks_the_view_the_dimension_and_the_notes_and_asks_about_each()
    {
        var rubric = CritiqueRubric.Build(Drawing());

        Assert.Equal(["V1", "D1", "N1"], rubric.Marks.Select(mark => mark.Id));
        Assert.Contains(rubric.Items, item => item.Id == "dimension.side.D1" && item.Question.Contains("(12.35)"));
        Assert.Equal("sheet.balanced", rubric.Items[^1].Id);
        // The format's own note is not one of the sheet's notes.
        Assert.Equal([0.02, 0.02, 0.05, 0.03], rubric.Marks.Single(mark => mark.Id == "N1").BoxM);
    }

    [Fact]
    public void Repeated_reviews_merge_into_one_verdict_per_item()
    {
        var item = new CritiqueItem { Id = "sheet.balanced" };
        // The answers use an upper-case item id and a padded note, so the merge is expected to
        // match ids regardless of case and to trim notes.
        CritiqueAnswer Said(bool? yes) => new() { ItemId = "SHEET.BALANCED", Yes = yes, Note = yes == false ? " crowded " : null };

        // The five reviews answer yes, no, yes, null, and nothing at all. Both the null answer and
        // the empty review count as unanswered, which gives 2, 1, 2. Agreement is the 2 of 3
        // answered that side with the majority, rounded to 0.667.
        var verdict = Assert.Single(CriticAggregator.Aggregate([item], [[Said(true)], [Said(false)], [Said(true)], [Said(null)], []]));

        Assert.Equal((2, 1, 2), (verdict.Yes, verdict.No, verdict.Unanswered));
        Assert.Equal(0.667, verdict.Agreement);
        Assert.Equal(["crowded"], verdict.Notes);
    }
}
