using System.Collections.Generic;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// ISO 273 "medium fit" clearance-hole diameter for a metric bolt, crossing a part.
///
/// The agent names a <i>connector</i> (bolt/screw/nail) and an ISO metric thread
/// designation ("M6"); it must never picture a fastening by hand. This is the
/// engine's own table, so a fastened joint always gets the clearance hole a
/// connector passes through and nobody ever has to choose a drill size.
///
/// Values are ISO 273 "medium" — the close-fit choice for a through-hole, which
/// lets the connector drop in easily while still locating in the centre of the
/// hole. They are authored below as diameters in MILLIMETRES, exactly as the
/// standard writes them; <see cref="TryGetMediumClearanceMetres"/> converts at
/// the edge, because the rest of the engine works in metres.
/// </summary>
public static class FastenerClearance
{
    /// <summary>
    /// ISO 273:1979 "medium" series of clearance-hole diameters.
    /// Reference: ISO 273:1979, Fasteners — Clearance holes for bolts and screws, medium series.
    /// </summary>
    private static readonly IReadOnlyDictionary<double, double> Iso273MediumMm =
        new Dictionary<double, double>
        {
            [1.6] = 1.8,  [2.0] = 2.4,   [2.5] = 2.9,   [3.0] = 3.4,   [4.0] = 4.5,
            [5.0] = 5.5,  [6.0] = 6.6,   [8.0] = 9.0,   [10.0] = 11.0, [12.0] = 13.5,
            [14.0] = 15.5, [16.0] = 17.5, [18.0] = 20.0, [20.0] = 22.0, [22.0] = 24.0,
            [24.0] = 26.0, [27.0] = 30.0, [30.0] = 33.0, [33.0] = 36.0, [36.0] = 39.0,
            [39.0] = 42.0,
        };

    /// <summary>True when <paramref name="size"/> names a metric fastener at all.</summary>
    public static bool IsMetricFastenerDesignation(string? size)
        => MetricThread.NamesAMetricFastener(size);

    /// <summary>
    /// Medium clearance-hole diameter (mm) for a BOLT diameter. Screws and nails
    /// take the same diameter, so it does not depend on the connector. False for
    /// a diameter the standard table does not carry — the caller decides what
    /// that means; a clearance hole is never guessed.
    /// </summary>
    public static bool TryGetMediumClearanceMm(double nominalMm, out double clearanceMm)
        => Iso273MediumMm.TryGetValue(nominalMm, out clearanceMm);

    /// <inheritdoc cref="TryGetMediumClearanceMm(double, out double)"/>
    public static bool TryGetMediumClearanceMm(string? size, out double clearanceMm)
    {
        // A designation that does not parse, or a size the table lacks, both end with false and 0.
        clearanceMm = 0;
        return MetricThread.TryReadNominalMm(size, out double d)
             && TryGetMediumClearanceMm(d, out clearanceMm);
    }

    /// <summary>
    /// Medium clearance-hole diameter in METRES — the unit the cut is found and
    /// resizing is done in. False where there is no clearance figure to give.
    /// </summary>
    public static bool TryGetMediumClearanceMetres(string? size, out double clearanceMetres)
    {
        clearanceMetres = 0;
        if (!TryGetMediumClearanceMm(size, out double clearanceMm)) return false;

        // Example: "M6" reads as 6 mm, the table gives 6.6 mm, converted to 0.0066 m.
        clearanceMetres = UnitConvert.MmToMeters(clearanceMm);
        return clearanceMetres > 0;
    }
}
