using System.Globalization;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Writes the notes of the sketch blocks the reference records on a sheet, in its drawing views or on the sheet itself, as notes.
/// A block's geometry is never written; a block that holds geometry, or whose content could not be read, stays undrawn.
/// </summary>
internal static class ReplicaSketchBlocks
{
    /// <summary>
    /// The angle a block must have for its notes to need no turn note; any other angle is reported
    /// as a difference.
    /// </summary>
    private const double Level = 0d;

    /// <summary>
    /// Angles are shown with at most three decimals, so 0.7854 reads as 0.785.
    /// </summary>
    private const string RatioFormat = "0.###";

    /// <summary>
    /// Used when a note's words were not read yet the reader left no reason for it.
    /// </summary>
    private const string NoReason = "the reader recorded no reason";

    private const string ListSeparator = ", ";

    private const int Nothing = 0;

    private const int One = 1;

    /// <summary>
    /// The notes of the sketch blocks the replica can write: those of every block in the sheet's views and on the sheet itself
    /// that holds notes alone.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet) =>
        HeldOn(reference, sheet).Where(held => HoldsNotesAlone(reference, held)).SelectMany(held => held.Block.Notes.Select(note => Element(reference, held.Block, note)));

    /// <summary>Every sketch block in every view the reference places on <paramref name="sheet" />.</summary>
    internal static IEnumerable<HeldBlock> InViews(DrawingDocumentModel reference, DdmSheet sheet) =>
        ReplicaContext.ViewsOn(reference, sheet).SelectMany(view => Held(view.Name,
                                                                          DdmReadSubjects.View(view.Name),
                                                                          view.SketchBlocks));

    /// <summary>The sketch blocks the reference places on the sheet itself.</summary>
    internal static IEnumerable<HeldBlock> OnTheSheet(DdmSheet sheet) => Held(sheet.Id, DdmReadSubjects.Sheet(sheet.Id), sheet.SketchBlocks);

    /// <summary>What each held block keeps that the replica writes no part of: its geometry.</summary>
    internal static IEnumerable<PrintedElement> Unwritten(DrawingDocumentModel reference, IEnumerable<HeldBlock> held) =>
        from own in held where !HoldsNotesAlone(reference, own)
        select PrintedElement.Of($"sketch block '{own.Block.Name}' in '{own.Owner}' ({Content(reference, own)})");

    /// <summary>A block with geometry the replica cannot write stays undrawn until that geometry has been read.</summary>
    private static bool HoldsNotesAlone(DrawingDocumentModel reference, HeldBlock held) =>
        held.Block.Geometry.Values.All(count => count is Nothing)
     && !UnreadContent(reference, held).Any();

    /// <summary>The parts of a block's content the replica could not read, the geometry reads among them.</summary>
    private static IEnumerable<string> UnreadContent(DrawingDocumentModel reference, HeldBlock held) =>
        ContentReads.Where(read => reference.UnreadBecause(DdmReadSubjects.Of(DdmReadSubjects.SketchBlock(held.Subject, held.Block.Name), read))
                                           is not null);

    /// <summary>What a block keeps, as much of it as the reader recorded.</summary>
    private static string Content(DrawingDocumentModel reference, HeldBlock held) =>
        string.Join(ListSeparator, ((string[])[DdmSketchBlockGeometry.Described(held.Block.Geometry), NotesHeld(held.Block.Notes.Count),
                                    ..UnreadContent(reference, held).Select(read => $"its {read} could not be read")])
                                  .Where(part => part.Length > Nothing));

    /// <summary>
    /// A block with no notes contributes an empty part, which Content drops so the list has no
    /// empty entry.
    /// </summary>
    private static string NotesHeld(int count) =>
        count switch
        {
            Nothing => "",
            One => $"{count} note",
            _ => $"{count} notes"
        };

    /// <summary>Every sketch block the reference places on the sheet, the views first and the sheet's own after them.</summary>
    private static IEnumerable<HeldBlock> HeldOn(DrawingDocumentModel reference, DdmSheet sheet) => InViews(reference, sheet).Concat(OnTheSheet(sheet));

    /// <summary>
    /// A view or sheet that records no blocks yields nothing rather than failing.
    /// </summary>
    private static IEnumerable<HeldBlock> Held(string owner, string subject, IEnumerable<DdmSketchBlock> blocks) =>
        (blocks ?? []).Select(block => new HeldBlock(owner, subject, block));

    /// <summary>How the replica writes one note of a sketch block: as the note the reference placed, leaving the geometry behind.</summary>
    private static ReplicaElement Element(DrawingDocumentModel reference, DdmSketchBlock block, DdmNote note)
    {
        // The element name is computed once so the unshown path, the written note and any missed
        // report all name the note the same way.
        var element = ReplicaAnnotations.ElementOf(note);
        return ReplicaUnshown.Element("notes", element, DdmShown.Why(note))
                  ?? new ReplicaElement("notes", element, context => Write(context, reference, block, note, element), One)
                     { Budgets = NoteLines.BudgetsFor(note) };
    }

    /// <summary>Writes the note as a leaderless note, a blank one when it holds no text, or reports it missed when its words were not read.</summary>
    private static void Write(ReplicaContext context,
                              DrawingDocumentModel reference,
                              DdmSketchBlock block,
                              DdmNote note,
                              string element)
    {
        // A null text means the reader could not read the words, unlike an empty text, which is
        // written as a blank note below.
        if (note.Text is null)
        {
            context.Log.Missed("notes", element, $"its words were not read ({Unread(reference, note)}), so nothing is written for it");
            return;
        }

        // Text that Supplied rejects still gets a blank note, so the sheet keeps a note where the
        // reference has one.
        if (Vellafen.Drawings.Contracts.Supplied.Text(note.Text) is null)
        {
            ReplicaAnnotations.Blank(context, note, element);
            return;
        }

        // The differences are materialised here so the writer gets a fixed list rather than
        // re-running the iterator.
        ReplicaAnnotations.Leaderless(context, note, element, Differences(block).ToList());
    }

    /// <summary>Why the reference's note reader could not read a note's words.</summary>
    private static string Unread(DrawingDocumentModel reference, DdmNote note) =>
        reference.UnreadBecause(DdmReadSubjects.Of(DdmReadSubjects.Note(DdmNotes.Owner(note), note.Id), "text"))
     ?? NoReason;

    /// <summary>
    /// Each way the replica writes the note where the reference words it: where it sits, and the angle the reference turns its block, which the note never follows.
    /// </summary>
    private static IEnumerable<string> Differences(DdmSketchBlock block)
    {
        yield return $"written as a note; the reference holds it in sketch block '{block.Name}'";
        // A block with no recorded angle, or one NoteTurn.Same treats as level, adds no
        // difference; only a turned block is reported.
        if (block.AngleRad is { } angle && !NoteTurn.Same(angle, Level))
        {
            yield return $"the reference turns its block {Ratio(angle)} rad, which this note does not follow";
        }
    }

    private static string Ratio(double value) => value.ToString(RatioFormat, CultureInfo.InvariantCulture);

    /// <summary>The parts of a sketch block's content the reference reader records.</summary>
    private static readonly string[] ContentReads = ["definition", "notes", ..DdmSketchBlockGeometry.Kinds];
}
