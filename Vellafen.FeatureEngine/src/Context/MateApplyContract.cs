using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>Mate 作成の結果 (契約値)。</summary>
/// <param name="Success">AddMate5 が非 null を返したか (= Mate 作成確定)。</param>
/// <param name="ErrorStatus">swAddMateError_e の値 (値域を変えない / 独自コード化禁止)。</param>
/// <param name="Message">人間可読の詳細。</param>
/// <param name="Diagnosis">失敗時の経路落ち箇所の短い要約 (診断用)。該当なしは null。</param>
public sealed record MateApplyOutcome(
    bool Success, int ErrorStatus, string Message, string? Diagnosis = null);

/// <summary>
/// ペア Mate の構成情報 (AddMate5 の拘束引数群)。
/// MateType / Alignment は <see cref="SolidWorks.Interop.swconst.swMateType_e"/> /
/// <see cref="SolidWorks.Interop.swconst.swMateAlign_e"/> の本家列挙子をそのまま用いる。
/// 距離はメートル、角度はラジアン。RatioNumerator / RatioDenominator は Gear 比 (既定 1 = 非カップリング)。
/// </summary>
public readonly record struct PairMateRequest(
    SolidWorks.Interop.swconst.swMateType_e MateType,
    SolidWorks.Interop.swconst.swMateAlign_e Alignment,
    double DistanceM, double DistanceUpperM, double DistanceLowerM,
    double AngleRad, double AngleUpperRad, double AngleLowerRad,
    bool ForPositioningOnly, bool LockRotation,
    double RatioNumerator = 1d,
    double RatioDenominator = 1d)
{
    /// <summary>カップリング無しの既定比 (1)。</summary>
    public const double NoCoupling = 1d;

    /// <summary>
    /// 幾何上の拘束関係のみ (距離無し・角度無し)。整列は最近接 (Closest)。
    /// </summary>
    public static PairMateRequest Geometric(SolidWorks.Interop.swconst.swMateType_e mateType)
        => new(mateType, swMateAlign_e.swMateAlignCLOSEST,
            0, 0, 0, 0, 0, 0,
            false, false, NoCoupling, NoCoupling);
}
