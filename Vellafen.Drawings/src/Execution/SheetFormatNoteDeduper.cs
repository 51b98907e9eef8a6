using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Planning;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A tervezett megjegyzések szétválogatása aszerint, hogy a lapformátum szövegei már
/// hordozzák-e őket. Csak szétválaszt, semmit nem töröl.
/// </summary>
public static class SheetFormatNoteDeduper
{
    /// <summary>
    /// A párosítás alsó korlátja: ennél rövidebb normalizált tervezett szöveg nem egyezik
    /// semmivel, és ennél rövidebb meglévő szöveg nem tartalmazódhat a tervezettben.
    /// </summary>
    internal const int MinMatchLength = 12;

    /// <summary>
    /// A <paramref name="plannedNotes"/> szétválasztása a már ott levő lapformátum-szövegekhez.
    /// Egyezés: a címke- és szóköz-normalizált szövegek kis- és nagybetűtől függetlenül
    /// tartalmazzák egymást, a <see cref="MinMatchLength"/> korlát mellett. Az üres tervezett
    /// szövegek egyik csoportba sem kerülnek.
    /// </summary>
    public static Result Dedupe(
        IEnumerable<PlannedNote> plannedNotes,
        IEnumerable<string> existingNoteTexts)
    {
        // Always returns a fresh Result, so callers may add to both lists without touching another
        // call's output.
        var result = new Result();
        // A null plan yields two empty lists, not an exception; a null existing list is treated as
        // empty below.
        if (plannedNotes == null)
        {
            return result;
        }

        // Existing texts are normalized once up front; blank ones are dropped so an empty string
        // can never count as contained in every planned note.
        var existing = (existingNoteTexts ?? Enumerable.Empty<string>())
            .Select(Normalize)
            .Where(t => t.Length > 0)
            .ToList();

        foreach (var note in plannedNotes)
        {
            // A note with null, blank or tag-only text normalizes to "" and is skipped, so it
            // appears in neither ToInsert nor Suppressed.
            var planned = Normalize(note.Text);
            if (planned.Length == 0)
            {
                continue;
            }

            // Short planned texts never match, so a brief note such as a single word is always
            // inserted rather than lost to a coincidental substring.
            var isKeyLength = planned.Length >= MinMatchLength;
            // Containment is checked both ways: the format text may hold the planned note, or the
            // planned note may hold a long enough format text. The second direction also needs the
            // existing text to reach MinMatchLength.
            var already = isKeyLength && existing.Any(e =>
                e.IndexOf(planned, StringComparison.OrdinalIgnoreCase) >= 0
                || (e.Length >= MinMatchLength
                    && planned.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0));

            (already ? result.Suppressed : result.ToInsert).Add(note);
        }

        // Every non-blank planned note lands in exactly one list, in input order.
        return result;
    }

    /// <summary>
    /// Igaz, ha a megjegyzés mezőt állít: tömeg-megjegyzés, vagy megnevezett gyártási eljárást közöl.
    /// </summary>
    public static bool StatesAField(PlannedNote note) =>
        PlannedNotesBuilder.IsTheMassNote(note) || StatedProcess.Of(note) != null;

    /// <summary>
    /// A terv azon megjegyzései, amelyeket az adott lapformátum cellái kinyomtatnak:
    ///  <list type="bullet">
    ///   <item>a tömeg-megjegyzés, ha valamelyik cella a tömeget nyomtatja;</item>
    ///   <item>a gyártási eljárást közlő megjegyzés, ha valamelyik cella ezt az eljárást nyomtatja.</item>
    ///  </list>
    /// </summary>
    public static IReadOnlyList<PlannedNote> NotesTheFormatPrints(
        IReadOnlyList<PlannedNote> plannedNotes,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> boundFormat) =>
        plannedNotes.Where(note => PrintedBy(note, boundFormat)).ToList();

    /// <summary>"Nyomtatja" — a <see cref="NotesTheFormatPrints"/> egy megjegyzésre.</summary>
    private static bool PrintedBy(
        PlannedNote note,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> boundFormat)
    {
        // The mass note is judged only by weight cells; it is never tested as a process note.
        if (PlannedNotesBuilder.IsTheMassNote(note))
        {
            return boundFormat.Any(SheetNoteReader.PrintsTheWeight);
        }

        var stated = StatedProcess.Of(note);
        // A note naming no process is never printed by the format.
        return stated != null && boundFormat.Any(cell => SheetNoteReader.PrintsTheProcess(cell, stated));
    }

    /// <summary>
    /// HTML-szerű címkék kiszedése, a whitespace egyetlen szóközre szűkítése és levágása.
    /// Üres vagy csak whitespace szövegre üres szöveget ad.
    /// </summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        // Tags become a space rather than being removed, so "A<br>B" gives "A B" instead of gluing
        // the words together.
        var untagged = Regex.Replace(text, "<[^>]*>", " ");
        // Collapsing whitespace after tag removal also merges the spaces the tag replacement
        // introduced.
        return Regex.Replace(untagged, @"\s+", " ").Trim();
    }

    /// <summary>A beillesztendő és a lapformátum által már hordozott megjegyzések.</summary>
    public sealed class Result
    {
        /// <summary>A lapformátumból hiányzó megjegyzések.</summary>
        public List<PlannedNote> ToInsert { get; } = new();

        /// <summary>A lapformátum által már hordozott megjegyzések.</summary>
        public List<PlannedNote> Suppressed { get; } = new();
    }
}
