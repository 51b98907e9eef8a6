using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Brings a planned sheet note's stated length unit into agreement with the
/// resolved document unit. A model-derived UNITS declaration carries the
/// model's unit, and a sheet laid out on a different unit system would
/// otherwise write that note byte-verbatim.
///
/// Because the note text is an opaque string, the notion of "this note
/// declares the sheet's length unit" and the byte-exact canonical
/// declaration both live here.
/// </summary>
public static class UnitsDeclarationReconciler
{
    /// <summary>
    /// The unit capture is one word, or the two-part feet and inches, and stops before any further
    /// words, a line break, a markup tag or end of text, so "DIMENSIONS ARE IN MM &lt;MOD-PM&gt;.1"
    /// captures only "MM". Only the first
    /// declaration in a note is ever matched or rewritten.
    /// </summary>
    private static readonly Regex Declaration = new(
        @"(?<prefix>DIMENSION[S]?\s+ARE\s+IN\s+)(?<unit>FEET\s+AND\s+INCHES|FT\s+IN|[A-Za-z]+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A tolerance or locator value carried in the note, stated in the unit
    /// the note declares.
    ///
    /// Deliberately requires the unit-bearing shapes (<c>±value</c>,
    /// <c>&lt;MOD-PM&gt;value</c>) rather than "any digit": notes also carry
    /// un-prefixed metric callouts such as <c>M4</c>, <c>M2.5</c> and
    /// <c>M3</c> that are not stated-unit values and must not be mistaken
    /// for ones.
    /// </summary>
    private static readonly Regex UnitBearingValue = new(
        @"[±±]\s*\.?\d|<MOD-PM>\s*\.?\d",
        RegexOptions.Compiled);

    /// <summary>Whether the note declares a length unit at all.</summary>
    public static bool IsUnitsDeclaration(string? noteText)
        => !string.IsNullOrWhiteSpace(noteText) && Declaration.IsMatch(noteText);

    /// <summary>
    /// The length unit the note declares, in the unit's own words (not
    /// canonicalised). Null when the note declares no unit.
    /// </summary>
    public static string? DeclaredUnit(string? noteText)
    {
        // Null, empty and whitespace-only notes declare no unit rather than throwing.
        if (string.IsNullOrWhiteSpace(noteText))
            return null;
        var match = Declaration.Match(noteText);
        // Trim drops inner trailing spaces the lazy class may still include; the word is returned
        // as written, so "mm" and "MM" are not unified here.
        return match.Success ? match.Groups["unit"].Value.Trim() : null;
    }

    /// <summary>Whether the note carries unit-bearing tolerance values.</summary>
    public static bool CarriesUnitBearingValues(string noteText)
        => !string.IsNullOrEmpty(noteText) && UnitBearingValue.IsMatch(noteText);

    /// <summary>
    /// Rewrites a note's length-unit declaration to the sheet's resolved
    /// linear unit when they disagree. The replacement is the byte-exact
    /// canonical declaration, so an already-correct note is left untouched
    /// and the operation is idempotent.
    ///
    /// Returns false — leaving <paramref name="corrected"/> equal to the
    /// input — when the note declares no unit, when the declared unit
    /// already agrees with the sheet, or when the document unit is not one
    /// the vocabulary knows how to declare. The reconciler never guesses a
    /// concrete unit.
    /// </summary>
    public static bool TryReconcile(string? noteText, LinearUnitKind documentUnit, out string corrected)
        => TryReconcile(noteText, documentUnit, out corrected, out _);

    /// <summary>
    /// As <see cref="TryReconcile(string?, LinearUnitKind, out string)"/>,
    /// additionally reporting whether a disagreeing note was left untouched
    /// because it carries tolerance values. Those stay expressed in the
    /// model-derived unit, so reconciling here would trade the mislabel for
    /// an unsafe value translation.
    /// </summary>
    public static bool TryReconcile(string? noteText, LinearUnitKind documentUnit,
        out string corrected, out bool blockedByToleranceValues)
    {
        // The out value is always assigned the input, or an empty string for null, so every false
        // return leaves the caller holding the unchanged text.
        corrected = noteText ?? "";
        blockedByToleranceValues = false;
        if (string.IsNullOrWhiteSpace(noteText))
            return false;

        // Checked before matching so an undeclarable document unit never rewrites anything, even
        // when the note disagrees.
        var canonical = LinearUnitVocabulary.SheetDeclaration(documentUnit);
        if (canonical == null)
            return false;

        var match = Declaration.Match(noteText);
        if (!match.Success)
            return false;

        // Comparison is on canonical kinds, not text, so a differently spelled but equivalent unit
        // is left as written.
        if (LinearUnitVocabulary.Canonical(match.Groups["unit"].Value.Trim()) == documentUnit)
            return false;

        // Tolerance check runs only after disagreement is established, so the blocked flag is set
        // only for notes that would otherwise have been rewritten.
        if (CarriesUnitBearingValues(noteText))
        {
            blockedByToleranceValues = true;
            return false;
        }

        // Splice the replacement at the captured unit's own bounds so the
        // prefix, any tolerance callout after the declaration, and the line
        // structure all survive byte-for-byte.
        var unit = match.Groups["unit"];
        // Index and Length come from the unit group alone; the prefix casing and everything after
        // the unit are copied unchanged.
        corrected = noteText[..unit.Index] + canonical + noteText[(unit.Index + unit.Length)..];
        return true;
    }
}
