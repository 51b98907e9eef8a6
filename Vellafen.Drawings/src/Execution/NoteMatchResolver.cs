namespace Vellafen.Drawings.Execution;

/// <summary>
/// Which of a sheet's notes a request meant, given what it can name them by: the note's own name, its
/// owner-qualified name, or, failing a name, the opening of its text.
///
/// Matches are COUNTED, not first-found: when two notes answer to the same id or the same text prefix,
/// no note is chosen and the error names the candidates, so a request never rewrites one of two notes
/// while reporting success.
/// </summary>
internal static class NoteMatchResolver
{
    /// <summary>
    /// A note as the resolver sees it. <see cref="Text"/> is matched by prefix when no id resolves.
    /// </summary>
    internal readonly record struct Candidate(string? Name, string? Owner, string Text, double[] Position);

    /// <summary>
    /// Index is NoMatchIndex (-1) whenever Error is set; Label is the id or prefix asked for on a
    /// miss, and the note's truncated text on a hit.
    /// </summary>
    internal readonly record struct Result(int Index, string Label, string? Error)
    {
        public bool Matched => Error is null;
    }

    private const int MaxListedCandidates = 4, NoMatchIndex = -1;
    private const string CandidateSeparator = "; ", UnnamedCandidateLabel = "<unnamed>", UnknownTargetLabel = "?";
    private const string NoMatchError = "no note matched the given id/text prefix";

    public static Result Resolve(
        IReadOnlyList<Candidate> notes, string? noteId, string? noteTextPrefix, double[]? destination)
    {
        // An id is tried first; a text prefix is only consulted when the id matches nothing, so a
        // supplied prefix never overrides an id that resolves.
        if (!string.IsNullOrWhiteSpace(noteId))
        {
            var byId = IndexesWhere(notes, n => Answers(n, noteId));

            if (byId.Count == 1)
            {
                return Hit(notes, byId[0]);
            }

            // Two notes answering to one id is an error, not a pick, so an edit never lands on the
            // wrong one of a duplicate pair.
            if (byId.Count > 1)
            {
                return new Result(
                    NoMatchIndex, noteId,
                    $"{byId.Count} notes carry the id '{noteId}' — this drawing has duplicate annotation names; " +
                        $"name one as {noteId}@<view> or target it by noteTextPrefix");
            }

            // With no prefix to fall back on, the miss is reported against the id, pointing at a
            // fresh snapshot rather than the generic error.
            if (string.IsNullOrWhiteSpace(noteTextPrefix))
            {
                return new Result(
                    NoMatchIndex, noteId,
                    $"no note with id '{noteId}' — use an id from the snapshot in this round's inspection, " +
                        "which is re-read after every edit");
            }
        }

        // Reached with neither an id that resolved nor a usable prefix, for example when both are
        // null or blank.
        if (string.IsNullOrWhiteSpace(noteTextPrefix))
        {
            return new Result(NoMatchIndex, noteId ?? UnknownTargetLabel, NoMatchError);
        }

        // The prefix is trimmed on both ends and the note text only at its start, so "  Note 1 "
        // matches a note reading "Note 1 applies" but a prefix with interior spaces must match
        // them exactly.
        var prefix = noteTextPrefix.Trim();
        var matches = IndexesWhere(notes, n => (n.Text ?? "").TrimStart()
            .StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        if (matches.Count == 1)
        {
            return Hit(notes, matches[0]);
        }

        // Several matches list at most MaxListedCandidates (4) of them; the destination, when
        // given, is only mentioned and never used to pick one.
        return matches.Count == 0
            ? new Result(NoMatchIndex, noteTextPrefix, NoMatchError)
            : new Result(
                NoMatchIndex, noteTextPrefix,
                $"{matches.Count} notes match{DestinationClause(destination)} — disambiguate with noteId " +
                    $"({Listing(notes, matches)})");
    }

    /// <summary>
    /// One handle per note: the first name that answers to that note and to no other, or null where none
    /// does. Notes for which <paramref name="mustNameItsOwner"/> holds are offered only their
    /// owner-qualified name; the others are offered their own name first, then the owner-qualified one.
    /// </summary>
    public static IReadOnlyList<string?> Handles(
        IReadOnlyList<Candidate> notes, Func<int, bool> mustNameItsOwner)
    {
        ArgumentNullException.ThrowIfNull(mustNameItsOwner);

        // A name counts as a handle only when exactly one note answers to it and that note is this
        // one; a name shared by two notes gives neither a handle from it, and the next name is
        // tried.
        return notes
            .Select((note, index) => (mustNameItsOwner(index) ? OwnerNamesOf(note) : NamesOf(note))
                .FirstOrDefault(name => IndexesWhere(notes, n => Answers(n, name)) is [var only] && only == index))
            .ToList();
    }

    /// <summary>
    /// Whether a handle is qualified by its owner's name.
    /// </summary>
    public static bool NamesItsOwner(string handle) => OwnedNames.IsOwned(handle);

    /// <summary>
    /// The strings a candidate note can be aimed at by name: its own name, and its owner-qualified name.
    /// </summary>
    private static IEnumerable<string> NamesOf(Candidate note) => Present(note.Name).Concat(OwnerNamesOf(note));

    private static IEnumerable<string> OwnerNamesOf(Candidate note) =>
        Present(OwnedNames.Of(note.Name, note.Owner));

    /// <summary>
    /// Blank or whitespace names are dropped, so a nameless note can never be aimed at by id.
    /// </summary>
    private static IEnumerable<string> Present(string? name) =>
        string.IsNullOrWhiteSpace(name) ? [] : [(string)name];

    /// <summary>
    /// Whether the note answers to this id — by its NAME or its owner-qualified name, never by its wording.
    /// </summary>
    private static bool Answers(Candidate note, string id) =>
        NamesOf(note).Any(name => string.Equals(name, id, StringComparison.OrdinalIgnoreCase));

    private static string DestinationClause(double[]? destination)
    {
        // Needs at least an x and a y; a shorter or null destination adds nothing to the message.
        return destination is not { Length: >= 2 }
            ? ""
            : $"; the note nearest ({destination[0]:0.00}, {destination[1]:0.00}) is not necessarily the one meant";
    }

    private static string Listing(IReadOnlyList<Candidate> notes, IReadOnlyList<int> matches) =>
        string.Join(CandidateSeparator, matches.Take(MaxListedCandidates)
            .Select(i => (notes[i].Name ?? UnnamedCandidateLabel) + ": '" + DrawingText.Truncate(notes[i].Text, 30) + "'"));

    private static Result Hit(IReadOnlyList<Candidate> notes, int index) =>
        new(index, DrawingText.Truncate(notes[index].Text, 30), null);

    private static List<int> IndexesWhere(IReadOnlyList<Candidate> notes, Func<Candidate, bool> predicate)
    {
        var indexes = new List<int>();

        for (var i = 0; i < notes.Count; i++)
        {
            if (predicate(notes[i]))
            {
                indexes.Add(i);
            }
        }

        return indexes;
    }
}
