namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// <c>IAssemblyDoc.AddMate5</c> に渡す引数群。
/// SolidWorks 列挙値 (swMateType_e / swMateAlign_e / swMateWidthOptions_e) は整数表現で保持する。
/// 単位系: Distance はメートル / Angle はラジアン。
/// </summary>
/// <remarks>
/// <b>Flip 規律</b>: <see cref="From"/> は flip を常に false で送り、
/// 向きは Alignment の直接指定で表す。
/// </remarks>
public readonly record struct AddMate5Arguments(
    int MateTypeFromEnum,
    int AlignFromEnum,
    bool Flip,
    double Distance,
    double DistanceAbsUpperLimit,
    double DistanceAbsLowerLimit,
    double GearRatioNumerator,
    double GearRatioDenominator,
    double Angle,
    double AngleAbsUpperLimit,
    double AngleAbsLowerLimit,
    bool ForPositioningOnly,
    bool LockRotation,
    int WidthMateOption)
{
    /// <summary>WidthMateOption 既定値 (0)。</summary>
    private const int NoWidthMateOption = 0;

    /// <summary>向きは Alignment で指定するため flip は送らない。</summary>
    private const bool FlipHandledByAlignment = false;

    /// <summary>
    /// Fields are reordered to match the AddMate5 positional order: the gear ratio sits between the
    /// distance limits and the angle, unlike in the request. Enum values are cast to int unchanged.
    /// Distances and angles pass through unconverted, so they must already be in meters and
    /// radians. Flip is always false and the width option is always 0.
    /// </summary>
    public static AddMate5Arguments From(in PairMateRequest request) => new(
        (int)request.MateType, (int)request.Alignment, FlipHandledByAlignment,
        request.DistanceM, request.DistanceUpperM, request.DistanceLowerM,
        request.RatioNumerator, request.RatioDenominator,
        request.AngleRad, request.AngleUpperRad, request.AngleLowerRad,
        request.ForPositioningOnly, request.LockRotation, NoWidthMateOption);
}
