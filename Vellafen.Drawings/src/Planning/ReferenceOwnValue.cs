using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// A reference drawing's value of one of its custom properties, stated only when that property
/// carries a legible value, together with the format notes that print it. Stamp properties are
/// skipped.
/// </summary>
public sealed record ReferenceOwnValue(
    string Property,
    string Value,
    IReadOnlyList<string> Cells) {
    /// <summary>Each legible custom property of the reference, with the format notes printing it.</summary>
    public static IReadOnlyList<ReferenceOwnValue> Of(DrawingDocumentModel reference) {
        ArgumentNullException.ThrowIfNull(reference);
        // Only notes the sheet format owns count as printing a property, so notes placed on the
        // sheet itself are not listed.
        var formatNotes = reference.Notes.Where(note => note.FormatOwned == true).ToList();
        return reference.Document.CustomProperties
            .Where(property => !FeatureEngine.Context.DrawingAuthorship.IsStampProperty(property.Key))
            .Select(property => (Property: property.Key, Value: ValueOf(property.Value)))
            .Where(property => property.Value is not null)
            .Select(property => new ReferenceOwnValue(
                property.Property!,
                property.Value!,
                [.. formatNotes
                    .Where(note => PropertyLinkParser.Prints(note.LinkedText, property.Property!))
                    .Select(note => note.Id)
                    .Distinct(StringComparer.Ordinal)]))
            .ToList();
    }

    /// <summary>
    /// The string to persist - the resolved value when the source pairs one, the raw value
    /// otherwise - trimmed, or <c>null</c> when it carries nothing legible: empty, whitespace,
    /// or no letter or digit at all, as with a squiggle or dash typed as a placeholder.
    /// </summary>
    private static string? ValueOf(DdmCustomProperty property) {
        // The resolved value wins, so a linked property persists what it shows rather than its
        // link text.
        var text = Supplied.Text(property.Resolved) ?? Supplied.Text(property.Value);
        var value = text?.Trim();
        // A value with no letter or digit, such as a lone dash, counts as absent and the property
        // is skipped.
        return value is null || !value.Any(char.IsLetterOrDigit) ? null : value;
    }
}
