using System;
using System.Collections.Generic;
using System.Globalization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.Operations.SketchCreate;

/// <summary>The outcome of reporting on a named anchor, with everything the caller spreads into the resolution blob.</summary>
/// <param name="Message">An extra sentence to append to the result message. Empty when there is nothing worth saying.</param>
/// <param name="Warnings">Machine-readable warnings, appended to the resolution's own warnings.</param>
/// <param name="Detail">Extra keys spread into the <c>anchorDatum</c> blob so the agent can see what was applied.</param>
internal readonly record struct SketchAnchorNote(
    string Message,
    IReadOnlyList<string> Warnings,
    Dictionary<string, object?> Detail);

/// <summary>
/// Reports on a named datum for feature_sketch_create, and MEASURES the offset it leaves between the datum and the face it
/// was applied to.
/// </summary>
/// <remarks>
/// A face-centre datum is stated together with the offset that was applied. Any other datum says nothing when the face
/// centre coincides with the sketch's own origin, and is reported as a warning, with the measured offset, when it does not.
/// </remarks>
internal static class SketchAnchorReport
{
    /// <summary>Below this, a datum and the face it was applied to are not "off by" anything worth a warning.</summary>
    /// <remarks>
    /// A tenth of a millimetre: a face centre rarely comes out of the body as exact zero, and a warning there is noise the
    /// model learns to ignore.
    /// </remarks>
    private const double DriftWorthReportingM = 1e-4;

    /// <summary>
    /// One shared empty list, so every note without warnings hands out the same instance instead of
    /// allocating.
    /// </summary>
    private static readonly IReadOnlyList<string> NoWarnings = Array.Empty<string>();

    /// <summary>
    /// States what was applied, and — when the datum is not the face centre — reports the offset between the sketch's own
    /// origin and the face's centre.
    /// </summary>
    /// <remarks>
    /// The message stays appendable after <c>". "</c>, as every caller concatenates one. When there is no frame or no face
    /// centre to measure against, the note carries no message and no warnings.
    /// </remarks>
    public static SketchAnchorNote Describe(
        PlacementDatum datum,
        SketchDatum.Frame? frame,
        PlacementAnchorResolution target,
        SketchPointM anchor)
    {
        // The datum's canonical name is always recorded, even when the note ends up with no
        // message and no warnings.
        var detail = new Dictionary<string, object?>
        {
            ["datum"] = PlacementAnchor.CanonicalName(datum),
        };

        // A face-centre datum is reported from the applied anchor itself and needs no frame or
        // face centre to measure against.
        if (datum == PlacementDatum.FaceCenter)
        {
            detail["appliedOffsetMm"] = OffsetMm(anchor);
            return new SketchAnchorNote(
                " Coordinates were measured from the face centre (positionRef=\"faceCenter\"), " +
                $"which sits {Mm(anchor)} mm from this sketch's own origin.",
                NoWarnings,
                detail);
        }

        // Without a frame or a known face centre there is nothing to measure, so the note has only
        // the datum name.
        if (frame is not { } f || target.FaceCenterModelM is not { } faceCenter)
            return new SketchAnchorNote(string.Empty, NoWarnings, detail);

        // Measure where the face centre sits relative to the sketch's own origin.
        var offset = SketchDatum.ModelToSketch(f, faceCenter);
        // The measured offset goes into the detail even when it falls under the reporting
        // threshold and no warning follows.
        detail["faceCenterOffsetMm"] = OffsetMm(offset);

        // Only the in-plane distance counts: X and Y of the face centre in sketch coordinates.
        var distance = Math.Sqrt(offset.XM * offset.XM + offset.YM * offset.YM);
        // Drift up to and including 0.1 mm stays silent. For example, an offset of (0.00005,
        // 0.00005) m is about 0.07 mm, so no warning.
        if (distance <= DriftWorthReportingM)
            return new SketchAnchorNote(string.Empty, NoWarnings, detail);

        // Any other datum adds no message and reports the drift only as a warning.
        return new SketchAnchorNote(
            string.Empty,
            new[]
            {
                "Coordinates were measured from this sketch's own origin — the MODEL origin projected onto the face — " +
                $"and the face centre is {Mm(offset)} mm away from it. Anything meant as face-relative (a centred hole, a " +
                "symmetric pocket) is off by that much. Re-issue with positionRef=\"faceCenter\" if the coordinates were " +
                "measured from the middle of the face.",
            },
            detail);
    }

    /// <summary>
    /// Millimetres rounded to four places. For example, 0.0123456 m becomes 12.3456 mm.
    /// </summary>
    private static double[] OffsetMm(SketchPointM point) =>
        new[]
        {
            Math.Round(UnitConvert.MetersToMm(point.XM), 4),
            Math.Round(UnitConvert.MetersToMm(point.YM), 4),
        };

    /// <summary>
    /// Invariant culture keeps a decimal point regardless of host locale. "0.##" drops trailing
    /// zeros, so 12.5 mm prints as "12.5".
    /// </summary>
    private static string Mm(SketchPointM point) =>
        $"({UnitConvert.MetersToMm(point.XM).ToString("0.##", CultureInfo.InvariantCulture)}, " +
        $"{UnitConvert.MetersToMm(point.YM).ToString("0.##", CultureInfo.InvariantCulture)})";
}
