namespace Vellafen.FeatureEngine.Operations.FeatureReorder;

using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Serialization;
using Vellafen.FeatureEngine.Operations.Shared;

/// <summary>Static parser for the <c>reorder_feature</c> <c>--input</c> JSON envelope.
/// Required: <c>featureName</c> (the feature to move). <c>position</c> defaults to
/// <c>"before"</c>. For <c>position="before"</c> or <c>"after"</c>, also requires <c>targetFeatureName</c>
/// (the anchor). For <c>"top"</c> / <c>"end"</c>, <c>targetFeatureName</c> is ignored.
/// Optional: <c>componentPath</c> for OR-merge from agents that prefer the JSON-input route.
///
/// Drift resilience:
/// - featureName aliases: featureName / feature_name / feature / featureToMove / feature_to_move /
///   moveName / move_name / sourceName / source_name / source / name / from / fromFeature / from_feature
/// - targetFeatureName aliases: targetFeatureName / target_feature_name / targetFeature / target_feature /
///   target / reference / referenceFeature / reference_feature / anchorFeature / anchor_feature /
///   anchor / before / after / aboveFeature / above_feature / belowFeature / below_feature /
///   relativeFeature / relative_feature / to / toFeature / to_feature
///   (positional tokens "before"/"after" land here when ambiguous — first one wins)
/// - position aliases: position / moveLocation / move_location / location / direction / placement /
///   order / moveOrder / move_order / where / place
/// - position value synonyms (case-insensitive):
///     "before"|"above"|"higher"|"prev"|"previous"|"up" → "before"
///     "after"|"below"|"lower"|"next"|"down"           → "after"
///     "top"|"first"|"toStart"|"start"                  → "top"
///     "end"|"last"|"toEnd"|"bottom"                    → "end"
/// - First non-empty value wins for any of the above (no clobbering).</summary>
public static class FeatureReorderInputNormalizer
{
    private static readonly HashSet<string> FeatureNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "featurename", "feature_name", "feature",
        "featuretomove", "feature_to_move",
        "movename", "move_name",
        "sourcename", "source_name", "source",
        "name", "from", "fromfeature", "from_feature"
    };

    private static readonly HashSet<string> TargetFeatureNameAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "targetfeaturename", "target_feature_name",
        "targetfeature", "target_feature",
        "target", "reference", "referencefeature", "reference_feature",
        "anchorfeature", "anchor_feature", "anchor",
        "before", "after",
        "abovefeature", "above_feature",
        "belowfeature", "below_feature",
        "relativefeature", "relative_feature",
        "to", "tofeature", "to_feature"
    };

    private static readonly HashSet<string> PositionAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "position", "movelocation", "move_location", "location",
        "direction", "placement", "order", "moveorder", "move_order",
        "where", "place"
    };

    /// <summary>
    /// Keys are compared case-insensitively, so "toStart" and "TOSTART" both map to "top".
    /// </summary>
    private static readonly Dictionary<string, string> PositionSynonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["before"]  = "before", ["above"]   = "before", ["higher"] = "before",
        ["prev"]    = "before", ["previous"] = "before", ["up"]    = "before",

        ["after"]  = "after",  ["below"]   = "after",  ["lower"] = "after",
        ["next"]   = "after",  ["down"]    = "after",

        ["top"]    = "top",    ["first"]   = "top",    ["toStart"] = "top",
        ["start"]  = "top",

        ["end"]    = "end",    ["last"]    = "end",    ["toEnd"]  = "end",
        ["bottom"] = "end",
    };

    public static (FeatureReorderSpec? spec, OperationResult? error) Parse(string? inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "reorder_feature received empty input. Required: featureName and (for position " +
                "before/after) targetFeatureName."));

        if (!ToolInputDocument.TryParse(inputJson, "reorder_feature", out var doc, out var parseError))
            return (null, parseError);

        using (doc)
        {
            var root = doc.RootElement;

            // Walk all top-level properties once. First match wins per role; the same
            // property cannot satisfy two roles.
            string? foundFeatureName = null;
            string? foundTargetFeatureName = null;
            string? foundPosition = null;
            bool positionConsumed = false;
            string? positionInvalid = null;
            string? foundComponentPath = null;

            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;

                // The feature name is claimed before the before/after handling, so a "name" key
                // can never be read as an anchor.
                if (foundFeatureName is null && FeatureNameAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(prop.Value, out foundFeatureName);
                    continue;
                }

                // A "before"/"after" key carries the anchor as its value and also fixes the
                // direction, e.g. {"after":"Shell1"} means after Shell1.
                if (prop.Name.Equals("before", System.StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // ??= keeps an anchor found earlier; only the first anchor-bearing key wins.
                    foundTargetFeatureName ??= prop.Value.GetString();
                    // An earlier explicit position wins over the direction implied by this key.
                    if (positionConsumed) continue;
                    foundPosition = "before";
                    positionConsumed = true;
                    continue;
                }
                if (prop.Name.Equals("after", System.StringComparison.OrdinalIgnoreCase) && prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    foundTargetFeatureName ??= prop.Value.GetString();
                    if (positionConsumed) continue;
                    foundPosition = "after";
                    positionConsumed = true;
                    continue;
                }

                // Non-string "before"/"after" values fall through to here and are treated as a
                // plain target alias.
                if (foundTargetFeatureName is null && TargetFeatureNameAliases.Contains(name))
                {
                    JsonScalarReader.TryReadIdentifier(prop.Value, out foundTargetFeatureName);
                    continue;
                }

                // Only the first position key is read; later ones are ignored even if the first
                // held a bad value.
                if (!positionConsumed && PositionAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var raw))
                    {
                        if (PositionSynonyms.TryGetValue(raw!, out var canonical))
                            foundPosition = canonical;
                        else
                            // Position key present but value is not a recognised synonym —
                            // record the raw string so a clean VALIDATION_FAILED is returned.
                            positionInvalid = raw;
                    }
                    // Marked consumed even when the value was unreadable, so a later position key
                    // cannot replace it.
                    positionConsumed = true;
                    continue;
                }

                if (foundComponentPath is null && ComponentPathReader.IsKey(name))
                {
                    foundComponentPath = ComponentPathReader.Read(prop.Value);
                    continue;
                }
            }

            // ── Skill-level required-field enforcement ───────────────────────
            // Emit the actionable "use list_features" message here rather than
            // letting the engine's per-spec validation fire.
            if (string.IsNullOrWhiteSpace(foundFeatureName))
                return (null, OperationResult.PreconditionFailed(
                    "reorder_feature requires featureName — the exact name of the feature to move " +
                    "(as shown in the SolidWorks FeatureManager tree, e.g. 'Fillet1'). " +
                    "Field 'featureName' was not found in the input.",
                    resolution: "Call list_features() to get exact feature names, then retry with " +
                                "featureName='<name>'."));

            // A bad position value is reported only after featureName is known to be present.
            if (positionInvalid is not null)
                return (null, OperationResult.ValidationFailed(
                    $"reorder_feature: position '{positionInvalid}' is not valid. " +
                    "Use 'before', 'after', 'top', or 'end'."));

            // Default position='before' when unset (engine default).
            if (foundPosition is null)
                foundPosition = "before";

            // For 'before' / 'after' the engine needs an anchor. Catch the missing case
            // here so the agent gets a list_features-actionable message instead of
            // "reorder_feature: targetFeatureName is required when position='before'".
            if (foundPosition is "before" or "after")
            {
                // This duplicates ValidateSpec's anchor check so the caller gets the
                // list_features-oriented message first.
                if (string.IsNullOrWhiteSpace(foundTargetFeatureName))
                    return (null, OperationResult.PreconditionFailed(
                        $"reorder_feature with position='{foundPosition}' requires targetFeatureName — " +
                        "the name of the feature to move relative to. Example: " +
                        "reorder_feature(featureName='Fillet1', targetFeatureName='Shell1', position='before')",
                        resolution: "Provide targetFeatureName='<anchor feature name>' and retry."));
            }

            return (new FeatureReorderSpec
            {
                FeatureName       = foundFeatureName!.Trim(),
                TargetFeatureName = foundTargetFeatureName?.Trim(),
                Position          = foundPosition,
                ComponentPath     = foundComponentPath,
            }, null);
        }
    }
}
