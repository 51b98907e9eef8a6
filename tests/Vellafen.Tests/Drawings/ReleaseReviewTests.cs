/*
 * Tests DrawingReviewFacts.Build, which joins a sheet's layout snapshot with an optional
 * structural read and an optional model summary into review facts. It also tests
 * DrawingReleaseAssessment, which judges release readiness, the part type, and the standard a plan
 * was drawn to. Snapshot returns a fresh 0.42 by 0.297 m sheet in millimetres with one view, two
 * linear dimensions, a two-line note and a resolved material cell.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>The review facts of a sheet (DrawingReviewFacts) and its release judgment (DrawingReleaseAssessment).</summary>
public class ReleaseReviewTests
{
    private static DrawingLayoutSnapshot Snapshot() => new()
    {
        Sheet = new SheetLayoutInfo { Name = "Sheet1", WidthMetres = 0.42, HeightMetres = 0.297, ScaleDisplay = "1:2" },
        DocumentUnit = "mm",
        Views = [new ViewLayoutInfo { Name = "Drawing View1", Type = "front", Outline = [0.05, 0.05, 0.2, 0.15], Center = [0.125, 0.1] }],
        Dimensions =
        [
            new DimensionLayoutInfo { DimensionId = "D1@Sketch1", FullName = "D1@Sketch1@bracket.Part", Type = "linear", OwnerView = "Drawing View1", Text = "25", ValueMm = 25.0004, Position = [0.1, 0.17] },
            new DimensionLayoutInfo { DimensionId = "D2@Sketch1", Type = "linear", OwnerView = "Drawing View1", Text = "40", ValueMm = 40, Position = [0.22, 0.1] },
        ],
        Notes = [new NoteLayoutInfo { NoteId = "n1", Text = "DEBURR\nALL EDGES", Position = [0.3, 0.2] }],
        TitleBlock = [new TitleBlockFieldState { Name = "Material", Value = "AISI 304", VisiblyResolved = true }],
    };

    [Fact]
    public void The_facts_join_the_structural_read_to_the_sheet_by_name_then_by_view_and_text()
    {
        // The sheet name SHEET1 differs from Sheet1 only in case yet still joins. D1 is matched by
        // its full name, and D2, which has no full name, by its owner view and its text 40.
        var structure = new DrawingStructure
        {
            Sheets = [new DrawingSheetInfo { Name = "SHEET1", PaperSize = "A3" }],
            DimensionPlacements =
            [
                new DimensionPlacement { Name = "D1@Sketch1@bracket.Part", Protocol = new DimensionProtocol { ToleranceType = "Bilateral", ToleranceMin = -0.1, ToleranceMax = 0.1 } },
                new DimensionPlacement { OwnerView = "Drawing View1", Text = "40", IsHoleCallout = true },
            ],
            GeometricTolerances = [new GeometricToleranceInfo { OwnerView = "Drawing View1", Frames = [new GeometricToleranceFrame { Characteristic = "POS", Tolerance = "0.1", Datums = [new() { Order = 2, Label = "B" }, new() { Order = 1, Label = "A" }] }] }],
        };

        // File keeps only the file name without its folder, and with no model summary the Subject
        // stays null.
        var facts = DrawingReviewFacts.Build(@"C:\work\bracket.SLDDRW", Snapshot(), structure, model: null);

        Assert.Equal(("bracket.SLDDRW", "A3"), (facts.File, facts.Sheet.PaperSize));
        // ValueMm 25.0004 is reported as 25, and HoleCallout is null, not false, when the
        // placement sets no callout flag.
        Assert.Equal(("Bilateral", 25d, null), (facts.Dimensions[0].ToleranceType, facts.Dimensions[0].ValueMm, facts.Dimensions[0].HoleCallout));
        Assert.True(facts.Dimensions[1].HoleCallout);
        // Both dimensions belong to Drawing View1.
        Assert.Equal(2, facts.Views[0].DimensionCount);
        // The note's line break is read as a space.
        Assert.Equal("DEBURR ALL EDGES", facts.Notes[0].Text);
        // The datums are written in their Order, A before B, although B is listed first.
        Assert.Equal(["POS 0.1 A|B"], Assert.Single(facts.GeometricTolerances!).Frames);
        // One geometric tolerance is counted, and the frame's datum references are not counted as
        // datum tags.
        Assert.Equal((1, 0), (facts.Counts["geometricTolerances"], facts.Counts["datumTags"]));
        Assert.Empty(facts.ReadGaps);
        Assert.Null(facts.Subject);
    }

    [Fact]
    public void Symbols_left_unread_are_absent_and_named_as_a_gap_never_counted_as_none()
    {
        // With no structural read, the tolerance and datum fields are left out of the JSON and a
        // read gap is recorded instead, so their absence cannot be taken for zero.
        var facts = DrawingReviewFacts.Build("bracket.SLDDRW", Snapshot(), structure: null, new ModelContextSummary { File = "bracket.SLDPRT", Material = "AISI 304" });
        var json = facts.ToJson();

        Assert.DoesNotContain("\"geometricTolerances\"", json);
        Assert.DoesNotContain("\"datums\"", json);
        Assert.Contains("\"toleranceAndSymbolDataRead\":false", json);
        Assert.Contains("not read on this path", Assert.Single(facts.ReadGaps));
        // The model summary fills the Subject.
        Assert.Equal("AISI 304", facts.Subject!.Material);
    }

    [Fact]
    public void A_sheet_judged_without_an_indexed_model_is_not_release_ready_and_says_why()
    {
        var model = new ModelContextSummary { File = "bracket.SLDPRT", BoundingBoxMm = [40, 25, 3], Material = "AISI 304", LinearUnit = "mm" };

        // The assessment gets neither a plan nor a company standard, and the model has no geometry
        // index.
        var assessment = DrawingReleaseAssessment.Evaluate(Snapshot(), plan: null, model);

        Assert.False(assessment.ReleaseReady);
        var ungraded = Assert.Single(assessment.ModelFidelityBlockers);
        // The model-fidelity blocker is the last reason given for not being ready.
        Assert.Equal(ungraded, assessment.NotReadyBecause[^1]);
        Assert.Contains(assessment.NotReadyBecause, reason => reason.StartsWith("professional drawing rubric"));
        // The title block material check is among the failed checks.
        Assert.Contains(assessment.QualityReport.Failed, check => check.Id == "titleblock.material");
        // Without a company standard there is no Judgement; the last assertion passes a standard
        // and gets one.
        Assert.Null(assessment.Judgement);
        // The outcome it gives asks for the sheet to be revised, the held material cell among the revisions.
        var sheet = DrawingRevisionSheets.Of(DrawingOutcomeBuilder.FromAssessment(assessment, Snapshot()));
        Assert.Equal("revise", sheet.Verdict);
        // Rubric check ids are carried as revision markers with the prefix "rubric.".
        Assert.Contains(sheet.Revisions, revision => revision.Markers.Any(marker => marker.Code == "rubric.titleblock.material"));
        Assert.NotNull(DrawingReleaseAssessment.Evaluate(Snapshot(), null, model, new CompanyDrawingStandard { StandardId = "std" }).Judgement);
    }

    [Fact]
    public void The_part_type_and_the_standard_a_sheet_is_judged_by()
    {
        var bom = new DrawingLayoutSnapshot { Tables = [new TableLayoutInfo { Type = "BOM" }] };
        // A table typed BOM in capitals makes the part an assembly, an empty snapshot gives
        // machined, and a sheet-metal model takes precedence over both the BOM and the assembly
        // doc type.
        Assert.Equal("assembly", DrawingReleaseAssessment.PartTypeOf(bom, null, null));
        Assert.Equal("machined", DrawingReleaseAssessment.PartTypeOf(new DrawingLayoutSnapshot(), null, null));
        Assert.Equal("sheet_metal", DrawingReleaseAssessment.PartTypeOf(bom, null, new ModelContextSummary { DocType = "assembly", IsSheetMetal = true }));

        var active = new CompanyDrawingStandard { StandardId = "std" };
        DrawingPlan Plan(string id, List<string>? fingerprints = null) => new() { Meta = new DrawingMeta { StandardId = id, SourceReferenceFingerprints = fingerprints } };
        // An empty standard id on the plan accepts the active standard. The ids are matched
        // case-sensitively, so STD against std gives null.
        Assert.Same(active, DrawingReleaseAssessment.StandardThePlanWasDrawnTo(Plan(""), active));
        Assert.Null(DrawingReleaseAssessment.StandardThePlanWasDrawnTo(Plan("STD"), active));
        Assert.Same(active, DrawingReleaseAssessment.StandardThePlanWasDrawnTo(Plan("std"), active));
        active.ReferenceFingerprints["sha256:aa"] = "aa.SLDDRW";
        // Once the active standard lists reference fingerprints, a plan that names none no longer
        // counts as drawn to it.
        Assert.Null(DrawingReleaseAssessment.StandardThePlanWasDrawnTo(Plan("std"), active));
    }
}
