using System.Globalization;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One standard metric thread size, carrying its designation and both drill sizes.
/// <para>
/// A value type rather than a tuple: the tap drill is <i>computed</i> from the nominal
/// and the pitch, so a tuple could carry it without guaranteeing it and every caller
/// would re-derive it. A record struct makes the relationship structural, reads the same
/// everywhere, and gives a <c>MetricThreadSize</c> a meaning a <c>(double, double)</c> never had.
/// </para>
/// </summary>
public readonly record struct MetricThreadSize(double NominalMm, double PitchMm)
{
    /// <summary>The classical drill for tapping this thread.</summary>
    public double TapDrillMm => MetricThread.TapDrillMm(NominalMm, PitchMm);

    /// <summary>Basic (sharp-V) minor diameter.</summary>
    public double BasicMinorDiameterMm => MetricThread.BasicMinorDiameterMm(NominalMm, PitchMm);

    /// <summary>
    /// Nominal-pitch designation, using the coarse pitch listed for this nominal when the table
    /// has one, and this size's own pitch otherwise.
    /// </summary>
    public string CoarseDesignation(IReadOnlyDictionary<double, double> coarsePitch) =>
        coarsePitch.TryGetValue(NominalMm, out var coarse) ? Designation(NominalMm, coarse)
                                                           : Designation(NominalMm, PitchMm);

    /// <summary>
    /// The pitch is written with invariant culture and at least one decimal place, so 1.5 gives
    /// "1.5", 1.25 gives "1.25", and 1 gives "1.0", whatever the locale's decimal separator.
    /// </summary>
    internal static string Designation(double nominalMm, double pitchMm) =>
        MetricThread.NominalDesignation(nominalMm) + "x"
        + pitchMm.ToString("0.0#", CultureInfo.InvariantCulture);
}
