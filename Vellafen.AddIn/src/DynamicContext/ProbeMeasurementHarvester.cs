/*
 * Copies the numbers SolidWorks reported into the loop context: mass, material, density, bounding
 * box, bodies and connectivity. They come either from the live situation's geometry block or from
 * a get_mass_properties result. Both paths turn their input into a JsonElement and share
 * NoteMassProperties and NoteSolidBodyCount, which overwrite a measurement only when the new read
 * carries it. NoteExistingSolidBody and NoteEmptyDocument set ledger flags only before the run
 * commits any feature. EnvelopesIn reads envelopes without touching the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core.Concepts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Lifts the host's own measurements out of the reads the agent already made (get_mass_properties,
/// the live situation's model digest), so the run's facts and the concept criteria are judged
/// against numbers SolidWorks reported rather than against the model's prose.
/// </summary>
internal static class ProbeMeasurementHarvester
{
    private const string MassPropertiesTool = "get_mass_properties";

    /// <summary>The situation digest's geometry block, read before the first round.</summary>
    internal static void NoteDigestMeasurements(LoopExecutionContext ctx, Dictionary<string, object>? liveSituation)
    {
        // Returns quietly unless the situation holds a "model" dictionary with a non-null
        // "geometry" entry.
        if (liveSituation is null
            || !liveSituation.TryGetValue("model", out var digest) || digest is not IDictionary<string, object?> model
            || !model.TryGetValue("geometry", out var geometry) || geometry is null)
            return;
        JsonElement root;
        try
        {
            // Serializing the geometry object lets the same JsonElement readers serve both the
            // digest and tool results. A value that cannot be serialized is skipped rather than
            // thrown.
            root = JsonSerializer.SerializeToElement(geometry);
        }
        catch (Exception)
        {
            return;
        }
        if (root.ValueKind != JsonValueKind.Object)
            return;
        NoteMassProperties(ctx, root);
        NoteSolidBodyCount(ctx, root);
    }

    /// <summary>A read that found a solid body in the document before this run built one.</summary>
    internal static void NoteExistingSolidBody(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        // Once any feature is committed, a body could be this run's own. From then on the read
        // says nothing about the document as it was found.
        if (ctx.Ledger.CommittedFeaturesThisRun.Count > 0 || !IsMassProperties(toolName))
            return;
        using var parsed = Parse(resultJson);
        if (parsed?.RootElement is { } root && Int(root, "solidBodyCount") is > 0)
            ctx.Ledger.ObservedExistingSolidBody = true;
    }

    /// <summary>A read that found the document without any solid body before this run built one.</summary>
    internal static void NoteEmptyDocument(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        if (ctx.Ledger.CommittedFeaturesThisRun.Count > 0 || !IsMassProperties(toolName))
            return;
        using var parsed = Parse(resultJson);
        if (parsed?.RootElement is not { } root)
            return;
        // A missing count reads as null, which is not 0. So only an explicit zero, or an error
        // mentioning "no solid body", marks the document empty.
        var noBody = Int(root, "solidBodyCount") == 0
            || (Text(root, "error") is { } error && error.IndexOf("no solid body", StringComparison.OrdinalIgnoreCase) >= 0);
        if (noBody)
            ctx.Ledger.ObservedEmptyDocument = true;
    }

    /// <summary>The measurements a get_mass_properties result carries, kept for the concept criteria.</summary>
    internal static void NoteConceptMeasurements(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        if (!IsMassProperties(toolName))
            return;
        using var parsed = Parse(resultJson);
        // An error result is skipped whole, so it never overwrites earlier measurements.
        if (parsed?.RootElement is not { } root || Text(root, "error") is not null)
            return;
        NoteMassProperties(ctx, root);
        NoteSolidBodyCount(ctx, root);
    }

    /// <summary>Every solid body's envelope a get_mass_properties result reports, or the overall box when it lists none.</summary>
    internal static IReadOnlyList<MeasuredEnvelopeMm>? EnvelopesIn(string? massJson)
    {
        using var parsed = Parse(massJson);
        if (parsed?.RootElement is not { } root || Text(root, "error") is not null)
            return null;
        // Per-body boxes win. With no usable bodies, the overall boundingBoxMm gives one envelope,
        // and with neither the answer is null.
        var bodies = BodyBoxes(root).Select(body => body.Envelope).ToList();
        if (bodies.Count > 0)
            return bodies;
        return Numbers(root, "boundingBoxMm") is { Count: >= 3 } box
            ? new[] { new MeasuredEnvelopeMm(box[0], box[1], box[2]) }
            : null;
    }

    private static void NoteMassProperties(LoopExecutionContext ctx, JsonElement root)
    {
        var measurements = ctx.Measurements;
        if (Number(root, "massKg") is { } mass) measurements.MeasuredMassKg = mass;
        if (Text(root, "materialName") is { } material) measurements.MeasuredMaterialName = material;
        if (Number(root, "densityKgPerM3") is { } density) measurements.MeasuredDensityKgPerM3 = density;
        // Only the first three entries become the X, Y and Z axes; the full list is kept as
        // reported.
        if (Numbers(root, "boundingBoxMm") is { Count: >= 3 } box)
        {
            measurements.MeasuredBoundingBoxMm = box;
            measurements.MeasuredEnvelopeAxesMm = new MeasuredEnvelopeMm(box[0], box[1], box[2]);
        }

        // The body list is replaced only when at least one body has complete extents. An earlier
        // list therefore survives a read without bodies.
        var bodies = BodyBoxes(root).ToList();
        if (bodies.Count > 0)
            measurements.MeasuredBodies = bodies
                .Select(body => new MeasuredBody(body.Name, body.MassG, new[] { body.Envelope.XMm, body.Envelope.YMm, body.Envelope.ZMm }))
                .ToList();

        if (root.TryGetProperty("structure", out var structure) && structure.ValueKind == JsonValueKind.Object)
        {
            if (Int(structure, "islandCount") is { } islands) measurements.MeasuredBodyIslandCount = islands;
            // The flag is set only from a JSON true or false; any other value leaves the earlier
            // setting.
            if (structure.TryGetProperty("widestGapsAreRunningClearance", out var fits)
                && fits.ValueKind is JsonValueKind.True or JsonValueKind.False)
                measurements.MeasuredIslandsAreClearanceFits = fits.GetBoolean();
            if (structure.TryGetProperty("loneBodies", out var lone) && lone.ValueKind == JsonValueKind.Array)
                measurements.MeasuredLoneBodyNames = lone.EnumerateArray()
                    .Where(name => name.ValueKind == JsonValueKind.String)
                    .Select(name => name.GetString()!)
                    .ToList();
        }
    }

    private static void NoteSolidBodyCount(LoopExecutionContext ctx, JsonElement root)
    {
        if (Int(root, "solidBodyCount") is { } count)
        {
            // This runs after NoteMassProperties in both callers, so a count of 1 sets the island
            // count to 1 even over a structure value.
            ctx.Measurements.MeasuredSolidBodyCount = count;
            // One solid is one island; the structure block is only written for several.
            if (count == 1) ctx.Measurements.MeasuredBodyIslandCount = 1;
        }
    }

    private readonly record struct BodyBox(string Name, double MassG, MeasuredEnvelopeMm Envelope);

    private static IEnumerable<BodyBox> BodyBoxes(JsonElement root)
    {
        if (!root.TryGetProperty("bodies", out var bodies) || bodies.ValueKind != JsonValueKind.Array)
            yield break;
        foreach (var body in bodies.EnumerateArray())
        {
            // A body without an object extentsMm, or missing any of its six bounds, is skipped
            // rather than given a partial box.
            if (body.ValueKind != JsonValueKind.Object
                || !body.TryGetProperty("extentsMm", out var extents) || extents.ValueKind != JsonValueKind.Object)
                continue;
            if (Number(extents, "minX") is not { } minX || Number(extents, "maxX") is not { } maxX
                || Number(extents, "minY") is not { } minY || Number(extents, "maxY") is not { } maxY
                || Number(extents, "minZ") is not { } minZ || Number(extents, "maxZ") is not { } maxZ)
                continue;
            // Math.Abs keeps widths positive whatever the order of the bounds: minX -10 and maxX
            // 15 give 25 mm. A missing name becomes empty and a missing mass becomes 0.
            yield return new BodyBox(
                Text(body, "name") ?? "",
                Number(body, "massG") ?? 0,
                new MeasuredEnvelopeMm(Math.Abs(maxX - minX), Math.Abs(maxY - minY), Math.Abs(maxZ - minZ)));
        }
    }

    private static bool IsMassProperties(string toolName) =>
        string.Equals(toolName, MassPropertiesTool, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Yields a document only for a non-blank string whose root is an object. Other roots are
    /// disposed and bad JSON gives null, so callers only test for null.
    /// </summary>
    private static JsonDocument? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>
    /// A blank string value reads as absent, so an empty error or material name counts as none.
    /// </summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    private static double? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number)
            ? number
            : null;

    /// <summary>
    /// TryGetInt32 fails on 2.5 or on a value outside the int range, and either then reads as
    /// absent.
    /// </summary>
    private static int? Int(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : null;

    private static IReadOnlyList<double>? Numbers(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return null;
        var numbers = value.EnumerateArray()
            .Where(entry => entry.ValueKind == JsonValueKind.Number)
            .Select(entry => entry.GetDouble())
            .ToList();
        // Non-numeric entries are dropped, so [10, "x", 20, 30] gives [10, 20, 30]. An array with
        // no numbers reads as absent.
        return numbers.Count > 0 ? numbers : null;
    }
}
