using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// A note the format owns belongs to no view, so it is looked for among the sheet format's notes
/// rather than among a view's own annotations. The reference's DDM records each one as format-owned,
/// or as a cell its title block cites by id.
/// </summary>
internal static class ReplicaFormatNotes
{
    const string Phase = "format notes";
    const string What = "format notes";
    const string Carried = "carried by the reference's own sheet format";
    const string AnotherFormat =
        "the sheet does not wear the reference's own format, so it reads as the format it wears writes it";
    const string NotCarried = "the replica's sheet format carries no note of that name";

    /// <summary>True when the reference's own sheet prints the note — in its format group, or among
    /// the cells its title block cites by id.</summary>
    public static bool Carries(DrawingDocumentModel reference, DdmSheet sheet, DdmNote note) =>
        note.FormatOwned == true
        || string.Equals(note.OwnerKind, "format", StringComparison.Ordinal)
        || (!string.Equals(note.OwnerKind, "view", StringComparison.Ordinal) &&
            (sheet.TitleBlockNoteIds.Contains(note.Id, StringComparer.Ordinal)
             || reference.TitleBlock.Cells.Any(cell => string.Equals(cell.NoteId, note.Id, StringComparison.Ordinal))));

    /// <summary>
    /// Yields one element per sheet, covering every note the reference's format carries; a sheet
    /// with none yields nothing.
    /// </summary>
    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        List<DdmNote> carried = ReplicaAnnotations.NotesOn(reference, sheet).Where(note => Carries(reference, sheet, note)).ToList();
        if (carried.Count == 0)
            yield break;

        yield return new ReplicaElement(Phase, ReplicaSheet.ElementOf(sheet, Phase), ctx => Compare(ctx, sheet, carried), 9);
    }

    static void Compare(ReplicaContext context, DdmSheet sheet, IReadOnlyList<DdmNote> carried)
    {
        // On a sheet wearing another format the notes cannot be paired by name, so each is logged
        // as approximate and none is judged.
        if (!ReplicaSheet.WearsTheReferencesFormat(context, sheet))
        {
            foreach (DdmNote note in carried)
                context.Log.Approximate(Phase, ElementOf(sheet, note), AnotherFormat);
            return;
        }

        // The drawing is rebuilt first, so a note that names a model value shows the value driving the
        // part rather than the figure the sheet last printed.
        ComRead.Attempt("IModelDoc2.EditRebuild3", () => context.Doc.EditRebuild3());
        // Read after the rebuild, so the notes hold rebuilt text.
        Dictionary<string, INote> drawn = FormatNotes(context.Doc);
        foreach (DdmNote note in carried) Judge(context, ElementOf(sheet, note), note, drawn);
    }

    static void Judge(ReplicaContext context, string element, DdmNote reference, IReadOnlyDictionary<string, INote> drawn)
    {
        // A note the replica's format lacks by name is logged as missed, not as a difference.
        if (!drawn.TryGetValue(reference.Id, out INote? replica))
        {
            context.Log.Missed(Phase, element, NotCarried);
            return;
        }

        // Null when the lines match, which logs the note as carried with no losses.
        string? lost = NoteLines.Differences(replica, reference);
        context.Log.Outcome(Phase, element, Carried, lost is null ? [] : [lost]);
    }

    static string ElementOf(DdmSheet sheet, DdmNote note) => ReplicaSheet.ElementOf(sheet, ReplicaAnnotations.ElementOf(note));

    /// <summary>
    /// The notes the format group carries, by the name each one travels under, so a DDM note can be
    /// paired with the one this prints. A note with no name is left out.
    /// </summary>
    static Dictionary<string, INote> FormatNotes(IModelDoc2 doc)
    {
        // Names are matched case-sensitively, the same way Carries matches note ids.
        Dictionary<string,INote> all = new Dictionary<string,INote>(StringComparer.Ordinal);
        foreach (INote note in SheetNoteReader.SheetNotes(doc))
        {
            string? id = FormatNameOf(note);
            // TryAdd keeps the first note of a repeated name, so a later duplicate never replaces
            // it.
            if (id is not null) all.TryAdd(id, note);
        }
        return all;
    }

    static string? FormatNameOf(INote note)
    {
        object raw = note.GetAnnotation();
        // Only annotations whose owner type reads as format-owned qualify; anything else,
        // including a null ownership answer, is left out.
        if (raw is not IAnnotation annotation || AnnotationOwnership.FormatOwned(AnnotationOwnership.OwnerTypeOf(annotation)) != true) return null;
        return Supplied.Text(
            ComRead.Attempt("IAnnotation.GetName", () => annotation.GetName())
                .Value);
    }
}
