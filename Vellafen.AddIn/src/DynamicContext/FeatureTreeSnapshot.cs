/*
 * Runs the list_features probe and turns its JSON answer into a short list of feature rows for the
 * system prompt. Capture calls the tool, through the result cache when one is given, and
 * ParseFeatureEntries does all the reading. It keeps the items in the order the tool returned
 * them, drops scaffolding, reference geometry and sketch entities, and stops at the entry cap. A
 * missing executor, a thrown call, an error reply or unparseable JSON each yield an empty list
 * rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A compact feature tree snapshot for the system prompt.
///
/// Ordering is the extractor's walk order; this class keeps that order instead of
/// re-sorting by name.
/// </summary>
internal static class FeatureTreeSnapshot
{
    /// <summary>
    /// Default cap for both Capture and ParseFeatureEntries; a caller passing zero or less gets an
    /// empty list.
    /// </summary>
    internal const int MaxEntries = 28;

    /// <summary>
    /// Prompt probe: runs list_features and parses its items into entries.
    /// </summary>
    public static IReadOnlyList<FeatureTreeEntry> Capture(
        IAgentToolExecutor? probes,
        int maxEntries = MaxEntries,
        ProbeResultCache? cache = null,
        AgentSession? epochSession = null)
    {
        if (probes is null)
        {
            return Array.Empty<FeatureTreeEntry>();
        }

        string json;
        // Any exception from the executor is swallowed, so the prompt can still be built without a
        // feature tree.
        try
        {
            json = cache is null
                ? probes.Execute("list_features", EmptyInput)
                : probes.Execute("list_features", EmptyInput, cache, epochSession);
        }
        catch
        {
            return Array.Empty<FeatureTreeEntry>();
        }

        return ParseFeatureEntries(json, maxEntries);
    }

    internal static IReadOnlyList<FeatureTreeEntry> ParseFeatureEntries(string? json, int maxEntries = MaxEntries)
    {
        if (string.IsNullOrWhiteSpace(json) || maxEntries <= 0)
        {
            return Array.Empty<FeatureTreeEntry>();
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // A top-level "error" property counts as failure even if an items array is also
            // present.
            if (doc.RootElement.TryGetProperty("error", out _))
            {
                return Array.Empty<FeatureTreeEntry>();
            }

            if (!doc.RootElement.TryGetProperty("items", out JsonElement items)
                || items.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<FeatureTreeEntry>();
            }

            List<FeatureTreeEntry> entries = new List<FeatureTreeEntry>(maxEntries);
            foreach (JsonElement item in items.EnumerateArray())
            {
                // Only accepted rows count toward the cap, so skipped rows do not use it up: with
                // a cap of 2 and items Origin, Boss1, Line3, Cut1, Fillet1, the result is Boss1
                // and Cut1.
                if (entries.Count >= maxEntries)
                {
                    break;
                }

                string? name = item.TryGetProperty("name", out JsonElement nameElement)
                    ? nameElement.GetString()
                    : null;
                string? type = item.TryGetProperty("type", out JsonElement typeElement)
                    ? typeElement.GetString()
                    : null;
                // Rows with no name property or a null name are skipped. The type may be null, and
                // then only the name checks apply.
                if (name is null || !ShouldInclude(name, type))
                {
                    continue;
                }

                entries.Add(new FeatureTreeEntry(name, ReadPid(item), type));
            }

            return entries;
        }
        catch (JsonException)
        {
            // Malformed JSON gives the same empty result as an error reply.
            return Array.Empty<FeatureTreeEntry>();
        }
    }

    private static string? ReadPid(JsonElement item)
    {
        // The first key in PidProperties order that holds a non-blank string wins. A numeric or
        // blank value falls through to the next key, and to null if none match.
        foreach (string key in PidProperties)
        {
            if (item.TryGetProperty(key, out JsonElement element)
                && element.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(element.GetString()))
            {
                return element.GetString();
            }
        }

        return null;
    }

    /// <summary>Whether a tree row is a feature a caller would name, by the snapshot's own rule.</summary>
    internal static bool IsSubstantiveFeature(string? name, string? type) => ShouldInclude(name ?? "", type);

    /// <summary>
    /// Checks run from cheapest to regex; any one rejection excludes the row.
    /// </summary>
    private static bool ShouldInclude(string name, string? type)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Synthetic and internal nodes such as the tree root start with "__".
        if (name.StartsWith("__", StringComparison.Ordinal))
        {
            return false;
        }

        // Items without a type string skip the type gate.
        if (!string.IsNullOrEmpty(type)
            && (SkipTypes.Contains(type)
                || FeatureTreeScaffold.IsContainerOrSceneNode(type)))
        {
            return false;
        }

        // Matches whole, case-sensitive names such as "Line12" or "Arc3"; "Line", "line4" and
        // "Line3a" pass through.
        if (SketchEntityName.IsMatch(name))
        {
            return false;
        }

        // Exact, case-sensitive comparison against the two fixed tree rows.
        if (name is "Equations" or "Origin")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matched case-insensitively against the item's type string, not its name.
    /// </summary>
    private static readonly HashSet<string> SkipTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "SketchSegment",
        "SketchPoint",
        "__Entities",
        "OriginProfileFeature",
        "RefPlane",
        "RefAxis",
        "CoordSys",
    };

    private static readonly Regex SketchEntityName = new Regex(
        "^(?:Line|Point|Arc)\\d+$",
        RegexOptions.CultureInvariant);

    private static readonly string[] PidProperties = { "pid", "id", "stableId" };

    private static readonly Dictionary<string, object?> EmptyInput = new();
}
