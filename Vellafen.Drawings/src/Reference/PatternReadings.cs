/*
 * Sets each reported field of an extracted pattern from reading inputs by running the readings in
 * All, in list order, each assigning one pattern property. RecordReadings runs the same list with
 * a try/catch around each reading, whereas Write here lets the first exception stop the readings
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Every field a company standard reports as its own, each set onto a pattern from the
/// structure and ruling the inputs carry.
/// </summary>
public static class PatternReadings
{
    public static void Write(ExtractedDrawingPattern pattern, ReadingInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(inputs);
        foreach (var reading in All)
        {
            reading.Write(pattern, inputs);
        }
    }

    /// <summary>
    /// Each entry pairs a name with an assignment onto the pattern; only the layout reading uses
    /// the ruling, and a null FilledTitleBlockFields stays null rather than becoming an empty list.
    /// </summary>
    public static IReadOnlyList<PatternReading> All { get; } =
    [
        new("LayoutPolicyBuilder", (pattern, inputs) =>
            pattern.Layout = LayoutPolicyBuilder.FromStructure(inputs.Structure, inputs.Ruling)),
        new("TypographyPolicyBuilder", (pattern, inputs) =>
            pattern.Typography = TypographyPolicyBuilder.FromStructure(inputs.Structure)),
        new("DimensionPolicyBuilder", (pattern, inputs) =>
            pattern.Dimensions = DimensionPolicyBuilder.FromStructure(inputs.Structure)),
        new("MetadataProfileBuilder", (pattern, inputs) =>
            pattern.Metadata = MetadataProfileBuilder.FromStructure(inputs.Structure)),
        new("FilledTitleBlockFields", (pattern, inputs) =>
            pattern.FilledTitleBlockFields = inputs.FilledTitleBlockFields?.ToList()),
        new("FormatOwnedNotes", (pattern, inputs) =>
            pattern.FormatOwnedNotes = FormatOwnedNotes.FromStructure(inputs.Structure)),
    ];
}
