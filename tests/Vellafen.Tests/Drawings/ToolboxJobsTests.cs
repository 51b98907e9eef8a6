using System.Text.Json.Nodes;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Xunit;

namespace Vellafen.Tests.Drawings;

/// <summary>The drawing toolbox's jobs: a lowered program run to its save, and a drawing edited through the registry's tools.</summary>
public class ToolboxJobsTests
{
    /// <summary>The drawing a program runs in, as the executor sees it: it takes each request, saves, and reads back.</summary>
    private sealed class RecordingHost(DrawingDocumentModel built, DrawingDocumentModel reopened) : IProgramHost
    {
        /// <summary>
        /// Set by Reopen and never cleared, so every read after a reopen returns the second model.
        /// </summary>
        private bool _reopened;

        public List<DrawingEditRequest> Dispatched { get; } = [];

        public ToolReceipt Dispatch(DrawingEditRequest request)
        {
            Dispatched.Add(request);
            // Every dispatch is recorded and reported as successful. Whether an op satisfied its
            // purpose therefore rests on the executor, not the host.
            return ToolReceipt.FromEditResult(DrawingEditResult.Ok($"ran {request.Tool}"), 1);
        }

        public ToolReceipt Snapshot() => ToolReceipt.FromEditResult(DrawingEditResult.Ok("snapshot"), 0);

        /// <summary>
        /// 420 by 297 mm matches the 0.42 by 0.297 m sheet in the Drawing helper.
        /// </summary>
        public double[]? SheetExtentMm() => [420, 297];

        /// <summary>
        /// Before Reopen this returns the built model and afterwards the reopened one. The
        /// executor's comparison sees exactly these two objects.
        /// </summary>
        public DrawingDocumentModel? ReadDocument() => _reopened ? reopened : built;

        /// <summary>
        /// The save always reports success at a fixed path, so only the read-back comparison can
        /// refuse the file.
        /// </summary>
        public DrawingSaveResult Save() => new(true, "/drawings/plate.SLDDRW", 0, 0, null);

        /// <summary>
        /// Reopen only flips the flag and always returns null.
        /// </summary>
        public string? Reopen()
        {
            _reopened = true;
            return null;
        }
    }

    /// <summary>
    /// A bare sheet with one note n1 whose text the caller chooses. That text is the only thing
    /// that makes two drawings differ.
    /// </summary>
    private static DrawingDocumentModel Drawing(string noteText)
    {
        var model = new DrawingDocumentModel();
        model.Sheets.Add(new DdmSheet { Id = "Sheet1", WidthM = 0.42, HeightM = 0.297 });
        model.Notes.Add(new DdmNote { Id = "n1", Sheet = "Sheet1", Text = noteText, PositionM = [0.1, 0.1] });
        return model;
    }

    /// <summary>
    /// Every op is an annotation-phase, auto-refine move of note n1 to (0.5, 0.5) with a reason.
    /// dependsOn names the ids of the ops it waits on.
    /// </summary>
    private static ProgramOp Op(string id, string tool, params string[] dependsOn) => new()
    {
        Id = id,
        Tool = tool,
        Phase = ProgramPhases.Annotations,
        Mode = DrawingEditModes.AutoRefine,
        Arguments = new JsonObject { ["noteId"] = "n1", ["position"] = new JsonArray(0.5, 0.5), ["reason"] = "keep the note clear" },
        DependsOn = [.. dependsOn],
    };

    [Fact]
    public void A_program_runs_its_ops_skips_what_hangs_on_a_missed_one_and_proves_the_saved_file()
    {
        var host = new RecordingHost(Drawing("DEBURR"), Drawing("DEBURR"));

        // The ops are move, which has a real tool; ghost, which names a tool nobody registers; and
        // after, which hangs on ghost.
        var report = new ProgramExecutor(host).Execute(
            [Op("move", "move_drawing_note"), Op("ghost", "no_such_tool"), Op("after", "move_drawing_note", "ghost")]);

        // Exactly one request reaches the host: ghost fails before dispatch and after is skipped,
        // so neither gets there.
        var dispatched = Assert.Single(host.Dispatched);
        Assert.Equal("move_drawing_note", dispatched.Tool);
        // The noteId argument is carried onto the request's NoteId field.
        Assert.Equal("n1", dispatched.NoteId);
        Assert.Equal(ProgramOpState.Satisfied, report.Runs.Single(run => run.OpId == "move").State);
        Assert.StartsWith("RC-NO-TOOL", report.Runs.Single(run => run.OpId == "ghost").Marker);
        Assert.StartsWith("RC-DEPENDENCY-SKIPPED", report.Runs.Single(run => run.OpId == "after").Marker);
        Assert.True(report.Save.Verified);
        // Both hashes come from models built with the same note text, so they match and the save
        // counts as verified.
        Assert.Equal(report.Save.HashBefore, report.Save.HashAfter);
    }

    [Fact]
    public void A_saved_file_that_reads_otherwise_than_the_built_sheet_is_refused()
    {
        // The reopened model's note reads "DEBURR ALL EDGES", unlike the built "DEBURR".
        var host = new RecordingHost(Drawing("DEBURR"), Drawing("DEBURR ALL EDGES"));

        var report = new ProgramExecutor(host).Execute([Op("move", "move_drawing_note")]);

        Assert.False(report.Save.Verified);
        // The finding quotes the text read back after reopening.
        Assert.Contains("DEBURR ALL EDGES", report.Save.Finding);
        Assert.NotEqual(report.Save.HashBefore, report.Save.HashAfter);
    }

    [Fact]
    public void The_registry_renames_a_sheet_of_a_drawing_open_in_the_stand_in()
    {
        var app = new SldWorksApplication();
        var doc = (IModelDoc2)((ISldWorks)app).NewDocument("draw.drwdot", 0, 0, 0);
        var drawing = (IDrawingDoc)doc;
        // The tool is looked up by the op name "sheet.rename". Its Spec.Name then becomes the
        // request's Tool.
        var tool = DrawingToolRegistry.Default.ResolveOp("sheet.rename");
        Assert.NotNull(tool);
        // 0.42 and 0.297 give the A3 sheet size in metres, matching the sheets used above.
        var context = new ToolContext(app, doc, drawing, "", 0.42, 0.297, []);
        // No SheetName is set here, unlike the next test.
        var request = new DrawingEditRequest { Tool = tool!.Spec.Name, NewName = "Details", Reason = "the user names the sheet" };

        // The test expects no precondition message before executing.
        Assert.Null(tool.Precondition(context, request));
        // Verify is given Execute's own result, so the receipt reflects both steps.
        var receipt = tool.Verify(context, request, tool.Execute(context, request));

        Assert.Equal(ToolStatus.Ok, receipt.Status);
        // The drawing from the template holds a single sheet, which now bears the new name.
        Assert.Equal(["Details"], (string[])drawing.GetSheetNames());
    }

    [Fact]
    public void A_sheet_renamed_only_in_letter_case_is_verified_as_renamed()
    {
        var app = new SldWorksApplication();
        var doc = (IModelDoc2)((ISldWorks)app).NewDocument("draw.drwdot", 0, 0, 0);
        var drawing = (IDrawingDoc)doc;
        var tool = DrawingToolRegistry.Default.ResolveOp("sheet.rename")!;
        var context = new ToolContext(app, doc, drawing, "", 0.42, 0.297, []);
        // Sheet1 and SHEET1 differ only in letter case. Verification must still see the rename as
        // done rather than as no change.
        var request = new DrawingEditRequest { Tool = tool.Spec.Name, SheetName = "Sheet1", NewName = "SHEET1", Reason = "the user names the sheet" };

        var receipt = tool.Verify(context, request, tool.Execute(context, request));

        Assert.Equal(ToolStatus.Ok, receipt.Status);
        Assert.Equal(["SHEET1"], (string[])drawing.GetSheetNames());
    }
}
