/*
 * Checks whether feature kinds the plan still expects actually appear in the part's feature tree,
 * once tool results alone have not shown them. Evaluate asks PlanStepCompletionEvaluator for the
 * aggregate expectations and drops any already met by succeeded tools. It checks the rest against
 * items parsed from list_features JSON. Each item's name and type are joined and lowercased, then
 * matched either by substring or by whole tokens split on space, dash, underscore and slash. A
 * failed Result lists readable names for the kinds not found.
 */
using System.Text;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Lightweight sanity check used when a plan declares feature kinds but tool calls did not satisfy them.
/// Compares simple feature kinds (revolve, fillet, chamfer, shells, etc.) against <c>list_features</c> output
/// so we avoid false positives from unrelated model geometry.
/// </summary>
public static class PlanFeatureTreeSanityCheck
{
    /// <summary>
    /// Passed is false only when MissingFeatures holds at least one entry; Message is null on
    /// success.
    /// </summary>
    public sealed record Result(
        bool Passed,
        IReadOnlyList<string> MissingFeatures,
        string? Message = null)
    {
        public static Result Ok() => new(true, Array.Empty<string>(), null);
    }

    public static Result Evaluate(string listFeaturesJson, LoopExecutionContext ctx)
    {
        // Expectations already met by successful tool calls are removed first, so the tree is only
        // consulted for the remainder.
        var unmet = PlanStepCompletionEvaluator.GetAggregateFeatureExpectations(ctx)
            .Where(e => !PlanStepCompletionEvaluator.IsExpectationSatisfiedBySucceededTools(ctx, e))
            .ToList();
        // When nothing is unmet, the JSON is never parsed, so even malformed list_features output
        // passes here.
        if (unmet.Count == 0)
        {
            return Result.Ok();
        }

        var items = ParseFeatureItems(listFeaturesJson);
        // An empty list also covers blank, malformed or items-less JSON, and then every unmet
        // expectation is reported as missing.
        if (items.Count == 0)
        {
            return new Result(
                false,
                unmet.Select(DescribeExpectation).ToList(),
                "list_features returned an empty feature tree.");
        }

        var missing = new List<string>();
        // Each expectation is tested independently against the whole tree, so one item may satisfy
        // several kinds.
        foreach (var expectation in unmet)
        {
            if (!TreeContainsExpectation(items, expectation))
            {
                missing.Add(DescribeExpectation(expectation));
            }
        }

        if (missing.Count == 0)
        {
            return Result.Ok();
        }

        var sb = new StringBuilder();
        sb.Append("Feature tree sanity check failed — expected feature(s) not found in list_features: ");
        sb.Append(string.Join(", ", missing));
        sb.Append('.');

        return new Result(false, missing, sb.ToString());
    }

    private sealed record FeatureItem(string Name, string Type);

    /// <summary>
    /// Any parse problem yields an empty list rather than an exception. A non-object root makes
    /// TryGetProperty throw, and the catch handles that case.
    /// </summary>
    private static List<FeatureItem> ParseFeatureItems(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<FeatureItem>();
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("items", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
            {
                return new List<FeatureItem>();
            }

            var list = new List<FeatureItem>();
            foreach (var item in itemsEl.EnumerateArray())
            {
                var name = item.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? (n.GetString() ?? "")
                    : "";
                var type = item.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String
                    ? (t.GetString() ?? "")
                    : "";
                // An item counts if either field has text. Non-string or absent fields become
                // empty strings, so an item with only a type still matches.
                if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(type))
                {
                    list.Add(new FeatureItem(name, type));
                }
            }

            return list;
        }
        catch
        {
            return new List<FeatureItem>();
        }
    }

    private static bool TreeContainsExpectation(
        IReadOnlyList<FeatureItem> items,
        PlanStepCompletionEvaluator.PlanFeatureExpectation expectation)
    {
        // Expectation values without a case fall to true, so they can never be reported missing.
        return expectation switch
        {
            PlanStepCompletionEvaluator.PlanFeatureExpectation.BossExtrude => items.Any(MatchesBossExtrude),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.CutExtrude => items.Any(MatchesCutExtrude),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Revolve => items.Any(i => ContainsToken(Haystack(i), "revolve")),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Fillet => items.Any(i => ContainsToken(Haystack(i), "fillet")),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Chamfer => items.Any(i => ContainsToken(Haystack(i), "chamfer")),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Shell => items.Any(i => ContainsToken(Haystack(i), "shell")),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Hole => items.Any(MatchesHole),
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Pattern => items.Any(MatchesPattern),
            _ => true
        };
    }

    /// <summary>
    /// Example: "Boss-Extrude1" becomes "boss-extrude1", which the substring test catches. Token
    /// splitting alone would give "boss" and "extrude1" and fail the exact "extrude" token.
    /// </summary>
    private static bool MatchesBossExtrude(FeatureItem item)
    {
        var hay = Haystack(item);
        return hay.Contains("boss-extrude", StringComparison.Ordinal)
            || hay.Contains("bossextrude", StringComparison.Ordinal)
            || (ContainsToken(hay, "boss") && ContainsToken(hay, "extrude"));
    }

    private static bool MatchesCutExtrude(FeatureItem item)
    {
        var hay = Haystack(item);
        return hay.Contains("cut-extrude", StringComparison.Ordinal)
            || hay.Contains("cutextrude", StringComparison.Ordinal)
            || (ContainsToken(hay, "cut") && ContainsToken(hay, "extrude"));
    }

    /// <summary>
    /// "Hole 1" matches through the token "hole", but "Hole1" needs one of the substrings.
    /// </summary>
    private static bool MatchesHole(FeatureItem item)
    {
        var hay = Haystack(item);
        return hay.Contains("holewzd", StringComparison.Ordinal)
            || hay.Contains("hole wizard", StringComparison.Ordinal)
            || ContainsToken(hay, "hole");
    }

    /// <summary>
    /// Mirror features are deliberately accepted as satisfying a pattern expectation.
    /// </summary>
    private static bool MatchesPattern(FeatureItem item)
    {
        var hay = Haystack(item);
        return ContainsToken(hay, "pattern")
            || ContainsToken(hay, "mirror")
            || hay.Contains("lpattern", StringComparison.Ordinal)
            || hay.Contains("cpattern", StringComparison.Ordinal);
    }

    /// <summary>
    /// A match must equal a whole split part, so "fillet" does not match "fillet2" or "filleted".
    /// </summary>
    private static bool ContainsToken(string haystack, string token)
    {
        foreach (var part in haystack.Split(new[] { ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Equals(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The space between name and type keeps their tokens from merging when ContainsToken splits
    /// the string.
    /// </summary>
    private static string Haystack(FeatureItem item) => (item.Name + " " + item.Type).ToLowerInvariant();

    /// <summary>
    /// Unlisted enum values fall back to the enum member's name.
    /// </summary>
    private static string DescribeExpectation(PlanStepCompletionEvaluator.PlanFeatureExpectation expectation)
    {
        return expectation switch
        {
            PlanStepCompletionEvaluator.PlanFeatureExpectation.BossExtrude => "boss extrude",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.CutExtrude => "cut extrude",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Revolve => "revolve",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Fillet => "fillet",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Chamfer => "chamfer",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Shell => "shell",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Hole => "hole",
            PlanStepCompletionEvaluator.PlanFeatureExpectation.Pattern => "pattern",
            _ => expectation.ToString()
        };
    }
}
