/*
 * Tests DrawingLayoutReader on a drawing built in process and ReplicaExecutor on a stored
 * DrawingDocumentModel, both through one SldWorksApplication per test instance. The constructor
 * creates and saves an empty Bracket part in a unique temporary folder, so every view and replica
 * can reference a model file that exists. Reference builds a model with one sheet, one view and
 * one note, all in metres. Replicate asks a DrawingWriter for a generated slot and runs the
 * replica into it from an empty template. Positions that are read back are compared as fractions
 * of the sheet, within the Close tolerance.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Replica;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>
/// Reading a drawing's layout (<see cref="DrawingLayoutReader"/>) and replicating a stored drawing
/// (<see cref="ReplicaExecutor"/>) on the SolidWorks stand-in.
/// </summary>
public class LayoutAndReplicaOnStandInTests : IDisposable
{
    private readonly SldWorksApplication _app = new();
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vellafen-layout-" + Guid.NewGuid().ToString("N"));
    private readonly string _partPath;

    public LayoutAndReplicaOnStandInTests()
    {
        Directory.CreateDirectory(_root);
        _partPath = Path.Combine(_root, "Bracket.SLDPRT");
        File.WriteAllText(_partPath, "");
        int errors = 0, warnings = 0;
        var part = ((ISldWorks)_app).OpenDoc6(_partPath, 1, 0, "", ref errors, ref warnings);
        // The part is saved in place before any test references it from a view or a replica.
        part.Extension.SaveAs(_partPath, 0, 1, null, ref errors, ref warnings);
    }

    /// <summary>
    /// Opens a file through OpenDoc6 with the given type; the error and warning outputs are not
    /// checked.
    /// </summary>
    private IModelDoc2 Open(string path, int type)
    {
        int errors = 0, warnings = 0;
        return ((ISldWorks)_app).OpenDoc6(path, type, 0, "", ref errors, ref warnings);
    }

    /// <summary>
    /// The sheet is 0.42 by 0.297 m at 1:2, first angle. The view sits at (0.2, 0.12) m and the
    /// note at (0.3, 0.05) m; the replica test expects these back divided by the sheet size.
    /// modelFile and modelPath name the drawn model, which the refusal test varies.
    /// </summary>
    private static DrawingDocumentModel Reference(string modelFile, string modelPath) => new()
    {
        File = "Bracket-reference.SLDDRW",
        Sheets = { new DdmSheet { Index = 0, Id = "Sheet1", WidthM = 0.42, HeightM = 0.297, ScaleNumerator = 1, ScaleDenominator = 2, FirstAngle = true, ViewIds = { "v1" } } },
        Views =
        {
            new DdmView
            {
                // ModelToView holds 16 values forming a 4x4 identity matrix, with ones on the
                // diagonal.
                Id = "v1", Sheet = "Sheet1", Name = "Drawing View1", Type = "named", OrientationName = "*Front",
                RefModel = modelPath, RefModelFile = modelFile, PositionM = [0.2, 0.12], ScaleDecimal = 0.5, UseSheetScale = true,
                ModelToView = [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0],
            },
        },
        Notes = { new DdmNote { Id = "n1", Sheet = "Sheet1", OwnerKind = "sheet", Text = "BREAK ALL SHARP EDGES", PositionM = [0.3, 0.05] } },
    };

    private ReplicaResult Replicate(DrawingDocumentModel reference, out DrawingWriteTarget.Generated target)
    {
        var writer = new DrawingWriter(new DrawingRecords(Path.Combine(_root, "records")), new DrawingBuildVersion("test"));
        // With Ask and no replace consent, SlotFor is expected to return a Write slot because no
        // generated drawing exists yet. The cast throws if it returns anything else.
        target = ((GeneratedSlot.Write)writer.SlotFor(_partPath, WhenVellafensDrawingExists.Ask, ReplaceConsent.None, [])).Target;
        var template = Path.Combine(_root, "Drawing.drwdot");
        // An empty template file is all ReplicaExecutor is given to start from.
        File.WriteAllText(template, "");
        return ReplicaExecutor.Run(_app, new ReplicaRequest { Reference = reference, Target = target, Writer = writer, TemplatePath = template });
    }

    [Fact]
    public void The_layout_of_an_open_drawing_reads_its_active_sheet_with_its_views_and_notes()
    {
        var drawingPath = Path.Combine(_root, "Bracket.SLDDRW");
        File.WriteAllText(drawingPath, "");
        var drawing = Open(drawingPath, 3);
        var sheets = (IDrawingDoc)drawing;
        sheets.CreateText2("ON THE FIRST SHEET", 0.1, 0.1, 0, 0.0035, 0);
        // A second sheet, Details, is added at 1:2 after the first sheet's note. The reader must
        // therefore report the active sheet, Details, and none of Sheet1's content.
        sheets.NewSheet4("Details", 0, 0, 1, 2, true, "", 0.42, 0.297, "", 0, 0, 0, 0, 0, 0);
        sheets.CreateDrawViewFromModelView3(_partPath, "*Front", 0.21, 0.15, 0);
        sheets.CreateText2("BREAK ALL SHARP EDGES", 0.042, 0.0297, 0, 0.0035, 0);

        var layout = new DrawingLayoutReader().ReadOpenDocument(drawing);

        // The 1:2 scale reads back as 0.5, and the true first-angle flag reads back as
        // first_angle.
        Assert.Equal(("Details", 0.5, "first_angle"), (layout.Sheet.Name, layout.Sheet.ScaleDecimal, layout.Sheet.Projection));
        var view = Assert.Single(layout.Views);
        Assert.Equal(("*Front", "Bracket.SLDPRT"), (view.Orientation, view.RefModel));
        // The view centre was placed at (0.21, 0.15) m and is read as a fraction of the 0.42 by
        // 0.297 m sheet: 0.21/0.42 = 0.5, and 0.15/0.297.
        Assert.Equal([0.5, 0.15 / 0.297], view.Center!, new Close());
        var note = Assert.Single(layout.Notes);
        Assert.Equal("BREAK ALL SHARP EDGES", note.Text);
        // The note was placed at (0.042, 0.0297) m, and 0.042/0.42 and 0.0297/0.297 both give 0.1.
        Assert.Equal([0.1, 0.1], note.Position!, new Close());
        // A note placed on the sheet and not in a view reports the sheet name, Details, as its
        // owner.
        Assert.Equal(("Details", false), (note.OwnerView, note.IsSheetFormatNote));
        Assert.NotNull(note.NoteId);
    }

    [Fact]
    public void A_stored_drawing_is_replicated_into_a_saved_drawing_that_reads_back_as_the_reference()
    {
        var result = Replicate(Reference("Bracket.SLDPRT", _partPath), out var target);

        Assert.True(result.Success, result.Message);
        Assert.Equal(target.Path, result.DrawingPath);
        // A finished save step confirms the drawing reached the target path before it is reopened
        // and read.
        Assert.Contains(result.Steps, step => step.Phase == "save" && step.Status == "done");
        var layout = new DrawingLayoutReader().ReadOpenDocument(Open(result.DrawingPath!, 3));
        Assert.Equal((0.5, "first_angle"), (layout.Sheet.ScaleDecimal, layout.Sheet.Projection));
        var view = Assert.Single(layout.Views);
        Assert.Equal("*Front", view.Orientation);
        // The expected values are the reference's metre coordinates divided by the sheet's 0.42 by
        // 0.297 m. A replica that keeps each item's place therefore reads back the same fractions.
        Assert.Equal([0.2 / 0.42, 0.12 / 0.297], view.Center!, new Close());
        var note = Assert.Single(layout.Notes);
        Assert.Equal("BREAK ALL SHARP EDGES", note.Text);
        Assert.Equal([0.3 / 0.42, 0.05 / 0.297], note.Position!, new Close());
        // Title block fields are folded into a map from name to value, with null values as empty
        // strings, for the replication marker check.
        Assert.True(GeneratedDrawingMarker.IsReplicated(layout.TitleBlock.ToDictionary(field => field.Name, field => field.Value ?? "")));
    }

    [Fact]
    public void A_reference_of_another_model_or_without_sheets_is_refused_before_anything_is_written()
    {
        // A reference that draws Housing.SLDPRT is refused because the slot belongs to
        // Bracket.SLDPRT.
        var stranger = Replicate(Reference("Housing.SLDPRT", Path.Combine(_root, "Housing.SLDPRT")), out var target);
        var sheetless = Reference("Bracket.SLDPRT", _partPath);
        sheetless.Sheets.Clear();
        var blank = Replicate(sheetless, out _);

        Assert.False(stranger.Success);
        Assert.Contains("draws Housing.SLDPRT, not Bracket.SLDPRT", stranger.Message);
        Assert.False(blank.Success);
        Assert.Contains("has no sheet to replicate", blank.Message);
        // Neither refusal produced a step, so both were rejected before any drawing operation ran,
        // and the first target file never appeared.
        Assert.Empty(stranger.Steps.Concat(blank.Steps));
        Assert.False(File.Exists(target.Path));
    }

    private sealed class Close : IEqualityComparer<double>
    {
        /// <summary>
        /// Doubles within 1e-6 count as equal, which absorbs the rounding from dividing metre
        /// positions by the sheet size.
        /// </summary>
        public bool Equals(double x, double y) => Math.Abs(x - y) < 1e-6;

        /// <summary>
        /// A constant hash keeps hashing consistent with the tolerance-based Equals, since values
        /// that count as equal must hash alike.
        /// </summary>
        public int GetHashCode(double value) => 0;
    }

    public void Dispose()
    {
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
