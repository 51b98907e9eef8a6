using Vellafen.Drawings.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Vellafen.Drawings.Execution
{
#nullable enable
internal static class WeightCells
{
    /// The weight a view cell shows: without its unit when the format's weight captions all state
    /// one and the same unit and the weight carries that unit (sheet formats put the unit inside
    /// that caption, "Weight: {SW-Mass} g"); otherwise the caller's value as given.
    public static string? AsTheFormatShowsIt(string? weight, IReadOnlyList<SheetNoteReader.SheetNoteTexts> formatNotes)
    {
        // The caption units are collected after distinct, so two captions both stating "g" count
        // as one unit, while "g" and "kg" leave two.
        List<string?> units = [.. (formatNotes ?? []).Select(CaptionOf).OfType<string>().Select(Vellafen.Drawings.Planning.MassDisplay.UnitStatedIn).Distinct()];
        // The unit is stripped only when exactly one caption unit exists and the weight states
        // that same unit; an empty, mixed or mismatched set returns the weight untouched.
        return units is [string unit] && Vellafen.Drawings.Planning.MassDisplay.UnitStatedIn(weight) == unit
            ? Vellafen.Drawings.Planning.MassDisplay.WithoutUnit(weight)
            : weight;
    }

    /// True when any format caption prints the weight together with its unit — the premise
    /// behind showing the value unit-less.
    public static bool PrintTheUnitOf(string weight, IEnumerable<string?> printedFormatTexts)
        => printedFormatTexts.OfType<string>().Select(printed => PropertyLinkParser.LiteralWords(printed.Replace(weight, " ", StringComparison.Ordinal))).Any(words => IsAWeightCaption(words) && Vellafen.Drawings.Planning.MassDisplay.UnitStatedIn(words) is not null);

    /// <summary>
    /// A caption is either a plain note that reads as a weight caption or the label in front of a
    /// weight property link.
    /// </summary>
    private static string? CaptionOf(SheetNoteReader.SheetNoteTexts note)
    {
        IReadOnlyList<PropertyLinkParser.Link> links = PropertyLinkParser.ExtractLinks(note.Raw);
        // Without links, the raw text is preferred and the resolved text is used only when raw is
        // null.
        if (links.Count is 0) {
            string words = PropertyLinkParser.LiteralWords(note.Raw ?? note.Resolved);
            return IsAWeightCaption(words) ? words : null;
        }
        // A linked note yields its label only when one of its links maps to the weight slot.
        return links.Any(link => TitleBlockFieldMapper.Map(link.PropertyName) is TitleBlockSlot.Weight) && PropertyLinkParser.LabelBeforeLink(note.Raw) is PropertyLinkParser.LabelAndValue label
            ? label.Label
            : null;
    }

    /// <summary>
    /// Both checks must hold: the text reads as a caption and maps to the weight slot.
    /// </summary>
    private static bool IsAWeightCaption(string words)
        => TitleBlockCaption.IsCaption(words) && TitleBlockFieldMapper.Map(words) is TitleBlockSlot.Weight;
}
}
