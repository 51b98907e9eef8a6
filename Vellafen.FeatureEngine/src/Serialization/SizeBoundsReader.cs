using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reads the two-sided size bound a feature tool accepts to clamp its RESULT: an upper
/// and a lower limit, each of which may be spelled as a bare size, a radius or a
/// diameter, and is converted onto the quantity the tool measures.
///
/// One reader, not one per executor, so the function cannot be patched at one site
/// and forgotten at the other.
/// </summary>
public static class SizeBoundsReader
{
    /// <summary>A diameter is twice its radius.</summary>
    private const double DiameterPerRadius = 2.0;

    /// <summary>
    /// One bound edge and the keys that name it. <see cref="IsBoundsKey"/> and
    /// <see cref="Read"/> both derive from this one shape rather than carrying their own.
    /// </summary>
    private sealed record BoundFamily(
        BoundEdge Edge,
        // Null for a bare maxMm / minMm: such a key carries no quantity of its own
        // and is read at the quantity of the tool that receives it.
        SizeQuantity? Quantity,
        HashSet<string> Keys);

    /// <summary>Which side of the range a supplied bound is on.</summary>
    private enum BoundEdge { Ceiling, Floor }

    /// <summary>
    /// The canonical spellings of the bound keys.
    /// </summary>
    public static IReadOnlyCollection<string> CanonicalKeys { get; } = ["maxMm", "minMm"];

    /// <summary>
    /// Every two-sided bound family. The bare keys carry no unit and are read at
    /// the tool's own measurement, the <c>Radius</c> and <c>Diameter</c> keys are
    /// converted onto it. The DIRECTION is not legible from a spelling —
    /// <c>atMostMm</c> pairs with <c>atLeastMm</c>, <c>noMoreThanMm</c> with
    /// <c>noLessThanMm</c> — so it lives with the key here. Keys match regardless
    /// of case. Single source of truth for membership (<see cref="IsBoundsKey"/>).
    /// </summary>
    private static readonly BoundFamily[] Families =
    [
        new BoundFamily(BoundEdge.Ceiling, Quantity: null,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "maxMm", "atMostMm", "noMoreThanMm", "clampMaxMm", "upperLimitMm" }),
        new BoundFamily(BoundEdge.Ceiling, SizeQuantity.Radius,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "maxRadiusMm", "max_radius_mm" }),
        new BoundFamily(BoundEdge.Ceiling, SizeQuantity.Diameter,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "maxDiameterMm", "max_diameter_mm" }),
        new BoundFamily(BoundEdge.Floor, Quantity: null,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "minMm", "atLeastMm", "noLessThanMm", "clampMinMm", "lowerLimitMm" }),
        new BoundFamily(BoundEdge.Floor, SizeQuantity.Radius,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "minRadiusMm", "min_radius_mm" }),
        new BoundFamily(BoundEdge.Floor, SizeQuantity.Diameter,
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "minDiameterMm", "min_diameter_mm" })
    ];

    /// <summary>
    /// Whether <paramref name="key"/> takes part in a two-sided bound. A membership
    /// test over the key SETS, independent of any value supplied for the key.
    /// </summary>
    public static bool IsBoundsKey(string key)
    {
        // Membership only: a key counts as a bound key even when its value is null or not a
        // number, because no value is consulted here.
        return Array.Exists(Families, family => family.Keys.Contains(key));
    }

    /// <summary>
    /// Reads the bound keys off the arguments object and folds them into one
    /// <see cref="SizeBounds"/> on the measurement's own scale.
    /// </summary>
    /// <param name="root">
    /// The unwrapped tool-arguments object. Only properties the caller explicitly
    /// supplied are read — an explicit JSON <c>null</c> is absent, never a bound of zero.
    /// </param>
    /// <param name="toolName">For the disagreement message only.</param>
    /// <param name="measuredIn">
    /// What the executor measures in; radius and diameter keys are converted onto it.
    /// </param>
    /// <returns>
    /// <c>Error</c> is non-null when two keys state different values for the same edge
    /// once converted onto the tool's quantity. It is returned, not thrown, because it
    /// is a recoverable user error with a fix the model can apply on its retry.
    /// </returns>
    public static (SizeBounds Bounds, string? Error) Read(
        JsonElement root, string toolName, SizeQuantity measuredIn)
    {
        // A non-object root (an array, a string or a missing element) carries no named keys, so it
        // yields no bounds and no error.
        if (root.ValueKind != JsonValueKind.Object)
            return (SizeBounds.None, null);

        // Group by the EDGE rather than the spelling: a caller can name the same
        // ceiling as maxMm (asked for in the tool's quantity) and maxDiameterMm
        // (asked for as a diameter, converted here) — two statements of ONE
        // constraint. Two statements that disagree are refused rather than one of
        // them chosen or the two averaged.
        var asked = new Dictionary<BoundEdge, (string Key, double ValueMm)>();
        // Only supplied properties are walked, so an explicit JSON null never becomes a bound of
        // zero.
        foreach (JsonProperty property in OptionalJsonValue.SuppliedProperties(root))
        {
            // Any key that is not a bound key is skipped here; it belongs to the tool's other
            // parameters.
            BoundFamily? family = Family(property.Name);
            if (family is null) continue;

            // A bound key whose value is not a usable magnitude is ignored rather than refused,
            // and that edge stays unbounded.
            double? magnitude = JsonScalarReader.TryReadSuppliedMagnitude(property.Value);
            if (magnitude is null) continue;

            // The value is converted onto the tool's quantity before it is compared. On a radius
            // tool, maxDiameterMm 10 becomes 5, which matches maxMm 5.
            double valueMm = UnitConvert.MmToMeters(
                InToolQuantity(magnitude.Value, family.Quantity, measuredIn));

            // Two keys agree when their converted values differ by at most 1e-9. On a radius tool,
            // maxMm 5 with maxDiameterMm 12 (read as 6) is refused. Duplicates that agree pass
            // through.
            if (asked.TryGetValue(family.Edge, out (string Key, double ValueMm) earlier)
                && Math.Abs(earlier.ValueMm - valueMm) > 1e-9)
            {
                // The first disagreement ends the read, and no partial bounds are returned
                // alongside the error.
                return (SizeBounds.None, Disagreement(
                    toolName, measuredIn, family.Edge, earlier, (property.Name, valueMm)));
            }
            // When the values agree, the later key's name replaces the earlier one; the value is
            // equal within tolerance, so the bound is unchanged.
            asked[family.Edge] = (property.Name, valueMm);
        }

        // An edge that no key named stays null, meaning unbounded on that side, not zero.
        double? ceiling = asked.TryGetValue(BoundEdge.Ceiling, out var c) ? c.ValueMm : null;
        double? floor = asked.TryGetValue(BoundEdge.Floor, out var f) ? f.ValueMm : null;

        // A ceiling below the floor is not checked here and is returned as read.
        return (new SizeBounds(ceiling, floor), null);
    }

    /// <summary>
    /// The family one key spells its bound under, or <c>null</c> if it is not a bound
    /// key. Reads the same lists <see cref="IsBoundsKey"/> does — one source of truth
    /// for spelling, direction and quantity.
    /// </summary>
    private static BoundFamily? Family(string key) =>
        Array.Find(Families, family => family.Keys.Contains(key));

    /// <summary>
    /// Expresses a caller-supplied number in the measurement's own quantity. The bare
    /// key and the key that names the measurement itself pass through unchanged; the
    /// other quantity is converted — a radius is half a diameter, and a diameter is
    /// twice a radius.
    /// </summary>
    private static double InToolQuantity(
        double suppliedMm, SizeQuantity? supplied, SizeQuantity measuredIn) =>
        supplied is not { } s || s == measuredIn
            ? suppliedMm
            : s == SizeQuantity.Diameter
                ? suppliedMm / DiameterPerRadius
                : suppliedMm * DiameterPerRadius;

    /// <summary>
    /// Both values are shown back in mm, on the tool's quantity, so the model can see which key to
    /// drop.
    /// </summary>
    private static string Disagreement(
        string toolName, SizeQuantity measuredIn, BoundEdge edge,
        (string Key, double ValueMm) first, (string Key, double ValueMm) second) =>
        $"{toolName} received two different {Word(edge)}s: '{first.Key}' is " +
        $"{UnitConvert.MetersToMm(first.ValueMm):0.###} mm and '{second.Key}' is " +
        $"{UnitConvert.MetersToMm(second.ValueMm):0.###} mm once both are read as a " +
        $"{Word(measuredIn)}, which is what this tool measures. Send one {Word(edge)} only.";

    private static string Word(BoundEdge edge) =>
        edge == BoundEdge.Ceiling ? "ceiling" : "floor";

    /// <summary>
    /// Any quantity other than Diameter is worded as a radius.
    /// </summary>
    private static string Word(SizeQuantity quantity) =>
        quantity == SizeQuantity.Diameter ? "diameter" : "radius";
}
