using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Families;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Diagnostics;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// <c>add_leader_note</c> — a note whose leader attaches to an edge of
/// one view. The text lands <c>textOffsetMm</c> to the right of and
/// above its attach point, and is then <i>placed</i> there with
/// <c>IAnnotation.SetPosition2</c>, kept inside the sheet margin.
/// </summary>
internal sealed class AddLeaderNoteTool : IDrawingTool
{
    private const string Tool = "add_leader_note";

    // How far inside the sheet edges the placed text is kept, served
    // from the family table's LeaderNoteSheetMarginMm.
    private static readonly double TextMarginM =
        FamilyTables.Default.Metres(FamilyClauses.LeaderNoteSheetMarginMm);

    /// <summary>The default <c>textOffsetMm</c> the description and schema advertise.</summary>
    public static readonly IReadOnlyList<double> DefaultTextOffsetMm =
        FamilyTables.Default.Numbers(FamilyClauses.LeaderNoteTextOffsetMm);

    private static readonly string[] Members =
    [
        "IView.GetVisibleEntities2",
        "IEntity.Select4",
        "IModelDoc2.InsertNote",
        "IAnnotation.SetPosition2",
    ];

    // Floating-point dust from the mm↔m round trip at millimetre sheets:
    // anything below this is the offset arriving where it was asked to,
    // not the sheet clamp overriding it.
    private const double ClampedOffsetTolerance = 1e-9;

    public ToolSpec Spec { get; } = new ToolSpec(
        "add_leader_note",
        "Add a note whose leader attaches to an edge of ONE view. On an assembly view name the component " +
        "(its longest visible edge is used) or send an entityId from list_entities for the exact edge; on a " +
        "part view the longest visible edge of the model is used. The text sits textOffsetMm from the attach point.",
        ToolCategory.Annotation,
        EditToolKind.Annotation,
        ToolHops.QaUser | ToolHops.Edit,
        DrawingEditToolArguments.For("add_leader_note"),
        DrawingToolSchemas.For("add_leader_note"),
        DrawingOpContracts.For("add_leader_note"),
        ["LeaderNoteAttached"],
        20000,
        ToolUndo.DeleteCreated);

    public string Precondition(ToolContext context, DrawingEditRequest request)
    {
        // Whitespace-only text is refused as empty before the edge is resolved.
        if (string.IsNullOrWhiteSpace(request.Text))
            return "RC-NO-TEXT: add_leader_note: the note text was empty";

        return EntityAttachment.Resolve(context.Drawing, Tool, request).Refusal;
    }

    public ToolReceipt Execute(ToolContext context, DrawingEditRequest request)
    {
        var watch = Stopwatch.StartNew();

        // Disposed at the end of Execute, so the edge selection lasts through InsertNote, which
        // attaches the leader to whatever is selected.
        using var attached = EntityAttachment.Select(context, Tool, request, Members, watch);
        // A non-null Stop means the edge could not be resolved or selected; its receipt is
        // returned unchanged.
        if (attached.Stop is { } stop) return stop;

        var edge = attached.Edge!;
        var warnings = attached.Warnings!;

        // Insert the note against the selected edge.
        var noted = context.Doc.InsertNote(request.Text);

        if (noted is not INote note)
            return ToolReceipt.Failed(
                $"add_leader_note: InsertNote returned no note for the selected edge {edge.Id}",
                watch.ElapsedMilliseconds, Members);

        var shownText = DrawingText.Truncate(request.Text, 32);
        var gotAnnotation = ComRead.Attempt("INote.GetAnnotation",
            () => note.GetAnnotation() as IAnnotation);
        // Without the annotation the text cannot be moved or named, so the receipt is Incomplete
        // with no created handle and no inverse.
        if (gotAnnotation.Value is not { } annotation)
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"{Tool}: added note \"{shownText}\" on {EntityAttachment.Describe(edge)} but its annotation could not be " +
                $"read ({gotAnnotation.Describe()}) — the text sits where SolidWorks placed it and nothing can address " +
                "the note later",
                [], ["sheet:active"], null, warnings.ToArray(), [gotAnnotation.Describe()],
                Members, watch.ElapsedMilliseconds);

        // Runs before the name and position are read so the reported position reflects the offset
        // and clamp.
        PlaceText(context, note, annotation, request, warnings);

        var name = ComRead.Attempt("IAnnotation.GetName",
            () => Supplied.Text(annotation.GetName()));
        var position = ComRead.Attempt("IAnnotation.GetPosition",
            () => annotation.GetPosition() as double[]);
        var unmeasured = new List<string>();
        if (!name.IsMeasured) unmeasured.Add(name.Describe());
        if (!position.IsMeasured) unmeasured.Add(position.Describe());

        var what =
            $"added leader note \"{DrawingText.Truncate(request.Text, 32)}\" " +
            $"on {EntityAttachment.Describe(edge)} in '{request.ViewName}'";

        var placed = new NoteLayoutInfo
        {
            NoteId = name.Value,
            Text = request.Text,
            Position = position.Value is { Length: >= 2 }
                ? SheetGeometry.ToNormalized(position.Value[0], position.Value[1],
                    context.SheetWidthM, context.SheetHeightM)
                : null,
            OwnerView = request.ViewName,
        };

        // An unreadable name means no handle and no undo request, since the delete request
        // addresses the note by name.
        if (name.Value is not { } noteId)
            return new ToolReceipt(
                ToolStatus.Incomplete,
                $"{what} — its name could not be read ({name.Describe()}), so nothing can address it later",
                [], ["sheet:active"], null, warnings.ToArray(), unmeasured, Members,
                watch.ElapsedMilliseconds, Note: placed);

        // The undo deletes the note by name in the same mode as the request that created it.
        var inverse = new DrawingEditRequest
        {
            Tool = "delete_drawing_annotation",
            Mode = request.Mode,
            NoteId = noteId,
            Reason = $"remove the leader note \"{shownText}\"",
        };

        return ToolReceipt.Ok(ToolHandles.Note(noteId), what, watch.ElapsedMilliseconds) with
        {
            Inverse = inverse,
            Warnings = warnings,
            Unmeasured = unmeasured,
            ComMembers = Members,
            Note = placed,
        };
    }

    /// <summary>
    /// Finds the created note again by name and checks that its leader
    /// is still attached as requested, appending what was read back.
    /// </summary>
    public ToolReceipt Verify(ToolContext context, DrawingEditRequest request, ToolReceipt receipt)
    {
        // Takes the first created handle that yields a note name; receipts without one cannot be
        // verified.
        var name = receipt.Created
            .Select(ToolHandles.NoteName)
            .FirstOrDefault(name => name is not null);

        if (name is null) return receipt.Unverified(
            "the note has no readable name, so its leader could not be re-read");

        var note = DrawingDocumentProbe
            .EnumerateNotes(context.Drawing)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));

        // The probe's default element has a null Note, which is how a missing note shows here.
        if (note.Note is null) return receipt.Unverified(
            $"note '{name}' is not on the sheet after InsertNote reported it");

        var read = ComRead.Attempt("INote.GetAnnotation", () => note.Note.GetAnnotation() as IAnnotation);
        if (read.Value is not { } annotation) return receipt.Unverified(
            $"note '{name}' exposes no annotation ({read.Describe()})");

        var attachment = EntityAttachment.Check(annotation, context, request, $"note '{name}'");

        // On success the read-back attachment is appended to the message; otherwise the receipt is
        // marked unverified with the reason.
        return attachment.Unverified is not null
            ? receipt.Unverified(attachment.Unverified)
            : receipt with { Message = receipt.Message + " — read back: " + attachment.Attached };
    }

    private static void PlaceText(
        ToolContext context, INote note, IAnnotation annotation, DrawingEditRequest request, List<string> warnings)
    {
        // The attach point is preferred; the annotation's own position is the fallback when the
        // note gives fewer than two coordinates.
        var attach = ComRead.Attempt("INote.GetAttachPos", () => note.GetAttachPos() as double[]);
        if (attach.Value is not { Length: >= 2 })
            attach = ComRead.Attempt("IAnnotation.GetPosition", () => annotation.GetPosition() as double[]);

        // With no readable point there is nothing to offset from, so the text is left where
        // InsertNote put it and only a warning is recorded.
        if (attach.Value is not { Length: >= 2 } point)
        {
            warnings.Add(
                "add_leader_note: neither the attach point nor the note position could be read " +
                $"({attach.Describe()}), so the text sits where SolidWorks placed it");
            return;
        }

        var (right, up) = OffsetMetres(request);
        // Offset is added in metres at the attach point, e.g. a 10 mm, 5 mm offset from (0.100,
        // 0.050) m asks for (0.110, 0.055) m before clamping.
        var desired = OnTheSheet(context, point[0] + right, point[1] + up, warnings);

        var placed = ComRead.Attempt("IAnnotation.SetPosition2",
            () => annotation.SetPosition2(desired.X, desired.Y, 0.0));

        // A call that threw or returned false both count as not placed; placement failure is a
        // warning, not a failed receipt.
        if (!placed.ValueOr(false))
            warnings.Add(
                $"add_leader_note: the text could not be offset from the attach point " +
                $"({placed.WhyFalse()}); it sits where SolidWorks placed it");
    }

    /// <summary>
    /// Clamps the requested text position inside the sheet margin, and
    /// warns when the offset had to be pulled back onto the paper.
    /// </summary>
    private static (double X, double Y) OnTheSheet(
        ToolContext context, double x, double y, List<string> warnings)
    {
        // Math.Max keeps the upper bound at or above the margin, so a sheet narrower than twice
        // the margin cannot invert Math.Clamp's range (which throws); such a sheet pins the text
        // at the margin.
        var clampedX = Math.Clamp(x, TextMarginM, Math.Max(TextMarginM, context.SheetWidthM - TextMarginM));
        var clampedY = Math.Clamp(y, TextMarginM, Math.Max(TextMarginM, context.SheetHeightM - TextMarginM));

        // Compared with a tolerance rather than equality so the mm-to-m conversion alone never
        // raises the off-the-paper warning; only a real clamp does.
        if (Math.Abs(clampedX - x) > ClampedOffsetTolerance || Math.Abs(clampedY - y) > ClampedOffsetTolerance)
            warnings.Add(
                $"{Tool}: the offset put the text off the paper at " +
                $"({UnitConvert.MillimetreText(x)}, {UnitConvert.MillimetreText(y)}) mm, so it sits at " +
                $"({UnitConvert.MillimetreText(clampedX)}, {UnitConvert.MillimetreText(clampedY)}) mm instead");

        return (clampedX, clampedY);
    }

    /// <summary>
    /// The right/up offset, in metres, from the attach point. Taken as
    /// millimetres in <c>request.TextOffsetMm</c> — the unit the request
    /// carries; converted here so the SOLIDWORKS calls speak metres like
    /// every other one. A null or short array means the family's served
    /// default.
    /// </summary>
    private static (double X, double Y) OffsetMetres(DrawingEditRequest request)
    {
        // An offset with fewer than two values falls back to the served default as a whole, so a
        // single given value is never mixed with a default one.
        var given = request.TextOffsetMm is { Length: >= 2 } ? request.TextOffsetMm : DefaultTextOffsetMm;
        return (UnitConvert.MmToMeters(given[0]), UnitConvert.MmToMeters(given[1]));
    }
}
