using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.DesignReasoning;

namespace Vellafen.Drawings.Planning;

/// <summary>The material one named part reports: what the model said it is, and how dense it said it is.</summary>
public sealed record PartMaterial(
    IReadOnlyList<string> Names,
    double? DensityKgM3)
{
    /// <summary>A material the model never said: what the intent reader could not read.</summary>
    public static readonly PartMaterial Unread = new(Array.Empty<string>(), null);

    /// <summary>The part's material for one row, from the names the model gave it and the mass the model reported with it.</summary>
    ///
    /// <remarks>
    /// An assembly's own mass is not its content's and its named material is not a real one, so an
    /// assembly reads as Unread wherever the document kind has been reported.
    /// </remarks>
    ///
    /// <param name="names">The material names the model gave the part, in the model's order.</param>
    /// <param name="documentKind">The report's document kind, or null where it carried none.</param>
    /// <param name="massKg">The reported mass, or null where there is none.</param>
    /// <param name="volumeM3">The reported volume, or null where there is none.</param>
    public static PartMaterial Of(
        IEnumerable<string> names,
        string? documentKind,
        double? massKg,
        double? volumeM3)
    {
        // An assembly report stops here, before its names or mass are read at all.
        if (DrawingDocumentKinds.IsAssembly(documentKind))
        {
            return Unread;
        }

        // Names are trimmed through Supplied.Text, nulls dropped, collapsed for notes, and
        // de-duplicated case-insensitively, keeping the model's first spelling and order.
        List<string> distinct = [.. names
            .Select(Supplied.Text)
            .OfType<string>()
            .Select(DdmNotes.Collapse)
            .Distinct(StringComparer.OrdinalIgnoreCase)];

        // Density is mass over volume only when both are positive, so 7.85 kg over 0.001 m³ gives
        // 7850 kg/m³; a zero or missing volume leaves it null instead of dividing.
        return new PartMaterial(distinct, massKg is > 0 && volumeM3 is > 0 ? massKg / volumeM3 : null);
    }

    /// <summary>What the model reports the part is: the name it gave, or the property family its density classes as.</summary>
    public string? Said =>
        Names.FirstOrDefault() ?? Family;

    /// <summary>The property family the model's name or its reported density classes as; null where neither says one.</summary>
    public string? Family =>
        Names.Select(Classified).OfType<string>().FirstOrDefault()
            ?? (DensityKgM3 is { } density && MaterialLibrary.TryClassifyDensity(density, out string classed)
                ? classed
                : null);

    /// <summary>Whether the drawing's notes name this part's material at all.</summary>
    public bool IsNamedIn(string text) =>
        Names.Any(name => DdmNotes.Mentions(text, name));

    /// <summary>How the part and the drawing's named material agree: the same material, the same family, or a different one.</summary>
    public MaterialMatch Against(PartMaterial reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // A shared name, ignoring case, decides SameMaterial before families are looked at;
        // families compare ordinally and give Unread when either side classes as none.
        return Names.Any(name => reference.Names.Contains(name, StringComparer.OrdinalIgnoreCase))
            ? MaterialMatch.SameMaterial
            : Family is { } above && reference.Family is { } below
                ? string.Equals(above, below, StringComparison.Ordinal)
                    ? MaterialMatch.SameFamily
                    : MaterialMatch.DifferentFamily
                : MaterialMatch.Unread;
    }

    /// <summary>
    /// A name the library cannot class yields null, so the first classifiable name wins in Family.
    /// </summary>
    private static string? Classified(string name) =>
        MaterialLibrary.TryClassify(name, out string family) ? family : null;
}
