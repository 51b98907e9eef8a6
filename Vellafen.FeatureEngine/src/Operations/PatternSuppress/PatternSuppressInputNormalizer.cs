/*
 * Turns raw JSON text for suppress_pattern_instance into a PatternSuppressSpec or an error result.
 * It walks the root object's properties once and matches each name case-insensitively against
 * alias sets for four slots: feature name, instance numbers, unsuppress flag and component path.
 * For each slot, the first property yielding a usable value wins, and unmatched or surplus
 * properties are ignored. A missing name, missing numbers or any number below 1 ends the parse, so
 * no half-filled spec is ever returned.
 */
using System.Collections.Frozen;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// Normalises the raw MCP input JSON for suppress_pattern_instance into a typed
/// <see cref="PatternSuppressSpec"/>. Accepts featureName or patternName, plus one
/// of: instanceNumbers | instance | instances | indices.
///
/// featureName must be a non-empty string, instanceNumbers must contain at least one
/// positive integer. Unrecognised properties are ignored.
/// </summary>
public static class PatternSuppressInputNormalizer
{
    // Lookup sets are case-insensitive so MCP-facing aliases (Pattern.Name, pattern,
    // patternName, …) flow through without the planner having to match exact casing.
    private static readonly FrozenSet<string> FeatureNameKeys = FeatureNameReader.Extend(
        "patternName", "pattern_name", "pattern");
    /// <summary>
    /// skipInstances is accepted here too, but these indices are merged into the pattern's existing
    /// skip set by the executor rather than replacing it.
    /// </summary>
    private static readonly HashSet<string> InstanceNumbersKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "instanceNumbers", "instance_numbers", "instances", "instance",
        "instanceNumber", "instance_number", "indices", "index", "skipInstances", "skip_instances"
    };
    /// <summary>
    /// If no key in this set holds a readable boolean, the spec defaults to suppressing.
    /// </summary>
    private static readonly HashSet<string> UnsuppressKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "unsuppress", "restore", "reenable", "re_enable", "enable"
    };

    /// <summary>
    /// Every failure path returns a null Spec, and the success path returns a null Error.
    /// </summary>
    public static (PatternSuppressSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Blank input is caught before JSON parsing, so the caller gets a message naming the
        // required fields instead of a parser error.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null,
                OperationResult.ValidationFailed(
                    "suppress_pattern_instance received empty input. "
                    + "Required: featureName (string), instanceNumbers (int or int[])."));
        }

        if (!ToolInputDocument.TryParse(
                inputJson, "suppress_pattern_instance", out var doc, out var parseError))
            return (null, parseError);

        // The parsed document is disposed when Parse returns, so only the values extracted into
        // the locals below outlive it.
        using var _ = doc;
        var root = doc.RootElement;
        // A null or empty local marks its slot as still open, and the loop fills only open slots.
        string? featureName = null;
        List<int> instanceNumbers = [];
        bool? unsuppress = null;
        string? componentPath = null;
        foreach (var prop in root.EnumerateObject())
        {
            var key = prop.Name;
            // A matching key is consumed even when its value is not a readable identifier or is
            // blank; the slot then stays open for a later alias, and a usable name is trimmed.
            if (featureName is null && FeatureNameKeys.Contains(key))
            {
                if (JsonScalarReader.TryReadIdentifier(prop.Value, out var parsed)
                    && !string.IsNullOrWhiteSpace(parsed))
                    featureName = parsed.Trim();
                continue;
            }
            if (instanceNumbers.Count == 0 && InstanceNumbersKeys.Contains(key))
            {
                // Read appends into the shared list; if it appends nothing, a later alias can
                // still fill the slot.
                IntegerList.Read(prop.Value, instanceNumbers);
                continue;
            }
            if (unsuppress is null && UnsuppressKeys.Contains(key))
            {
                // A null result means the value was not a usable boolean, so the flag stays open.
                var b = JsonScalarReader.TryReadBool(prop.Value);
                if (b is not null) unsuppress = b.Value;
                continue;
            }
            if (componentPath is null && ComponentPathReader.IsKey(key))
            {
                // A null read leaves the slot open for another component-path key.
                componentPath = ComponentPathReader.Read(prop.Value);
                continue;
            }
        }

        // A missing name or missing indices is reported as PreconditionFailed, while blank input
        // above is ValidationFailed.
        if (string.IsNullOrWhiteSpace(featureName))
        {
            return (null,
                OperationResult.PreconditionFailed(
                    "suppress_pattern_instance requires 'featureName' "
                    + "(the pattern feature name, e.g. \"CirPattern1\"). "
                    + "Use the featureName returned from create_circular_pattern or list_features.",
                    "Example: suppress_pattern_instance(featureName=\"CirPattern1\", instanceNumbers=[3])"));
        }

        if (instanceNumbers.Count == 0)
        {
            return (null,
                OperationResult.PreconditionFailed(
                    "suppress_pattern_instance requires 'instanceNumbers' "
                    + "(1-based instance indices to suppress). "
                    + "Example: instanceNumbers=[3] suppresses the 3rd instance.",
                    "Example: suppress_pattern_instance(featureName=\"CirPattern1\", instanceNumbers=[3])"));
        }

        // The range is checked only after all properties are read, so one bad entry refuses the
        // whole call: [3, 0] fails and names 0. Duplicates and values above the pattern's count
        // pass here; the executor checks the upper bound and its merge set absorbs duplicates.
        foreach (var n in instanceNumbers)
        {
            if (n < 1)
            {
                return (null,
                    OperationResult.PreconditionFailed(
                        "Instance numbers are 1-based; got " + n + ". "
                        + "Instance 1 is the seed. Provide a positive integer.",
                        "Example: instanceNumbers=[3] suppresses the 3rd instance."));
            }
        }

        // ComponentPath may stay null; the executor resolves a component only when the path is
        // present and the document is an assembly.
        return (new PatternSuppressSpec
        {
            FeatureName = featureName!,
            InstanceNumbers = instanceNumbers,
            Unsuppress = unsuppress ?? false,
            ComponentPath = componentPath
        }, null);
    }

}
