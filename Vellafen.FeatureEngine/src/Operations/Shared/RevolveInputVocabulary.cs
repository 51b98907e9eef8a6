/*
 * Holds the case-insensitive alias sets that the revolve parser matches input keys against, one
 * set per setting, some of them taken from InputAliases. KeysFor gives the full set a variant
 * accepts by unioning them. It adds the merge and separate-body aliases only for variants that
 * honour merge, the same gate the parser applies.
 */
using System.Collections.Generic;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.Shared;

public static class RevolveInputVocabulary
{
    /// <summary>
    /// The result leaves out sketch-name and component-path keys, which the parser matches through
    /// SketchProfileReference and ComponentPathReader instead.
    /// </summary>
    public static IReadOnlySet<string> KeysFor(RevolveVariant variant)
    {
        if (!variant.HonoursMerge)
        {
            return EveryVariantKeys;
        }

        return Union(EveryVariantKeys, MergeKeys, SeparateBodyKeys);
    }

    private static IReadOnlySet<string> Union(params IReadOnlySet<string>[] sets)
    {
        // The union uses its own case-insensitive comparer, so spellings that differ only in case
        // collapse into one entry.
        var union = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var set in sets)
        {
            foreach (var key in set)
            {
                union.Add(key);
            }
        }
        return union.ToReadOnlySet();
    }

    /// <summary>
    /// The parser takes the first key from this set that yields a number. Plain spellings such as
    /// "angle" and "degrees" land here, so their values are read as degrees.
    /// </summary>
    public static readonly IReadOnlySet<string> AngleDegKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "angleDeg", "angle_deg", "angledeg",
        "angle",
        "degrees",
        "revolutionAngle", "revolution_angle",
        "sweepAngle", "sweep_angle",
        "rotationAngle", "rotation_angle",
        "revolveAngle", "revolve_angle",
        "d1Angle", "dir1Angle",
    }.ToReadOnlySet();

    /// <summary>
    /// Values under these keys are converted to degrees and are used only when no degree key
    /// supplied a value.
    /// </summary>
    public static readonly IReadOnlySet<string> AngleRadKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "angleRad", "angle_rad", "anglerad",
        "radians",
        "d1AngleRad",
    }.ToReadOnlySet();

    /// <summary>
    /// Used only by twoDirection revolves. Under other modes a value here is dropped with a note.
    /// </summary>
    public static readonly IReadOnlySet<string> Angle2DegKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "angle2Deg", "angle2_deg", "angle2deg",
        "angle2",
        "degrees2",
        "dir2Angle", "d2Angle", "dir2AngleDeg",
    }.ToReadOnlySet();

    /// <summary>
    /// Every key here is tried with RevolveTypeVocabulary.Parse. Only the spellings missing from
    /// the next set cause a refusal when the value is not recognised, as with
    /// "revolve_type":"sideways".
    /// </summary>
    public static readonly IReadOnlySet<string> RevolveTypeKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "revolveType", "revolve_type", "revolvetype",
        "type",
        "endCondition", "end_condition",
        "direction", "directionType",
        "revolveDirection",
    }.ToReadOnlySet();

    // Generic spellings among RevolveTypeKeys that may carry something other
    // than a revolve mode; an unrecognised value under one of them is not
    // refused.
    public static readonly IReadOnlySet<string> RevolveTypeKeysThatMayMeanSomethingElse =
        new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "type", "endCondition", "end_condition",
            "direction", "directionType", "revolveDirection",
        }.ToReadOnlySet();

    public static readonly IReadOnlySet<string> ReverseDirKeys =
        InputAliases.FlipDirection;

    public static readonly IReadOnlySet<string> AxisPidKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "axisPid", "axis_pid", "axispid",
        "axisEntityPid", "axis_entity_pid",
        "revolveAxisPid", "revolve_axis_pid",
    }.ToReadOnlySet();

    /// <summary>
    /// "axis" is read as a feature name, not a persistent id. Ids come only from the keys above.
    /// </summary>
    public static readonly IReadOnlySet<string> AxisNameKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "axisName", "axis_name", "axisname",
        "axis",
        "revolvAxis", "revolveAxis", "revolve_axis",
        "axisFeatureName", "axis_feature_name",
    }.ToReadOnlySet();

    public static readonly IReadOnlySet<string> AxisEntityTypeKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "axisEntityType", "axis_entity_type", "axisentitytype",
        "axisType", "axis_type",
    }.ToReadOnlySet();

    public static readonly IReadOnlySet<string> ThinFeatureKeys = InputAliases.ThinFeature;

    public static readonly IReadOnlySet<string> MergeKeys = InputAliases.MergeResult;

    public static readonly IReadOnlySet<string> SeparateBodyKeys = InputAliases.SeparateBody;

    public static readonly IReadOnlySet<string> WallThicknessMmKeys = InputAliases.WallThicknessMm;

    public static readonly IReadOnlySet<string> WallThicknessMetersKeys = InputAliases.WallThicknessMeters;

    /// <summary>
    /// Must stay after the sets it unions. Static initializers run in textual order, so placed
    /// above them, Union would receive null and the type's initialization would throw.
    /// </summary>
    private static readonly IReadOnlySet<string> EveryVariantKeys = Union(
        AngleDegKeys,
        AngleRadKeys,
        Angle2DegKeys,
        RevolveTypeKeys,
        ReverseDirKeys,
        AxisPidKeys,
        AxisNameKeys,
        AxisEntityTypeKeys,
        ThinFeatureKeys,
        WallThicknessMmKeys,
        WallThicknessMetersKeys);
}
