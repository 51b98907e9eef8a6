using System.Runtime.CompilerServices;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Replica;

/// <summary>What a dimension's text says: the parts before and after its value, above and below its line, and under it.</summary>
/// <param name="Prefix">The text before the value, or <c>null</c>.</param>
/// <param name="Suffix">The text after the value, or <c>null</c>.</param>
/// <param name="Above">What is stated above the dimension's line, or <c>null</c>.</param>
/// <param name="Below">What is stated below the dimension's line, or <c>null</c>.</param>
/// <param name="Lower">The text lying under the dimension, or <c>null</c>.</param>
internal sealed record DimensionTextParts(string? Prefix, string? Suffix, string? Above, string? Below, string? Lower = null)
{
    /// <summary>No text of its own.</summary>
    public static readonly DimensionTextParts None = new(null, null, null, null);

    /// <summary>True when any of the prefix, suffix, above or below part is given.</summary>
    public bool WritesText => Prefix != null || Suffix != null || Above != null || Below != null;

    /// <summary>True when anything is said — a part that says only spaces says nothing.</summary>
    public bool Says => Lines.Any();

    /// <summary>The words said, one per <b>line</b> of the text, normalised and without empty lines.</summary>
    public IEnumerable<string> Lines => new[] { Prefix, Suffix, Above, Below, Lower }
        .SelectMany(part => (part ?? "").Split(ReplicaDimensionText.LineBreak, StringSplitOptions.None))
        .Select(PrintedText.Normalised)
        .Where(line => line.Length > 0);

    /// <summary>What this says beyond what was <paramref name="held"/>; the lower part is left out.</summary>
    public DimensionTextParts Beyond(DimensionTextParts held) => new(
        Unlike(Prefix, held.Prefix),
        Unlike(Suffix, held.Suffix),
        Unlike(Above, held.Above),
        Unlike(Below, held.Below),
        Lower: null);

    /// <summary>True when this says a lower text that differs from the <paramref name="held"/> one.</summary>
    public bool WritesLowerOver(string? held) => Unlike(Lower, held) != null;

    /// <summary>This text with the lower text joined under the below text as one group.</summary>
    public DimensionTextParts LowerUnderTheText() => this with
    {
        Below = string.Join(ReplicaDimensionText.LineBreak, new[] { Below, Lower }.Where(part => !string.IsNullOrWhiteSpace(part))),
        Lower = null
    };

    private static string? Unlike(string? wanted, string? held) =>
        wanted != null && !string.Equals(wanted.Trim(), (held ?? "").Trim(), StringComparison.Ordinal)
            ? wanted
            : null;

    /// <summary>A readable list of the parts given.</summary>
    public string Describe() => string.Join(", ",
        new[] { ("prefix", Prefix), ("suffix", Suffix), ("above", Above), ("below", Below), ("under the dimension line", Lower) }
            .Where(part => !string.IsNullOrEmpty(part.Item2))
            .Select(part => $"{part.Item1} \"{part.Item2!.Replace(ReplicaDimensionText.LineBreak, " / ")}\""));
}

internal static class ReplicaDimensionText
{
    /// <summary>The break between a part's lines — <c>\r\n</c>.</summary>
    public const string LineBreak = "\r\n";

    /// <summary>Joins the words of one line.</summary>
    private const string WordSeparator = " ";

    /// <summary>Text height assumed when none is recorded.</summary>
    private const double UnstatedTextHeightM = 0.0035;

    /// <summary>Two words are one line when their cross-axis coordinates lie this fraction of a text height apart.</summary>
    private const double SameLineShareOfHeight = 0.75;

    /// <summary>A dimension's text parts: the recorded ones where given, else those read from where its displayed text lies.</summary>
    public static DimensionTextParts Parts(DdmDimension dimension)
    {
        DimensionTextParts written = ByPlacement(dimension);
        DimensionTextParts? recorded = Recorded(dimension);
        // The lower text comes from the dimension itself where given, else from below-line words
        // the recorded parts do not already say, and only when those parts say something.
        DimensionTextParts applied = recorded is { } reading
            ? reading with { Lower = dimension.LowerText ?? (reading.Says ? Unheld(written.Below, reading) : null) }
            : written;

        // When the recorded parts say nothing but the words read around the value do, the placed
        // reading wins, so an empty prefix record does not hide text shown on the drawing.
        return applied.Says || !written.Says ? applied : written;
    }

    /// <summary>The parts recorded on the dimension, or null when it records no prefix.</summary>
    private static DimensionTextParts? Recorded(DdmDimension dimension) => dimension.Prefix is not null
        ? new DimensionTextParts(dimension.Prefix, dimension.Suffix, dimension.CalloutAbove, dimension.CalloutBelow)
        : null;

    /// <summary>The lines of the below text that the held parts do not say.</summary>
    private static string? Unheld(string? below, DimensionTextParts held)
    {
        // Held lines are compared after normalising, so spacing differences do not make a line
        // count as extra.
        HashSet<string> heldLines = held.Lines.ToHashSet(StringComparer.Ordinal);
        List<string> extra = (below ?? "").Split(LineBreak, StringSplitOptions.None)
            .Where(line => PrintedText.Normalised(line) is { Length: > 0 } normalised && !heldLines.Contains(normalised))
            .ToList();
        return extra.Count != 0 ? string.Join(LineBreak, extra) : null;
    }

    /// <summary>The parts read from where the dimension's words lie relative to its numeric value.</summary>
    private static DimensionTextParts ByPlacement(DdmDimension dimension)
    {
        // Hole callouts carry their own text structure, so nothing is read from word placement.
        if (dimension.IsHoleCallout == true)
        {
            return DimensionTextParts.None;
        }

        // Only blocks with at least an x and y position and some visible text are placed; any
        // further coordinates are ignored.
        List<DdmDisplayText> blocks = dimension.DisplayData?.Texts.Where(block => block.PositionM is { Length: >= 2 } && !string.IsNullOrWhiteSpace(block.Text)).ToList() ?? [];
        List<DdmDisplayText> counts = blocks.Where(IsValue).ToList();
        List<DdmDisplayText> statements = blocks.Where(block => !IsValue(block)).ToList();
        // With no value block there is no origin to place words against, and with no other words
        // there is nothing to place.
        if (counts.Count == 0 || statements.Count == 0)
        {
            // No counted value to place against — only a stated suffix is said.
            return DimensionTextParts.None with { Suffix = Stated(dimension.Suffix) };
        }

        // Only the first value's angle sets the axis; a missing angle reads as horizontal.
        double alongX = counts[0].AngleRad ?? 0;
        (double vx, double vy) = (Math.Cos(alongX), Math.Sin(alongX));
        // The origin is the mean centre of all value blocks, so a value split into several blocks
        // still has one origin.
        double ox = counts.Average(block => block.PositionM![0]);
        double oy = counts.Average(block => block.PositionM![1]);
        // With no recorded height, 0.0035 m gives a same-line tolerance of 0.0035 × 0.75 =
        // 0.002625 m.
        double tolerance = (counts[0].HeightM ?? UnstatedTextHeightM) * SameLineShareOfHeight;
        // Words along the axis before the first value block are the prefix; those at or after it
        // are the suffix.
        double start = counts.Select(Rotate).Min(word => word.Along);

        List<PlacedWords> placed = statements.Select(Rotate).ToList();
        // Words within the tolerance either side of the axis sit beside the value; words exactly
        // at ±tolerance count as beside, not above or below.
        List<PlacedWords> beside = placed.Where(word => Math.Abs(word.Across) <= tolerance).ToList();

        return new DimensionTextParts(
            Line(beside.Where(word => word.Along < start)),
            Stated(dimension.Suffix) ?? Line(beside.Where(word => word.Along >= start)),
            Lines(placed.Where(word => word.Across > tolerance), tolerance),
            Lines(placed.Where(word => word.Across < -tolerance), tolerance));

        PlacedWords Rotate(DdmDisplayText block)
        {
            double dx = block.PositionM![0] - ox;
            double dy = block.PositionM![1] - oy;
            // Projects the offset onto the value's direction (along) and its left normal (across),
            // so positive across is above the line whatever the text angle.
            return new PlacedWords(block.Text.Trim(), dx * vx + dy * vy, dy * vx - dx * vy);
        }
    }

    private static string? Line(IEnumerable<PlacedWords> words)
    {
        List<string> ordered = words.OrderBy(word => word.Along).Select(word => word.Text).ToList();
        return ordered.Count != 0 ? string.Join(WordSeparator, ordered) : null;
    }

    private static string? Lines(IEnumerable<PlacedWords> words, double tolerance)
    {
        List<List<PlacedWords>> lines = [];
        // Lines are built top down; each word joins the last line when within tolerance of that
        // line's first word, so a drifting row can split.
        foreach (PlacedWords word in words.OrderByDescending(word => word.Across))
        {
            if (lines.Count > 0 && Math.Abs(lines[^1][0].Across - word.Across) <= tolerance)
            {
                lines[^1].Add(word);
            }
            else
            {
                lines.Add([word]);
            }
        }

        return lines.Count != 0 ? string.Join(LineBreak, lines.Select(Line)) : null;
    }

    /// <summary>A word's text and its position along and across the value's direction.</summary>
    private readonly record struct PlacedWords(string Text, double Along, double Across);

    /// <summary>
    /// A block with no letters counts as the value, so digits, signs and symbols such as ± or °
    /// stay with the number.
    /// </summary>
    private static bool IsValue(DdmDisplayText block) => !block.Text.Any(char.IsLetter);

    private static string? Stated(string? text) => !string.IsNullOrWhiteSpace(text) ? text : null;
}
