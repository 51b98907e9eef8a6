using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.ExplodedView;

/// <summary>
/// Common-shape normalizer for <c>create_exploded_view</c>: one object carrying an
/// explode spacing, an optional explode direction, and which components to explode.
///
/// Each field is accepted under several aliases, matched case-insensitively:
/// the distance by <c>spacingMm</c>/<c>spacing_mm</c>/<c>gapMm</c>/<c>distanceMm</c> and others,
/// the direction by <c>direction</c>/<c>explodeDirection</c>/<c>axis</c>/<c>along</c>, and the
/// components by <c>components</c>/<c>componentPaths</c>/<c>component_names</c> and others.
///
/// A non-finite or negative spacing, and a direction that is not along one
/// assembly axis, fail the call.
/// </summary>
public static class ExplodedViewInputNormalizer
{
    /// <summary>Accepted aliases, matched case-insensitively.</summary>
    internal static readonly HashSet<string> SpacingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "spacingMm", "spacing_mm", "spacing", "gapMm", "gap_mm", "distanceMm", "distance_mm",
        "explodeDistanceMm", "explode_distance_mm",
    };

    /// <summary>Accepted aliases, matched case-insensitively.</summary>
    internal static readonly HashSet<string> DirectionKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "direction", "explodeDirection", "explode_direction", "axis", "along",
    };

    /// <summary>Accepted aliases, matched case-insensitively.</summary>
    internal static readonly HashSet<string> ComponentListKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "components", "componentPaths", "component_paths", "componentNames", "component_names",
    };

    /// <summary>
    /// Reads one arguments object into an <see cref="ExplodedViewSpec"/>.
    /// </summary>
    public static (ExplodedViewSpec? Spec, OperationResult? Error) Parse(string? inputJson)
    {
        if (!ToolInputDocument.TryParse(inputJson, "create_exploded_view", out var doc, out var error))
            return (null, error);
        using (doc)
        {
            // A MISSING spacing is left for the layout to derive; a SUPPLIED one is read and validated.
            double? spacingMm = null;
            string? directionToken = null;
            Vec3? direction = null;
            var componentTokens = new List<string>();

            // Only properties that were actually supplied are visited; unknown keys are ignored
            // rather than refused.
            foreach (var property in OptionalJsonValue.SuppliedProperties(doc.RootElement))
            {
                var name = property.Name;
                if (SpacingKeys.Contains(name))
                {
                    // The first spacing alias that yields a value wins; later aliases cannot
                    // overwrite it because of the null-coalescing assignment.
                    spacingMm ??= JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
                }
                else if (DirectionKeys.Contains(name))
                {
                    // Unlike spacing, the last direction alias wins; an unreadable token is kept
                    // so the error below can quote it.
                    var read = ReadDirection(property.Value);
                    directionToken = read.Token;
                    direction = read.Direction;
                }
                else if (ComponentListKeys.Contains(name))
                {
                    // Names from all component aliases and single-path keys are pooled, then
                    // de-duplicated without regard to case when the spec is built.
                    componentTokens.AddRange(ReadNames(property.Value));
                }
                else if (ComponentPathReader.IsKey(name))
                {
                    var instance = ComponentPathReader.Read(property.Value);
                    if (instance is not null)
                        componentTokens.Add(instance);
                }
            }

            // Only a supplied spacing is validated; zero passes both checks here.
            if (spacingMm is { } spacing)
            {
                if (!double.IsFinite(spacing))
                {
                    return (null, OperationResult.ValidationFailed(
                        $"{"create_exploded_view"} received a non-finite 'spacingMm' (NaN/Infinity). Pass a finite millimetre distance, or omit it and the spacing is derived from the largest component."));
                }
                if (spacing < 0)
                {
                    return (null, OperationResult.ValidationFailed(
                        $"{"create_exploded_view"} received spacingMm={spacing}. An explode step " +
                        "travels a distance, not a direction — reverse it with 'direction' instead. Pass a positive distance, or omit 'spacingMm' to have it derived from the largest component."));
                }
            }

            // A token with no vector means the value was present but not along one assembly axis;
            // a blank or "auto" value leaves both null and is not an error.
            if (directionToken is not null && direction is null)
            {
                return (null, OperationResult.ValidationFailed(
                    $"{"create_exploded_view"} could not read '{directionToken}' as an explode direction. SolidWorks explodes along one of the " +
                    "ASSEMBLY axes, so pass 'x', 'y', 'z', a signed axis ('+z', '-y'), or a named direction ('right', 'top', 'front'). An " +
                    "arbitrary vector needs a direction entity SolidWorks can point at, which this tool does not take. Omit 'direction' to explode along " +
                    "the axis the components are already stacked on."));
            }

            var spec = new ExplodedViewSpec
            {
                SpacingMeters = spacingMm is null ? null : UnitConvert.MmToMeters(spacingMm.Value),
                Direction = direction,
                ComponentPaths = componentTokens.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            };
            return (spec, null);
        }
    }

    // ---------------------------------------------------------------------
    // Direction
    // ---------------------------------------------------------------------

    /// <summary>
    /// Reads an explode direction into an assembly-axis vector, keeping the raw
    /// token so the failure quotes what the caller sent.
    ///
    /// <para>
    /// An array is read as a vector of numbers; a string as an axis token. Either
    /// is kept only when it points along one assembly axis.
    /// </para>
    ///
    /// <para>A blank value or <c>"auto"</c> records no direction at all.</para>
    /// </summary>
    private static (string? Token, Vec3? Direction) ReadDirection(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Array)
        {
            var components = value.EnumerateArray().Select(JsonScalarReader.TryReadDouble).ToList();

            // An array is kept only when its numbers form a vector that the layout planner maps
            // onto one assembly axis; the raw JSON text is kept as the token for the error.
            return AlongAnAssemblyAxis(value.GetRawText(), AxisToken.TryComponents(components, out var vector), vector);
        }

        var token = JsonScalarReader.ReadString(value)?.Trim();
        if (string.IsNullOrWhiteSpace(token))
            return (null, null);
        // Not a direction request at all, so no token is recorded.
        if (string.Equals(token, "auto", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        return AlongAnAssemblyAxis(token, AxisToken.TryAnyAxis(token, out var axis), axis);
    }

    /// <summary>
    /// Narrows a direction to one SolidWorks can explode along: the token is
    /// always kept, the vector only when it lies along one of the three assembly axes.
    /// </summary>
    private static (string? Token, Vec3? Direction) AlongAnAssemblyAxis(string token, bool read, Vec3 axis)
        => read && ExplodeLayoutPlanner.TryAxisIndex(axis, out _, out _)
            ? (token, axis)
            : (token, null);

    /// <summary>
    /// Flattens a components argument into candidate tokens.
    ///
    /// An array contributes every element that reads as a component path; any
    /// other value is read as a string of separated names.
    /// </summary>
    private static IEnumerable<string> ReadNames(JsonElement value)
        => value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(ComponentPathReader.Read).OfType<string>()
            : JsonScalarReader.SplitSeparatedNames(JsonScalarReader.ReadString(value));
}
