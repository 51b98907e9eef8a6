using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>A drawing view's polylines decoded (DdmReader) and its sheets rendered (DdmRenderer) on the SolidWorks stand-in.</summary>
public class DocumentModelReadTests
{
    private readonly SldWorksApplication _app = new();
    private readonly IModelDoc2 _drawing;

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own application and
    /// drawing.
    /// </summary>
    public DocumentModelReadTests()
    {
        var sw = (ISldWorks)_app;
        _drawing = (IModelDoc2)sw.NewDocument("drawing.drwdot", 0, 0, 0);
        var drawing = (IDrawingDoc)_drawing;
        drawing.NewSheet4("Sheet1", 0, 0, 1, 2, true, "", 0.42, 0.297, "", 0, 0, 0, 0, 0, 0);
        drawing.CreateDrawViewFromModelView3(Path.Combine(Path.GetTempPath(), "bracket.SLDPRT"), "*Front", 0.1, 0.12, 0);
    }

    [Fact]
    public void Polylines_decode_into_entities_boxed_in_the_view_and_on_the_sheet()
    {
        // One line of two points and one arc record (centre, start, end, normal) with no points, then two padding values.
        double[] raw =
        [
            0, 0, 0, 2, 0, 0, 0, 0.02, 0.01, 0,
            1, 12, 0, 0, 0, 0.01, 0, 0, 0, 0.01, 0, 0, 0, 1, 0, 0,
            0, 0,
        ];

        // With the view at (0.1, 0.2) on the sheet and scale 0.5, the view box corner (0.02, 0.01)
        // maps to 0.1 + 0.02 x 0.5 = 0.11 and 0.2 + 0.01 x 0.5 = 0.205.
        var (set, whyEmpty) = DdmReader.PolylineSet(raw, [0.1, 0.2], 0.5, keepRaw: false);

        Assert.Null(whyEmpty);
        Assert.Equal(2, set.Entities.Count);
        Assert.Equal(2, set.PaddingValues);
        Assert.Equal([0, 0, 0.02, 0.01], set.BboxView);
        Assert.Equal([0.1, 0.2, 0.11, 0.205], set.BboxSheetM);
        // Arc decoding yields the arc's start point and returns null for the line entity.
        var arc = PolylineDecoder.Arc(set.Entities[1]);
        Assert.NotNull(arc);
        Assert.Equal([0.01, 0, 0], arc!.Start);
        Assert.Null(PolylineDecoder.Arc(set.Entities[0]));
    }

    [Fact]
    public void A_sheet_renders_to_an_image_of_its_size_and_one_that_cannot_be_brought_forward_is_a_failed_rendering()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // Sheet9 does not exist in the drawing, so its read must fail while Sheet1 renders.
        var reads = DdmRenderer.RenderSheets((ISldWorks)_app, _drawing, directory, "bracket", 150, ["Sheet1", "Sheet9"]);

        var rendered = Assert.Single(reads, read => read.Source.Contains("Sheet1"));
        Assert.True(rendered.HasValue);
        Assert.True(File.Exists(rendered.Value.Path));
        Assert.True(rendered.Value.WidthPx > rendered.Value.HeightPx, "a landscape sheet renders wider than high");
        // The missing sheet comes back as a failed read rather than an exception, and only one
        // image file is written to the folder.
        var failed = Assert.Single(reads, read => read.Source.Contains("Sheet9"));
        Assert.False(failed.HasValue);
        Assert.Single(Directory.GetFiles(directory));
    }
}
