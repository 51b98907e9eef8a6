using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Exhibits the one thing that makes a sketch-plane coordinate mean something: where the sketch is,
/// and which way its axes run, so a result quoting sketch coordinates can be read in model space.
/// </summary>
public static class SketchFrameReport
{
    /// <summary>
    /// Success and failure are written under different keys, so a reader never finds an error text
    /// where the frame should be.
    /// </summary>
    public const string DetailKey = "sketchFrame";
    public const string UnavailableDetailKey = "sketchFrameUnavailable";
    public const string OriginKey = "originMm";
    public const string XAxisKey = "xAxis";
    public const string YAxisKey = "yAxis";
    public const string MapsToKey = "mapsTo";

    /// <summary>
    /// How to turn the sketch-plane coordinates a result quotes into model millimetres — named because
    /// every call site that exhibits the frame wants the same sentence.
    /// </summary>
    public const string Formula = "modelMm = originMm + sketchX * xAxis + sketchY * yAxis";

    /// <summary>That sentence with a call site's own sketch coordinates spelled in it.</summary>
    public static string MapsTo(string sketchCoordinatesInThisResult)
        => Formula + " — " + sketchCoordinatesInThisResult + " is (sketchX, sketchY) in this frame.";

    /// <summary>
    /// The frame every result carries whenever sketch-plane coordinates might be read back as model
    /// space: where the sketch sits and, independently, which way its axes run.
    /// </summary>
    /// <param name="sketchCoordinatesInThisResult">
    /// What plane coordinates mean in THIS result.
    /// </param>
    public static Dictionary<string, object?> From(SketchDatum.Frame frame, string sketchCoordinatesInThisResult)
    {
        return new Dictionary<string, object?>
        {
            [OriginKey] = MeasurementPrecision.LengthMmFromMeters(frame.OriginM.X, frame.OriginM.Y, frame.OriginM.Z),
            [XAxisKey] = MeasurementPrecision.Direction(frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z),
            [YAxisKey] = MeasurementPrecision.Direction(frame.YAxis.X, frame.YAxis.Y, frame.YAxis.Z),
            [MapsToKey] = MapsTo(sketchCoordinatesInThisResult),
        };
    }

    /// <summary>
    /// The sentence reported when the frame cannot be measured — the named reason goes with it rather
    /// than being swallowed.
    /// </summary>
    public static string Unavailable(string blocker) => "Sketch coordinates in this result cannot be mapped to model space: " + blocker;

    /// <summary>
    /// The frame detail's pair: success and failure are two named fields, so a measurement that
    /// failed can never be echoed as though it had succeeded.
    /// </summary>
    public static KeyValuePair<string, object?> Detail(SketchDatum.Frame? frame, string blocker, string sketchCoordinatesInThisResult)
        => frame is { } measured
            ? new(DetailKey, From(measured, sketchCoordinatesInThisResult))
            : new(UnavailableDetailKey, (object?)Unavailable(blocker));
}
