/*
 * Renders a compiled drawing program as a Markdown bullet list: a heading, then one line each for
 * part type, archetype, front view, views, sheet, scale and projection, and dimension coverage,
 * then optional lines that appear only when their data is present. After those come selected
 * rationale lines and, last, a "Needs review" block of markers. Some lists are capped at MaxListed
 * while others, such as views, datums and archetype evidence, are printed in full.
 */
using System.Text;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Markdown rendering of a compiled program for a chat transcript: what was drawn and why, at a
/// level a reviewer can act on. Long lists are cut short rather than dumped.
/// </summary>
public static class DrawingProgramMarkdown
{
    /// <summary>
    /// Cap for notes, attached annotations, welds, rationale lines and markers; only markers report
    /// the surplus, so 15 markers print 12 and then "and 3 more".
    /// </summary>
    private const int MaxListed = 12;

    public static string Render(DrawingProgram program)
    {
        // A null program throws before anything is built.
        ArgumentNullException.ThrowIfNull(program);

        var builder = new StringBuilder();
        builder.AppendLine("### Drafting program");
        builder.AppendLine();
        builder.AppendLine($"- Part type: {program.PartType.Describe()}");
        builder.AppendLine($"- Archetype: {program.Archetype.Archetype} ({program.Archetype.Confidence:0.00}) — " +
            $"{string.Join("; ", program.Archetype.Evidence)}");
        builder.AppendLine($"- Front view: {program.Orientation.Chosen.ModelView} — {program.Orientation.Step.Rationale}");
        // A view reads as its role, plus " (model …)" when a plain view's direction differs from
        // that role; a section adds its label twice, so label A gives " A-A"; a detail adds its
        // label and " of <target>" when it has one.
        builder.AppendLine($"- Views: {string.Join(", ", program.Views.Select(v =>
            v.Role + (v.Direction is { } direction && direction != v.Role && v.Section is null && v.Detail is null
                ? " (model " + direction + ")" : "") +
                (v.Section is null ? v.Detail is null ? "" : $" {v.Detail.Label}" + (v.Detail.Target is { } target ? " of " + target.Describe() : "") : $" {v.Section.Label}-{v.Section.Label}")))}");
        builder.AppendLine($"- Sheet {program.SheetSize} at {ScaleSheetSolver.Ratio(program.Scale)}, " +
            $"{program.Projection}-angle — {program.SheetStep.Rationale}");
        // The uncovered count appears only when nonzero, and "(complete)" only when coverage is
        // exact.
        builder.AppendLine($"- Dimensions: {program.Dimensions.Count} intents over {program.Coverage.DegreesOfFreedom} degrees of freedom" +
            (program.Coverage.Uncovered.Count > 0 ? $", {program.Coverage.Uncovered.Count} uncovered" : "") +
            (program.Coverage.Exact ? " (complete)" : ""));
        if (program.Datums.Count > 0)
            builder.AppendLine($"- Datums: {string.Join(", ", program.Datums.Select(d => d.Label + " = " + d.Rationale))}");
        if (program.Notes.Count > 0)
            builder.AppendLine($"- Notes: {string.Join(" | ", program.Notes.Take(MaxListed))}");
        if (program.Annotations.Count > 0)
        {
            // Annotations not marked part-specific are listed; the rest are only counted, so five
            // annotations with two part-specific give three descriptions and ", 2 awaiting
            // confirmation". That count ignores the listing cap.
            var drawn = program.Annotations.Where(a => !a.PartSpecific).ToList();
            var missing = program.Annotations.Count - drawn.Count;
            builder.AppendLine("- Attached: " + (drawn.Count == 0
                ? "none drawn"
                : string.Join(" | ", drawn.Take(MaxListed).Select(a => a.Describe()))) +
                (missing > 0 ? $", {missing} awaiting confirmation" : ""));
        }
        if (program.WeldSymbols.Count > 0)
            builder.AppendLine($"- Welds: {string.Join(" | ", program.WeldSymbols.Take(MaxListed).Select(w => w.Describe()))}");
        if (program.TableHabit?.Bom is { } bom)
            builder.AppendLine($"- Bill of materials: {bom.Describe()}");
        if (program.Replay is { } replay)
            builder.AppendLine($"- Reference: {replay.Reference} (correspondence {replay.Score:0.00}" +
                (replay.Exact ? ", drawn exactly as the reference" : ", habits only") + ")");
        // The pattern also matches when there is no replay, so the layout line is skipped only
        // when a replay is exact.
        if (program.Layout is { } layout && program.Replay is not { Exact: true })
            builder.AppendLine($"- Layout: learned from {layout.References} reference(s) — side gap {layout.GapSideMm:0.#} mm, " +
                $"top gap {layout.GapTopMm:0.#} mm" + (layout.IsoCorner is null ? "" : $", isometric at the {layout.IsoCorner}"));

        // The prefix and phrase matches are ordinal, so they are case-sensitive.
        foreach (var reason in program.Rationale
            .Where(r => r.StartsWith("dimensions transferred", StringComparison.Ordinal)
                || r.StartsWith("layout replayed", StringComparison.Ordinal)
                || r.Contains("learned layout habit", StringComparison.Ordinal))
            .Take(MaxListed))
            builder.AppendLine($"- {reason}");

        if (program.Markers.Count > 0)
        {
            // A blank line ends the bullet list, so the bold heading renders on its own.
            builder.AppendLine();
            builder.AppendLine("**Needs review:**");
            foreach (var marker in program.Markers.Take(MaxListed))
                builder.AppendLine($"- {marker.Message}");
            if (program.Markers.Count > MaxListed)
                builder.AppendLine($"- and {program.Markers.Count - MaxListed} more");
        }

        return builder.ToString();
    }
}
