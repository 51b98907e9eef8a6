/*
 * Converts the raw JSON of a create_component_pattern call into a ComponentPatternSpec or a
 * ValidationFailed result, never both. Fields are read in a fixed order: kind, seeds, reference,
 * count, spacing, the second direction and then the angle. The first rule broken ends the parse
 * with a message naming the field. Each field can arrive under several keys, and missing optional
 * values fall back to defaults that depend on the kind. Label gives the user-facing kind name used
 * here and in the executor's messages.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.ComponentPattern;

/// <summary>Turns a create_component_pattern tool call into a
/// ComponentPatternSpec. Lengths are in millimetres and the circular arc is in
/// degrees; the executor converts them.</summary>
public static class ComponentPatternInputNormalizer
{
    /// <summary>
    /// Both the default arc and the upper bound of the accepted circular angle.
    /// </summary>
    public const double FullTurnDeg = 360.0;

    // Accepted spellings of each pattern kind.
    private static readonly IReadOnlyDictionary<string, ComponentPatternKind> Kinds = new Dictionary<string, ComponentPatternKind>
    {
        ["linear"] = ComponentPatternKind.Linear,
        ["circular"] = ComponentPatternKind.Circular,
        ["curve"] = ComponentPatternKind.Curve,
        ["curvedriven"] = ComponentPatternKind.Curve,
        ["patterndriven"] = ComponentPatternKind.PatternDriven,
        ["derived"] = ComponentPatternKind.PatternDriven,
    };

    // Keys the seed components may arrive under.
    private static readonly string[] ComponentKeys =
        ComponentPathReader.Keys.Concat(new[] { "componentPaths", "components", "seedComponents" }).ToArray();

    /// <summary>
    /// Returns (spec, null) on success, or (null, failure) when the JSON is unreadable or a rule
    /// fails.
    /// </summary>
    public static (ComponentPatternSpec? Spec, IOperationResult? FailureResult) Parse(string inputJson)
    {
        // Malformed JSON returns the parser's own failure before any field is looked at.
        if (!ToolInputDocument.TryParseElement(inputJson, "create_component_pattern", out var root, out var failure))
            return (null, failure);

        // The value is looked up under kind, patternType or type and matched against Kinds. An
        // unknown spelling gives null, just as a missing key does.
        var kind = ToolInputFields.Choice(root, Kinds, "kind", "patternType", "type");
        if (kind is null)
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern needs 'kind': linear, circular, curve or pattern_driven."));
        }

        // An empty seed list is rejected here. Whether the names exist is checked later by the
        // executor against the assembly.
        var components = ToolInputFields.Texts(root, ComponentKeys);
        if (components.Count == 0)
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern needs 'componentPaths': the seed instance names from list_components."));
        }

        // Any one of these keys supplies the single reference. Its meaning (direction, axis, curve
        // or feature) depends on the kind.
        var reference = ToolInputFields.Text(root, "reference", "direction", "axis", "path", "curve", "drivingPattern", "patternFeature");
        if (reference is null)
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern needs 'reference': the direction (linear), axis (circular), curve (curve) or driving pattern feature (pattern_driven)."));
        }

        // A missing count becomes 0. Pattern_driven skips the >= 2 check, so its count can stay 0,
        // because the driving pattern sets the layout.
        var count = ToolInputFields.Integer(root, "count", "totalInstances", "instances") ?? 0;
        if (kind != ComponentPatternKind.PatternDriven && (count < 2))
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern needs 'count' >= 2 (total instances including the seed)."));
        }

        // The default is false for linear and true for every other kind. So a curve pattern with
        // no equalSpacing needs no spacingMm, while a linear one always does.
        var equalSpacing = ToolInputFields.Flag(root, "equalSpacing") ?? kind != ComponentPatternKind.Linear;
        var spacingMm = ToolInputFields.Number(root, "spacingMm", "spacing") ?? 0;
        // Example: kind=curve with equalSpacing=false and no spacing gives 0, which is rejected.
        // Kind=circular never reaches the check.
        if (NeedsSpacing(kind.Value, equalSpacing) && spacingMm <= 0)
        {
            return (null, OperationResult.ValidationFailed(
                $"create_component_pattern kind={Label(kind.Value)} needs a positive 'spacingMm' unless equalSpacing=true fills the curve."));
        }

        var reference2 = ToolInputFields.Text(root, "reference2", "direction2");
        // Defaults to 1, so an absent count2 does not trip the stray-grid check below.
        var count2 = ToolInputFields.Integer(root, "count2", "totalInstances2") ?? 1;
        var spacing2Mm = ToolInputFields.Number(root, "spacing2Mm", "spacing2") ?? 0;
        // A second direction needs both a count of at least 2 and a positive pitch. For example,
        // count2=3 with spacing2Mm=0 is rejected.
        if (reference2 is not null)
        {
            if (count2 < 2 || spacing2Mm <= 0)
            {
                return (null, OperationResult.ValidationFailed(
                    "create_component_pattern 'reference2' needs 'count2' >= 2 and a positive 'spacing2Mm'."));
            }
        }
        var reverse2 = ToolInputFields.Flag(root, "reverse2") ?? false;
        // Grid values without reference2 are rejected instead of ignored. For example, count2=3
        // alone fails, while count2=1 alone passes.
        if (reference2 is null && ((count2 > 1) || (spacing2Mm > 0) || reverse2))
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern was given a second direction's count, spacing or reverse with no 'reference2' to apply them to. Name reference2 for a grid, or drop them."));
        }

        // A circular pattern defaults to a full turn.
        var angleDeg = ToolInputFields.Number(root, "angleDeg", "totalAngleDeg", "spacingAngleDeg") ?? FullTurnDeg;
        // Only circular patterns check the angle. For example, 0 and 400 are rejected and 360 is
        // accepted.
        if (kind == ComponentPatternKind.Circular && (angleDeg is <= 0 or > FullTurnDeg))
        {
            return (null, OperationResult.ValidationFailed(
                "create_component_pattern kind=circular needs 'angleDeg' in (0, 360]."));
        }

        // Reference2 is kept only for linear, so other kinds never select a second direction even
        // after passing the checks above. AlignToSeed stays nullable so the executor can tell "not
        // given" from false.
        return (new ComponentPatternSpec
        {
            Kind = kind.Value,
            ComponentPaths = components,
            Reference = reference,
            Count = count,
            SpacingMm = spacingMm,
            EqualSpacing = equalSpacing,
            AngleDeg = angleDeg,
            Reverse = ToolInputFields.Flag(root, "reverse", "reverseDirection") ?? false,
            Reference2 = kind == ComponentPatternKind.Linear ? reference2 : null,
            Count2 = count2,
            Spacing2Mm = spacing2Mm,
            Reverse2 = reverse2,
            AlignToSeed = ToolInputFields.Flag(root, "alignToSeed"),
        }, null);
    }

    /// <summary>
    /// Pattern_driven is spelled out to match the schema's enum. Other kinds are their enum name in
    /// lower case, for example "circular".
    /// </summary>
    public static string Label(ComponentPatternKind kind)
        => kind == ComponentPatternKind.PatternDriven ? "pattern_driven" : kind.ToString().ToLowerInvariant();

    /// <summary>
    /// Linear always needs a pitch, and curve needs one only without equal spacing. Circular and
    /// pattern_driven never do.
    /// </summary>
    private static bool NeedsSpacing(ComponentPatternKind kind, bool equalSpacing)
        => kind switch
        {
            ComponentPatternKind.Linear => true,
            ComponentPatternKind.Curve => !equalSpacing,
            _ => false,
        };
}
