/*
 * Exercises DrawingWriter, DrawingEditExecutor and DocumentUnitsWriter against an in-process
 * SldWorksApplication, and reads results back through DrawingLayoutReader. The constructor makes a
 * fresh temporary folder for each test instance and writes empty part and drawing files into it.
 * It opens both files and places one front view and one sheet note on the drawing, so every test
 * starts from a drawing with exactly one view. Dispose deletes the folder afterwards.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Journal;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>
/// Writing a drawing open in the SolidWorks stand-in with <see cref="DrawingWriter"/>, and reading its layout back
/// with <see cref="DrawingLayoutReader"/>.
/// </summary>
public class DrawingWriterOnStandInTests : IDisposable
{
    private readonly SldWorksApplication _app = new();
    /// <summary>
    /// A Guid in the folder name keeps test instances running in parallel from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vellafen-d1-" + Guid.NewGuid().ToString("N"));
    private readonly IModelDoc2 _drawing;
    private readonly string _drawingPath;

    public DrawingWriterOnStandInTests()
    {
        Directory.CreateDirectory(_root);
        var errors = 0;
        var warnings = 0;
        var partPath = Path.Combine(_root, "Bracket.SLDPRT");
        File.WriteAllText(partPath, "");
        ((ISldWorks)_app).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);
        _drawingPath = Path.Combine(_root, "Bracket.SLDDRW");
        File.WriteAllText(_drawingPath, "");
        _drawing = ((ISldWorks)_app).OpenDoc6(_drawingPath, 3, 0, "", ref errors, ref warnings);
        var sheets = (IDrawingDoc)_drawing;
        sheets.CreateDrawViewFromModelView3(partPath, "*Front", 0.15, 0.15, 0);
        sheets.CreateText2("BREAK ALL SHARP EDGES", 0.05, 0.05, 0, 0.0035, 0);
    }

    [Fact]
    public void A_snapshot_leaves_a_copy_under_the_records_and_the_open_drawing_where_it_was()
    {
        var writer = new DrawingWriter(new DrawingRecords(Path.Combine(_root, "records")), new DrawingBuildVersion("test"));
        var copy = Path.Combine(writer.Records.Root, "snapshots", "Bracket.SLDDRW");

        // Scratch.In places the copy under the writer's records root. The snapshot must write
        // there without moving the open document to the new path.
        var taken = writer.Snapshot(_drawing, DrawingWriteTarget.Scratch.In(writer.Records, copy));

        // The failure text is passed as the assertion message, so a refused snapshot shows why it
        // was refused.
        Assert.True(taken.Taken, taken.Failure);
        Assert.True(File.Exists(copy));
        Assert.Equal(_drawingPath, _drawing.GetPathName(), ignoreCase: true);
    }

    [Fact]
    public void Undo_on_a_drawing_with_no_edit_of_vellafens_refuses_and_changes_nothing()
    {
        // A fresh AgentDrawingUndo holds no recorded edits, so the undo request has nothing of
        // Vellafen's to reverse.
        var executor = new DrawingEditExecutor(DrawingToolRegistry.Default, undo: new AgentDrawingUndo());

        var result = executor.Execute(_app, _drawingPath, new DrawingEditRequest { Tool = "undo_drawing_edit", Mode = "user_requested" });

        Assert.False(result.Success);
        Assert.Contains("left to undo", result.Message);
        // The single view made in the constructor is still there, showing the refused undo removed
        // nothing.
        Assert.Single(new DrawingLayoutReader().ReadOpenDocument(_drawing).Views);
    }

    [Fact]
    public void A_units_note_that_agrees_keeps_the_words_after_its_unit()
    {
        const string text = "DIMENSIONS ARE IN MILLIMETERS UNLESS OTHERWISE SPECIFIED";
        // Linear units are set to millimetres so the note's declared unit agrees with the
        // document.
        _drawing.Extension.SetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, 0,
            (int)swLengthUnit_e.swMM);
        var note = (INote)((IDrawingDoc)_drawing).CreateText2(text, 0.05, 0.1, 0, 0.0035, 0);
        var warnings = new List<string>();

        DocumentUnitsWriter.ReconcileSheetUnitsDeclaration(_drawing, warnings);

        // Agreeing text is left whole, including the clause after MILLIMETERS, and no warning is
        // added.
        Assert.Equal(text, note.GetText());
        Assert.Empty(warnings);
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail the run; any
        // other exception still surfaces.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }
}
