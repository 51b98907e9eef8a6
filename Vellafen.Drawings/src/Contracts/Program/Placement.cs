using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts.Program;

// Where an automatic annotation goes is the host's to decide.
public sealed class AutoPlacement
{
}

// A named region of the sheet or of a view.
public sealed class SlotPlacement
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

// A placement against another entity: a side of it, with a gap measured in text heights.
public sealed class RelativePlacement
{
    /// <summary>
    /// The gap is in text heights, so it scales with the annotation style rather than the sheet.
    /// </summary>
    [JsonPropertyName("gapTextHeights")]
    public double GapTextHeights { get; set; }

    [JsonPropertyName("to")]
    public string To { get; set; } = "";

    [JsonPropertyName("side")]
    public string Side { get; set; } = "";
}

// Where an op statement's content goes: automatically, beside another entity, in a named slot,
// in millimetres from the sheet's bottom left corner, or as a fraction of the sheet.
// An exact placement sits one named way: exactly one field names a tier, which is what Tier reads.
public sealed class Placement
{
    [JsonPropertyName("auto")]
    [Description("Let the host choose the place.")]
    public AutoPlacement Auto { get; set; }

    [JsonPropertyName("relative")]
    public RelativePlacement Relative { get; set; }

    [JsonPropertyName("slot")]
    public SlotPlacement Slot { get; set; }

    [JsonPropertyName("sheetMm")]
    [Description("[x, y] in millimetres from the sheet's bottom left corner.")]
    public double[] SheetMm { get; set; }

    [JsonPropertyName("normalized")]
    [Description("[x, y] as fractions of the sheet, from 0 at the bottom left to 1 at the top right.")]
    public double[] Normalized { get; set; }

    // The fraction of each sheet dimension the point lands at, where Normalized is empty and
    // the sheet's own extents are known.
    public double[] FractionOfSheet(double[] sheetExtentMm) => Normalized ??
        (SheetMm is not null && sheetExtentMm is not null
            ? SheetMm.Zip(sheetExtentMm, (along, side) => along / side).ToArray()
            : null);

    // The tier this placement names, or null when it names a mix of them or none.
    public PlacementTier? Tier()
    {
        var named = Named().ToList();

        return named.Count == 1 ? named[0] : null;
    }

    private IEnumerable<PlacementTier> Named()
    {
        if (Auto is not null) yield return PlacementTier.Auto;

        if (Relative is not null) yield return PlacementTier.Relative;

        if (Slot is not null) yield return PlacementTier.Slot;

        // An empty array still counts as naming the tier, since only null is checked.
        if (SheetMm is not null) yield return PlacementTier.SheetMm;

        if (Normalized is not null) yield return PlacementTier.Normalized;
    }
}
