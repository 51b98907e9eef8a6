namespace Vellafen.Drawings.Reference.Ddm;

using System;
using System.Collections.Generic;
using System.Globalization;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Base;

using SolidWorks.Interop.sldworks;

/// <summary>
/// Moves a drawn note's <see cref="DdmTextFormat"/> off and onto a COM text format, and states where the format
/// still differs from the one the reference recorded.
/// </summary>
/// <remarks>
/// <see cref="SolidWorks.Interop.sldworks.ITextFormat"/> is a snapshot rather than a member, so this
/// reads back from the format the document returns and writes the one
/// <see cref="SolidWorks.Interop.sldworks.IAnnotation.GetTextFormat"/> returns.
/// </remarks>
public static partial class DdmTextFormats
{
    private const string ListSeparator = ", ";
    private const double Unscaled = 1.0;
    private const string RecordedMillimetres = "0.#######";
    private const string UnreadBack = "could not be read back";
    private const bool UseDocumentFormat = false;

    /// <summary>Reads a COM text format into the value held in the tag.</summary>
    /// <param name="format">The format a drawn object reported.</param>
    /// <returns>What was read, each member marked present only where it could be read.</returns>
    public static DdmTextFormat Read(ITextFormat format)
    {
        // Each member is read on its own, so one refused getter leaves that member unset rather
        // than losing the whole format.
        return new DdmTextFormat
        {
            TypeFace = ComRead.Attempt("ITextFormat.TypeFaceName", () => format.TypeFaceName).Value,
            CharHeightMm = ComRead.Attempt("ITextFormat.CharHeight", () => DdmReader.Round(UnitConvert.MetersToMm(format.CharHeight))).OrNull(),
            CharHeightPts = PointsOf(format),
            Bold = ComRead.Attempt("ITextFormat.Bold", () => format.Bold).OrNull(),
            Italic = ComRead.Attempt("ITextFormat.Italic", () => format.Italic).OrNull(),
            Underline = ComRead.Attempt("ITextFormat.Underline", () => format.Underline).OrNull()
        };
    }

    /// <summary>
    /// The format's height in points; null where the read is refused or the format states no
    /// positive point height (its height then stands in system units only).
    /// </summary>
    private static int? PointsOf(ITextFormat format) =>
        ComRead.Attempt("ITextFormat.CharHeightInPts", () => format.CharHeightInPts).OrNull() is int points && points > 0
            ? points
            : null;

    /// <summary>
    /// A recorded format taken off a reference that was drawn at something other than full size, with its height
    /// multiplied by the scale that reference was drawn at.
    /// </summary>
    /// <param name="format">The format the reference recorded, or null where it recorded none.</param>
    /// <param name="scale">
    /// The scale the drawing the reference was taken from was drawn at; null where it recorded none. Nothing is
    /// scaled where the scale is not positive or is full size.
    /// </param>
    /// <returns>The scaled format; <paramref name="format"/> where nothing is scaled.</returns>
    public static DdmTextFormat? Scaled(DdmTextFormat? format, double? scale)
    {
        // Nothing is scaled for a missing format, a missing or non-positive scale, or one that
        // records the same as full size; the caller gets the same instance back.
        if (format is null || scale is not { } declared || declared <= 0.0 || DdmReader.SameWhenRecorded(declared, Unscaled))
        {
            return format;
        }

        // Only the millimetre height is multiplied; a recorded 2.5 mm at scale 2 becomes 5 mm. The
        // point height is dropped, so it cannot later overwrite the scaled height on write.
        return new DdmTextFormat
        {
            TypeFace = format.TypeFace,
            CharHeightMm = format.CharHeightMm is { } rerecorded ? DdmReader.Round(rerecorded * declared) : null,
            Bold = format.Bold,
            Italic = format.Italic,
            Underline = format.Underline
        };
    }

    /// <summary>Moves the recorded members onto a COM text format.</summary>
    /// <param name="format">The format a document returns.</param>
    /// <param name="wanted">What was recorded.</param>
    /// <returns>The members that would not be taken, each with the COM member that refused it.</returns>
    public static IReadOnlyList<string> Write(ITextFormat format, DdmTextFormat wanted)
    {
        // Every member is tried even after one is refused, so the caller sees all refusals at
        // once.
        var untaken = new List<string>();

        // A face that Supplied.Text rejects is not written, so the document's face stays rather
        // than being blanked.
        var face = Supplied.Text(wanted.TypeFace);
        if (face is not null)
        {
            Set(untaken, "ITextFormat.TypeFaceName", () => format.TypeFaceName = face);
        }

        // Heights of zero or below are never written; a missing or non-positive height leaves the
        // document's height in place.
        if (wanted.CharHeightMm is { } millimetres && millimetres > 0)
        {
            Set(untaken, "ITextFormat.CharHeight", () => format.CharHeight = UnitConvert.MmToMeters(millimetres));
        }

        // The point height is written after the millimetre height, so where both were recorded the
        // point height is the one the format ends up stating.
        if (wanted.CharHeightPts is { } points && points > 0)
        {
            Set(untaken, "ITextFormat.CharHeightInPts", () => format.CharHeightInPts = points);
        }

        if (wanted.Bold is { } bold)
        {
            Set(untaken, "ITextFormat.Bold", () => format.Bold = bold);
        }

        if (wanted.Italic is { } italic)
        {
            Set(untaken, "ITextFormat.Italic", () => format.Italic = italic);
        }

        if (wanted.Underline is { } underline)
        {
            Set(untaken, "ITextFormat.Underline", () => format.Underline = underline);
        }

        return untaken;
    }

    /// <summary>Moves a recorded format onto the whole of an annotation's text format, and confirms what it carried.</summary>
    /// <param name="annotation">A drawn note or a spreadsheet cell.</param>
    /// <param name="wanted">The format every character is to carry.</param>
    /// <returns>Why the format could not be held; null where every character carries what was stated.</returns>
    public static string? Apply(IAnnotation annotation, DdmTextFormat? wanted)
    {
        if (wanted is null)
        {
            return "the reference's text format was not read, so the document's font stands";
        }

        // The format is taken fresh from the annotation, because writing to a snapshot changes
        // nothing until it is handed back through SetTextFormat.
        var format = FontOf(annotation);
        if (format is null)
        {
            return "its text format could not be read, so the document's font stands";
        }

        IReadOnlyList<string> untaken = Write(format, wanted);

        // A throw and a false return are treated alike: either way the write is reported as
        // refused and nothing is read back.
        if (ComRead.Attempt("IAnnotation.SetTextFormat", () => annotation.SetTextFormat(0, UseDocumentFormat, format)).ValueOr(false) is false)
        {
            return "SetTextFormat refused the reference's font, so the document's font stands";
        }

        // The format is a snapshot, so the font the object carries afterwards is read back.
        return NotHeld(untaken, FontOf(annotation), wanted) is { } remaining ? "its font " + remaining : null;
    }

    /// <summary>The whole of an annotation's text format, as a snapshot.</summary>
    /// <param name="annotation">A drawn note or a spreadsheet cell.</param>
    /// <returns>What the COM formatting surface holds, or null where it reports none.</returns>
    private static ITextFormat? FontOf(IAnnotation annotation)
    {
        return ComRead.Attempt("IAnnotation.GetTextFormat", () => annotation.GetTextFormat(0) as ITextFormat).Value;
    }

    /// <summary>Where a held format still falls short of a wanted one, as one phrase; null where it holds them all.</summary>
    /// <param name="untaken">The members <see cref="Write"/> could not move on, as it reported them.</param>
    /// <param name="drawn">The format the object reads back.</param>
    /// <param name="wanted">What the reference recorded.</param>
    /// <returns>
    /// The members that would not move where there are any; otherwise the ones that moved but to a value the
    /// object does not read back.
    /// </returns>
    public static string? NotHeld(IReadOnlyCollection<string> untaken, ITextFormat? drawn, DdmTextFormat wanted)
    {
        // Refusals outrank read-back differences, because a refused member is bound to read back
        // differently and naming it twice would hide the cause.
        if (untaken.Count > 0)
        {
            return "would not take " + string.Join(ListSeparator, untaken);
        }

        return Differs(drawn, wanted);
    }

    /// <summary>
    /// Where a held format reads back against one that was wanted: each member that carries a value and does not
    /// carry that value, named together; null where it holds them all.
    /// </summary>
    /// <remarks>
    /// A member that reads unset is named too, so the check says where it fell short rather than pass for having
    /// been held.
    /// </remarks>
    /// <param name="drawn">The format the object reads back, or null where it reports none.</param>
    /// <param name="wanted">What the reference recorded.</param>
    /// <returns>The differences, as one phrase; null where the format is held in full.</returns>
    public static string? Differs(ITextFormat? drawn, DdmTextFormat wanted)
    {
        if (drawn is null)
        {
            return UnreadBack;
        }

        // The drawn format goes through Read so that heights are rounded the same way on both
        // sides before they are compared.
        IReadOnlyList<string> differing = Differences(Read(drawn), wanted);
        return differing.Count is 0 ? null : "reads " + string.Join(ListSeparator, differing);
    }

    /// <summary>Where a drawn format falls short of one that was recorded, each as the member and the values at issue.</summary>
    /// <param name="drawn">The format the object reports.</param>
    /// <param name="wanted">The format the reference recorded.</param>
    /// <returns>What differs, one phrase per member that differs.</returns>
    private static IReadOnlyList<string> Differences(DdmTextFormat drawn, DdmTextFormat wanted)
    {
        var differing = new List<string>();

        var face = Supplied.Text(wanted.TypeFace);
        if (face is not null && !string.Equals(drawn.TypeFace, face, StringComparison.Ordinal))
        {
            differing.Add($"face '{drawn.TypeFace}' not '{face}'");
        }

        // A height that reads back unset counts as differing, so an unreadable height is never
        // passed as held.
        if (wanted.CharHeightMm is { } millimetres && millimetres > 0 &&
            (drawn.CharHeightMm is not { } drawnMillimetres || !DdmReader.SameWhenRecorded(drawnMillimetres, millimetres)))
        {
            differing.Add($"height {Millimetres(drawn.CharHeightMm)} mm not {Millimetres(millimetres)} mm");
        }

        // A drawn format reading no point height counts as differing from a recorded one, and is
        // named as stated in system units.
        if (wanted.CharHeightPts is { } points && points > 0 && drawn.CharHeightPts != points)
        {
            differing.Add($"height stated {(drawn.CharHeightPts is { } drawnPoints ? $"as {drawnPoints} pt" : "in system units")} not as {points} pt");
        }

        Flag(differing, "bold", drawn.Bold, wanted.Bold);
        Flag(differing, "italic", drawn.Italic, wanted.Italic);
        Flag(differing, "underline", drawn.Underline, wanted.Underline);
        return differing;
    }

    /// <summary>Adds the flag to the list where the drawn flag is not the wanted one; a missing wanted flag is no result.</summary>
    /// <param name="differing">The phrases already found to differ.</param>
    /// <param name="member">The flag, as the reference records it.</param>
    /// <param name="drawn">The flag the format holds now.</param>
    /// <param name="wanted">The flag the reference records; null where it records none.</param>
    private static void Flag(List<string> differing, string member, bool? drawn, bool? wanted)
    {
        if (wanted is not { } bound)
        {
            return;
        }

        // A drawn flag that could not be read is null, so it never equals the wanted value and is
        // reported as unread.
        if (drawn != bound)
        {
            differing.Add($"{member} {Named(drawn)} not {Named(bound)}");
        }
    }

    /// <summary>The name for a flag, whatever it holds.</summary>
    /// <param name="flag">The flag as read back.</param>
    /// <returns>set, cleared or unread.</returns>
    private static string Named(bool? flag)
    {
        if (flag is null)
        {
            return "unread";
        }

        return flag.Value ? "set" : "cleared";
    }

    /// <summary>A recorded height to the repeatable text it was recorded as.</summary>
    /// <param name="millimetres">The height, as recorded; null where none was.</param>
    /// <returns>The height; "unread" where none was recorded.</returns>
    private static string Millimetres(double? millimetres) =>
        millimetres?.ToString(RecordedMillimetres, CultureInfo.InvariantCulture) ?? "unread";

    /// <summary>Writes one member, and where the COM object refuses it, names the member and why.</summary>
    /// <param name="untaken">The members that would not be taken, accumulated.</param>
    /// <param name="member">The COM member being written.</param>
    /// <param name="write">Writes the member.</param>
    private static void Set(List<string> untaken, string member, Action write)
    {
        // The lambda returns true only to give Attempt a value to measure; a throw from the setter
        // leaves the result unmeasured.
        var result = ComRead.Attempt(member, () =>
        {
            write();
            return true;
        });
        // The diagnostic Attempt recorded is kept beside the member name so the report says why
        // the COM object refused it.
        if (!result.IsMeasured)
        {
            untaken.Add(member + " (" + result.Diagnostic + ")");
        }
    }
}
