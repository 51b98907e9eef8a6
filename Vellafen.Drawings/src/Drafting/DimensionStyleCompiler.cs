using System.Text.Json.Nodes;

using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Turns what the learner made of this document's existing dimensions into the governing
/// convention: whether they read as whole units or in fractions of them, how fine the finest
/// of them is, and how many of the references measured came out confirming it.
/// </summary>
public static class DimensionStyleCompiler
{
    /// <summary>
    /// <paramref name="learned"/> looks a learned rule's value up by its published id. Null when
    /// no analysed rule of this document measured a dimension, when none of the references it
    /// measured was validated, or when the convention overrides nothing.
    /// </summary>
    public static DimensionStyle? Compile(Func<string, StandardRule?> learned)
    {
        ArgumentNullException.ThrowIfNull(learned);
        var rule  = learned("learn.dimensions.reference_scheme");
        if (rule?.Value is not JsonObject value)
            return null;

        // Without a precision object there is no confirmation count, so the unit override alone is
        // not enough to return a style.
        if (value["precision"] is not JsonObject precision)
            return null;

        // A missing, non-integer or zero "validated" count all end here, so a rule that measured
        // references but confirmed none yields no style.
        var done = Whole(precision["validated"]) ?? 0;
        if (done == 0)                                  // it measured nothing
            return null;

        var style = new DimensionStyle
        {
            RuleId        = rule.Id,
            DimensionUnit = Text(value["unitsOverride"]?["documentUnit"]),
            Written       = done,
            WrittenOf     = Whole(precision["of"]) ?? 0,
        };

        // A fraction's denominator *is* the dimension's precision; it overrules the decimal
        // count, which says how many places the same reference would show in one.
        if (Positive(precision["denominator"]) is { } smallest) style.FractionDenominator = smallest;
        else                                                   style.Decimals            = Whole(precision["decimals"]);

        // Without a single override there is nothing to write afresh.
        return style.Overrides ? style : null;
    }

    /// <summary>
    /// What the convention is; and, only as explanation, how strongly the readings bear it out.
    /// </summary>
    public static string Describe(DimensionStyle style)
    {
        ArgumentNullException.ThrowIfNull(style);

        // A denominator takes precedence over decimals, since Compile sets only one of the two;
        // with neither set, the document's own precision is left in place.
        var precision = style.FractionDenominator is { } denominator ? $"as fractions down to 1/{denominator}"
                      : style.Decimals            is { } places      ? $"to {places} decimal place(s)"
                                                                     : "as the document writes them";

        return $"dimensions are written {precision}"
             + (style.DimensionUnit is { Length: > 0 } unit ? $" in {unit}" : "")
             + $", from {style.Written} of {style.WrittenOf} the references measured";
    }

    /// <summary>
    /// An empty unit string counts as no unit, so the description never ends in a bare " in ".
    /// </summary>
    private static string? Text(JsonNode? node) => node?.GetValue<string>() is { Length: > 0 } text ? text : null;

    /// <summary>
    /// Anything that is not a JSON value holding an integer, such as a string, fraction or object,
    /// reads as absent rather than throwing.
    /// </summary>
    private static int? Whole(JsonNode? node) => node is JsonValue value && value.TryGetValue<int>(out var whole) ? whole : null;

    /// <summary>A count that says *how finely* something reads — one that has none reads as none.</summary>
    private static int? Positive(JsonNode? node) => Whole(node) is { } whole && whole > 0 ? whole : null;
}
