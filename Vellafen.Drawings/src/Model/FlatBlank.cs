using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Model;

/// <summary>
/// The flat-blank size FlatPatternView reads off the feature engine.
/// </summary>
/// <param name="SizeMm">The blank's size in millimetres.</param>
/// <param name="Unread">Why the engine could not read the blank, when <paramref name="SizeMm"/> is null.</param>
public sealed record FlatBlank(double[] SizeMm, string Unread)
{
    public double ReadToMm { get; init; }

    /// <summary>
    /// The size is null here, so only Unread describes the blank.
    /// </summary>
    public static FlatBlank Unreadable(string why) => new(null, why);

    /// <summary>
    /// This reads only the first two entries and needs at least two. A null size, as from
    /// Unreadable, cannot be passed.
    /// </summary>
    public static string Said(double[] sizeMm)
        => Written(sizeMm[0]) + " x " + Written(sizeMm[1]) + " mm";

    /// <summary>
    /// Millimetres go to metres first because MillimetreText takes metres.
    /// </summary>
    private static string Written(double millimetres)
        => UnitConvert.MillimetreText(UnitConvert.MmToMeters(millimetres));
}
