using System.Text.Json;
using System.Text.Json.Nodes;

namespace Vellafen.Shared;

// Builds the model-facing view of tool schemas and tool results.
public static class ModelFacingToolWire
{
    private const string SchemaTypeKey = "type";
    private const string ObjectSchemaType = "object";

    // The key under which a cleaned result lists the tools it referenced.
    private const string LoadedToolsKey = "loadedTools";

    // A `\u` escape in a result is one of the marks that it needs re-serializing.
    private const string EscapedCharacterPrefix = "\\u";

    // Returns a deep clone of the schema without host-only keys, and whether the tool is marked deferred.
    public static JsonObject Schema(ModelToolSpec spec, out bool deferLoading)
    {
        // The clone keeps the caller's spec unchanged by the stripping below.
        var schema = spec.Schema?.DeepClone() as JsonObject ?? new JsonObject();
        // The flag is read before StripHostOnlyKeys removes every `x-vellafen-` key. Only a boolean
        // true counts here.
        deferLoading = ReadFlag(schema, "x-vellafen-defer-loading");
        StripHostOnlyKeys(schema);
        // An existing type is kept; only a missing one is filled in.
        if (schema[SchemaTypeKey] is null) schema[SchemaTypeKey] = ObjectSchemaType; // "type":"object" on every tool

        return schema;
    }

    // Approximate wire characters for a spec list: name + description + schema JSON.
    public static long WireCharacters(IReadOnlyList<ModelToolSpec>? specs)
    {
        // Each spec is cleaned and serialized here, so this counts characters of the model-facing
        // schema, not bytes or tokens.
        if (specs is null) return 0;
        long total = 0;
        foreach (var spec in specs)
        {
            if (spec is null) continue;
            total += (spec.Name?.Length ?? 0) + (spec.Description?.Length ?? 0);
            var schema = Schema(spec, out _);
            total += schema.ToJsonString().Length;
        }
        return total;
    }

    // Strips host-only keys and stamp fields from a tool result and re-serializes it for the model. A result that is not one JSON document is cleaned line by line; anything that needs no cleaning is returned unchanged.
    public static string ToolResult(string resultJson)
    {
        // TryReadPayload is false both for text that fails to parse and for text that shows no
        // marker needing cleaning. Such text goes on to the line-by-line path or comes back
        // unchanged.
        if (TryReadPayload(resultJson, out var payload)) return CleanedPayload(payload);

        // A result that does not parse as one document may be line-delimited JSON: only lines that parse and need cleaning are rewritten
        if (resultJson is null || resultJson.IndexOf('\n') < 0) return resultJson;
        // Splitting on '\n' leaves any '\r' on each line. JSON parsing treats it as whitespace,
        // and a rewritten line comes back without it.
        var lines = resultJson.Split('\n');
        var rewrote = false;
        for (var i = 0; i < lines.Length; i++)
            if (TryReadPayload(lines[i], out var linePayload)) { lines[i] = CleanedPayload(linePayload); rewrote = true; }
        return rewrote ? string.Join("\n", lines) : resultJson;
    }

    private static string CleanedPayload(JsonObject payload)
    {
        // The tool references are read before the strip removes them
        var references = ReadToolReferences(payload);

        StripHostOnlyKeys(payload);
        StripHostOnlyStamp(payload);
        foreach (var key in HostOnlyResultKeys.All) payload.Remove(key);
        // The root has no holding key, so it starts with an empty field name.
        KeepOnlyWhatTheModelCanActOn(payload, "");

        if (references.Count > 0)
        {
            var wire = new JsonArray();
            foreach (var reference in references) wire.Add(reference);
            payload[LoadedToolsKey] = wire;
        }

        return payload.ToJsonString(ModelJson.ModelReadable);
    }

    // Drops host-only result keys and empty values at every depth, and replaces persistent ids with topology handles of the kind their key names
    private static void KeepOnlyWhatTheModelCanActOn(JsonNode? node, string field)
    {
        if (node is JsonObject entries)
        {
            // The keys are snapshotted because entries are removed and replaced while iterating.
            foreach (var key in entries.Select(pair => pair.Key).ToList())
            {
                // Emptiness is tested before recursing. An array or object emptied by the
                // recursion stays, and an empty object is never removed.
                if (HostOnlyResultKeys.All.Contains(key) || SaysNothing(entries[key])) { entries.Remove(key); continue; }

                // The handle kind comes from the key holding the id.
                if (entries[key] is JsonValue scalar && PersistentIdText(scalar) is { } pid) { entries[key] = TopologyHandles.Issue(TopologyHandles.KindNamedBy(key), pid); continue; }
                KeepOnlyWhatTheModelCanActOn(entries[key], key);
            }
        }
        else if (node is JsonArray items)
            // Array entries take their kind from the key that holds the array
            for (var i = 0; i < items.Count; i++)
                if (items[i] is not JsonValue value || PersistentIdText(value) is not { } pid)
                    KeepOnlyWhatTheModelCanActOn(items[i], field);
                else
                    items[i] = TopologyHandles.Issue(TopologyHandles.KindNamedBy(field), pid);
    }

    // Null, an empty array and an empty string say nothing
    private static bool SaysNothing(JsonNode? node) =>
        node is null || (node is JsonArray { Count: 0 }) ||
        (node is JsonValue value && (value.GetValueKind() == JsonValueKind.Null || (value.GetValueKind() == JsonValueKind.String && value.GetValue<string>().Length == 0)));

    // Only a string that looks like a persistent id is returned
    private static string? PersistentIdText(JsonValue value) =>
        value.GetValueKind() == JsonValueKind.String && value.GetValue<string>() is { } text && TopologyHandles.LooksLikeAPersistentId(text) ? text : null;

    // The tool references a result names, also across line-delimited records, without duplicates
    public static List<string> ToolReferences(string resultJson)
    {
        // A single document's references come back as listed; duplicates are removed only across
        // line-delimited records.
        if (TryReadPayload(resultJson, out var payload)) return ReadToolReferences(payload);
        if (resultJson is null || resultJson.IndexOf('\n') < 0) return new List<string>();

        var found = new List<string>();
        foreach (var line in resultJson.Split('\n'))
            if (TryReadPayload(line, out var linePayload))
                foreach (var name in ReadToolReferences(linePayload))
                    if (!found.Contains(name, StringComparer.OrdinalIgnoreCase)) found.Add(name);
        return found;
    }

    // True when the tool declares itself deferred.
    public static bool IsDeferred(ModelToolSpec spec) => spec?.Schema is { } schema && schema.ContainsKey("x-vellafen-defer-loading");

    // The search summary a tool declares, or empty.
    public static string SearchSummary(ModelToolSpec spec) =>
        spec.Schema?["x-vellafen-search-summary"] is JsonValue value && value.TryGetValue<string>(out var summary) ? summary : string.Empty;

    // The names of every tool the transcript has loaded.
    public static HashSet<string> UnlockedToolNames(IEnumerable<ModelMessage>? messages) =>
        new(UnlockOrder(messages), StringComparer.OrdinalIgnoreCase);

    // Loaded tool names in transcript order, from tool searches and from the references tool results carry.
    public static List<string> UnlockOrder(IEnumerable<ModelMessage>? messages)
    {
        // Names compare case-insensitively, and the first occurrence fixes a name's position.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unlocked = new List<string>();
        if (messages is null) return unlocked;
        foreach (var message in messages)
        {
            if (message?.Parts is null) continue;
            foreach (var part in message.Parts)
            {
                if (part?.ToolSearch is { } search)
                    foreach (var toolName in search.Loaded)
                        if (seen.Add(toolName)) unlocked.Add(toolName);

                if (part?.ToolResult is not { } result) continue;

                // The result is serialized and rescanned, so it only yields references when its
                // text passes the cleaning gate.
                foreach (var toolName in ToolReferences(ModelJson.ToolResultToJsonString(result.Parts)))
                    if (seen.Add(toolName)) unlocked.Add(toolName);
            }
        }
        return unlocked;
    }

    // The wire tool list for a tool set, given the transcript.
    public static List<ModelToolSpec> LoadedFromTools(ModelTools? tools, IEnumerable<ModelMessage>? messages) =>
        LoadedForWire(tools?.Specs, messages);

    // Ranks loaded names by first appearance: the extra names first, then the transcript's.
    internal static Dictionary<string, int> UnlockRanks(IEnumerable<ModelMessage>? messages, IReadOnlyCollection<string>? alsoLoaded)
    {
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (alsoLoaded is not null) foreach (var name in alsoLoaded) AddRank(name);
        foreach (var name in UnlockOrder(messages)) AddRank(name);
        return rank;

        void AddRank(string name)
        {
            if (string.IsNullOrEmpty(name) || rank.ContainsKey(name)) return;
            // A rank is the count at insertion, giving 0, 1, 2… in first-seen order. The extra
            // names therefore always rank before the transcript's.
            rank[name] = rank.Count;
        }
    }

    // Always-loaded tools in catalog order, then the unlocked deferred tools in unlock order. When every deferred tool is unlocked, the whole catalog is returned in catalog order.
    public static List<ModelToolSpec> LoadedForWire(
        IReadOnlyList<ModelToolSpec>? specs, IEnumerable<ModelMessage>? messages, IReadOnlyCollection<string>? alsoLoaded = null)
    {
        if (specs is null) return new List<ModelToolSpec>();

        var rank = UnlockRanks(messages, alsoLoaded);

        // Always-loaded tools first, in catalog order — their relative order is untouched below
        var list = new List<ModelToolSpec>(specs.Count);
        var unlocked = new List<(int Rank, ModelToolSpec Spec)>();
        var deferredTotal = 0;

        foreach (var spec in specs)
        {
            // A tool that is not deferred is always sent, whatever the transcript holds.
            if (!IsDeferred(spec)) { list.Add(spec); continue; }
            deferredTotal++;
            // A deferred spec without a name looks up "". AddRank never adds that, so such a spec
            // is never unlocked.
            if (rank.TryGetValue(spec.Name ?? "", out var order)) unlocked.Add((order, Loaded(spec)));
        }

        // With every deferred tool unlocked, catalog order is kept for all of them and the
        // deferral flag is dropped from each.
        if (deferredTotal > 0 && unlocked.Count == deferredTotal)
        {
            var all = new List<ModelToolSpec>(specs.Count);
            foreach (var spec in specs) all.Add(Loaded(spec));
            return all;
        }

        // Unlocked deferred tools go after the always-loaded ones, in the order they were first
        // loaded.
        unlocked.Sort((a, b) => a.Rank.CompareTo(b.Rank));

        var ordered = new List<ModelToolSpec>(specs.Count);
        foreach (var spec in list) ordered.Add(spec);
        foreach (var (_, spec) in unlocked) ordered.Add(spec);
        return ordered;
    }

    // The number of tools that are not deferred.
    public static int AlwaysLoadedCount(IReadOnlyList<ModelToolSpec>? specs)
    {
        if (specs is null) return 0;
        var count = 0;
        foreach (var spec in specs)
            if (!IsDeferred(spec)) count++;
        return count;
    }

    // The same spec without the deferral flag
    private static ModelToolSpec Loaded(ModelToolSpec spec)
    {
        var schema = spec.Schema;
        // A spec without the flag is returned as the same instance, with no clone.
        if (schema is null || !schema.ContainsKey("x-vellafen-defer-loading")) return spec;
        var clone = schema.DeepClone() as JsonObject ?? new JsonObject();
        clone.Remove("x-vellafen-defer-loading");
        // The schema is cloned, so removing the flag leaves the catalog's spec untouched.
        return spec with { Schema = clone };
    }

    // A scan of the serialized text, not a parse: only text that may hold something the cleaning changes is parsed at all.
    private static bool MayNeedCleaning(string resultJson) =>
        resultJson.IndexOf(EscapedCharacterPrefix, StringComparison.Ordinal) >= 0
        || resultJson.IndexOf("x-vellafen-", StringComparison.Ordinal) >= 0
        || resultJson.IndexOf("vellafen", StringComparison.Ordinal) >= 0
        || HostOnlyResultKeys.All.Any(resultJson.Contains)
        || TopologyHandles.CarriesAPersistentIdRun(resultJson);

    private static bool TryReadPayload(string? resultJson, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out JsonObject? payload)
    {
        payload = null;
        // Text with none of the markers is never parsed, which keeps plain results unchanged byte
        // for byte.
        if (string.IsNullOrEmpty(resultJson) || !MayNeedCleaning(resultJson)) return false;
        // A JSON array or scalar at the top level is not treated as a payload.
        try { payload = JsonNode.Parse(resultJson) as JsonObject; } catch (System.Text.Json.JsonException) { return false; }
        return payload is not null;
    }

    // The non-blank string entries of the payload's `x-vellafen-tool-references` array
    private static List<string> ReadToolReferences(JsonObject payload)
    {
        var names = new List<string>();
        if (!payload.TryGetPropertyValue("x-vellafen-tool-references", out var node) || node is not JsonArray entries) return names;
        foreach (var entry in entries)
            if (entry is JsonValue value && value.TryGetValue<string>(out var name) && !string.IsNullOrWhiteSpace(name))
                names.Add(name);
        return names;
    }

    // Removes every `x-vellafen-` key at every depth
    private static void StripHostOnlyKeys(JsonNode? node)
    {
        if (node is JsonObject entries)
        {
            // Keys are collected before removal because a JsonObject cannot be changed while it is
            // being enumerated. Children are recursed only after that.
            foreach (var key in HostOnlyKeysIn(entries)) entries.Remove(key);
            foreach (var pair in entries) StripHostOnlyKeys(pair.Value);
        }
        else if (node is JsonArray items)
            foreach (var item in items) StripHostOnlyKeys(item);
    }

    // Removes the stamp fields, and the stamp object itself once nothing else is left in it
    private static void StripHostOnlyStamp(JsonObject payload)
    {
        if (payload[VellafenStampWireKeys.StampKey] is not JsonObject stamp) return;
        foreach (var key in VellafenStampWireKeys.HostOnlyStampKeys) stamp.Remove(key);
        // Any other fields keep the stamp object in the model-facing copy.
        if (stamp.Count == 0) payload.Remove(VellafenStampWireKeys.StampKey);
    }

    private static List<string> HostOnlyKeysIn(JsonObject entries) =>
        entries.Select(entry => entry.Key).Where(key => key.StartsWith("x-vellafen-", StringComparison.Ordinal)).ToList();

    // True only for a boolean true under the key
    private static bool ReadFlag(JsonObject schema, string key) =>
        schema.TryGetPropertyValue(key, out var node) && node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
}
