/*
 * Builds a one-sheet document model in code and runs it through SheetReadability and DdmChecker.
 * The Sheet helper differs only in where the second note's box sits, so each test changes one
 * thing and reads the readability weight, new collisions or gate findings that result. The tests
 * cover text printed over text, a view that runs off the paper, a section line with no matching
 * section view, and a text-height floor that applies under the default options but not under the
 * document-style floor.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Gates;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Readability QA of a sheet's document model: SheetReadability and the DDM gates (DdmChecker).</summary>
public class SheetReadabilityTests
{
    /// <summary>A sheet with one view and two notes; <paramref name="overlapping"/> puts the second note's box over the first.</summary>
    private static DrawingDocumentModel Sheet(bool overlapping)
    {
        // A fresh model per call, so a test that edits the notes or adds views leaves the other
        // tests untouched.
        var ddm = new DrawingDocumentModel();
        // 0.42 by 0.297 m is an A3 sheet in landscape, the paper that views and notes are measured
        // against.
        ddm.Sheets.Add(new DdmSheet { Id = "Sheet1", Index = 1, WidthM = 0.42, HeightM = 0.297 });
        ddm.Views.Add(new DdmView { Id = "Sheet1/Front", Sheet = "Sheet1", Name = "Front", OutlineM = [0.05, 0.05, 0.2, 0.15], RefModelIsAssembly = false });
        // The extent reads as minimum and maximum corners in metres, here a box 80 mm wide and 6
        // mm tall.
        ddm.Notes.Add(new DdmNote { Id = "n1", Sheet = "Sheet1", OwnerKind = "view", OwnerView = "Front", Text = "DEBURR ALL EDGES", ExtentM = [0.25, 0.2, 0.33, 0.206] });
        // With overlapping set, n2 spans x 0.27–0.35 and y 0.201–0.207, so it covers n1 over x
        // 0.27–0.33 and y 0.201–0.206. Otherwise it sits 24 mm higher (0.23 against 0.206) and
        // touches nothing.
        ddm.Notes.Add(new DdmNote
        {
            Id = "n2", Sheet = "Sheet1", OwnerKind = "view", OwnerView = "Front", Text = "BREAK SHARP CORNERS",
            ExtentM = overlapping ? [0.27, 0.201, 0.35, 0.207] : [0.25, 0.23, 0.33, 0.236],
        });
        return ddm;
    }

    [Fact]
    public void Text_printed_over_text_weighs_on_the_sheet_and_fails_the_overlap_gate()
    {
        // Both readings share one empty snapshot, so any difference between them comes from the
        // note boxes alone.
        var snapshot = new DrawingLayoutSnapshot();
        var clear = SheetReadability.Of(Sheet(overlapping: false), snapshot)!;
        var crowded = SheetReadability.Of(Sheet(overlapping: true), snapshot)!;

        // Weight must grow when text is buried. Equal weights fail the test.
        Assert.True(crowded.Weight > clear.Weight);
        // CollidesAnewSince compares against the clear reading, so it lists only collisions the
        // crowded sheet adds.
        Assert.NotEmpty(crowded.CollidesAnewSince(clear));
        // Assert.Single requires exactly one text_buried finding for the single overlapping pair.
        // A duplicate finding fails the test.
        var overlap = Assert.Single(DdmChecker.Check(Sheet(overlapping: true)).Findings, finding => finding.Code == "overlap.text_buried");
        Assert.Equal(GateStatus.Fail, overlap.Status);
        // A null model yields a null reading. That is why the two calls above are followed by the
        // null-forgiving operator.
        Assert.Null(SheetReadability.Of(null, snapshot));
    }

    [Fact]
    public void A_view_off_the_paper_and_a_cut_without_its_section_fail_sheet_integrity()
    {
        var ddm = Sheet(overlapping: false);
        // The Right view's outline reaches x 0.5 m, past the 0.42 m sheet width. Its section line
        // B has no section view in the model to match it.
        ddm.Views.Add(new DdmView
        {
            Id = "Sheet1/Right", Sheet = "Sheet1", Name = "Right", OutlineM = [0.38, 0.05, 0.5, 0.15], RefModelIsAssembly = false,
            SectionLines = [new DdmSectionLine { Label = "B" }],
        });

        var report = DdmChecker.Check(ddm);

        // The indexer picks the sheet-integrity gate's result, so both codes must come from that
        // gate and not from another one.
        var codes = report[GateIds.SheetIntegrity].Findings.Select(finding => finding.Code).ToList();
        Assert.Contains("sheet.view_off_paper", codes);
        Assert.Contains("sheet.section_missing", codes);
        // Failing findings in that gate are enough to keep the report from release readiness.
        Assert.False(report.ReleaseReady);
    }

    [Fact]
    public void Text_below_the_floor_is_small_only_where_an_absolute_floor_applies()
    {
        var ddm = Sheet(overlapping: false);
        // Only n1 gets a 1.5 mm character height. n2 keeps no format and must not be flagged by
        // this test's first check.
        ddm.Notes[0].TextFormat = new DdmTextFormat { CharHeightMm = 1.5 };

        // Under the default options the small-text finding names n1 among its entities.
        Assert.Contains(DdmChecker.Check(ddm).Findings, finding => finding.Code == "legibility.text_small" && finding.Entities!.Contains("n1"));
        // With the document-style floor, the same 1.5 mm note raises no small-text finding at all.
        Assert.DoesNotContain(DdmChecker.Check(ddm, new CheckOptions { TextFloor = TextFloor.DocumentStyle }).Findings,
            finding => finding.Code == "legibility.text_small");
        // A document whose own dimension text is smaller lowers the floor to it.
        Assert.Equal(0.0015, DdmChecker.TextFloorM(CheckOptions.Default, 0.0015));
    }

}
