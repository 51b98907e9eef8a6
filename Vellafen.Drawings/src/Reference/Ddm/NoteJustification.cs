namespace Vellafen.Drawings.Reference.Ddm;

using System.Collections.Generic;

using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// Where a drawn annotation's justification sits against the one its reference recorded.
/// </summary>
/// <remarks>
/// A justification is written only where it is one of the three the reference writes, and is verified by reading
/// what the object carries afterwards.
/// </remarks>
public static class NoteJustification
{
    private const string Unread = "unread";

    /// <summary>The justification a note carries.</summary>
    /// <param name="note">The note, or a spreadsheet cell the note is accessed through.</param>
    /// <returns>The justification; null where the object reports none.</returns>
    public static int? Read(INote note)
    {
        return ComRead.Attempt("INote.GetTextJustification", () => note.GetTextJustification()).OrNull();
    }

    /// <summary>Sets a note's justification, and confirms it is the one written.</summary>
    /// <param name="note">The note, or a spreadsheet cell the note is accessed through.</param>
    /// <param name="wanted">The justification; null where the reference recorded none.</param>
    /// <returns>Why it was not set; null where it was written and reads back as it was written.</returns>
    public static string? Write(INote note, int? wanted)
    {
        // A missing justification, or one outside the three in Written, is left alone and reported
        // as no failure.
        if (wanted is not int justification || !Written.ContainsKey(justification))
        {
            return null;
        }

        // Nothing is written where the note already carries the wanted justification.
        if (Read(note) == justification)
        {
            return null;
        }

        // The outcome of the set call is not used; only the value read back afterwards decides
        // success.
        ComRead.Attempt("INote.SetTextJustification", () =>
        {
            note.SetTextJustification(justification);
            return true;
        });

        var carries = Read(note);
        return carries == justification
            ? null
            : "its text stays " + Named(carries) + " where the reference's is " + Written[justification];
    }

    /// <summary>The name of a standing a justification actually carries.</summary>
    /// <param name="justification">What the note reads back; null where it reads nothing.</param>
    /// <returns>left-justified, centred or right-justified; otherwise it names the value, and "unread" where there is none.</returns>
    private static string Named(int? justification)
    {
        if (justification is not int value)
        {
            return Unread;
        }

        // A value outside the three known ones is named by its number so the report still says
        // what the note carries.
        return Written.TryGetValue(value, out var standing) ? standing : $"at justification {value}";
    }

    /// <summary>The justifications the reference writes, named as they are read back.</summary>
    private static readonly IReadOnlyDictionary<int, string> Written = new Dictionary<int, string>
    {
        [(int)swTextJustification_e.swTextJustificationLeft] = "left-justified",
        [(int)swTextJustification_e.swTextJustificationCenter] = "centred",
        [(int)swTextJustification_e.swTextJustificationRight] = "right-justified"
    };
}
