using System.Text;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// How the executor answers for itself when it could not make a drawing.
///
/// There is one body for two doors into the same refusal — a drawing that fits
/// no available sheet, and one that placed nothing at all — so an agent that
/// asks twice reads the same answer twice. Headed the way
/// <c>io_inspect_drawing</c> headed the inspection it already returns.
/// </summary>
public static class DrawingResultMarkdownRenderer
{
    /// <summary>Enough to show that there are more faults.</summary>
    public const int MaxListedWarnings = 3;

    private const string FailureHeadline = "## Drawing generation failed";

    public static string RenderFailure(DrawingResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Refusing a successful result keeps this renderer from headlining a made drawing as a
        // failure.
        if (result.Success)
        {
            throw new ArgumentException("a drawing that was made is answered by what it carries, not as a failure", nameof(result));
        }

        var sb = new StringBuilder();
        sb.AppendLine(FailureHeadline);
        sb.AppendLine();
        sb.AppendLine(result.Message ?? "Unknown failure.");

        // CreatedViews may hold non-view log entries (e.g. "dims: …"); real
        // placements carry an arrow.
        var placed = result.CreatedViews.Where(IsPlacedView).ToList();
        // The section appears only when at least one real placement survived the filter; log-only
        // entries never make the count.
        if (placed.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"{Counted.Of(placed.Count, "view")} had been placed when it stopped, and nothing was saved:");
            foreach (var entry in placed)
            {
                sb.AppendLine($"- {entry}");
            }
        }

        if (result.SkippedRequired.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("**Could not complete:**");
            AppendCapped(sb, result.SkippedRequired.Select(HumanizeSkip).ToList());
        }

        var warnings = result.Warnings;
        if (warnings is not null && warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("**What SolidWorks reported on the way:**");
            AppendCapped(sb, warnings);
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The skip list names an item as <c>"name: reason"</c> — an identifier
    /// followed by a colon, which is the shape the executor gives its skips —
    /// so the headline reads it as a name and its reason instead of printing
    /// the raw pair.
    /// </summary>
    public static string HumanizeSkip(string item)
    {
        var colon = item.IndexOf(':');
        // A colon at position 0, or no colon at all, means there is no name part, so the item is
        // shown as it is.
        if (colon <= 0)
        {
            return item;
        }

        var name = item[..colon].Trim();
        var detail = item[(colon + 1)..].Trim();
        // For example, "Top: no space" becomes "Top — no space", and "Top:" becomes just "Top".
        return detail.Length == 0 ? name : $"{name} — {detail}";
    }

    private static void AppendCapped(StringBuilder sb, IReadOnlyList<string> items)
    {
        // The same cap of 3 applies to both skips and warnings; with 5 items, the list shows 3
        // lines plus "…and 2 more".
        foreach (var line in items.Take(MaxListedWarnings))
        {
            sb.AppendLine($"- {line}");
        }

        if (items.Count > MaxListedWarnings)
        {
            sb.AppendLine($"- …and {items.Count - MaxListedWarnings} more");
        }
    }

    private static bool IsPlacedView(string entry) =>
        entry.Contains(" → ", StringComparison.Ordinal)
        && !entry.StartsWith("dims:", StringComparison.OrdinalIgnoreCase)
        && !entry.StartsWith("centres:", StringComparison.OrdinalIgnoreCase)
        && !entry.StartsWith("annotations:", StringComparison.OrdinalIgnoreCase)
        && !entry.StartsWith("views:", StringComparison.OrdinalIgnoreCase);
}
