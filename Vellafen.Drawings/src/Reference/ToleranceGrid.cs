/*
 * Pairs general-tolerance limits with their headings from where the text boxes sit on the sheet.
 * Limits turns each boxed cell into a Cell with its joined text, line height and, for a one-line
 * text holding a single ±, a regex match of label, limit and rest. For each such field it turns
 * every box to that cell's reading direction. A bare "± 0.2" then takes the caption on its line
 * and the captions stacked above it. A label with nothing after its ± takes the bare value just to
 * its right.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Works out, from the place things stand as boxes, which value a tolerance line reads
/// against, or which heading stands above it.
/// </summary>
/// <remarks>
/// Each item is put where its box is, the readable way up, and the grid is read from there:
/// for a line that reads to <c>± b</c>, the heading on its line and in its column, and for a
/// line that reads to <c>a ±</c>, the value beside it.
/// </remarks>
internal static class ToleranceGrid
{
    /// <summary>
    /// Headings and values are searched up to three line heights away; with a 3.5 mm line height
    /// that is 10.5 mm.
    /// </summary>
    private const double ReachInLines = 3d;

    /// <summary>
    /// The headings and limits the grid reads.
    /// </summary>
    public static IEnumerable<(string Heading, string Limits)> Limits(
        IReadOnlyList<ToleranceCell> cells)
    {
        // Cells without a four-number box drop out here, so every index below refers to this list,
        // and each upright list is built from it in the same order.
        var placed = cells.Select(Placed).OfType<Cell>().ToList();

        for (var index = 0; index < placed.Count; index++)
        {
            var field = placed[index].Field;
            if (field == null)
            {
                continue;
            }

            var heading = GeneralToleranceReader.Tidy(field.Groups["label"].Value);
            var limit = field.Groups["limit"].Value.Trim();
            var rest = field.Groups["rest"].Value;

            // The whole layout is turned the way the current cell reads, so a sideways stack is
            // read by its own lines and columns.
            var upright = Upright(placed, placed[index].ReadsUpward);
            var reach = ReachInLines * placed[index].LineHeight;

            // For "± 0.2" the label is empty and the limit is 0.2, so a heading is looked for; an
            // empty joined heading yields nothing.
            if (heading.Length == 0 && limit.Length > 0 && Heading(upright[index], upright, reach) is { Length: > 0 } above)
            {
                // Limits under their heading, within the text style's own line space.
                yield return (GeneralToleranceReader.Qualified(above, rest), limit);
            }
            else if (heading.Length > 0 && limit.Length == 0 && rest.Trim().Length == 0
                && ValueAfter(upright[index], upright, reach) is { } beside)
            {
                yield return (heading, beside);
            }
        }
    }

    private static Cell? Placed(ToleranceCell cell)
    {
        if (cell.BoxM is not { Length: >= 4 } box)
        {
            return null;
        }

        var lines = GeneralToleranceReader.Lines(cell.Text)
            .Select(line => line.Trim())
            .ToList();

        // Without a text height the box's shorter side stands in, so a 20 by 4 mm box gives 4 mm.
        var lineHeight = cell.LineHeightM is > 0 ? cell.LineHeightM.Value
            : Math.Min(RectGeometry.Width(box), RectGeometry.Height(box));

        Match? field = null;
        // Text over several lines, or with more than one ±, is kept only as plain text and never
        // read as a field.
        if (lines.Count == 1 && GeneralToleranceReader.PlusMinusesIn(lines[0]) == 1
            && Field.Match(lines[0]) is { Success: true } match)
        {
            field = match;
        }

        return new Cell(string.Join(" ", lines), box, lineHeight, field);
    }

    private static IReadOnlyList<PlacedCell> Upright(IReadOnlyList<Cell> placed, bool readsUpward) =>
        placed.Select((cell, index) => new PlacedCell(
            index.ToString(CultureInfo.InvariantCulture),
            readsUpward ? [cell.Box[1], -cell.Box[2], cell.Box[3], -cell.Box[0]] : cell.Box,
            GeneralToleranceReader.HoldsAPlusMinus(cell.Text) ? null : cell.Text)).ToList();

    private static string? Heading(PlacedCell cell, IReadOnlyList<PlacedCell> upright, double reach) =>
        string.Join(
            " ",
            new[] { FillInCaptions.OnItsLine(cell, upright)?.Text }
                .Concat(ColumnHeads(cell, upright, reach))
                .OfType<string>());

    private static IEnumerable<string> ColumnHeads(PlacedCell cell, IReadOnlyList<PlacedCell> upright, double reach)
    {
        var headings = new List<string>();
        var edge = cell.Box[3];

        // Headings are taken nearest first; the chain stops at the first one without a caption or
        // more than reach above the last edge. Each is inserted at the front, so the topmost reads
        // first.
        foreach (var other in upright.Where(other => other != cell && Heads(other, cell)).OrderBy(other => other.Box[1]))
        {
            if (other.Caption is not { } above || other.Box[1] - edge > reach)
            {
                break;
            }

            headings.Insert(0, above);
            edge = other.Box[3];
        }

        return headings;
    }

    private static bool Heads(PlacedCell other, PlacedCell cell) =>
        RectGeometry.CentreX(other.Box) >= cell.Box[0] && RectGeometry.CentreX(other.Box) <= cell.Box[2]
        && RectGeometry.CentreY(other.Box) > cell.Box[3];

    /// <summary>
    /// Only the nearest item to the right counts: if it is too far or is not a bare limit, the
    /// result is null even when a farther item would match.
    /// </summary>
    private static string? ValueAfter(PlacedCell cell, IReadOnlyList<PlacedCell> upright, double reach) =>
        upright
            .Where(other => other != cell && RectGeometry.CentreY(other.Box) >= cell.Box[1]
                && RectGeometry.CentreY(other.Box) <= cell.Box[3] && RectGeometry.CentreX(other.Box) > cell.Box[2])
            .OrderBy(other => other.Box[0])
            .Select(other => other.Box[0] - cell.Box[2] <= reach && BareLimit.Match(other.Caption ?? "") is { Success: true } match
                ? match.Groups["limit"].Value.Trim()
                : null)
            .FirstOrDefault();

    private static readonly Regex Field = new(
        @"^(?<label>[^\r\n]*?)[ \t]*(?:<MOD-PM>|[±])[ \t]*(?<limit>\d+/\d+|\d*[.,]?\d+(?:\s*(?:°|deg|'))?)?[ \t]*(?<rest>[^\r\n]*)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex BareLimit = new(
        @"^\s*(?<limit>\d+/\d+|\d*[.,]?\d+(?:\s*(?:°|deg|'))?)\s*(?:mm|in|"")?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private sealed record Cell(string Text, double[] Box, double LineHeight, Match? Field)
    {
        /// <summary>
        /// Text running upward has a box whose width, not height, is close to the line height.
        /// </summary>
        public bool ReadsUpward =>
            Math.Abs(RectGeometry.Width(Box) - LineHeight) < Math.Abs(RectGeometry.Height(Box) - LineHeight);
    }
}
