using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>The overall-size callout text both drawing shapes write for a reported bounding box.</summary>
internal static class OverallSizeText
{
    /// <summary>
    /// The separator between extents, with no spaces around it.
    /// </summary>
    private const string Between = "x";

    /// <summary>One extent per axis.</summary>
    private const int Extents = 3;

    /// <summary>The overall-size callout text for a bounding box the topology reader reported.</summary>
    ///
    /// <remarks>
    /// <para>
    /// Three extents, one per axis, in the drawing's declared linear unit, written in the decimals
    /// the drawing declares.
    /// </para>
    /// <para>
    /// The extents are written smallest first, so a drawing comes to one text whichever way its frame lies.
    /// </para>
    /// </remarks>
    ///
    /// <param name="boxMm">Three positive extents in millimetres; anything else reads no size.</param>
    /// <param name="metadata">The drawing's title-block values, where its decimals are declared.</param>
    /// <param name="copiedStyle">The style inherited from the reference drawing, which wins over the declared.</param>
    ///
    /// <returns>The text, or null when the box or the printing is unusable.</returns>
    public static string? Of(double[]? boxMm, MetadataProfile? metadata, DocumentStyle? copiedStyle)
    {
        // An unknown or missing unit canonicalises here, and a unit with no measured form then
        // makes the whole text null.
        LinearUnitKind unit = LinearUnitVocabulary.Canonical(metadata?.LinearUnit);

        // Every extent must be strictly positive; a zero or negative axis, or a box not of exactly
        // three, yields null rather than a partial text.
        return boxMm is { Length: Extents } &&
            !boxMm.Any(extent => extent <= 0) &&
            LinearUnitVocabulary.Measured(unit) is not null &&
            Printing(metadata, copiedStyle, unit) is { } printing
                ? string.Join(Between, boxMm.Order().Select(extent => printing.Of(extent, unit)))
                : null;
    }

    /// <summary>
    /// The printing in force: the copied style's where it gives one, else the drawing's declared decimals.
    /// </summary>
    private static PrintedLength? Printing(
        MetadataProfile? metadata,
        DocumentStyle? copiedStyle,
        LinearUnitKind unit) =>
        (copiedStyle is { } declared
            ? ReferenceDecimals.LinearPrintingIn(declared, unit)
            : null)
        ?? (metadata?.LinearDecimals is { } decimals and >= 0
            ? PrintedLength.On(decimals, null, unit)
            : null);
}
