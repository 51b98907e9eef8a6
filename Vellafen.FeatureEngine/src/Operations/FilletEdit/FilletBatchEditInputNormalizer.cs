/*
 * Turns the raw JSON of an edit_fillet_batch call into a FilletBatchEditSpec or a failure result.
 * Parse reads the relative-change and clamp-bound options first. It then walks every supplied
 * top-level property, matching keys case-insensitively against alias sets and converting
 * millimetre aliases to metres. Edit lists, given as a JSON array or as a string holding one, go
 * to ParseEditsArray, which gathers per-element problems into a shared list instead of stopping.
 * Parse then rejects conflicting or missing targets and implausible sizes before building the
 * spec.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Contracts;
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.FilletEdit;

/// <summary>
/// Lenient parser for <c>edit_fillet_batch</c> calls.
///
/// Accepts a uniform radius (millimetre or metre aliases), a relative change,
/// clamp bounds, or an <c>edits</c> list with per-item radii. Unknown keys are ignored.
/// </summary>
public static class FilletBatchEditInputNormalizer
{
    private const string EditsList = "edits";

    /// <summary>
    /// Metre aliases are metres. Bare <c>radius</c> / <c>newRadius</c> are MILLIMETRES
    /// (see <see cref="RadiusMmTopLevelKeys"/>).
    /// </summary>
    private static readonly HashSet<string> RadiusMetersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusm", "radius_m", "radiusmeters", "newradiusmeters",
        "uniformradiusm", "uniformradiusmeters", "uniformradius_meters",
    };

    /// <summary>
    /// Bare keys such as radius and mm are read as millimetres, so radius=20 becomes 0.02 m; only
    /// the metre set above skips conversion.
    /// </summary>
    private static readonly HashSet<string> RadiusMmTopLevelKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusmm", "radius_mm", "uniformradiusmm", "uniformradius_mm", "newradiusmm", "newradius_mm",
        "mm", "radius", "uniformradius", "newradius",
    };

    // Shared name-filter aliases; only string values are taken as the filter.
    private static readonly IReadOnlySet<string> NameFilterKeys = InputAliases.NameFilter;

    /// <summary>
    /// Any of these keys supplies the per-item list; when several appear, the last one that yields
    /// a list replaces earlier ones.
    /// </summary>
    private static readonly HashSet<string> EditsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "edits", "items", "features", "fillets",
    };

    /// <summary>
    /// Item-level feature-name aliases, extended with <c>fillet</c> / <c>filletName</c>.
    /// An item with no name resolves to "".
    /// </summary>
    private static readonly FrozenSet<string> ItemNameKeys = FeatureNameReader.Extend("fillet", "filletname");

    /// <summary>Item-level radius aliases, all millimetres.</summary>
    private static readonly HashSet<string> ItemRadiusMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "radiusmm", "radius_mm", "newradiusmm", "newradius_mm",
        "valuemm", "radius", "newradius",
    };

    /// <summary>
    /// Returns either a spec paired with a null failure, or a null spec paired with the failure
    /// result describing the problem.
    /// </summary>
    public static (FilletBatchEditSpec? Spec, OperationResult? Failure) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed(
                "edit_fillet_batch received empty input. Provide radiusMm (apply to all fillets) or edits (explicit list)."));
        }

        if (!ToolInputDocument.TryParse(inputJson, "edit_fillet_batch", out var doc, out var parseFailed))
        {
            return (null, parseFailed);
        }

        // The document is disposed when this block ends, so every read of root, including
        // AllComponentsReader below, must happen inside it.
        using (doc)
        {
        var root = doc.RootElement;

        // Relative options and clamp bounds are read from the root before the property loop; any
        // reported violation fails the whole call.
        var (relative, relativeViolation) = RelativeMagnitudeReader.Read(root, "edit_fillet_batch");
        if (relativeViolation is not null)
        {
            return (null, OperationResult.ValidationFailed(relativeViolation));
        }

        var (bounds, boundsViolation) = SizeBoundsReader.Read(root, "edit_fillet_batch", SizeQuantity.Radius);
        if (boundsViolation is not null)
        {
            return (null, OperationResult.ValidationFailed(boundsViolation));
        }

        var boundsViolationBound = bounds.Validate("edit_fillet_batch", 1d);
        if (boundsViolationBound is not null)
        {
            return (null, OperationResult.ValidationFailed(boundsViolationBound));
        }

        // Zero means no uniform radius was supplied; the checks below rely on this sentinel rather
        // than a nullable value.
        var uniformRadius = 0d;
        var nameFilter = (string?)null;
        var componentPath = (string?)null;
        var edits = (IReadOnlyList<FilletBatchItem?>?)null;
        var malformedItems = new List<string>();
        // Each supplied property goes to the first alias set that claims it; for radius aliases
        // the value read last wins, whether metre or millimetre.
        foreach (var p in OptionalJsonValue.SuppliedProperties(root))
        {
            if (RadiusMetersKeys.Contains(p.Name))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(p.Value, out var metric))
                {
                    uniformRadius = metric;
                }
            }
            else if (RadiusMmTopLevelKeys.Contains(p.Name))
            {
                if (JsonScalarReader.TryReadSuppliedMagnitude(p.Value, out var mm))
                {
                    uniformRadius = UnitConvert.MmToMeters(mm);
                }
            }
            else if (NameFilterKeys.Contains(p.Name) && p.Value.ValueKind == JsonValueKind.String)
            {
                // Only a string value is taken as the filter, and a later string alias overwrites
                // an earlier one.
                nameFilter = p.Value.GetString();
            }
            else if (componentPath is null && ComponentPathReader.IsKey(p.Name))
            {
                // The componentPath is null guard keeps the first component-path key found; later
                // ones are not read as a path.
                componentPath = ComponentPathReader.Read(p.Value);
            }
            else if (EditsKeys.Contains(p.Name))
            {
                if (p.Value.ValueKind == JsonValueKind.Array)
                {
                    edits = ParseEditsArray(p.Value, malformedItems);
                }
                else if (p.Value.ValueKind == JsonValueKind.String)
                {
                    // A string value is parsed as JSON array text; blank text or text that does
                    // not parse as an array is dropped without any error.
                    var raw = p.Value.GetString();
                    if (!string.IsNullOrWhiteSpace(raw)
                        && ToolInputDocument.TryParseArray(raw, out var arr, out _))
                    {
                        using (arr)
                        {
                            edits = ParseEditsArray(arr.RootElement, malformedItems);
                        }
                    }
                }
            }
        }

        var hasEdits = edits is { Count: > 0 };
        // Conflicts are checked first, so a call that would trip both this and the missing-radius
        // check gets the conflict message.
        var conflict = SizeTargetConflict.Describe("edit_fillet_batch", uniformRadius > 0d, false, relative, bounds);
        if (conflict is not null) return (null, OperationResult.ValidationFailed(conflict));
        // Without a list, a call needs at least one of a uniform radius, a relative change or
        // clamp bounds.
        if (!hasEdits && uniformRadius <= 0d && !relative.IsSpecified && !bounds.IsSpecified)
        {
            return (null, OperationResult.PreconditionFailed(
                "edit_fillet_batch requires a radius. Pass 'radiusMm' or 'radius' — both are " +
                "MILLIMETRES (a bare number is always mm) — for a uniform change, or supply an " +
                "'edits' array with per-item radii. For a RELATIVE change pass reduceByPercent / " +
                "increaseByPercent / scaleBy / deltaMm, which resolve against each fillet's own " +
                "current radius. For metres use an explicit metre alias: radiusM / radius_m / radiusMeters.",
                "Example (every fillet 10% smaller): edit_fillet_batch(reduceByPercent=10)"));
        }

        // Uniform limits apply only when there is no edit list; the per-item checks below cover
        // lists. Example: radius=1500 converts to 1.5 m, exceeds 1 m, and is reported as 1500 mm.
        if (!hasEdits && uniformRadius > 1d)
        {
            var implausibleMm = UnitConvert.MetersToMm(uniformRadius);
            return (null, OperationResult.PreconditionFailed(
                $"Uniform radius {implausibleMm:0.###} mm is implausibly large for a " +
                "fillet (limit 1000 mm). radius/radiusMm are MILLIMETRES — if you meant " +
                "metres, use an explicit metre alias (radiusM / radius_m / radiusMeters).",
                "Example: edit_fillet_batch(radiusMm=20)"));
        }

        if (!hasEdits && FeatureSizeLimits.IsUnbuildablySmall(uniformRadius))
        {
            return (null, OperationResult.PreconditionFailed(
                $"Uniform radius {uniformRadius} m is implausibly small for a fillet. " +
                "radius/radiusMm are MILLIMETRES, so radius=0.02 is twenty microns, not " +
                "20 mm — for metres use an explicit metre alias (radiusM / radius_m / radiusMeters).",
                "Example: edit_fillet_batch(radiusMm=20)"));
        }

        if (edits is { Count: > 0 })
        {
            var editItems = edits;
            // Problems start with the malformed-element messages from ParseEditsArray, so all item
            // errors come back together in one failure.
            var entryProblems = new List<string>(malformedItems);
            for (var i = 0; i < editItems.Count; i++)
            {
                var e = editItems[i];
                // Null slots were already reported as malformed; i still counts them, so messages
                // keep each entry's original position.
                if (e is null) continue;

                if (string.IsNullOrWhiteSpace(e.FeatureName))
                {
                    entryProblems.Add($"{EditsList}[{i}]: featureName is missing.");
                }

                // An item's own radius overrides the uniform one; e.g. item radius 0 with
                // uniformRadius 0.005 gives an effective 0.005 m.
                var effective = e.Radius > 0 ? e.Radius : uniformRadius;
                // An item counts as relative when it or the top level has a relative change, or
                // clamp bounds are set; such items may lack an absolute radius.
                var itemRelative = e.Relative.IsSpecified || relative.IsSpecified || bounds.IsSpecified;
                if (effective <= 0d && !itemRelative)
                {
                    entryProblems.Add(
                        $"{EditsList}[{i}] ({e.FeatureName}): radius is missing and no top-level " +
                        $"uniformRadius supplied.");
                }
                else if (effective > 1d)
                {
                    entryProblems.Add(
                        $"{EditsList}[{i}] ({e.FeatureName}): radius {effective} m is implausibly large. Use radiusMm.");
                }
                else if (!itemRelative && FeatureSizeLimits.IsUnbuildablySmall(effective))
                {
                    entryProblems.Add(
                        $"{EditsList}[{i}] ({e.FeatureName}): radius {effective} m is " +
                        "implausibly small — radius/radiusMm are MILLIMETRES; for metres use radiusM.");
                }
            }

            if (entryProblems.Count > 0)
            {
                return (null, OperationResult.ValidationFailed(
                    "edit_fillet_batch edits contain invalid items: " + string.Join("; ", entryProblems)));
            }
        }

        // OfType drops null placeholders from the list, and a missing list becomes an empty array,
        // so Edits is set non-null on both paths.
        var spec = new FilletBatchEditSpec
        {
            NameFilter = NormalizeNameFilter(nameFilter),
            UniformRadius = uniformRadius,
            ComponentPath = componentPath,
            AllComponents = AllComponentsReader.Read(root),
            Edits = edits is not null
                ? edits.OfType<FilletBatchItem>().ToList()
                : Array.Empty<FilletBatchItem>(),
            Relative = relative,
            Bounds = bounds,
        };

        return (spec, null);
        }
    }

    /// <summary>
    /// Element-by-element item parse. Malformed elements are recorded as null and
    /// reported individually; the valid siblings still apply.
    /// </summary>
    private static List<FilletBatchItem?> ParseEditsArray(JsonElement arrayEl, List<string> malformed)
    {
        // The result has one slot per array element, with null marking a failed element, so
        // positions line up with the indices Parse reports.
        var items = new List<FilletBatchItem?>();
        var index = 0;
        foreach (var el in arrayEl.EnumerateArray())
        {
            // index++ here moves past the current element, so later messages for this same element
            // use index - 1.
            if (BatchEntryShape.Violation(el, EditsList, index++) is BatchEntryViolation shapeViolation)
            {
                malformed.Add(shapeViolation.Message);
                items.Add(null);
                continue;
            }

            var name = "";
            var radius = 0d;
            // Later aliases overwrite earlier ones; a non-string name or an unreadable radius
            // leaves the previous value, which defaults to "" or 0 for Parse to judge.
            foreach (var p in el.EnumerateObject())
            {
                if (ItemNameKeys.Contains(p.Name))
                {
                    if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        name = p.Value.GetString() ?? "";
                    }
                }
                else if (RadiusMetersKeys.Contains(p.Name))
                {
                    if (JsonScalarReader.TryReadSuppliedMagnitude(p.Value, out var metric))
                    {
                        radius = metric;
                    }
                }
                else if (ItemRadiusMmKeys.Contains(p.Name) && JsonScalarReader.TryReadSuppliedMagnitude(p.Value, out var mm))
                {
                    radius = UnitConvert.MmToMeters(mm);
                }
            }

            // Relative fields are read from the element itself; a violation turns only this entry
            // into a null slot, not the whole list.
            var (relative, relativeViolation) = RelativeMagnitudeReader.Read(el, "edit_fillet_batch");
            if (relativeViolation is not null)
            {
                malformed.Add($"{EditsList}[{index - 1}]: {relativeViolation}");
                items.Add(null);
                continue;
            }

            // The name is trimmed, so a name made only of spaces becomes empty and is reported by
            // Parse as missing.
            items.Add(new FilletBatchItem
            {
                FeatureName = name.Trim(),
                Radius = radius,
                Relative = relative,
            });
        }
        return items;
    }

    /// <summary>
    /// Blank text or the word all (any case) collapses to null, which the spec treats as no filter.
    /// </summary>
    private static string? NormalizeNameFilter(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return null;
        if (filter.Equals("all", StringComparison.OrdinalIgnoreCase)) return null;
        return filter;
    }
}
