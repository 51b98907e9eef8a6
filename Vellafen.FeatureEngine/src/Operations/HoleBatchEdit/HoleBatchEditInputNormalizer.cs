using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.HoleBatchEdit;

/// <summary>
/// Normalizes <c>edit_hole_batch</c>'s JSON input into a typed <see cref="HoleBatchEditSpec"/> or an
/// operator-facing <see cref="OperationResult"/> - a missing target size, a relative instruction and
/// absolute diameter both written, malformed JSON, or an <c>edits</c> array carrying no
/// <c>featureName</c> the executor could address a hole by.
/// </summary>
public static class HoleBatchEditInputNormalizer
{
    private const string ToolName = "edit_hole_batch";
    private const string EditsList = "edits";

    public static (HoleBatchEditSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Rejected before the shared parser so a blank input gets an example call rather than a
        // generic JSON parse error.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                ToolName + " requires a JSON input object. Example: " + ToolName + "(reduceByPercent=10)."));

        // Shared front door for parsing the JSON input document.
        if (!ToolInputDocument.TryParse(inputJson, ToolName, out var doc, out var error))
            return (null, error);

        // The parsed document is disposed on every return path below, so no JsonElement read from
        // it may outlive this block.
        using (doc)
        {
            var root = doc.RootElement;

            // Relative and bounds keys are read first and skipped in the property loop, so the
            // loop never misreads them as size or diameter aliases.
            var (relative, relativeError) = RelativeMagnitudeReader.Read(root, ToolName);
            if (relativeError is not null)
                return (null, OperationResult.ValidationFailed(relativeError));

            // Every field below reads through the shared readers.
            var (bounds, boundsError) = SizeBoundsReader.Read(root, ToolName,
                SizeQuantity.Diameter);
            if (boundsError is not null)
                return (null, OperationResult.ValidationFailed(boundsError));

            // Bounds are checked as a set before anything else is read, so inconsistent bounds
            // fail even when no target size is given.
            var boundsMismatch = bounds.Validate(ToolName, 10.0);
            if (boundsMismatch is not null)
                return (null, OperationResult.ValidationFailed(boundsMismatch));

            double? uniformDiameterMm = null;
            string? size = null;
            string? nameFilter = null;
            string? componentPath = null;
            List<HoleBatchItem>? edits = null;
            var editErrors = new BatchEntryErrors(EditsList);

            // Aliases are read in document order and a later one overwrites an earlier one, so
            // with both 'diameter' and 'diameterMm' supplied the last key written wins.
            foreach (var property in OptionalJsonValue.SuppliedProperties(root))
            {
                var name = property.Name;
                if (RelativeMagnitudeReader.IsRelativeKey(name) || SizeBoundsReader.IsBoundsKey(name))
                    continue;

                if (SizeKeys.Contains(name))
                {
                    // A numeric 'size' lands in the same field as 'diameterMm', so size=8 and
                    // diameterMm=8 are the same request.
                    var (str, mag) = ReadSize(property.Value);
                    if (str is not null) size = str;
                    else if (mag.HasValue) uniformDiameterMm = mag.Value;
                }
                else if (DiameterKeys.Contains(name))
                {
                    if (property.Value.TryReadSuppliedMagnitude() is { } v) uniformDiameterMm = v;
                }
                else if (NameFilterKeys.Contains(name) && property.Value.ValueKind == JsonValueKind.String)
                {
                    nameFilter = property.Value.GetString();
                }
                else if (ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(property.Value);
                }
                else if (EditsKeys.Contains(name))
                {
                    // A non-array 'edits' aborts the whole parse at once rather than being
                    // collected with the per-entry errors.
                    if (property.Value.ValueKind != JsonValueKind.Array)
                        return (null, OperationResult.ValidationFailed(
                            ToolName + " \'edits\' must be a JSON array."));
                    edits = ParseEdits(property.Value, editErrors);
                }
            }

            // A zero or negative diameter does not count as a target here; it is still rejected
            // further down with its own message.
            var isUniform = uniformDiameterMm.HasValue && uniformDiameterMm > 0;
            var hasSize = !string.IsNullOrWhiteSpace(size);
            var hasTopLevelTarget = relative.IsSpecified || bounds.IsSpecified || isUniform || hasSize;
            // True only when every entry carries a size; one bare entry leaves it false.
            var hasPerItemSized = edits is { Count: > 0 } && edits.All(HoleBatchItemCarriesATarget);

            // Without a top-level target to fall back on, every entry must bring its own size;
            // each entry that doesn't is reported against its index.
            if (!hasTopLevelTarget && edits is { Count: > 0 })
            {
                for (var i = 0; i < edits.Count; i++)
                {
                    if (HoleBatchItemCarriesATarget(edits[i])) continue;
                    editErrors.Add(i, edits[i].FeatureName,
                        "no target size — give this entry a diameterMm, a standard 'size' callout or a " +
                        "relative change, or set one at the top level to apply to the whole batch.");
                }
            }

            // Per-entry errors are reported together before the general missing-target message, so
            // the caller sees every bad index in one reply.
            if (editErrors.Any)
                return (null, OperationResult.ValidationFailed(
                    editErrors.Describe(ToolName, "edits are invalid")));

            if (!hasTopLevelTarget && !hasPerItemSized)
                return (null, OperationResult.ValidationFailed(
                    $"{ToolName} needs a target size. Relative ({string.Join(" / ", RelativeMagnitudeReader.CanonicalKeys)}): " +
                    $"{ToolName}(reduceByPercent=10) — the tool measures each bore and scales it, so never pre-compute. " +
                    $"Absolute: {ToolName}(diameterMm=8). Standard callout: {ToolName}(size='M3')."));

            // Runs only once a target is known to exist, so it judges conflicts between targets
            // rather than their absence.
            var boundsConflict = SizeTargetConflict.Describe(ToolName, isUniform, hasSize, relative, bounds);
            if (boundsConflict is not null)
                return (null, OperationResult.ValidationFailed(boundsConflict));

            if (uniformDiameterMm.HasValue && uniformDiameterMm <= 0)
                return (null, OperationResult.ValidationFailed(
                    ToolName + " diameter must be greater than zero."));

            // 0.0 stands for no uniform diameter, matching the spec's convention; the later size
            // checks then see 0 for that case.
            var uniformDiameterMeters = uniformDiameterMm.HasValue ? UnitConvert.MmToMeters(uniformDiameterMm.Value) : 0.0;

            // The dominant real-world miss on this tool is a number in the wrong unit handed to a
            // millimetre field, which would turn every matching hole into a stub.
            if (FeatureSizeLimits.IsUnbuildablySmall(uniformDiameterMeters))
                return (null, OperationResult.ValidationFailed(
                    ToolName + $" diameter {uniformDiameterMeters} m is implausibly small. A bare " +
                    "'diameter' is MILLIMETRES, so diameter=0.008 is eight microns, not 8 mm. " +
                    "Use diameterMm=8, or diameterM=0.008 if you really meant metres."));

            // A hole bigger than the part is nonsense; refuse it here rather than once per matched hole.
            if (uniformDiameterMeters > 1.0)
                return (null, OperationResult.ValidationFailed(
                    $"{ToolName} diameter {uniformDiameterMm:F1} mm is outside the " +
                    $"plausible range (0, {PlausibleInputLimits.MaxLocalFeatureSizeMm:F0}] mm for a hole, and " +
                    "neither delegate would write it. Refusing the plan here costs one check; letting it " +
                    "through costs one COM round trip per matched hole to learn the same thing."));

            // The uniform diameter leaves here in metres, while the per-entry diameters were
            // converted in ParseEdits.
            return (new HoleBatchEditSpec
            {
                NameFilter = FeatureNameGlobNormalize(nameFilter),
                UniformDiameterMeters = uniformDiameterMeters,
                Size = string.IsNullOrWhiteSpace(size) ? null : size.Trim(),
                Relative = relative,
                Bounds = bounds,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
                AllComponents = AllComponentsReader.Read(root),
                Edits = edits ?? []
            }, null);
        }
    }

    /// <summary>
    /// Reads a <c>size</c> value that came in as a JSON string (e.g. <c>"M3"</c>) or a plain
    /// number (treated as a raw diameter in mm, exactly like <c>diameterMm</c>). Returns either a
    /// non-blank trimmed designation string or a diameter in millimetres, never both.
    /// </summary>
    private static (string? Size, double? DiameterMm) ReadSize(JsonElement value)
    {
        // A number is tried first, so a numeric value never falls through to the string branch.
        if (value.TryReadSuppliedMagnitude() is { } mm)
            return (null, mm);
        if (value.ValueKind != JsonValueKind.String)
            return (null, null);
        // Whitespace-only text is reported as no size at all rather than as an empty designation.
        var text = value.GetString()?.Trim();
        return string.IsNullOrEmpty(text) ? (null, null) : (text, null);
    }

    private static string? FeatureNameGlobNormalize(string? filter) => FeatureNameGlob.Normalize(filter);

    /// <summary>
    /// Whether one <c>edits</c> entry gives the executor anything to size its hole by - its own
    /// diameter, a standard <c>size</c> designation, or its own relative change - where
    /// <c>featureName</c> alone is a match target but not a size instruction.
    /// </summary>
    private static bool HoleBatchItemCarriesATarget(HoleBatchItem item) =>
        item.DiameterMeters > 0 || !string.IsNullOrWhiteSpace(item.Size) || item.Relative.IsSpecified;

    private static readonly HashSet<string> DiameterKeys = new(System.StringComparer.OrdinalIgnoreCase)
        { "diameterMm", "diameter_mm", "diameter", "diaMm", "dia", "value", "mm" };

    private static readonly IReadOnlySet<string> SizeKeys = Dispatch.InputAliases.HoleSize;
    private static readonly IReadOnlySet<string> NameFilterKeys = Dispatch.InputAliases.NameFilter;

    private static readonly HashSet<string> EditsKeys = new(System.StringComparer.OrdinalIgnoreCase)
        { "edits", "items", "features", "holes" };

    private static List<HoleBatchItem> ParseEdits(JsonElement value, BatchEntryErrors errors)
    {
        var items = new List<HoleBatchItem>();
        // Starts at -1 and is bumped before any skip, so reported indexes stay aligned with array
        // positions even after a malformed entry.
        var index = -1;
        foreach (var item in value.EnumerateArray())
        {
            index++;

            // A malformed entry is recorded against its index so it is reported with the rest of the batch.
            if (BatchEntryShape.Violation(item, EditsList, index) is { } shape)
            {
                errors.Add(index, shape.Reason + " Each entry needs its own 'featureName'.");
                continue;
            }

            string? featureName = null;
            double? diameterMm = null;
            string? size = null;

            foreach (var property in item.EnumerateObject())
            {
                // A non-string featureName is ignored and then reported as missing below.
                if (FeatureNameReader.IsKey(property.Name) && property.Value.ValueKind == JsonValueKind.String)
                    featureName = property.Value.GetString()?.Trim();
                else if (SizeKeys.Contains(property.Name))
                {
                    var (str, mag) = ReadSize(property.Value);
                    if (str is not null) size = str;
                    else if (mag.HasValue) diameterMm = mag.Value;
                }
                else if (DiameterKeys.Contains(property.Name))
                {
                    if (property.Value.TryReadSuppliedMagnitude() is { } v) diameterMm = v;
                }
            }

            // Without a name the entry cannot be addressed, so it is reported by index only and
            // its relative change is not read.
            if (string.IsNullOrWhiteSpace(featureName))
            {
                errors.Add(index, "'featureName' is missing.");
                continue;
            }

            // Read per entry as well as at the top level, so each hole can carry its own relative change.
            var (relative, relativeError) = RelativeMagnitudeReader.Read(item, ToolName);
            if (relativeError is not null)
            {
                errors.Add(index, featureName, relativeError);
                continue;
            }

            items.Add(new HoleBatchItem
            {
                FeatureName = featureName,
                DiameterMeters = diameterMm is > 0 ? UnitConvert.MmToMeters(diameterMm.Value) : 0,
                Size = string.IsNullOrWhiteSpace(size) ? null : size.Trim(),
                Relative = relative
            });
        }

        return items;
    }
}
