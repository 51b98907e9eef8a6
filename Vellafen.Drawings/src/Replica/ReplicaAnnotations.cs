using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The notes of a sheet: the view labels SolidWorks writes for its views, the notes somebody typed, with or without
/// leaders, and the BOM balloons, followed by the sheet's welds and center lines.
/// </summary>
internal static class ReplicaAnnotations
{
    internal const int OneLeader = 1;

    /// <summary>A leader tip further than this from the reference's is reported as moved.</summary>
    internal const double LeaderTipToleranceM = 0.001;

    /// <summary>A note reads a few words, not its whole text, so a difference names which note it is.</summary>
    private const int ExcerptLength = 32;
    private const string Ellipsis = "...";
    private const string WordSeparator = " ";

    public static IEnumerable<ReplicaElement> Elements(DrawingDocumentModel reference, DdmSheet sheet)
    {
        // Notes carried by the sheet format are left out, so they are neither reported as unshown
        // nor drawn a second time.
        var notes = NotesOn(reference, sheet).Where(note => !ReplicaFormatNotes.Carries(reference, sheet, note)).ToList();
        foreach (var note in notes)
        {
            var balloon = ReplicaBalloons.IsBomBalloon(note);
            // Every note, shown or not, gets the chance to be reported as unshown. This runs
            // before any drawing, and for the shown ones Element returns null.
            var unshown = ReplicaUnshown.Element(balloon ? "balloons" : "notes", ElementOf(note), DdmShown.Why(note));
            if (unshown is not null) yield return unshown;
        }

        // The shown notes fall into four groups: view labels, blank notes, worded notes and BOM
        // balloons. Each note lands in exactly one group.
        var own = notes.Where(DdmShown.Shows).ToList();
        var labels = own.Where(DdmNotes.IsViewLabel).ToList();
        var unlabelled = own.Except(labels).Where(note => !ReplicaBalloons.IsBomBalloon(note)).ToList();
        var blank = unlabelled.Where(note => Supplied.Text(note.Text) is null).ToList();
        var wording = unlabelled.Except(blank).ToList();

        // View labels go first so that they claim SolidWorks' own label notes. A later leader-less
        // note looking for an unclaimed note of the view then cannot take a label.
        foreach (var note in labels) yield return Dressed(note, Label);
        foreach (var note in blank) yield return Replicate("notes", note, Blank);
        foreach (var note in wording.Where(note => !note.HasLeader)) yield return Dressed(note, Leaderless);
        // Leadered notes come after the leader-less ones. Each of them ends up with the entities
        // it selected, and those are not cleared before the next insert.
        foreach (var note in wording.Where(note => note.HasLeader)) yield return Dressed(note, Leadered);
        foreach (var note in own.Where(ReplicaBalloons.IsBomBalloon)) yield return Replicate("balloons", note, ReplicaBalloons.Draw);

        foreach (var element in ReplicaWelds.Elements(reference, sheet)) yield return element;
        foreach (var element in ReplicaCenterLines.Elements(reference, sheet)) yield return element;
    }

    private static ReplicaElement Replicate(string phase, DdmNote note, Action<ReplicaContext, DdmNote, string> replicate)
    {
        var element = ElementOf(note);
        return new ReplicaElement(phase, element, context => replicate(context, note, element), 1);
    }

    /// <summary>A note whose wording is drawn, with the line budgets its wrapping is measured against.</summary>
    private static ReplicaElement Dressed(DdmNote note, Action<ReplicaContext, DdmNote, string> replicate) =>
        Replicate("notes", note, replicate) with { Budgets = NoteLines.BudgetsFor(note) };

    internal static void Blank(ReplicaContext context, DdmNote note, string element) =>
        context.Log.Approximate("notes", element, "its text is blank in the reference, so nothing is drawn");

    /// <summary>
    /// The view the reference put the note on, activated so that an insert lands on it; a refusal says why it could not be.
    /// </summary>
    internal static ReplicaHost InView(ReplicaContext context, string referenceView)
    {
        var view = context.ViewFor(referenceView);
        if (view is null) return new ReplicaHost(null, null, $"its view '{referenceView}' was not replicated");

        var name = view.GetName2();
        var scope = ActiveViewScope.Activate(context.Drawing, name);
        return scope.Activated ? new ReplicaHost(view, scope, null) : new ReplicaHost(null, scope, $"view '{name}' could not be activated");
    }

    /// <summary>
    /// Runs the insert; when it fails with more than one entity selected, only the first entity is selected again and
    /// the insert is tried once more.
    /// </summary>
    internal static T? Insert<T>(ReplicaContext context, IView? view, ReplicaSelection picked, Func<T?> insert) where T : class
    {
        var held = insert();
        // The retry happens only when the insert returned nothing and two or more entities were
        // picked. With a single entity there is nothing narrower to try.
        if (held is not null || picked.Entities.Count < 2) return held;

        // The whole selection is dropped first, so the second insert sees only the first entity.
        context.Doc.ClearSelection2(true);
        return ReplicaEntities.Select(context, view, picked.Entities[0]) ? insert() : null;
    }

    /// <summary>
    /// Moves the annotation to the reference's position; what could not be done is returned as a difference.
    /// </summary>
    internal static string? Place(IAnnotation annotation, double[]? at)
    {
        // The position needs at least an x and a y; a shorter array counts as not recorded.
        if (at is null || at.Length < 2) return "the reference records no position, so it stands where SolidWorks put it";

        var move = AnnotationPositionWriter.To(annotation, at[0], at[1]);
        switch (move.Outcome)
        {
            case AnnotationPositionWriter.Result.Landed:
            // An annotation that was already in place counts as no difference, just like one that
            // was moved.
            case AnnotationPositionWriter.Result.AlreadyThere:
                return null;
            default:
                return move.Detail;
        }
    }

    /// <summary>Says so when the note carries fewer leaders than the reference wants.</summary>
    internal static string? LeaderShortfall(IAnnotation? annotation, int wanted)
    {
        if (annotation is null) return null;
        var leaders = ComRead.Attempt("IAnnotation.GetLeaderCount", annotation.GetLeaderCount);
        if (!leaders.IsMeasured) return $"its leaders could not be counted ({leaders.Describe()})";
        return leaders.Value >= wanted ? null : $"{leaders.Value} leader(s) where the reference has {wanted}";
    }

    /// <summary>The first words of a note, with its whitespace collapsed, so a report line says which note it means.</summary>
    internal static string Excerpt(string? text)
    {
        // Splitting on a null separator array splits on any whitespace. For example, "  A\n\n  B "
        // becomes "A B". Texts longer than 32 characters are cut to 32 characters plus "...", so
        // the excerpt is never longer than 35 characters.
        var words = string.Join(" ", (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return words.Length <= ExcerptLength ? words : words[..ExcerptLength] + Ellipsis;
    }

    /// <summary>The notes on the named sheet, and those the reference put on no sheet.</summary>
    internal static IEnumerable<DdmNote> NotesOn(DrawingDocumentModel reference, DdmSheet sheet) =>
        reference.Notes.Where(note => string.IsNullOrEmpty(note.Sheet) ||
                                      string.Equals(note.Sheet, sheet.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Which note a report line means, by its id and the words it reads.</summary>
    internal static string ElementOf(DdmNote note) => $"{note.Id} '{Excerpt(DdmNotes.WrittenText(note))}'";

    /// <summary>
    /// A view label: the one SolidWorks already wrote for the view is worded and dressed as the reference's; where the
    /// view has none, the note is inserted like a leader-less note.
    /// </summary>
    private static void Label(ReplicaContext context, DdmNote note, string element)
    {
        var view = context.ViewFor(note.OwnerView);
        if (view is null) { context.Log.Missed("notes", element, $"its view '{note.OwnerView}' was not replicated"); return; }

        var own = OwnLabel(view);
        if (own is null) { Leaderless(context, note, element); return; }

        Claim(context, own);
        var differences = new List<string>();
        var wording = Reworded(own, note, ownLabel: true);
        if (wording is not null) differences.Add(wording);
        differences.AddRange(Dress(context, own, note));
        context.Log.Outcome("notes", element, "SolidWorks' own view label, worded and placed as the reference's", differences);
    }

    /// <summary>
    /// Gives the note the reference's linked wording where it reads otherwise, and reports where that did not hold.
    /// </summary>
    internal static string? Reworded(INote note, DdmNote reference, bool ownLabel)
    {
        var wording = NoteWording.Of(note);

        var expected = Supplied.Text(reference.LinkedText);
        // When the reference has no linked text, the note keeps whatever it reads and no
        // difference is reported.
        if (expected is null || string.Equals(wording, expected, StringComparison.Ordinal)) return null;

        // View-label wording on a note that is not the view's own label is not written. The note
        // keeps the reference's plain text, and the shortfall is reported.
        if (!ownLabel && DdmNotes.IsViewLabelText(expected))
            return $"the reference labels its view '{Excerpt(Supplied.Text(Displayed(reference)) ?? expected)}' through SolidWorks' view label, which this note stands in for without, so it reads only '{Excerpt(reference.Text)}'";

        // Put returns what the note reads back. Anything other than the expected wording means
        // SolidWorks kept its own.
        if (!string.Equals(NoteWording.Put(note, expected), expected, StringComparison.Ordinal))
            return "its wording stays SolidWorks' own";

        var plain = ComRead.Attempt("INote.GetText", note.GetText).Value;
        // The linked wording is accepted only if the plain text it produces matches the
        // reference's plain text once both are made canonical.
        if (string.Equals(DdmNotes.Canonical(plain), DdmNotes.Canonical(reference.Text), StringComparison.Ordinal))
            return null;

        // The text reads differently once worded, so the note's earlier wording is put back.
        if (wording is not null) NoteWording.Put(note, wording);
        return $"its formatted wording read '{Excerpt(plain)}' where the reference reads '{Excerpt(reference.Text)}', so it keeps its plain wording";
    }

    /// <summary>The texts the reference displays for the note, joined by spaces.</summary>
    private static string Displayed(DdmNote reference) =>
        string.Join(" ", reference.DisplayData?.Texts.Select(text => text.Text) ?? Enumerable.Empty<string>());

    private static INote? OwnLabel(IView view)
    {
        var notes = ViewLabel.NotesOf(view);
        // A label-marked note wins. Without one, a view that carries exactly one note has that
        // note taken as its label; with two or more unmarked notes, there is no label.
        return notes.FirstOrDefault(ViewLabel.IsLabel) ?? (notes.Count == 1 ? notes[0] : null);
    }

    private static void Leaderless(ReplicaContext context, DdmNote note, string element) =>
        Leaderless(context, note, element, Array.Empty<string>());

    /// <summary>
    /// Puts a leader-less note on its sheet or its view: a note of the view that already reads as the reference's is used
    /// where there is one, otherwise a new note is inserted. The differences the caller passes are reported with it.
    /// </summary>
    internal static void Leaderless(ReplicaContext context, DdmNote note, string element, IReadOnlyCollection<string> differences)
    {
        // The using disposes the view activation scope when the method returns, including on the
        // early returns below.
        using var host = OnSheet(note) ? OnTheSheet(context) : InView(context, note.OwnerView);
        if (host.Refusal is { } refused) { context.Log.Missed("notes", element, refused); return; }

        // Reusing SolidWorks' own note is only tried in a view. A note on the sheet is always
        // inserted new.
        var own = host.View is { } inView ? SolidWorksOwn(context, inView, note) : null;
        // The selection is cleared so that InsertNote does not attach the new note to whatever was
        // still selected.
        context.Doc.ClearSelection2(true);
        var the = own ?? context.Doc.InsertNote(TextOf(note)) as INote;
        if (the is null) { context.Log.Missed("notes", element, "InsertNote returned no note"); return; }

        Claim(context, the);
        var found = Turn(the, note);
        var wording = Reworded(the, note, ownLabel: false);
        if (wording is not null) found.Add(wording);
        found.AddRange(Dress(context, the, note));
        // A leader-less note never gets leaders here, so any leader the reference counted is
        // reported as dropped.
        if (note.LeaderCount > 0)
            found.Add("the reference's leader points at nothing the reader could name, so the note stands without it");
        // The caller's differences are reported after this note's own.
        found.AddRange(differences);
        var how = own is null ? "placed on the " + (host.View is null ? "sheet" : "view") : "SolidWorks' own note of the view moved to the reference's place";
        context.Log.Outcome("notes", element, how, found);
    }

    /// <summary>
    /// The unclaimed note of the view whose text reads as the reference's, the one nearest the reference's position first.
    /// </summary>
    private static INote? SolidWorksOwn(ReplicaContext context, IView view, DdmNote note)
    {
        var canonical = DdmNotes.CanonicalText(note);
        return ViewLabel.NotesOf(view)
            .Where(candidate => NameOf(candidate) is { } name
                                && !context.ClaimedAnnotations.Contains(name)
                                && string.Equals(DdmNotes.Canonical(ComRead.Attempt("INote.GetText", candidate.GetText).Value),
                                                 canonical, StringComparison.Ordinal))
            .OrderBy(candidate => DistanceTo(candidate, note.PositionM)).FirstOrDefault();
    }

    private static double DistanceTo(INote candidate, double[]? at)
    {
        // A missing position on either side sorts the candidate last, but it is still eligible.
        if (at is null || at.Length < 2) return double.MaxValue;

        return candidate.GetAnnotation() is IAnnotation annotation && annotation.GetPosition() is double[] position && position.Length >= 2
            ? Math.Sqrt((position[0] - at[0]) * (position[0] - at[0]) + (position[1] - at[1]) * (position[1] - at[1]))
            : double.MaxValue;
    }

    /// <summary>Records that a note has been used, so no other reference note takes it.</summary>
    private static void Claim(ReplicaContext context, INote note)
    {
        // A note whose name cannot be read is never recorded as claimed, so another reference note
        // may take it again.
        if (NameOf(note) is { } name) context.ClaimedAnnotations.Add(name);
    }

    private static string? NameOf(INote note) =>
        Supplied.Text(ComRead.Attempt("IAnnotation.GetName", () => (note.GetAnnotation() as IAnnotation)?.GetName()).Value);

    /// <summary>
    /// Turns the note to the reference's angle where it stands otherwise, and reports it when the angle read back is not
    /// the one set.
    /// </summary>
    private static List<string> Turn(INote note, DdmNote reference)
    {
        // No wanted angle means the note is left as it is. An angle that cannot be read counts as
        // 0 rad.
        if (NoteTurn.Drawn(reference) is not { } wanted ||
            NoteTurn.Same(ComRead.Attempt("INote.Angle", () => note.Angle).ValueOr(0d), wanted)) return [];

        // A failed write is not reported here; only the angle read back decides whether a
        // difference is reported.
        ComRead.Attempt("INote.Angle", () => { note.Angle = wanted; return true; });
        var read = ComRead.Attempt("INote.Angle", () => note.Angle);
        return read.IsMeasured && NoteTurn.Same(read.Value, wanted)
            ? []
            : [$"its text stays turned {(read.IsMeasured ? $"{read.Value:0.###} rad" : read.Describe())} where the reference turns it {wanted:0.###} rad"];
    }

    /// <summary>
    /// A note with leaders: the entities it points at are selected in its view before it is inserted, and then it is
    /// ballooned, turned, worded, dressed and its leaders checked.
    /// </summary>
    private static void Leadered(ReplicaContext context, DdmNote note, string element)
    {
        using var host = InView(context, note.OwnerView);
        // When activation fails, the refusal is logged. The empty string only covers a host that
        // has no view but also no refusal.
        if (host.View is not { } view) { context.Log.Missed("notes", element, host.Refusal ?? ""); return; }

        var picked = ReplicaEntities.SelectAll(context, view, note.Attachments, note.AttachM, note.Attachments.Count);
        var inserted = Insert(context, view, picked, () => context.Doc.InsertNote(TextOf(note)) as INote);
        if (inserted is null) { context.Log.Missed("notes", element, $"InsertNote returned no note on {picked.How}"); return; }

        var annotation = inserted.GetAnnotation() as IAnnotation;
        var differences = new List<string>(picked.Gaps);
        if (note.IsBalloon == true && note.BalloonStyle is { } style &&
            !inserted.SetBalloon(style, note.BalloonSize ?? 0))
            differences.Add("its balloon border was refused");

        differences.AddRange(Turn(inserted, note));
        var wording = Reworded(inserted, note, ownLabel: false);
        if (wording is not null) differences.Add(wording);
        differences.AddRange(Dress(context, inserted, note));
        // When the reference recorded no leader count, one leader per attachment is expected.
        differences.AddRange(Leaders(inserted, annotation, note.AttachM, note.LeaderCount ?? note.Attachments.Count));
        context.Log.Outcome("notes", element, $"leader on {picked.How}", differences);
    }

    /// <summary>The note's wording as the reference wrote it; a note without text is inserted empty.</summary>
    private static string TextOf(DdmNote note) => note.Text ?? "";

    private static bool OnSheet(DdmNote note) => !string.Equals(note.OwnerKind, "view", StringComparison.Ordinal);

    /// <summary>The sheet put into edit, so a note the reference put on the sheet is inserted there rather than in a view.</summary>
    internal static ReplicaHost OnTheSheet(ReplicaContext context)
    {
        // The sheet is put into edit so the insert lands on the sheet. The returned host carries
        // no view, no scope to dispose and no refusal.
        context.Drawing.EditSheet();
        return new ReplicaHost(null, null, null);
    }

    /// <summary>
    /// Gives an inserted note the reference's paragraphs, text format, wrap, justification and position, and returns
    /// every way in which what was read back differs.
    /// </summary>
    private static List<string> Dress(ReplicaContext context, INote note, DdmNote reference)
    {
        if (note.GetAnnotation() is not IAnnotation annotation)
            return ["its annotation could not be read, so it stands where SolidWorks put it"];

        // The paragraphs are written first, and the format, wrap, justification and position
        // follow. The paragraph and bounds checks run last, so they read the note as finally
        // dressed and placed.
        NoteParagraphs.Write(annotation, reference.Paragraphs);
        var differences = new List<string>();
        if (DdmTextFormats.Apply(annotation, reference.TextFormat) is { } read) differences.Add(read);
        if (NoteLines.Wrap(context.Doc, note, reference) is { } wrapped) differences.Add(wrapped);
        if (NoteJustification.Write(note, reference.Justification) is { } justified) differences.Add(justified);
        if (Place(annotation, reference.PositionM) is { } placed) differences.Add(placed);
        if (NoteParagraphs.Differences(annotation, reference.Paragraphs) is { } unread) differences.Add(unread);
        if (NoteLines.Differences(note, reference) is { } bounds) differences.Add(bounds);
        return differences;
    }

    /// <summary>
    /// Checks the note's leaders: how many there are, whether they are attached to something, and where the tip landed
    /// against the reference's.
    /// </summary>
    internal static List<string> Leaders(INote note, IAnnotation? annotation, double[]? attachM, int wanted)
    {
        var differences = new List<string>();
        if (annotation is null) return differences;

        // A shortfall is reported, but the attachment is still checked as long as at least one
        // leader exists.
        if (LeaderShortfall(annotation, wanted) is { } declined) differences.Add(declined);

        var leaders = ComRead.Attempt("IAnnotation.GetLeaderCount", annotation.GetLeaderCount);
        // An unreadable count counts as zero leaders, so the attachment and the tip are not
        // checked.
        if (leaders.ValueOr(0) < OneLeader) return differences;

        switch (AttachedToSomething(annotation))
        {
            // An attached leader whose tip lies within tolerance adds nothing. Attached,
            // unattached and unreadable each lead to their own line.
            case true when TipApart(note, attachM) is { } apart:
                differences.Add(apart);
                break;
            case false:
                differences.Add("SolidWorks left its leader attached to nothing");
                break;
            case null:
                differences.Add("what its leader attaches to could not be read back");
                break;
        }

        return differences;
    }

    /// <summary>
    /// Whether the annotation is attached to at least one entity and not dangling; null when its entities could not be read.
    /// </summary>
    internal static bool? AttachedToSomething(IAnnotation annotation)
    {
        var entities = ComRead.Attempt("IAnnotation.GetAttachedEntities3",
            () => annotation.GetAttachedEntities3() as object[] ?? System.Array.Empty<object>());
        if (entities.Value is not { } attached) return null;
        // An empty or all-null entity list means attached to nothing. An unreadable IsDangling is
        // taken as not dangling.
        return attached.Any(entity => entity is not null) && !(ComRead.Attempt("IAnnotation.IsDangling", annotation.IsDangling).OrNull() ?? false);
    }

    /// <summary>
    /// Where the leader's tip landed against where it stood in the reference; a difference only beyond the tolerance.
    /// </summary>
    private static string? TipApart(INote note, double[]? attachM)
    {
        if (attachM is not { Length: >= 2 } wanted)
            return "the reference's leader tip was not read, so where its tip landed is not compared";

        var asked = ComRead.Attempt<double[]?>("INote.GetAttachPos", () => note.GetAttachPos() as double[]);
        if (asked.Value is not { Length: >= 2 } placed)
            return $"its leader tip could not be read back ({asked.Describe()})";

        // The tolerance is checked on each axis on its own, but the reported gap is the
        // straight-line distance. For example, offsets of 0.0008 m on both axes pass, although the
        // straight-line distance is about 1.13 mm.
        return Math.Abs(placed[0] - wanted[0]) <= LeaderTipToleranceM && Math.Abs(placed[1] - wanted[1]) <= LeaderTipToleranceM
            ? null
            : $"its leader tip sits {Millimetres(Math.Sqrt((placed[0] - wanted[0]) * (placed[0] - wanted[0]) + (placed[1] - wanted[1]) * (placed[1] - wanted[1])))} mm from the reference's, on the entity SolidWorks attached it to; an attached tip is not moved, because moving it detaches the leader";
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a dot in every report, and one decimal is
    /// kept. For example, 0.0012 m reads "1.2".
    /// </summary>
    internal static string Millimetres(double metres) => UnitConvert.MetersToMm(metres).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
}
