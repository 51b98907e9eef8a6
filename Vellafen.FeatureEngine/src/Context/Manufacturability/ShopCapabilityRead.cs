using System.Text;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The outcome of reading a <see cref="ShopCapability"/> from the client.
/// </summary>
/// <param name="Capability">Null when <see cref="Refusal"/> is set.</param>
/// <param name="Refusal">
/// Exactly why the document was not accepted. Null on success, so the two outcomes cannot be
/// conflated.
/// </param>
public sealed record ShopCapabilityRead(ShopCapability? Capability, string? Refusal)
{
    /// <summary>Whether the document was refused.</summary>
    public bool Refused => Refusal is not null;

    /// <summary>
    /// Every refusal carries a null capability, so a caller that checks Refused never sees a
    /// half-read shop.
    /// </summary>
    private static ShopCapabilityRead Refuse(string reason) => new(null, reason);

    /// <summary>
    /// Read the shop's machines and tools from a client-supplied JSON document.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The document names what the shop stocks in the client's own units - travel in
    /// <b>millimetres</b>, because that is how a machine's specification and a job sheet both
    /// state it and the client is where that value came from.
    /// </para>
    /// <para>
    /// A document that names nothing usable is <b>refused</b>, not read as "no constraint". A
    /// shop with an empty machine list would otherwise pass every part, and a check that cannot
    /// run must say it did not run.
    /// </para>
    /// </remarks>
    public static ShopCapabilityRead Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Refuse(
                "no shop capability was given. Checking a part against a machine and tooling list " +
                "needs the list: pass machines[] with travel in millimetres and axes, tools[] with " +
                "diameterMm, or both.");
        }

        JsonElement root;
        try
        {
            // The document is disposed when the block ends, so the root is cloned to keep it
            // usable once its pooled buffer is returned.
            using var doc = JsonDocument.Parse(json);
            root = doc.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            return Refuse($"the shop capability is not valid JSON: {exception.Message}");
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            return Refuse("the shop capability must be an object carrying machines[] and/or tools[].");
        }

        var machines = new List<Machine>();
        var tools = new List<CuttingTool>();

        // The first bad row refuses the whole document rather than being skipped, so a partly read
        // shop list never passes as complete.
        if (ReadMachines(root, machines) is { } machineError) return Refuse(machineError);
        if (ReadTools(root, tools) is { } toolError) return Refuse(toolError);

        // An absent or non-array machines or tools property reads as empty without an error, so
        // this is where a document with neither list is caught.
        if (machines.Count == 0 && tools.Count == 0)
        {
            return Refuse(
                "the shop capability names no machines and no tools, so there is nothing to check " +
                "the part against. An empty list would pass every part, which is worse than not " +
                "running the check.");
        }

        // The shop-wide ratio is optional: a missing value stays null, and only a present zero or
        // negative value is refused.
        double? maxLengthToDiameter = Number(root, "maxLengthToDiameterRatio");
        // A null ratio does not match "<= 0", so only a value that is actually present is tested
        // here.
        if (maxLengthToDiameter is <= 0)
        {
            return Refuse(
                "maxLengthToDiameterRatio must be positive. It is how far a cutter stays rigid as " +
                "a multiple of its diameter, so a zero or negative one would make every pocket " +
                "unreachable.");
        }

        return new ShopCapabilityRead(
            new ShopCapability(machines, tools, maxLengthToDiameter), null);
    }

    private static string? ReadMachines(JsonElement root, List<Machine> into)
    {
        if (!root.TryGetProperty("machines", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The counter is one-based for the fallback name ("machine 1"), while error messages
        // subtract one to match the JSON array index ("machines[0]").
        var index = 0;
        foreach (var row in list.EnumerateArray())
        {
            index++;
            if (row.ValueKind != JsonValueKind.Object)
            {
                return $"machines[{index - 1}] is not an object.";
            }

            var name = Text(row, "name") ?? $"machine {index}";
            var axes = Number(row, "axes");
            var x = Number(row, "travelXMm");
            var y = Number(row, "travelYMm");
            var z = Number(row, "travelZMm");

            // The "null or" pattern folds a missing field and an out-of-range value into one
            // refusal.
            if (axes is null or < 1)
            {
                return $"'{name}' does not say how many axes it has. Axis count decides whether an undercut is reachable, so a machine without it cannot be checked.";
            }

            if (x is null or <= 0 || y is null or <= 0 || z is null or <= 0)
            {
                return $"'{name}' needs positive travelXMm, travelYMm and travelZMm. A missing or zero travel would silently fit every part.";
            }

            // The axis count is truncated, not rounded: 4.9 axes becomes 4.
            into.Add(new Machine(name, (int)axes.Value, x.Value, y.Value, z.Value));
        }

        return null;
    }

    private static string? ReadTools(JsonElement root, List<CuttingTool> into)
    {
        if (!root.TryGetProperty("tools", out var list) || list.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var index = 0;
        foreach (var row in list.EnumerateArray())
        {
            index++;
            if (row.ValueKind != JsonValueKind.Object)
            {
                return $"tools[{index - 1}] is not an object.";
            }

            var name = Text(row, "name") ?? $"tool {index}";
            var diameter = Number(row, "diameterMm");

            if (diameter is null or <= 0)
            {
                return $"'{name}' needs a positive diameterMm. Tool diameter is what an internal corner radius is checked against, so a tool without one cannot cut anything in this check.";
            }

            // A tool's own ratio is optional like the shop-wide one; a missing value stays null on
            // the tool.
            var ratio = Number(row, "maxLengthToDiameterRatio");
            if (ratio is <= 0)
            {
                return $"'{name}' has a non-positive maxLengthToDiameterRatio. Leave it out to fall back to the shop default rather than declaring a cutter that is rigid over no length at all.";
            }

            // reachMm is not checked, so a missing, zero or negative reach passes through
            // unchanged.
            into.Add(new CuttingTool(name, diameter.Value, Number(row, "reachMm"), ratio));
        }

        return null;
    }

    private static string? Text(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// A number too large for a double, or a value of the wrong JSON kind, reads as null and so
    /// meets the same refusal as a missing field.
    /// </summary>
    private static double? Number(JsonElement row, string key) =>
        row.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;
}
