using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>Reading an open drawing's document model with DdmReader on the SolidWorks stand-in.</summary>
public class DocumentModelReaderTests
{
    private readonly SldWorksApplication _app = new();
    private readonly IModelDoc2 _drawing;

    public DocumentModelReaderTests()
    {
        var sw = (ISldWorks)_app;
        _drawing = (IModelDoc2)sw.NewDocument("drawing.drwdot", 0, 0, 0);
        var drawing = (IDrawingDoc)_drawing;
        drawing.NewSheet4("Sheet1", 0, 0, 1, 2, true, "", 0.42, 0.297, "", 0, 0, 0, 0, 0, 0);
        drawing.CreateDrawViewFromModelView3(Path.Combine(Path.GetTempPath(), "bracket.SLDPRT"), "*Front", 0.1, 0.12, 0);
    }

    /// <summary>
    /// The counts come from a callback that returns the same fixed figures each time it is called.
    /// </summary>
    private static GraphicsObjectHeadroom Room() => new(() => new GraphicsObjectCounts(
        new GraphicsObjectUse(GraphicsObjectKind.Gdi, 100, 10000), new GraphicsObjectUse(GraphicsObjectKind.User, 100, 10000)));

    [Fact]
    public void An_open_drawing_reads_into_its_sheets_and_views_and_names_what_it_could_not_read()
    {
        var model = new DdmReader(DdmReadOptions.AsItStands, Room()).ReadOpenDocument(_drawing, (ISldWorks)_app);

        var sheet = Assert.Single(model.Sheets);
        Assert.Equal("Sheet1", sheet.Id);
        Assert.Equal(0.42, sheet.WidthM);
        var view = Assert.Single(model.Views);
        Assert.Equal("Drawing View1", view.Name);
        Assert.Equal("Sheet1", view.Sheet);
        // The position is the one passed when the view was created.
        Assert.Equal([0.1, 0.12], view.PositionM);
        // Only the referenced model's file name is kept, not its temporary-folder path.
        Assert.Equal("bracket.SLDPRT", view.RefModelFile);
        // The sheet lists its views by id, linking it back to the single view read.
        Assert.Equal([view.Id], sheet.ViewIds);
        // The stand-in draws no lines for the view: the gap is written down under the view, not read as an empty view.
        Assert.Contains(model.Ledger, entry => entry.Subject == "view:Drawing View1:polylines" && entry.Status == "unread");
        Assert.Null(view.Polylines);
        // The model records the reader version that produced it.
        Assert.Equal(DdmReader.ReaderVersion, model.ReaderVersion);
    }

}
