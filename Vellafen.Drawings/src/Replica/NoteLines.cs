using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using INote = SolidWorks.Interop.sldworks.INote;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// <b>A NOTE WAS LAID IN THE WIDTH IT WAS LAID IN, AND A WIDTH OF ZERO IS NO WIDTH</b>:
/// a note the drafter's reference soft-wraps must be given the width it wrapped in, or a single-line note
/// grows instead and its lines no longer match the reference. The DDM says where the width
/// lives: TextFormat.TextWidth on Annotation.GetTextFormat.
///
/// This is the writer's half. After a note is set its laid OUTCOME is answerable by reading, and by
/// nothing else, so its lines are read back and compared with the reference's text line by line.
/// A mismatch reads as one, and an unreadable note proves nothing.
/// </summary>
internal static class NoteLines
{
    /// <summary>
    /// The budgets for the head of one attempt: nine for a note the reference soft-wraps, one otherwise.
    /// </summary>
    public static int BudgetsFor(DdmNote reference) => !DdmNotes.IsSoftWrapped(reference) ? 1 : 9;

    /// <summary>
    /// Shared tail of both refusals in Wrap, so the drafter reads why the note kept its own width.
    /// </summary>
    private const string FreeWidth = "so it keeps SolidWorks' free width";

    /// <summary>
    /// Gives <paramref name="note"/> the width it had on the drafter's sheet when
    /// <paramref name="reference"/> is her way. Read, not inferred: a reference that does
    /// not wrap returns null with the note untouched, and one that wraps but carries no width says why
    /// instead. A method that may PROVE the refusal must not count that proof as its own
    /// confirmation, so the reason is returned rather than journalled here.
    /// </summary>
    public static string? Wrap(IModelDoc2 doc, INote note, DdmNote reference)
    {
        // A note the reference does not wrap is left untouched, and null means nothing to report.
        if (!DdmNotes.IsSoftWrapped(reference))
        {
            return null;
        }

        // The width is read from the reference itself, never inferred; when it cannot be read,
        // Unread explains why.
        var width = NoteWrapWidth.Of(reference);
        // Null means success; any string is a reason the wrap was not applied, returned for the
        // caller to record.
        return width.Metres is not { } metres
            ? $"the reference wraps it, but {width.Unread}, {FreeWidth}"
            : !NoteWrap.To(doc, note, metres)
                ? $"SetTextFormat refused a {UnitConvert.MillimetreText(metres)} mm wrap width, {FreeWidth}"
                : (string?)null;
    }

    /// <summary>
    /// What is still wrong with <paramref name="note"/>'s laid lines against the drafter's text; null
    /// when they agree. A failure to read either side says so, and a mismatch says which line and what
    /// each reads.
    /// </summary>
    public static string? Differences(INote note, DdmNote reference)
    {
        // Without the reference's text there is nothing to compare against, so nothing is proven
        // either way.
        if (reference.Text is not { } drafter)
        {
            return UnreadReference;
        }

        // The COM read is attempted rather than called, so a failing GetText becomes a described
        // reason instead of an exception.
        var laid = ComRead.Attempt("INote.GetText", () => note.GetText());
        if (laid.Value is not { } got)
        {
            return $"its text could not be read back ({laid.Describe()}), so its lines are unproven";
        }

        // Line is zero-based; the message counts from one, so index 0 reads as "line 1".
        return DdmNotes.FirstDifferingLine(got, drafter) is not { } line
            ? null
            : $"it reads in {Shape(DdmNotes.Lines(got).Count, Extent(note))}, where the reference reads in " +
              $"{Shape(DdmNotes.Lines(drafter).Count, reference.ExtentM)}; " +
              $"line {line + 1} reads {Line(DdmNotes.Lines(got), line)} where the reference's reads {Line(DdmNotes.Lines(drafter), line)}";
    }

    /// <summary>
    /// When one side has fewer lines, the missing line reads as "nothing" rather than indexing past
    /// the end.
    /// </summary>
    private static string Line(IReadOnlyList<string> lines, int line) =>
        line < lines.Count ? $"'{ReplicaAnnotations.Excerpt(lines[line])}'" : NoLine;

    /// <summary>
    /// A failed GetExtent passes a null value on to ExtentBox, and Shape then leaves out the width
    /// when none can be measured.
    /// </summary>
    private static double[] Extent(INote note) =>
        DdmReader.ExtentBox(ComRead.Attempt("INote.GetExtent", () => note.GetExtent() as double[]).Value);

    private static string Shape(int lines, double[] box) =>
        $"{lines} line(s){(RectGeometry.WidthOf(box) is { } width ? $", {UnitConvert.MillimetreText(width)} mm wide" : "")}";

    private const string NoLine = "nothing";
    private const string UnreadReference = "the reference's text was not read, so its lines are unproven";
}
