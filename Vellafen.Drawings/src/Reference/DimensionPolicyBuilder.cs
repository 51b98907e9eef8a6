/*
 * Derives a dimensioning policy from one drawing's extracted structure and combines several such
 * policies into one. FromStructure groups dimension placements by the layout role of their owning
 * view and tallies types per role. It computes rounded true-shares for the reference, parenthesis,
 * model-owned and marked flags, collects hole callout texts, and records whether tolerance, datum,
 * finish and cosmetic thread content was seen. It then reduces the per-placement protocols to an
 * arrow policy. Merge averages ratios, sums type counts, votes on booleans and arrow values, and
 * derives confidence from how many examples share each view role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

public static class DimensionPolicyBuilder
{
    /// <summary>
    /// Caps hole callout texts both per example and after merging; the first eight distinct texts
    /// in encounter order are kept.
    /// </summary>
    private const int MaxHoleCalloutExemplars = 8;
    /// <summary>
    /// A marked share at or above this value turns InsertMarkedModelAnnotations on, so exactly half
    /// counts as a majority.
    /// </summary>
    private const double MarkedMajorityShare = 0.5;
    /// <summary>
    /// Starting confidence of a single-example policy, and the arrow confidence when no arrow style
    /// was found.
    /// </summary>
    private const double DefaultConfidence = 0.8;

    // ---------------------------------------------------------------- per example

    public static DimensionPolicy FromStructure(DrawingStructure structure)
    {
        // A null structure or one without placements yields null rather than an empty policy, and
        // Merge drops nulls.
        if (structure == null) return null;
        var placements = structure.DimensionPlacements ?? new List<DimensionPlacement>();
        if (placements.Count == 0) return null;

        // Unnamed views are skipped, so their placements fall into the "unknown" role. When
        // several views share a name (ignoring case), the first one's type decides the role.
        var roleByView = (structure.Views ?? new List<DrawingViewInfo>())
            .Where(v => !string.IsNullOrEmpty(v.Name))
            .GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key,
                g => LayoutPolicyBuilder.LayoutRoleOf(g.First().Type), StringComparer.OrdinalIgnoreCase);

        var policy = new DimensionPolicy { SourceCount = 1, Confidence = DefaultConfidence, Variability = "Unknown" };

        // the ratios below are only meaningful when the dimensions were read
        // completely; otherwise they stay null.
        bool referenceKnown = structure.ReadWasComplete("DisplayDimension");

        // per-view-role rule
        foreach (var byRole in placements.GroupBy(p => RoleOfOwner(p.OwnerView, roleByView)))
        {
            // Within one example AvgCount is just the number of placements for this role; Merge
            // later averages it across examples.
            var bucket = byRole.ToList();
            var rule = new ViewDimensionRule
            {
                Role = byRole.Key,
                AvgCount = bucket.Count,
                SourceCount = 1,
            };
            foreach (var p in bucket)
            {
                var type = FriendlyType(p);
                // For example, two placements whose FriendlyType is "linear" leave
                // TypeCounts["linear"] = 2.
                rule.TypeCounts[type] = rule.TypeCounts.TryGetValue(type, out var c) ? c + 1 : 1;
            }
            policy.ByViewRole.Add(rule);
        }

        // When the read was incomplete, all four ratios stay null even if some placements carry
        // values.
        policy.ReferenceDimensionRatio = referenceKnown
            ? Ratio(placements, p => p.IsReference) : null;
        policy.FlatPatternParenthesisRatio = referenceKnown
            ? ParenthesisRatio(placements, roleByView, flatPattern: true) : null;
        policy.PartViewParenthesisRatio = referenceKnown
            ? ParenthesisRatio(placements, roleByView, flatPattern: false) : null;
        policy.ModelDimensionRatio = referenceKnown
            ? Ratio(placements, OwnedByTheModel) : null;

        // policy for model dimensions: how many of the owned ones were marked
        // in the model. The majority vote reports whether a fresh insert should
        // default to marking them, the ratio shows how settled that is.
        policy.MarkedForDrawingRatio = referenceKnown
            ? Ratio(placements.Where(p => OwnedByTheModel(p) == true).ToList(),
                p => p.MarkedForDrawing)
            : null;
        // Set only when the ratio is known, otherwise the flag keeps its default; for example, 3
        // of 5 owned dimensions marked gives 0.6 and true.
        if (policy.MarkedForDrawingRatio != null)
            policy.InsertMarkedModelAnnotations =
                policy.MarkedForDrawingRatio >= MarkedMajorityShare;

        // hole callouts and the tolerance layer
        policy.HoleCalloutExemplars = placements
            .Where(p => true == p.IsHoleCallout && !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => p.Text)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxHoleCalloutExemplars)
            .ToList();
        // Each flag is true when content was collected, false only if the named families were read
        // completely, and otherwise null.
        policy.UsesGeometricTolerances = Observed(structure,
            structure.GeometricTolerances.Count > 0, "Gtol");
        policy.UsesDatums = Observed(structure,
            structure.DatumTags.Count > 0 || structure.DatumTargets.Count > 0,
            "DatumTag", "DatumTarget");
        policy.UsesSurfaceFinishes = Observed(structure,
            structure.SurfaceFinishes.Count > 0, "SFSymbol");
        policy.UsesCosmeticThreads = CosmeticThreadConvention(structure);

        // arrow convention from the per-placement protocols
        policy.Arrows = ArrowsFrom(placements);

        return policy;
    }

    private static ArrowPolicy ArrowsFrom(List<DimensionPlacement> placements)
    {
        // OfType drops placements whose protocol is null.
        var protocols = placements.Select(p => p.Protocol).OfType<DimensionProtocol>().ToList();
        if (protocols.Count == 0) return null;

        var arrowStyle = Dominant(protocols.Select(p => p.ArrowStyle));
        var secondStyle = Dominant(protocols.Select(p => p.SecondArrowStyle));
        var arrowSide = Dominant(protocols.Select(p => p.ArrowSide));
        var hasSecond = MajorityTrue(protocols.Select(p => p.HasSecondArrow));
        // Returning null when nothing is known keeps an empty arrow policy out of MergeArrows.
        if (arrowStyle.Value == null && secondStyle.Value == null
            && arrowSide.Value == null && hasSecond == null)
            return null;
        // Confidence is the share of the dominant arrow style. A share below 0.999 reads as
        // "Variable", while a unanimous single example stays "Unknown".
        return new ArrowPolicy
        {
            Style = arrowStyle.Value,
            SecondStyle = secondStyle.Value,
            Side = arrowSide.Value,
            HasSecondArrow = hasSecond,
            SourceCount = 1,
            Confidence = arrowStyle.Share ?? DefaultConfidence,
            Variability = (arrowStyle.Share ?? 1.0) < 0.999 ? "Variable" : "Unknown",
        };
    }

    /// The most frequent non-empty value and the share of protocols carrying
    /// it. Values compare case-insensitively.
    private static DominantValue Dominant(IEnumerable<string> values)
    {
        // Null and whitespace-only values are ignored, so a share counts only values that are
        // present.
        var clean = values.Select(v => (v ?? "").Trim()).Where(v => v.Length > 0).ToList();
        if (clean.Count == 0) return new DominantValue(null, (double?)null);
        // OrderByDescending is stable, so on a tie the group met first wins, and the key keeps the
        // first spelling seen; "Closed", "closed", "Open" gives "Closed" with share 0.67.
        var top = clean.GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).First();
        return new DominantValue(top.Key, Math.Round(top.Count() / (double)clean.Count, 2));
    }

    private static ArrowPolicy MergeArrows(IReadOnlyList<ArrowPolicy> arrows, int refCount)
    {
        if (arrows.Count == 0) return null;
        var style = Dominant(arrows.Select(a => a.Style));
        // string.Equals treats two nulls as equal, so when no style is dominant, policies without
        // a style count as confirming.
        int confirming = arrows.Count(a =>
            string.Equals(a.Style, style.Value, StringComparison.OrdinalIgnoreCase));
        // Confidence divides by refCount, the number of all merged policies, so examples with no
        // arrow policy lower it; 3 confirming out of 5 policies gives 0.6.
        return new ArrowPolicy
        {
            Style = style.Value,
            SecondStyle = Dominant(arrows.Select(a => a.SecondStyle)).Value,
            Side = Dominant(arrows.Select(a => a.Side)).Value,
            HasSecondArrow = MajorityTrue(arrows.Select(a => a.HasSecondArrow)),
            SourceCount = arrows.Count,
            Confidence = Math.Round(confirming / (double)Math.Max(1, refCount), 2),
            Variability = refCount <= 1 ? "Unknown"
                : confirming >= refCount ? "Fixed" : "Variable",
        };
    }

    private readonly record struct DominantValue(string Value, double? Share);

    /// Observed content vs. legacy payload: content as truth. false is emitted
    /// only when the feature family was complete and empty in this example;
    /// otherwise absence of content is unknown, never "dropped".
    private static bool? Observed(DrawingStructure structure, bool anyCollected, params string[] families)
    {
        // Collected content wins over any completeness check.
        if (anyCollected) return true;
        return structure.ReadWasComplete(families) ? false : null;
    }

    /// Whether the dimension is owned by the model; null when that is unknown.
    private static bool? OwnedByTheModel(DimensionPlacement placement)
        => DimensionOwner.IsTheModel(placement.Name, placement.IsReference);

    /// <summary>
    /// A null owner or a name missing from the map both give "unknown".
    /// </summary>
    private static string RoleOfOwner(string ownerView, Dictionary<string, string> roleByView)
        => ownerView != null && roleByView.TryGetValue(ownerView, out var role)
            ? role
            : "unknown";

    /// <summary>
    /// Turns a raw type name into a lower snake-case key, e.g. "swLinearDimension" becomes
    /// "linear".
    /// </summary>
    private static string FriendlyType(DimensionPlacement p)
    {
        // Hole callouts are tallied under their own key whatever their raw type.
        if (true == p.IsHoleCallout) return "hole_callout";
        var type = p.Type ?? "";
        // The prefix check is ordinal and case-sensitive, so "SW" is kept.
        if (type.StartsWith("sw", StringComparison.Ordinal)) type = type.Substring(2);
        if (type.EndsWith("Dimension", StringComparison.Ordinal))
            type = type.Substring(0, type.Length - "Dimension".Length);
        if (type.Length == 0) return "unknown";
        // Every uppercase letter after the first gets an underscore, so "OrdinateHorizontal"
        // becomes "ordinate_horizontal" and consecutive capitals split letter by letter.
        var chars = type.Select((ch, i) => i > 0 && char.IsUpper(ch)
            ? "_" + char.ToLowerInvariant(ch)
            : char.ToLowerInvariant(ch).ToString());
        return string.Concat(chars);
    }

    /// <summary>
    /// Hole callouts are excluded. The false branch takes every non-flat-pattern role, including
    /// "unknown".
    /// </summary>
    private static double? ParenthesisRatio(List<DimensionPlacement> placements,
        Dictionary<string, string> roleByView, bool flatPattern)
        => Ratio(placements.Where(p =>
            true != p.IsHoleCallout
            && (RoleOfOwner(p.OwnerView, roleByView) == "flat_pattern") == flatPattern)
            .ToList(), p => p.ShowsParenthesis);

    /// Share of non-null booleans that are true, rounded; null when nothing
    /// had the answer.
    private static double? Ratio(List<DimensionPlacement> placements,
        Func<DimensionPlacement, bool?> selector)
    {
        // Placements whose selector returns null are left out; true, false, null, true gives 2/3,
        // rounded to 0.67.
        var known = placements.Select(selector).Where(v => v.HasValue)
            .Select(v => v.Value).ToList();
        if (known.Count == 0) return null;
        return Math.Round(known.Count(v => v) / (double)known.Count, 2);
    }

    /// True when any view reports cosmetic threads, false when all reported
    /// counts are zero; null when no view had a count.
    private static bool? CosmeticThreadConvention(DrawingStructure structure)
    {
        // Views with no count are skipped; a single view with threads makes the whole convention
        // true.
        var counts = (structure.Views ?? new List<DrawingViewInfo>())
            .Select(v => v.CosmeticThreadCount).Where(c => c.HasValue)
            .Select(c => c.Value).ToList();
        if (counts.Count == 0) return null;
        return counts.Sum() > 0;
    }

    // ---------------------------------------------------------------- merging

    public static DimensionPolicy Merge(IEnumerable<DimensionPolicy> policies)
    {
        // n counts only non-null policies and is the denominator for role agreement and arrow
        // confidence.
        var list = (policies ?? Enumerable.Empty<DimensionPolicy>())
            .Where(p => p != null).Select(p => p).ToList();
        if (list.Count == 0) return null;
        int n = list.Count;
        var merged = new DimensionPolicy { SourceCount = n };

        // per view role
        foreach (var g in list.SelectMany(p => p.ByViewRole ?? new List<ViewDimensionRule>())
                     .Where(r => !string.IsNullOrEmpty(r.Role))
                     .GroupBy(r => r.Role, StringComparer.OrdinalIgnoreCase))
        {
            var rules = g.ToList();
            var rule = new ViewDimensionRule
            {
                Role = g.Key,
                AvgCount = Math.Round(rules.Average(r => r.AvgCount), 2),
                SourceCount = rules.Count,
            };
            // Type counts are summed across examples rather than averaged, unlike AvgCount.
            foreach (var r in rules)
            foreach (var kv in r.TypeCounts ?? new Dictionary<string, int>())
                rule.TypeCounts[kv.Key] = rule.TypeCounts.TryGetValue(kv.Key, out var c)
                    ? c + kv.Value : kv.Value;
            merged.ByViewRole.Add(rule);
        }

        // these ratios are the rounded mean of non-null values
        merged.ReferenceDimensionRatio = AverageNullable(list.Select(p => p.ReferenceDimensionRatio));
        merged.FlatPatternParenthesisRatio = AverageNullable(list.Select(p => p.FlatPatternParenthesisRatio));
        merged.PartViewParenthesisRatio = AverageNullable(list.Select(p => p.PartViewParenthesisRatio));
        merged.ModelDimensionRatio = AverageNullable(list.Select(p => p.ModelDimensionRatio));
        merged.MarkedForDrawingRatio = AverageNullable(list.Select(p => p.MarkedForDrawingRatio));
        // Recomputed from the averaged ratio rather than by voting on the per-example flags.
        if (merged.MarkedForDrawingRatio != null)
            merged.InsertMarkedModelAnnotations =
                merged.MarkedForDrawingRatio >= MarkedMajorityShare;
        // Exemplars fill in input-policy order, so later examples contribute only while fewer than
        // eight are collected.
        merged.HoleCalloutExemplars = list.SelectMany(p => p.HoleCalloutExemplars ?? new List<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxHoleCalloutExemplars).ToList();
        // Examples where the feature was unknown do not vote; a tie counts as true.
        merged.UsesGeometricTolerances = MajorityTrue(list.Select(p => p.UsesGeometricTolerances));
        merged.UsesDatums = MajorityTrue(list.Select(p => p.UsesDatums));
        merged.UsesSurfaceFinishes = MajorityTrue(list.Select(p => p.UsesSurfaceFinishes));
        merged.UsesCosmeticThreads = MajorityTrue(list.Select(p => p.UsesCosmeticThreads));

        // Passing n rather than the arrow count makes confidence reflect all examples.
        merged.Arrows = MergeArrows(list.Select(p => p.Arrows).OfType<ArrowPolicy>().ToList(), n);

        // Agreement for a role is the share of examples that contain it; with n = 4 and roles seen
        // in 4 and 2 examples, confidence is 0.75, giving "Variable". With no roles, confidence
        // falls back to 0.5.
        var agreements = merged.ByViewRole.Select(r => (double)r.SourceCount / n).ToList();
        double confidence = agreements.Count > 0 ? agreements.Average() : 0.5;
        merged.Confidence = Math.Round(confidence, 2);
        // A single example, or agreement below one half, reads as "Unknown".
        merged.Variability = n <= 1 ? "Unknown"
            : confidence >= 0.999 ? "Fixed"
            : confidence >= 0.5 ? "Variable" : "Unknown";
        return merged;
    }

    private static double? AverageNullable(IEnumerable<double?> values)
    {
        var known = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
        // Null values are dropped before averaging; 0.5, null, 0.7 gives 0.6.
        return known.Count > 0 ? (double?)Math.Round(known.Average(), 2) : null;
    }

    /// True when at least half of the known values are true.
    /// Null when nothing was known.
    private static bool? MajorityTrue(IEnumerable<bool?> values)
    {
        var known = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
        // Ties go to true; true, false gives 1 × 2 >= 2, which is true.
        return known.Count > 0 ? known.Count(v => v) * 2 >= known.Count : (bool?)null;
    }
}
