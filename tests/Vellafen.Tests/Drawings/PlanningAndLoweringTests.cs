/*
 * Checks drawing planning through DrawingPlanner with the built-in "iso" standard. One case is a
 * part that fits on a sheet, another is a part too large for one. A third test calls
 * DerivedViewSolver directly on a small geometry index holding one hole.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Planning;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Planning a drawing for a model and lowering a drawing program, through the library's own entry points.</summary>
public class PlanningAndLoweringTests
{
    /// <summary>
    /// A fixed date is passed as today so the plan does not depend on when the tests run.
    /// </summary>
    private static readonly DateTime Today = new(2026, 12, 13);

    /// <summary>
    /// The bounding box is passed in millimetres as X, Y, Z.
    /// </summary>
    private static ModelContextSummary Bracket(params double[] boundingBoxMm) => new()
    {
        File = "bracket.SLDPRT",
        LinearUnit = "mm",
        BoundingBoxMm = boundingBoxMm,
    };

    [Fact]
    public void A_part_is_planned_on_one_sheet_with_a_front_view_on_the_paper()
    {
        var plan = new DrawingPlanner().Plan(CompanyDrawingStandard.BuiltIn("iso"), Bracket(120, 40, 60), today: Today);

        var sheet = Assert.Single(plan.Sheets);
        Assert.Contains(sheet.Views, view => view.Kind == "front");
        Assert.All(sheet.Views, view => Assert.InRange(view.NormalizedCenter[0], 0, 1));
        // The fit check uses the sheet's own scale when it has one, and the plan's default scale
        // otherwise.
        Assert.True(SheetFitEstimator.FitsAnyArrangement(sheet.Views, [120, 40, 60], sheet.Scale ?? plan.Meta.DefaultScale, sheet.Size, false));
    }

    [Fact]
    public void A_part_larger_than_the_sheet_is_drawn_reduced()
    {
        var plan = new DrawingPlanner().Plan(CompanyDrawingStandard.BuiltIn("iso"), Bracket(2400, 300, 900), today: Today);

        // At 2400 mm long the bracket cannot fit full size, so the scale used must be below 1.
        Assert.True((plan.Sheets[0].Scale ?? plan.Meta.DefaultScale) < 1);
    }

    [Fact]
    public void A_detail_circle_is_drawn_no_smaller_than_the_solver_fit_its_scale_to()
    {
        var index = new ModelGeometryIndex
        {
            Envelope = new ExtentsMm { MaxX = 200, MaxY = 100, MaxZ = 10 },
            Holes = [new IndexedHole { DiameterMm = 2, Position = new PointMm { X = 50, Y = 50, Z = 10 }, Axis = new DirectionXyz { Z = 1 } }],
        };

        // The sheet scale is 0.2 and the detail may pick from 0.5, 1, 2 or 5. The assertion
        // requires a 10 mm radius, which draws as a 2 mm circle at 0.2.
        var detail = DerivedViewSolver.SolveDetail(index, 0.2, new ViewAxisFrame(2, 0, 1, 1, 1), [0.5, 1, 2, 5]);

        Assert.Equal(2.0, detail!.RadiusMm * 0.2, 6);
    }
}
