using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Text as a sheet prints it, for comparing what two drawings say: whitespace collapsed, and with
/// the formatting markup a note or dimension carries taken out.
/// </summary>
public static class PrintedText
{
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    private static readonly Regex Markup = new(@"<[^<>]*>", RegexOptions.Compiled);

    /// <summary>The text with every whitespace run (line breaks included) read as one space, trimmed; empty for null.</summary>
    public static string Normalised(string? text) =>
        string.IsNullOrEmpty(text) ? "" : Whitespace.Replace(text, " ").Trim();

    /// <summary>
    /// The printed words: symbol codes written as their glyphs, any other markup tag dropped, then
    /// normalised.
    /// </summary>
    public static string WithoutMarkup(string? text) =>
        string.IsNullOrEmpty(text) ? "" : Normalised(Markup.Replace(PrintedGlyphs.Of(text!), ""));

    /// <summary>True when both print the same words.</summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(WithoutMarkup(a), WithoutMarkup(b), StringComparison.Ordinal);
}

/// <summary>
/// The glyphs a sheet prints for the symbol codes written in note and dimension text
/// (<c>&lt;MOD-DIAM&gt;</c> prints Ø).
/// </summary>
public static class PrintedGlyphs
{
    private static readonly IReadOnlyDictionary<string, string> Glyphs =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["<MOD-DIAM>"] = "Ø",
            ["<MOD-DEG>"] = "°",
            ["<MOD-PM>"] = "±",
        };

    private static readonly Regex Tag = new(@"<[^<>]*>", RegexOptions.Compiled);

    /// <summary>The text with each symbol code written as the glyph it prints.</summary>
    public static string Of(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Tag.Replace(text, tag => Glyphs.TryGetValue(tag.Value, out var glyph) ? glyph : tag.Value);
    }

    /// <summary>The text with its formatting tags (fonts, styles) dropped; symbol codes stay for <see cref="Of"/>.</summary>
    public static string Unformatted(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Tag.Replace(text, tag => Glyphs.ContainsKey(tag.Value) ? tag.Value : "");
    }
}
