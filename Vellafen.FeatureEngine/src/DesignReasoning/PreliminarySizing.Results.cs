/*
 * Records that carry each PreliminarySizing estimate: the inputs, the computed figures, a formula
 * string and the assumptions behind it. The sizing methods build these records, and each record's
 * Summary turns its numbers into one line of text, with forces in newtons shown as kilonewtons.
 */
namespace Vellafen.FeatureEngine.DesignReasoning;

public static partial class PreliminarySizing
{
    /// <summary>
    /// RealizedSafetyFactor is group capacity divided by applied load, so it can exceed
    /// SafetyFactor. For example, 10000 N at SF 2 in class 8.8 gives four M5 bolts at 6816 N each,
    /// 27264 N in total, so the realized SF is 2.73.
    /// </summary>
    public sealed record BoltGroupResult(
        string BoltSize,
        string PropertyClass,
        int Count,
        double CapacityPerBoltN,
        double TotalCapacityN,
        double AppliedLoadN,
        double SafetyFactor,
        double RealizedSafetyFactor,
        string Formula,
        IReadOnlyList<string> Assumptions)
    {
        /// <summary>
        /// For example, 6816 N per bolt prints as "6.8 kN".
        /// </summary>
        public string Summary =>
            $"{Count}× {BoltSize} class {PropertyClass} " +
            $"(each ~{CapacityPerBoltN / 1000.0:F1} kN, group ~{TotalCapacityN / 1000.0:F1} kN, " +
            $"realized SF ~{RealizedSafetyFactor:F1}).";
    }

    public sealed record ShaftResult(
        double DiameterMm,
        double TorqueNm,
        double BendingMomentNm,
        double AllowableShearMPa,
        double SafetyFactor,
        string Formula,
        IReadOnlyList<string> Assumptions)
    {
        /// <summary>
        /// The torsion-only sizer stores a bending moment of 0, so its summary leaves out M.
        /// </summary>
        public string Summary =>
            BendingMomentNm > 0
                ? $"Ø{DiameterMm:F1} mm shaft (T={TorqueNm:F1} N·m, M={BendingMomentNm:F1} N·m, SF {SafetyFactor:F1})."
                : $"Ø{DiameterMm:F1} mm shaft (T={TorqueNm:F1} N·m, SF {SafetyFactor:F1}).";
    }

    public sealed record BearingResult(
        double RequiredDynamicRatingN,
        double RadialLoadN,
        double LifeHours,
        double Rpm,
        string Formula,
        IReadOnlyList<string> Assumptions)
    {
        /// <summary>
        /// Rating prints to 0.1 kN, while radial load prints to 0.01 kN.
        /// </summary>
        public string Summary =>
            $"Bearing needs C ≥ {RequiredDynamicRatingN / 1000.0:F1} kN for {LifeHours:F0} h at {Rpm:F0} rpm under {RadialLoadN / 1000.0:F2} kN radial.";
    }

    public sealed record DeflectionResult(
        double TipDeflectionMm,
        double LoadN,
        double LengthMm,
        double DiameterMm,
        string Formula,
        IReadOnlyList<string> Assumptions)
    {
        public string Summary =>
            $"Tip deflection ≈ {TipDeflectionMm:F2} mm (F={LoadN:F0} N, L={LengthMm:F0} mm, Ø{DiameterMm:F0} mm).";
    }

    public sealed record TorqueResult(
        double RequiredTorqueNm,
        double LoadN,
        double MomentArmMm,
        double SafetyFactor,
        string Formula,
        IReadOnlyList<string> Assumptions)
    {
        public string Summary =>
            $"Drive torque ≥ {RequiredTorqueNm:F1} N·m (load {LoadN:F0} N at {MomentArmMm:F0} mm arm, SF {SafetyFactor:F1}).";
    }
}
