using System.Globalization;
using System.Text;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The deterministic scene graph of a part — the named, machine-readable API of the model the
/// way a scene graph is the API of a 3D scene. The model describes itself through these named
/// fields rather than asking the language model to go parse raster output; <see cref="ToOutline"/>
/// is the rendering of that self-description for a prompt envelope.
/// </summary>
public sealed class ParametricModel
{
    /// <summary>The outline's heading line; the context compiler keys its section recognition off it.</summary>
    public const string OutlineHeading = "MODEL MAP";

    /// <summary>
    /// Caps the axis points printed per hole group; the rest are reported as a "+N more" count.
    /// </summary>
    private const int MaxAxesListed = 6;

    /// <summary>The ordered feature list. Order is part of identity — opaque handles follow it.</summary>
    public required IReadOnlyList<ParametricFeature> Features { get; init; }

    /// <summary>
    /// Bounding envelope and mass properties, or null when geometry was unavailable during
    /// assembly. A map with no envelope still names every feature.
    /// </summary>
    public ParametricEnvelope? Envelope { get; init; }

    /// <summary>
    /// Hole cohorts extracted from hole features. Empty for models without hole features.
    /// These name cylindrical pocket endpoint positions in model space; a planner using them
    /// for a subsequent HoleWizard must convert to sketch-local frame.
    /// </summary>
    public IReadOnlyList<ParametricHoleGroup> Holes { get; init; } = Array.Empty<ParametricHoleGroup>();

    /// <summary>Document type name (Part / Assembly / Drawing).</summary>
    public string DocumentType { get; init; } = "Part";

    /// <summary>
    /// Count of features the document actually has, which the map may only describe a prefix of
    /// (sketch entities and components dominate real tapes). When it does not exceed the length
    /// of <see cref="Features"/>, that list is the whole story. The header reports the
    /// truncation instead of hiding it.
    /// </summary>
    public int TotalFeatureCount { get; init; }

    /// <summary>Case-insensitive lookup by feature name or display label; null when absent.</summary>
    public ParametricFeature? Feature(string name) =>
        Features.FirstOrDefault(f =>
            string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(f.Label, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every feature carrying the given canonical tag, in tape order.</summary>
    public IReadOnlyList<ParametricFeature> WithTag(string tag) =>
        Features.Where(f => f.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Render the map into at most <paramref name="budgetChars"/> characters. Honest truncation:
    /// when the budget cannot hold every row, the highest-priority features are kept (error
    /// states first, then base and body features weighted by recency), and the dropped rows
    /// are reported by a counted omission line.
    /// </summary>
    public string ToOutline(int budgetChars)
    {
        // A non-positive budget yields an empty string, not even the header.
        if (budgetChars <= 0) return string.Empty;

        var header = BuildHeader();
        var rows = Features.Select(BuildRow).ToList();
        var holeSummary = BuildHoleSummary();
        // Header and hole summary are always emitted in full, so only feature rows compete for the
        // rest. If they alone exceed the budget, the remaining budget goes negative, every row is
        // omitted and the output can run past budgetChars.
        var selected = SelectWithinBudget(rows, budgetChars - header.Length - holeSummary.Length, out var omitted);

        var sb = new StringBuilder();
        sb.Append(header);
        foreach (var index in selected)
            sb.Append('\n').Append(rows[index]);
        if (omitted > 0)
            sb.Append('\n').Append(FormattableString.Invariant(
                $"  … {omitted} lower-ranked feature(s) omitted from this map; list_features paginates the full tree."));
        sb.Append(holeSummary);
        return sb.ToString();
    }

    /// <summary>
    /// Returns the kept row indices in ascending tape order, whatever order they were chosen in.
    /// Rows that don't fit are counted in omitted.
    /// </summary>
    private List<int> SelectWithinBudget(IReadOnlyList<string> rows, int budget, out int omitted)
    {
        omitted = 0;
        if (rows.Count == 0) return new List<int>();

        // Newest-first keep order decides what survives truncation. The tipmost feature is the
        // edit target; an error-state feature is a blocking problem the planner must see.
        var order = Enumerable.Range(0, rows.Count)
            .OrderByDescending(i => KeepPriority(Features[i], i, rows.Count))
            .ToList();

        var keep = new SortedSet<int>();
        var used = 0;
        foreach (var index in order)
        {
            // The extra character pays for the newline that joins each row onto the outline.
            var cost = rows[index].Length + 1;
            // Greedy fill: a long high-priority row that doesn't fit is skipped, and shorter
            // lower-priority rows may still take the space.
            if (used + cost > budget) { omitted++; continue; }
            used += cost;
            keep.Add(index);
        }
        // SortedSet restores tape order, so a truncated map still reads top to bottom even though
        // selection ran by priority.
        return keep.ToList();
    }

    /// <summary>
    /// Scores run from 0.25 to 4, plus a flat 100 for any error state, so error rows always win.
    /// Recency adds 0..1 on top of the tag weight. With 5 features, a base feature at index 0
    /// scores 3, a plain feature at index 4 scores 2, and a fillet at index 4 scores 1.25.
    /// </summary>
    private static double KeepPriority(ParametricFeature feature, int index, int total)
    {
        if (!string.IsNullOrEmpty(feature.ErrorState)) return 100;
        // A single feature counts as fully recent, which also avoids dividing by zero when total
        // is 1.
        var recency = total <= 1 ? 1d : (double)index / (total - 1);
        // Tag checks here are case-sensitive, unlike WithTag; only the first matching tier
        // applies.
        double baseBoost = feature.Tags.Contains("base-feature") ? 3
            : feature.Tags.Contains("solid-body") ||
              feature.Tags.Contains("revolve") ||
              feature.Tags.Contains("loft") ||
              feature.Tags.Contains("sweep") ? 2
            : feature.Tags.Contains("fillet") ||
              feature.Tags.Contains("chamfer") ? 0.25
            : 1;
        return baseBoost + recency;
    }

    private string BuildHeader()
    {
        var sb = new StringBuilder();
        sb.Append(OutlineHeading).Append(" — ")
          .Append(Features.Count.ToString(CultureInfo.InvariantCulture));
        // The "of N" count appears only when the document has more features than this map lists.
        if (TotalFeatureCount > Features.Count)
            sb.Append(" of ").Append(TotalFeatureCount.ToString(CultureInfo.InvariantCulture));
        sb.Append(" features");

        if (Envelope is { } envelope)
        {
            // Box layout is assumed to be min X, Y, Z then max X, Y, Z; shorter arrays are skipped
            // rather than indexed.
            if (envelope.BoxMm is { Length: >= 6 } box)
                sb.Append(FormattableString.Invariant(
                    $"; envelope X {box[0]:0.##}..{box[3]:0.##}, Y {box[1]:0.##}..{box[4]:0.##}, Z {box[2]:0.##}..{box[5]:0.##} mm"));
            if (envelope.SolidBodyCount is { } bodies)
                sb.Append("; ").Append(bodies.ToString(CultureInfo.InvariantCulture))
                  .Append(bodies == 1 ? " solid body" : " solid bodies");
            if (envelope.VolumeMm3 is { } volume)
                sb.Append(FormattableString.Invariant($"; {volume:0.#} mm³"));
            if (envelope.MassKg is { } mass)
                sb.Append(FormattableString.Invariant($"; {mass:0.####} kg"));
            // The material slot is always written once an envelope exists, so an absent material
            // reads as "no material" rather than vanishing.
            sb.Append("; ").Append(string.IsNullOrEmpty(envelope.MaterialName) ? "no material" : envelope.MaterialName);
        }

        sb.Append('.');
        return sb.ToString();
    }

    private static string BuildRow(ParametricFeature feature)
    {
        var sb = new StringBuilder();
        // The F-number comes from feature.Order, not list position, so it stays stable when rows
        // are dropped.
        sb.Append("  F").Append(feature.Order.ToString(CultureInfo.InvariantCulture)).Append(' ');
        sb.Append(feature.Label);

        // Tags take precedence; the raw type name appears only when there are no tags.
        if (feature.Tags.Count > 0)
            sb.Append(" [").Append(string.Join(",", feature.Tags)).Append(']');
        else if (!string.IsNullOrEmpty(feature.TypeName))
            sb.Append(" [").Append(feature.TypeName).Append(']');

        if (!string.IsNullOrEmpty(feature.SketchPlane))
            sb.Append(" on ").Append(feature.SketchPlane);

        foreach (var fact in feature.Facts)
            sb.Append(' ').Append(fact);

        if (feature.CentroidMm is { Length: >= 3 } centroid)
            sb.Append(FormattableString.Invariant($" @({centroid[0]:0.##},{centroid[1]:0.##},{centroid[2]:0.##})"));

        if (feature.Parents.Count > 0)
            sb.Append(" <-").Append(string.Join(",", feature.Parents));

        if (feature.Suppressed == true)
            sb.Append(" SUPPRESSED");

        if (!string.IsNullOrEmpty(feature.RolledBack))
            sb.Append(' ').Append(feature.RolledBack);
        if (!string.IsNullOrEmpty(feature.ErrorState))
            sb.Append(" !").Append(feature.ErrorState);

        return sb.ToString();
    }

    private string BuildHoleSummary()
    {
        if (Holes.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        sb.Append("\nHOLES: ");
        sb.Append(string.Join("; ",
            Holes.Select(h =>
            {
                var part = new StringBuilder();
                part.Append(FormattableString.Invariant($"{h.Count}× Ø{h.DiameterMm:0.##}"));
                // Zero or negative depth is left out rather than printed.
                if (h.DepthMm > 0) part.Append(FormattableString.Invariant($" deep {h.DepthMm:0.##}"));
                // A null Through prints neither word, so unknown depth kind is never stated as
                // blind.
                if (h.Through is true) part.Append(" through");
                else if (h.Through is false) part.Append(" blind");
                if (h.AxisPointsMm.Count > 0)
                {
                    part.Append(" at ");
                    part.Append(string.Join(" ",
                        h.AxisPointsMm.Take(MaxAxesListed).Select(p =>
                            FormattableString.Invariant($"({p[0]:0.##},{p[1]:0.##},{p[2]:0.##})"))));
                }
                // Counts only the points beyond the first MaxAxesListed.
                if (h.AxisPointsMm.Count > MaxAxesListed)
                    part.Append(FormattableString.Invariant($" +{h.AxisPointsMm.Count - MaxAxesListed} more"));
                return part.ToString();
            })));
        sb.Append(" (mm).");
        return sb.ToString();
    }
}
