/*
 * Parses the JSON of a boss-extrude tool call into a spec, or returns an error in the tuple's
 * second item. Each field is read under several accepted key names, and lengths are converted from
 * millimetres to metres. The two end-condition words are matched against lookup tables. The second
 * direction's end condition comes from whether a second depth is given, can be overridden by an
 * explicit word, and is refused together with a mid-plane first condition. Missing numbers fall
 * back to zero and missing flags to fixed defaults.
 */
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.BossExtrude;

/// <summary>
/// Turns a <c>create_boss_extrude</c> tool call into a <see cref="BossExtrudeSpec"/>: millimetres to
/// metres, end-condition words to their members. Range checks are the executor's.
/// </summary>
public static class BossExtrudeInputNormalizer
{
    // Accepted spellings of each end condition, in canonical form.
    private static readonly IReadOnlyDictionary<string, BossExtrudeEndCondition> EndConditions =
        new Dictionary<string, BossExtrudeEndCondition>
        {
            ["blind"] = BossExtrudeEndCondition.Blind,
            ["throughall"] = BossExtrudeEndCondition.ThroughAll,
            ["midplane"] = BossExtrudeEndCondition.MidPlane,
            ["symmetric"] = BossExtrudeEndCondition.MidPlane,
            ["uptonext"] = BossExtrudeEndCondition.UpToNext,
            ["uptosurface"] = BossExtrudeEndCondition.UpToSurface,
            ["uptoface"] = BossExtrudeEndCondition.UpToSurface,
        };

    /// <summary>
    /// Second-direction end conditions, with keys in the same canonical form as EndConditions; only
    /// these three words are accepted for endCondition2.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BossExtrudeSecondEndCondition> SecondEndConditions =
        new Dictionary<string, BossExtrudeSecondEndCondition>
        {
            ["none"] = BossExtrudeSecondEndCondition.None,
            ["blind"] = BossExtrudeSecondEndCondition.Blind,
            ["throughall"] = BossExtrudeSecondEndCondition.ThroughAll,
        };

    /// <summary>
    /// On failure the spec slot holds null! despite its non-nullable type, so callers must check
    /// Error before touching Spec.
    /// </summary>
    public static (BossExtrudeSpec Spec, IOperationResult? Error) Parse(string inputJson)
    {
        if (!ToolInputDocument.TryParseElement(inputJson, "create_boss_extrude", out var root, out var failure))
            return (null!, failure);

        var endCondition = BossExtrudeEndCondition.Blind;
        // An absent endCondition keeps Blind, but one that is present and unrecognized is an error
        // rather than a silent default.
        if (ToolInputFields.Text(root, "endCondition") is { } endText)
        {
            if (ToolInputFields.Choice(root, EndConditions, "endCondition") is not { } chosen)
                return (null!, OperationResult.ValidationFailed(
                    $"create_boss_extrude endCondition '{endText}' is not one of blind, throughAll, midPlane, upToNext, upToSurface."));
            endCondition = chosen;
        }

        var depth2Mm = ToolInputFields.Number(root, "depth2Mm");
        // depth2Mm alone implies a blind second direction.
        var endCondition2 = depth2Mm is not null ? BossExtrudeSecondEndCondition.Blind : BossExtrudeSecondEndCondition.None;
        if (ToolInputFields.Text(root, "endCondition2") is { } end2Text)
        {
            if (ToolInputFields.Choice(root, SecondEndConditions, "endCondition2") is not { } chosen2)
                return (null!, OperationResult.ValidationFailed(
                    $"create_boss_extrude endCondition2 '{end2Text}' is not 'blind' or 'through_all'."));
            endCondition2 = chosen2;
        }
        // This check runs after both conditions are settled, so a second depth alone also
        // conflicts: endCondition='midPlane' with depth2Mm=5 sets endCondition2 to Blind and is
        // refused here.
        if (endCondition2 != BossExtrudeSecondEndCondition.None && endCondition == BossExtrudeEndCondition.MidPlane)
            return (null!, OperationResult.ValidationFailed(
                "create_boss_extrude endCondition2 cannot be combined with endCondition='midPlane'."));

        return (new BossExtrudeSpec
        {
            SketchName = SketchNameOf(ToolInputFields.Text(root, "sketchName", "sketch", "profileSketch")),
            DepthMeters = UnitConvert.MmToMeters(ToolInputFields.Number(root, "depthMm", "depth") ?? 0),
            EndCondition = endCondition,
            FlipDirection = ToolInputFields.Flag(root, "flipDirection", "reverseDirection", "flip") ?? false,
            DraftAngleDeg = ToolInputFields.Number(root, "draftAngleDeg", "draftAngle") ?? 0,
            // The contract's draftOutward reads true as the inward (narrowing) draft.
            DraftInward = ToolInputFields.Flag(root, "draftOutward", "draftInward") ?? true,
            ThinFeature = ToolInputFields.Flag(root, "thinFeature", "thin") ?? false,
            WallThicknessMeters = UnitConvert.MmToMeters(ToolInputFields.Number(root, "wallThicknessMm", "wallThickness") ?? 0),
            ComponentPath = ToolInputFields.Text(root, ComponentPathReader.Keys.ToArray()) ?? "",
            TargetFacePid = ToolInputFields.Text(root, "targetFacePid") ?? "",
            TargetFaceSelector = ToolInputFields.Text(root, "targetFaceSelector") ?? "",
            EndCondition2 = endCondition2,
            Depth2Meters = UnitConvert.MmToMeters(depth2Mm ?? 0),
            Merge = ToolInputFields.Flag(root, "mergeToExisting", "merge") ?? true,
        }, null);
    }

    /// <summary>Drops a FeatureManager status prefix such as "(-) ".</summary>
    private static string SketchNameOf(string? raw)
    {
        // The prefix is dropped only when the text starts with '(' and the first ')' is at index 1
        // to 3, so '(-) Sketch1' becomes 'Sketch1', while '(front profile) A' is kept whole
        // because its ')' is further in.
        var name = (raw ?? "").Trim();
        if (name.StartsWith("(") && name.IndexOf(')') is > 0 and < 4 and var close)
            name = name.Substring(close + 1).Trim();
        return name;
    }
}
