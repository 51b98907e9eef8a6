/*
 * Tests DraftingCompiler.Compile, which builds a DrawingProgram from a ModelContextSummary, and
 * ProgramLowering.Lower, which turns the program into ordered ProgramOp tool calls. The Lower
 * helper wraps each call in a ProgramLoweringInput with a fixed day, a model path under /models,
 * and a drafting standard that defaults to ASME. Plate gives a 100 x 60 x 10 mm part whose
 * envelope matches its bounding box. Front gives a view along axis 2 with axes 0 and 1 in its
 * plane. The assertions cover op order by phase, dependencies between ops, positions as sheet
 * fractions, and the removal of duplicate labels, dimensions, notes and balloons.
 */
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Drafting;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Lowering a drawing program to its tool calls (<see cref="ProgramLowering.Lower"/>), and the rules the calls follow.</summary>
public class ProgramLoweringTests
{
    /// <summary>
    /// A fixed day keeps anything the lowering derives from the date the same on every run.
    /// </summary>
    private static readonly DateTime Today = new(2026, 12, 13);

    private static IReadOnlyList<ProgramOp> Lower(DrawingProgram program, ModelContextSummary model, string standard = "ASME") =>
        ProgramLowering.Lower(new ProgramLoweringInput
        {
            Program = program, Model = model, Today = Today, ModelPath = "/models/" + model.File, DraftingStandard = standard,
        });

    private static ModelContextSummary Plate(string file = "plate.SLDPRT") => new()
    {
        File = file,
        LinearUnit = "mm",
        BoundingBoxMm = [100, 60, 10],
        Geometry = new ModelGeometryIndex { Envelope = new ExtentsMm { MaxX = 100, MaxY = 60, MaxZ = 10 } },
    };

    private static ProgramView Front() => new() { Id = "front", Role = "front", ModelView = "*Front", ViewAxis = 2, PlaneAxes = [0, 1] };

    private static DimensionIntent Dimension(string kind, string view, int? axis, double valueMm) =>
        new() { Kind = kind, View = view, Axis = axis, ValueMm = valueMm, Step = new ProgramStep { Rationale = kind } };

    /// <summary>
    /// Reads an op's position argument as a double array; it throws if the op has none.
    /// </summary>
    private static double[] Position(ProgramOp op) => op.Arguments["position"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();

    [Fact]
    public void A_compiled_part_program_lowers_to_sheet_views_scale_notes_and_title_block_in_order()
    {
        var model = Plate("bracket.SLDPRT");
        // The bounding box is changed after Plate sets the envelope, so the compiler sees a 120 x
        // 40 x 60 box but a 100 x 60 x 10 envelope.
        model.BoundingBoxMm = [120, 40, 60];
        var program = DraftingCompiler.Compile(new DraftingCompilerInput { Model = model, DraftingStandard = "ISO" });
        program.Notes.Add("BREAK ALL SHARP EDGES");

        var ops = Lower(program, model, "ISO");

        Assert.Equal(("new_drawing", "sheet:active"), (ops[0].Tool, ops[0].Creates));
        var front = Assert.Single(ops, op => op.Creates == "view:front");
        Assert.Equal("/models/bracket.SLDPRT", (string?)front.Arguments["modelPath"]);
        var projected = ops.Where(op => (string?)op.Arguments["viewKind"] == "projected").ToList();
        Assert.NotEmpty(projected);
        // Every projected view names the front view as its parent and depends only on the op that
        // creates it.
        Assert.All(projected, op => Assert.Equal(("view:front", front.Id), ((string?)op.Arguments["parentViewName"], op.DependsOn.Single())));
        var restated = Assert.Single(ops, op => op.Phase == ProgramPhases.Layout);
        Assert.Equal("set_sheet_scale", restated.Tool);
        // The single layout-phase op restates the sheet scale, and it comes after the last view
        // op.
        Assert.True(ops.ToList().IndexOf(restated) > ops.ToList().FindLastIndex(op => op.Phase == ProgramPhases.Views));
        Assert.Contains(ops, op => op.Tool == "add_drawing_note" && (string?)op.Arguments["text"] == "BREAK ALL SHARP EDGES");
        Assert.Equal(ProgramPhases.TitleBlock, ops[^1].Phase);
        // The phase orders in emitted sequence equal their sorted sequence, so no op steps back to
        // an earlier phase.
        Assert.Equal(ops.Select(op => ProgramPhases.Order(op.Phase)).OrderBy(order => order), ops.Select(op => ProgramPhases.Order(op.Phase)));
        // Every op carries a reason that is not blank.
        Assert.All(ops, op => Assert.False(string.IsNullOrWhiteSpace((string?)op.Arguments["reason"])));
    }

    [Fact]
    public void Holes_evenly_spaced_along_one_axis_but_not_the_other_are_each_located()
    {
        var model = Plate();
        // The X values 20, 40 and 60 are evenly spaced 20 mm apart, but the Y values 10, 15 and 45
        // are not, so each hole needs its own Y location.
        foreach (var (x, y) in new[] { (20d, 10d), (40d, 15d), (60d, 45d) })
        {
            model.Geometry!.Holes.Add(new IndexedHole
            {
                FeatureName = "Hole1", Kind = "simple", DiameterMm = 6, IsThrough = true,
                Position = new PointMm { X = x, Y = y, Z = 10 }, Axis = new DirectionXyz { Z = 1 },
            });
        }

        var program = DraftingCompiler.Compile(new DraftingCompilerInput { Model = model, DraftingStandard = "ISO" });

        var located = program.Dimensions.Where(intent => intent.Kind == "location" && intent.Feature == "Hole1").ToList();
        // The axis 1 locations are exactly the three Y values, one per hole.
        Assert.Equal([10d, 15d, 45d], located.Where(intent => intent.Axis == 1).Select(intent => intent.ValueMm!.Value).OrderBy(v => v));
    }

    [Fact]
    public void An_assembly_bill_of_materials_reaches_the_tool_at_its_corner_and_balloons_each_part_once()
    {
        var model = Plate("frame.SLDASM");
        // Bolt-1 appears twice, sub-1 is a subassembly and spare-1 is suppressed; only plate-1 and
        // Bolt-1 are expected to get a balloon, one each.
        model.Geometry!.Components.AddRange([
            new IndexedComponent { Name = "plate-1" }, new IndexedComponent { Name = "Bolt-1" }, new IndexedComponent { Name = "Bolt-1" },
            new IndexedComponent { Name = "sub-1", IsSubAssembly = true }, new IndexedComponent { Name = "spare-1", Suppressed = true },
        ]);
        var program = new DrawingProgram
        {
            Model = model.File, SheetSize = "A3", PartType = new PartTypeDecision { Type = "assembly" },
            TableHabit = new TableHabit
            {
                Bom = new BomHabit
                {
                    BomType = "parts_only", AnchorCorner = "bottom-right", AnchorOffsetMm = [20, 30],
                    BalloonViews = { new BalloonViewHabit { Role = "isometric", Balloons = 3 } },
                },
            },
            Views = { Front(), new ProgramView { Id = "iso", Role = "isometric" } },
        };

        var ops = Lower(program, model);

        var bom = Assert.Single(ops, op => op.Tool == "add_bom_table");
        // Read as the program executor reads every op before it dispatches the tool.
        var request = DrawingEditRequestReader.Read(bom.Arguments.ToJsonString(), bom.Tool, bom.Mode).Request!;
        Assert.Equal("bottom-right", request.BomAnchorCorner);
        // On A3, 420 x 297 mm, the bottom-right anchor offset by 20 mm and 30 mm gives x = (420 -
        // 20)/420 and y = 30/297.
        Assert.Equal(400.0 / 420, request.Position![0], 4);
        Assert.Equal(30.0 / 297, request.Position[1], 4);
        var balloons = ops.Where(op => op.Tool == "add_item_balloon").ToList();
        // The balloons come out as Bolt-1 then plate-1, not in the component list's order.
        Assert.Equal(["Bolt-1", "plate-1"], balloons.Select(op => (string?)op.Arguments["component"]));
        Assert.All(balloons, op => Assert.Equal("view:iso", (string?)op.Arguments["viewName"]));
        // Each balloon depends on the BOM op.
        Assert.All(balloons, op => Assert.Contains(bom.Id, op.DependsOn));
    }

    [Fact]
    public void Notes_anchored_at_a_bottom_corner_stack_upward_and_a_replayed_note_keeps_the_references_place()
    {
        // The replayed note "deburr " sits at 297, 210 mm on a 594 x 420 mm reference sheet, half
        // of each dimension, so DEBURR lands at 0.5, 0.5. The blank note is dropped, and the other
        // two are placed from the bottom-right corner anchor.
        var program = new DrawingProgram
        {
            Model = "plate.SLDPRT", SheetSize = "A3", Views = { Front() },
            NotesAnchor = new SheetCornerHabit { Corner = "bottom-right", OffsetMm = [100, 20] },
            Replay = new ReferenceReplay
            {
                Exact = true, SheetWidthMm = 594, SheetHeightMm = 420,
                Notes = { new ReplayNote { Text = "deburr ", PositionMm = [297, 210] } },
            },
            Notes = { "DEBURR", "PAINT RED", " ", "MASK HOLES" },
        };

        var notes = Lower(program, Plate()).Where(op => op.Tool == "add_drawing_note").ToList();

        Assert.Equal(["DEBURR", "PAINT RED", "MASK HOLES"], notes.Select(op => (string?)op.Arguments["text"]));
        Assert.Equal([0.5, 0.5], Position(notes[0]));
        Assert.Equal("rule", notes[0].Step.Source);
        // With the anchor 100 mm in from the right and 20 mm up on A3, x = (420 - 100)/420 and the
        // first stacked note sits at y = 20/297. The next note rises 8 mm to 28/297, and each
        // value is rounded to five places.
        Assert.Equal([Math.Round(320.0 / 420, 5), Math.Round(20.0 / 297, 5)], Position(notes[1]));
        Assert.Equal([Math.Round(320.0 / 420, 5), Math.Round(28.0 / 297, 5)], Position(notes[2]));
    }

    [Fact]
    public void Derived_views_claim_each_letter_once_and_dimensions_are_drawn_once_in_bands_outside_their_view()
    {
        // The section and the detail both ask for the letter C; the detail keeps it and the
        // section is expected to take A. The dimension list repeats the 100 mm overall and the 8
        // mm callout.
        var program = new DrawingProgram
        {
            Model = "plate.SLDPRT", SheetSize = "A3", Projection = "third",
            Views =
            {
                Front(),
                new ProgramView { Id = "sec", Role = "section", Parent = "front", Section = new SectionSpec { CutAxis = 0, CutAtMm = 30, Label = "C" } },
                new ProgramView { Id = "det", Role = "detail", Parent = "front", Detail = new DetailSpec { Label = "C", CenterMm = [90, 50, 5], RadiusMm = 8, Scale = 2 } },
            },
            Dimensions =
            {
                Dimension("overall", "front", 0, 100), Dimension("overall", "front", 0, 100), Dimension("location", "front", 0, 20),
                Dimension("callout", "front", null, 8), Dimension("callout", "front", null, 8), Dimension("callout", "front", null, 5),
            },
        };

        var ops = Lower(program, Plate());

        var detail = Assert.Single(ops, op => op.Tool == "add_detail_view");
        Assert.Equal("C", (string?)detail.Arguments["label"]);
        // The detail centre at 90, 50 mm lies 40 mm right of and 20 mm above the plate's middle at
        // 50, 30 mm.
        Assert.Equal([40.0, 20.0], detail.Arguments["regionCenterMm"]!.AsArray().Select(n => n!.GetValue<double>()));
        var section = Assert.Single(ops, op => (string?)op.Arguments["viewKind"] == "section");
        Assert.Equal("A", (string?)section.Arguments["label"]);
        // The cut at 30 mm along axis 0 is 20 mm short of the 50 mm middle, which gives an offset
        // of -20.
        Assert.Equal(-20.0, section.Arguments["cutOffsetMm"]!.GetValue<double>());

        var frontCentre = ops.Single(op => op.Creates == "view:front").Expects.Single().SheetMm!;
        var linear = ops.Where(op => op.Tool == "add_linear_dimension").Select(Position).ToList();
        // The duplicated 100 mm overall is drawn once, so two linear dimensions remain.
        Assert.Equal(2, linear.Count);
        // Each linear dimension sits more than 30 mm below the front view centre, measured along
        // the 297 mm sheet height.
        Assert.All(linear, at => Assert.True(at[1] * 297 < frontCentre[1] - 30));
        // The second band lies below the first.
        Assert.True(linear[1][1] < linear[0][1]);
        var callouts = ops.Where(op => op.Tool == "add_hole_callout").ToList();
        // The repeated 8 mm callout is drawn once, and the callouts keep first-seen order, 8 then
        // 5, with the second placed lower.
        Assert.Equal([8.0, 5.0], callouts.Select(op => op.Arguments["holeDiameterMm"]!.GetValue<double>()));
        Assert.True(Position(callouts[1])[1] < Position(callouts[0])[1]);
        // A single arrange op is emitted for the view's annotations.
        Assert.Single(ops, op => op.Tool == "arrange_view_annotations");
    }
}
