using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The single reader of a registered tool's declared inputs — consumer MF25.
///
/// A tool's known arguments are owned by its registered schema: <c>properties</c> for the
/// names it declares and <c>required</c> for the subset the tool cannot run without. Every
/// consumer asks this one question instead of keeping its own copy of the catalog.
/// </summary>
internal static class ToolInputParameters
{
    /// <summary>
    /// The one accessor for a tool's declared inputs. A tool with no registered schema reports
    /// <see cref="ToolInputSchemaFacts.Undeclared"/>.
    /// </summary>
    internal static ToolInputSchemaFacts SchemaOf(string toolName) =>
        ByTool.Value.TryGetValue(toolName, out var facts) ? facts : ToolInputSchemaFacts.Undeclared;

    /// <summary>
    /// The parameters a tool's registered schema says it accepts — the names a caller is
    /// allowed to derive a request for. Empty when the tool has no schema property, which
    /// happens when a register declares neither parameters nor a schema.
    /// </summary>
    internal static IReadOnlyList<string> DeclaredFor(string toolName) => SchemaOf(toolName).Declared;

    /// <summary>
    /// The parameters a tool's schema declares that could narrow what it returns: a page size,
    /// a limit, a kind filter, a flag that widens the result set, an index, or a name that
    /// selects one entry.
    /// </summary>
    internal static IReadOnlyList<string> NarrowingParametersFor(string toolName) =>
        DeclaredFor(toolName).Where(NarrowsAResult).ToList();

    /// <summary>
    /// Plain substring tests, so any declared name containing one of these words counts, e.g.
    /// "typeName" or "maximum".
    /// </summary>
    static bool NarrowsAResult(string name) =>
        name.Contains("page", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("limit", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("max", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("filter", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("type", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("include", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("index", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("name", StringComparison.OrdinalIgnoreCase);

    static IReadOnlyDictionary<string, ToolInputSchemaFacts> BuildIndex()
    {
        var index = new Dictionary<string, ToolInputSchemaFacts>(StringComparer.OrdinalIgnoreCase);
        // Probe catalog entries go in first; a registered tool with the same name, compared
        // ignoring case, overwrites them below.
        foreach (var contract in ProbeToolCatalog.Probes
                     .Concat(ProbeToolCatalog.Implementation)
                     .Concat(ProbeToolCatalog.Advisors))
            index[contract.Name] = Read(contract.Schema);
        // Tools whose contract has no input schema are skipped and later report Undeclared.
        foreach (var tool in AgentToolRegistry.All.Where(t => t.Contract?.InputSchema is not null))
            index[tool.Name] = Read(tool.Contract!.InputSchema);
        return index;
    }

    static ToolInputSchemaFacts Read(object schema)
    {
        try
        {
            // Serializing and reparsing lets any schema object be read as plain JSON regardless of
            // its runtime type.
            using var json = JsonDocument.Parse(JsonSerializer.Serialize(schema));
            return new(Names(json.RootElement, "properties"), Names(json.RootElement, "required"));
        }
        catch (JsonException)
        {
            // A schema that cannot be turned into JSON is treated as declaring nothing rather than
            // failing the whole index.
            return ToolInputSchemaFacts.Undeclared;
        }
    }

    /// <summary>One area of a tool's schema as the names it declares in that area.</summary>
    static IReadOnlyList<string> Names(JsonElement root, string key)
    {
        // An absent area means nothing declared there, not an error.
        if (!root.TryGetProperty(key, out var area))
            return Array.Empty<string>();
        return area.ValueKind switch
        {
            JsonValueKind.Object => area.EnumerateObject().Select(p => p.Name).ToList(),
            JsonValueKind.Array => area.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!)
                .ToList(),
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>
    /// Built once on first use, so tools registered after that first lookup are not seen.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, ToolInputSchemaFacts>> ByTool = new(BuildIndex);
}
