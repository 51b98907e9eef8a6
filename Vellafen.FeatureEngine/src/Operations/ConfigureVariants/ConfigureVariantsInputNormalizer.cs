using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Operations.ConfigureVariants;

/// <summary>
/// Lenient Layer-0 normalizer for the <c>configure_variants</c> tool: builds a UNIFORM,
/// multi-variant design sweep in one call. Use this whenever the user asks for several
/// variants of the same model that each just change ONE dimension — "add Small, Medium
/// and Large versions at 50/100/150mm", "make holder sizes 10-25mm in 5mm steps",
/// "create five lengths from 30 to 70mm". It replaces a long list of
/// <c>manage_configuration(add)</c> + <c>set_dimension</c> calls.
///
/// <para>Shapes accepted:</para>
/// <code>
/// { "dimensionName": "D1@Sketch1", "variants": { "Small": 50, "Medium": 100, "Large": 150 } }
/// { "dimensionName": "D1@Sketch1",
///   "variants": [ { "name": "Small", "value": 50 }, { "name": "Large", "value": 150 } ] }
/// </code>
///
/// <para>Values come in as MILLIMETRES and are converted to the metres the dispatch
/// boundary expects (<see cref="Base.UnitConvert"/>). Conversion happens here
/// and nowhere else.</para>
/// </summary>
public static class ConfigureVariantsInputNormalizer
{
    /// <summary>
    /// Used as the prefix in every per-variant error message so the indices read like
    /// "variants[2]", whichever alias key the caller actually sent.
    /// </summary>
    private const string VariantsList = "variants";

    /// <summary>Values above this (10 m) are refused as implausible-in-mm rather than silently
    /// building a model of monuments.</summary>
    private const double MaxValueMeters = 10.0;

    /// <summary>Parses a configure_variants request from the raw tool input JSON.</summary>
    public static (ConfigureVariantsSpec? Spec, OperationResult? Failure) Parse(string? inputJson)
    {
        // Checked before JSON parsing so an empty call gets a message naming the required fields
        // rather than a generic parse error.
        if (string.IsNullOrWhiteSpace(inputJson))
            return (null, OperationResult.ValidationFailed(
                "configure_variants received empty input. Provide dimensionName and a variants list."));

        if (!ToolInputDocument.TryParse(inputJson, "configure_variants", out var doc, out var failure))
            return (null, failure);

        // The parsed document is disposed once the spec is built; every string read from it is
        // copied out as a .NET string first, so nothing in the spec points into the disposed
        // buffer.
        using (doc)
        {
            var root = doc!.RootElement;
            string? dimName = null;
            List<ConfigVariant?>? variants = null;
            var replaceExisting = false;
            string? featureScope = null;
            string? componentPath = null;
            var parseErrors = new List<string>();

            // When several alias keys for the same field appear, the last one in document order
            // wins, because each match overwrites the earlier value.
            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;

                // A dimension name given as a non-string (a number, an object) matches no branch
                // and is ignored, so it ends up as the "requires dimensionName" failure.
                if (DimNameKeys.Contains(name) && prop.Value.ValueKind == JsonValueKind.String)
                {
                    dimName = prop.Value.GetString()?.Trim();
                    continue;
                }

                if (VariantsKeys.Contains(name))
                {
                    // A variants value may arrive as JSON text inside a string; it is unwrapped
                    // first so that both map and list forms are accepted either way. Any other
                    // kind yields null.
                    var parsed = JsonScalarReader.UnwrapJsonContainer(prop.Value, ToolInputDocument.Options, container =>
                        container.ValueKind switch
                        {
                            JsonValueKind.Object => ParseVariantMap(container, parseErrors),
                            JsonValueKind.Array => ParseVariantArray(container, parseErrors),
                            _ => null
                        });
                    // An unusable variants value never clears a list parsed earlier from another
                    // alias key.
                    if (parsed is not null) variants = parsed;
                    continue;
                }

                if (ReplaceKeys.Contains(name))
                {
                    // Only a JSON true or a truthy string turns the flag on; a number such as 1
                    // leaves it false.
                    replaceExisting = prop.Value.ValueKind == JsonValueKind.True
                        || (prop.Value.ValueKind == JsonValueKind.String && EnvFlags.IsTruthy(prop.Value.GetString()));
                    continue;
                }

                if (FeatureScopeKeys.Contains(name) && prop.Value.ValueKind == JsonValueKind.String)
                {
                    featureScope = prop.Value.GetString()?.Trim();
                    continue;
                }

                if (ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                    continue;
                }
            }

            if (string.IsNullOrWhiteSpace(dimName))
                return (null, OperationResult.PreconditionFailed(
                    "configure_variants requires 'dimensionName' — the driving dimension every variant sets (e.g. 'D1@Sketch1'). Discover it with get_feature_dimensions / get_sketch_introspection.",
                    "Example: configure_variants(dimensionName='D1@Sketch1', variants={\"Small\":50,\"Large\":120})"));

            // Failing here means no alias key gave a map or list, or the one given was empty. A
            // list holding only rejected elements still counts as non-empty, and its parse errors
            // are reported below.
            if (variants is not { Count: > 0 })
                return (null, OperationResult.PreconditionFailed(
                    "configure_variants requires a non-empty 'variants' list — each a (name, length) pair.",
                    "Example: configure_variants(dimensionName='D1@Sketch1', variants=[{name:'Small',valueMm:50},{name:'Large',valueMm:120}])"));

            // Parse errors are merged with the validation errors so a single reply lists every
            // problem at once.
            var validationErrors = new List<string>(parseErrors);
            // Names are compared case-insensitively, so "Small" and "small" are reported as
            // duplicates.
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < variants.Count; i++)
            {
                var v = variants[i];
                // A null slot was already reported as a parse error; it is skipped here so it is
                // not counted twice. It still occupies an index, so later indices match positions
                // in the input.
                if (v is null) continue;
                if (string.IsNullOrWhiteSpace(v.Name))
                {
                    validationErrors.Add($"{VariantsList}[{i}]: name is missing.");
                }
                else if (!seenNames.Add(v.Name))
                {
                    validationErrors.Add($"{VariantsList}[{i}]: duplicate configuration name '{v.Name}'.");
                }
                // Both the name checks and the value checks run for every entry, so one variant
                // can add up to two errors. NaN, infinity, zero and a missing value (stored as 0)
                // all land in this branch.
                if (!double.IsFinite(v.ValueMeters) || v.ValueMeters <= 0)
                    validationErrors.Add($"{VariantsList}[{i}] ({v.Name}): value must be a positive length in mm.");
                else if (v.ValueMeters > MaxValueMeters)
                    validationErrors.Add($"{VariantsList}[{i}] ({v.Name}): {UnitConvert.MetersToMm(v.ValueMeters):0.#} mm is implausibly large (use mm, not m).");
                else if (FeatureSizeLimits.IsUnbuildablySmall(v.ValueMeters))
                    validationErrors.Add($"{VariantsList}[{i}] ({v.Name}): {v.ValueMeters} m is implausibly small — values " +
                        "here are MILLIMETRES, so 0.02 is twenty microns, not 20 mm.");
            }

            if (validationErrors.Count > 0)
                return (null, OperationResult.ValidationFailed(
                    $"configure_variants variants are invalid: {string.Join("; ", validationErrors)}"));

            // Reached only when there are no errors, so every null slot came from a parse error
            // that already returned; OfType simply narrows the element type.
            var spec = new ConfigureVariantsSpec
            {
                DimensionName = dimName!,
                Variants = variants.OfType<ConfigVariant>().ToList(),
                ReplaceExisting = replaceExisting,
                FeatureScope = string.IsNullOrWhiteSpace(featureScope) ? null : featureScope,
                ComponentPath = string.IsNullOrWhiteSpace(componentPath) ? null : componentPath,
            };
            return (spec, null);
        }
    }

    /// <summary>
    /// List form (<c>[{"name": "Small", "value": 50}, …]</c>). Each element is an object carrying a
    /// name and a value, either in millimetres or, through the metre aliases, in metres. An element
    /// that is not an object is recorded as a parse error and kept as a <c>null</c> slot.
    /// </summary>
    private static List<ConfigVariant?> ParseVariantArray(
        JsonElement arrayEl,
        List<string> parseErrors)
    {
        var list = new List<ConfigVariant?>();
        var i = 0;
        foreach (var variant in arrayEl.EnumerateArray())
        {
            // An array element that is not an object (a bare number, a string, null) is recorded
            // rather than silently dropped.
            switch (BatchEntryShape.Violation(variant, VariantsList, i++))
            {
                // A non-null violation means the element is not an object. It is reported and
                // leaves a null slot, so the indices of later elements stay aligned.
                case { } violation:
                    parseErrors.Add(violation.Message);
                    list.Add(null);
                    continue;
            }

            // A missing name stays empty and is then reported as "name is missing".
            var name = "";
            double? valueMeters = null;
            // When an element carries both a metre key and a millimetre key, the one that comes
            // last wins. Numbers that cannot be read leave the value unset, so it falls back to 0
            // and is rejected.
            foreach (var prop in variant.EnumerateObject())
            {
                var k = prop.Name;
                if (VariantNameKeys.Contains(k) && prop.Value.ValueKind == JsonValueKind.String)
                    name = prop.Value.GetString() ?? "";
                else if (VariantValueMetersKeys.Contains(k))
                {
                    // Metres given verbatim; taken as-is.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var m)) valueMeters = m;
                }
                else if (VariantValueMmKeys.Contains(k))
                {
                    // Millimetres; converted to metres.
                    if (JsonScalarReader.TryReadDouble(prop.Value, out var mm)) valueMeters = UnitConvert.MmToMeters(mm);
                }
            }
            list.Add(new ConfigVariant
            {
                Name = name.Trim(),
                ValueMeters = valueMeters ?? 0.0,          // zero fails the validation, same as absent
            });
        }

        return list;
    }

    /// <summary>
    /// Keyed map form (<c>{"Big": 6.5}</c> / <c>{"Big": "6.5mm"}</c>) for ranges written as a
    /// config→number map rather than a list.
    /// </summary>
    private static List<ConfigVariant?> ParseVariantMap(JsonElement objEl, List<string> parseErrors)
    {
        var list = new List<ConfigVariant?>();
        foreach (var prop in objEl.EnumerateObject())
        {
            // Map values are always treated as millimetres; the metre aliases are not available in
            // this form. A string such as "6.5mm" is accepted only if TryReadDouble can read it.
            if (JsonScalarReader.TryReadDouble(prop.Value, out var mm))
                list.Add(new ConfigVariant
                {
                    Name = prop.Name.Trim(),
                    ValueMeters = UnitConvert.MmToMeters(mm),
                });
            else
            {
                // The null placeholder lets validation continue without halting. Its presence
                // still blocks the spec, because this parse error is merged into the validation
                // errors.
                parseErrors.Add("variants['" + prop.Name + "']: value is not a number.");
                list.Add(null);
            }
        }
        return list;
    }

    // Known key aliases: the canonical schema keys plus common alternatives.
    private static readonly HashSet<string> DimNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "dimensionName", "dimension_name", "dimensionname", "dimension", "dimName", "dim_name",
        "drivingDimension", "parameter", "param"
    };

    private static readonly HashSet<string> VariantsKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "variants", "lengths", "sizes", "configs", "configurations", "family", "values", "items"
    };

    // An explicit "replace the existing configurations" flag.
    private static readonly HashSet<string> ReplaceKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "replaceExisting", "replace_existing", "replace", "replaceAll", "replace_all",
        "replaceExistingConfigs"
    };

    /// <summary>
    /// "name" is removed from the feature-name aliases because, inside a variant element, "name"
    /// means the configuration name.
    /// </summary>
    private static readonly FrozenSet<string> FeatureScopeKeys = FeatureNameReader.ExtendExcept(
        ["name"], ["featureScope", "feature_scope", "sketchName", "sketch"]);

    private static readonly HashSet<string> VariantNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "config", "configuration", "configName", "variant", "label"
    };

    /// <summary>
    /// Bare "value" is a millimetre key. A plain number with no unit is therefore read as mm, and
    /// only the metre aliases bypass the conversion.
    /// </summary>
    private static readonly HashSet<string> VariantValueMmKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "valueMm", "value_mm", "value", "mm", "length", "lengthMm", "size", "sizeMm"
    };

    private static readonly IReadOnlySet<string> VariantValueMetersKeys = InputAliases.ValueMeters;
}
