using System.Globalization;
using System.Text.Json.Serialization;

namespace Vellafen.FeatureEngine.Base;

/// <summary>A body that sits entirely inside another, with the smallest clearance to its walls.</summary>
public sealed record EngulfedBody(string Inner, string Outer, double SmallestClearanceMm);

/// <summary>A body whose extent is off-centre about an axis's zero plane.</summary>
public sealed record SymmetrySkew(
    string BodyName, string Axis, double SkewMm, double SpanMm, double MinMm, double MaxMm);

/// <summary>
/// WHERE a part's bodies sit, judged as a set — containment, not just contact.
///
/// <see cref="BodyConnectivityReport"/> catches bodies that share no material.
/// It cannot catch a body the geometry SWALLOWS (touching nothing, inside
/// another), nor a body centred off the plane it was meant to sit on.
/// </summary>
public sealed record BodyPlacementReport(
    IReadOnlyList<EngulfedBody> Engulfed, IReadOnlyList<SymmetrySkew> Skews)
{
    public const string DetailKey = "bodyPlacement";

    /// <summary>
    /// Kept out of JSON, since it is derived from the two lists.
    /// </summary>
    [JsonIgnore]
    public bool Any => Engulfed.Count > 0 || Skews.Count > 0;

    [JsonIgnore]
    public string? Summary
    {
        get
        {
            // Null when there is nothing to report, so callers can omit the text.
            if (!Any)
                return null;
            var parts = new List<string>();
            foreach (var engulfed in Engulfed)
            {
                parts.Add($"'{engulfed.Inner}' sits entirely inside '{engulfed.Outer}' with "
                    + $"{Num(engulfed.SmallestClearanceMm)} mm to spare on every side — it is swallowed, "
                    + "not mounted. Move it onto the face it belongs on, or overlap the joint "
                    + "deliberately if it is meant to be captive");
            }
            foreach (var skew in Skews)
            {
                parts.Add($"'{skew.BodyName}' is {Num(skew.SkewMm)} mm off the {skew.Axis}=0 plane "
                    + $"across a {Num(skew.SpanMm)} mm span — if it was meant to be centred there, "
                    + "move it; an intended offset needs no action");
            }
            return "Body placement — " + string.Join(". ", parts) + ".";
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point regardless of locale. Up to two decimals are
    /// shown, with trailing zeros dropped: 2.50 prints as 2.5 and 3.0 as 3.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
