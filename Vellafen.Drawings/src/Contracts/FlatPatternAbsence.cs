using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// A drawing document that documents a sheet metal body, where the model it documents carries no flat pattern.
/// </summary>
/// <param name="MirrorOf">The body's design tables, or <c>null</c> where the part mirrors none.</param>
public sealed record FlatPatternAbsence([property: JsonPropertyName("mirrorOf")] string MirrorOf)
{
    /// <summary>The absence this model shows — <c>null</c> where it is not sheet metal, has no features, or makes a flat pattern.</summary>
    public static FlatPatternAbsence Of(ModelContextSummary model)
    {
        // All three checks must fail before an absence is reported: a sheet-metal guess with no
        // features says nothing about its flat pattern.
        if (DrawingPartTypes.Normalize(model.PartTypeGuess) != "sheet_metal"
            || model.FeatureCount <= 0
            || model.MakesAFlatPattern)
            return null;
        // A blank mirror value becomes null, so the record never carries an empty string.
        return new FlatPatternAbsence(Supplied.Text(model.MirrorOf));
    }
}
