using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Pure sharp-vs-fillet policy over one edge's raw SolidWorks measurements --
/// no COM, no references, fully testable.
///
/// A 5 degree normal-deviation threshold plus a two-rule length test, kept as named constants.
/// </summary>
public static class EdgeSharpnessRule
{
    /// <summary>
    /// Normal-deviation threshold, in degrees, at or above which a shared edge counts as sharp.
    ///
    /// <para>
    /// SolidWorks reports no sharp/convex flag, so this is the discriminator instead.
    /// </para>
    /// </summary>
    public const double MinSharpNormalDeviationDeg = 5.0;

    /// <summary>
    /// How many times its own radius an edge must span to count as filletable.
    ///
    /// <para>
    /// A fillet needs edge length at least the same order as the radius, so an edge at least this many
    /// radii long qualifies.
    /// </para>
    /// </summary>
    public const double MinFilletableLengthToRadiusRatio = 2.0;

    /// <summary>
    /// The smallest length, in millimetres, that is still filletable at all.
    ///
    /// <para>
    /// Expressed in millimetres rather than the document's own length units.
    /// </para>
    /// </summary>
    public const double AbsoluteMinFilletableLengthMm = 0.2;

    /// <summary>
    /// Classify one edge as <see cref="EdgeSharpness.Sharp"/>, <see cref="EdgeSharpness.Smooth"/> or
    /// <see cref="EdgeSharpness.Unknown"/>.
    /// </summary>
    /// <param name="edge">The edge's SolidWorks properties, already read into primitives.</param>
    /// <returns>
    /// <para><see cref="EdgeSharpness.Sharp"/> when its normal deviation clears
    /// <see cref="MinSharpNormalDeviationDeg"/>, or when there is no measurement but it is straight
    /// (<c>line</c>) and is known not to touch any curved face.</para>
    /// <para><see cref="EdgeSharpness.Unknown"/> when there is no measurement and either the edge is not a
    /// straight line or its adjacency is unknown/curved.</para>
    /// <para>
    /// <see cref="EdgeSharpness.Smooth"/> when the normal deviation is measured and below the
    /// threshold.
    /// </para>
    /// </returns>
    public static EdgeSharpness Classify(EdgeSharpnessInputs edge)
    {
        // A measured deviation always decides on its own; the straight-line fallback below applies
        // only when no reading exists.
        if (edge.NormalDeviationDeg is { } deviation)
        {
            // Exactly 5.0 degrees counts as sharp, because the comparison is inclusive.
            return deviation >= MinSharpNormalDeviationDeg
                ? EdgeSharpness.Sharp
                : EdgeSharpness.Smooth;
        }

        // No measurement: only a straight edge whose adjacent faces are known not to be curved is
        // trusted as sharp. Anything else is left Unknown rather than being guessed at.
        if (IsStraight(edge.EdgeType) && edge.TouchesCurvedFace == false)
        {
            // The adjacency flag must be exactly false; a null value (adjacency unknown) falls
            // through to Unknown.
            return EdgeSharpness.Sharp;
        }

        return EdgeSharpness.Unknown;
    }

    /// <summary>
    /// Apply the proportional length rule: a sharp edge qualifies only when its length is at least
    /// 2 x its radius and at least an absolute floor.
    ///
    /// <para>
    /// Both the measured <c>lengthMm</c> and the constants above are millimetres, so the caller has to
    /// convert from the document's own length unit first.
    /// </para>
    /// </summary>
    /// <param name="sharpness">The result of <see cref="Classify"/>; a non-sharp edge is never filletable.</param>
    /// <param name="lengthMm">
    /// Edge length in millimetres, or <see langword="null"/> when unknown -- in which case a sharp edge
    /// counts as filletable so the length test only excludes where it has a reading to exclude on.
    /// </param>
    /// <param name="radiusMm">Fillet radius in millimetres; <c>0</c> disables the length-vs-radius rule.</param>
    public static bool IsFilletable(EdgeSharpness sharpness, double? lengthMm, double radiusMm)
    {
        // Smooth and Unknown both return false here, so an unclassified edge is never filleted.
        if (sharpness != EdgeSharpness.Sharp)
        {
            return false;
        }

        // A missing length passes, because the rules below only exclude an edge they have a
        // reading for.
        if (lengthMm is not { } length)
        {
            return true;
        }

        // The absolute floor applies even when the radius rule is disabled, so a 0.1 mm edge fails
        // at any radius.
        if (length < AbsoluteMinFilletableLengthMm)
        {
            return false;
        }

        // With a 1 mm radius, a 2 mm edge qualifies and a 1.9 mm edge does not; a radius of zero
        // or below skips this rule.
        return radiusMm <= 0 || length >= radiusMm * MinFilletableLengthToRadiusRatio;
    }

    /// <summary>
    /// Whether an edge is a fillet boundary -- an arc whose normal deviation is below the sharp
    /// threshold -- as distinct from an ordinary arc edge.
    /// </summary>
    /// <param name="edgeType">The edge's geometry kind; only an arc can be a fillet boundary.</param>
    /// <param name="normalDeviationDeg">The edge's normal deviation in degrees, or <see langword="null"/>.</param>
    public static bool IsFilletBoundary(string? edgeType, double? normalDeviationDeg) =>
        IsOpenArc(edgeType) && normalDeviationDeg is { } deviation && deviation < MinSharpNormalDeviationDeg;

    /// <summary>
    /// The match ignores case, so "Line" and "LINE" also count as straight.
    /// </summary>
    private static bool IsStraight(string? edgeType) =>
        string.Equals(edgeType, "line", StringComparison.OrdinalIgnoreCase);

    private static bool IsOpenArc(string? edgeType) =>
        string.Equals(edgeType, "arc", StringComparison.OrdinalIgnoreCase);
}
