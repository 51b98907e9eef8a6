using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The part extent a drawing dimension claims, read from the dimension's type and its dimension line.
/// </summary>
public static class ExtentClaimant
{
    /// <summary>
    /// Two absolute direction components closer than this are read as a tie, so a diagonal line
    /// claims either axis rather than flipping on rounding noise.
    /// </summary>
    private const double AxisSeparation = 1e-6;  // m
    private const int OneCircleSeenEndOn = 1;
    private const int PlanarComponents = 2;

    /// <summary>
    /// The <see cref="swDimensionType_e"/> a display dimension carries, or null when it cannot be read.
    /// A missing display dimension reads as type 0.
    /// Kept apart from <see cref="Classify"/> so a caller can fall back to the point pair's own
    /// type when the state supplied none.
    /// </summary>
    public static swDimensionType_e? TypeOf(IDisplayDimension? displayDim)
    {
        try
        {
            // A null display dimension yields 0, not null; null is kept for a read that throws,
            // which StatesADiameter treats as a possible diameter.
            return (swDimensionType_e)(displayDim?.Type2 ?? 0);
        }
        catch
        {
            // Any failure reading Type2 leaves the type unknown, and Classify then answers
            // EitherAxis instead of guessing.
            return null;
        }
    }

    /// <summary>True for a diameter or a radial point pair, and for a type that was not read.</summary>
    public static bool StatesADiameter(swDimensionType_e? type) =>
        type is null or swDimensionType_e.swDiameterDimension or swDimensionType_e.swRadialDimension;

    /// <summary>
    /// True when a point pair states a diameter, read from the dimension's own <c>swDimensionType_e</c>.
    /// </summary>
    public static bool MeasuresADiameter(swDimensionType_e? type) => type == swDimensionType_e.swDiameterDimension;

    /// <summary>
    /// True when a point pair states a radius.
    /// </summary>
    public static bool MeasuresARadius(swDimensionType_e? type) => type == swDimensionType_e.swRadialDimension;

    /// <summary>
    /// The part extent a dimension makes, read from the dimension itself.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A horizontal or vertical linear dimension claims its own axis; a linear dimension claims the axis its
    /// dimension line runs along. A type that was not read may claim either axis.
    /// </para>
    /// <para>
    /// A diameter attached to exactly one entity claims both axes; one attached to two or more claims the axis
    /// of its dimension line; otherwise it makes no claim. Every other type makes no claim.
    /// </para>
    /// </remarks>
    public static ExtentClaim Classify(
        swDimensionType_e? type,
        IDisplayDimension? displayDim,
        IDimension? dimension,
        bool filedInTheModel)
    {
        switch (type)
        {
            case null:
                return new ExtentClaim(ExtentClaimAxis.EitherAxis);
            case swDimensionType_e.swLinearDimension:
                return AlongItsDimensionLine(dimension, filedInTheModel);
            case swDimensionType_e.swDiameterDimension:
                // A null or unreadable attachment list gives a null count, which falls to the last
                // arm and makes no claim.
                int? attached = AttachedEntities(displayDim).Value?.Length;
                // One attached entity is read as a circle seen end on, so its diameter spans both
                // axes; two or more run along the dimension line.
                return attached switch
                {
                    1 => new ExtentClaim(ExtentClaimAxis.BothAxes),
                    >= 2 => AlongItsDimensionLine(dimension, filedInTheModel),
                    _ => new ExtentClaim(ExtentClaimAxis.NotAnExtent)
                };
            case swDimensionType_e.swHorLinearDimension:
                return new ExtentClaim(ExtentClaimAxis.Horizontal);
            case swDimensionType_e.swVertLinearDimension:
                return new ExtentClaim(ExtentClaimAxis.Vertical);
            default:
                return new ExtentClaim(ExtentClaimAxis.NotAnExtent);
        }
    }

    /// <summary>
    /// Along the axis the dimension's own line lies on.
    /// </summary>
    /// <remarks>
    /// A dimension whose line cannot be read may claim either axis. One filed into the model claims its model
    /// line's direction. Otherwise the larger of the line's x and y components names the axis, and a line with
    /// equal components may claim either.
    /// </remarks>
    private static ExtentClaim AlongItsDimensionLine(IDimension? dimension, bool filedInTheModel)
    {
        double[]? direction = DimensionLine(dimension).Value;
        // A missing line or one with fewer than two components cannot name an axis, so either axis
        // stays open.
        if (direction is null || direction.Length < 2)
        {
            return new ExtentClaim(ExtentClaimAxis.EitherAxis);
        }

        if (filedInTheModel)
        {
            // A model dimension keeps its full direction, with z taken as 0 when only x and y came
            // back.
            return new ExtentClaim(
                ExtentClaimAxis.AlongItsModelLine,
                new Vec3(direction[0], direction[1], direction.Length > 2 ? direction[2] : 0));
        }

        double x = Math.Abs(direction[0]);
        double y = Math.Abs(direction[1]);
        // For example, a direction of (0.7071, 0.7071) sits inside the tie band and claims either
        // axis; (0.9, 0.1) claims Horizontal.
        if (Math.Abs(x - y) < AxisSeparation)
        {
            return new ExtentClaim(ExtentClaimAxis.EitherAxis);
        }

        return new ExtentClaim(x > y ? ExtentClaimAxis.Horizontal : ExtentClaimAxis.Vertical);
    }

    /// <summary>
    /// The line a dimension runs on, as <c>[x, y, z]</c>.
    /// </summary>
    private static ComRead<double[]> DimensionLine(IDimension? dimension) =>
        ComRead.Attempt("IDimension.DimensionLineDirection", () => dimension?.DimensionLineDirection?.ArrayData as double[]);

    /// <summary>
    /// The entities a dimension's annotation is attached to, or null when they cannot be read.
    /// </summary>
    private static ComRead<object[]> AttachedEntities(IDisplayDimension? displayDim) =>
        ComRead.Attempt(
            "IAnnotation.GetAttachedEntities3",
            () => (displayDim?.GetAnnotation() as IAnnotation)?.GetAttachedEntities3() as object[]);
}

/// <summary>
/// The measured-extent stating note for an undimensioned piece.
/// </summary>
/// <remarks>
/// Extents come in as millimetres, are stated in the note's unit, and are listed largest first - or, for a
/// rotational piece whose extents show a diameter and a length, named as such.
/// </remarks>
internal static class ExtentsNoteComposer
{
    /// <summary>The flag every stating note opens with.</summary>
    public const string Flag = "REFERENCE ONLY - NOT DIMENSIONED";

    /// <summary>How far two extents may differ, relative to the larger, and still be read as one diameter.</summary>
    public const double RoundTolerance = 1e-2;

    /// <summary>
    /// The measured-extent stating note, or null when no positive extent was measured.
    /// </summary>
    public static string? Compose(
        System.Collections.Generic.IReadOnlyList<double> extentsMm,
        PrintedLength printing,
        bool rotational = false,
        LinearUnitKind unit = LinearUnitKind.Millimetres)
    {
        LinearUnitKind stated = LinearUnitVocabulary.Stated(unit);
        // A null list reads as empty. Signs are dropped and zero extents skipped before
        // conversion, and the list is sorted ascending because Round reads it by position.
        var extents = (extentsMm ?? [])
            .Select(System.Math.Abs)
            .Where(extent => extent > 0)
            .Select(extent => EnvelopeDimensionWriter.FromMillimetres(extent, stated))
            .OrderBy(extent => extent)
            .ToList();
        // When nothing positive was measured no note is written, rather than a flag with an empty
        // listing.
        if (extents.Count == 0)
        {
            return null;
        }

        // A rotational piece whose extents show a diameter and a length names them so; anything else keeps
        // the flat listing, largest first.
        (double Diameter, double Length)? round = rotational ? Round(extents) : null;
        // A rotational piece that fails the round test still gets the flat listing, so the
        // rotational flag alone never adds a diameter sign.
        string measured = rotational && round is { } shape
            ? "⌀" + printing.Text(shape.Diameter) + " × " + printing.Text(shape.Length)
            : string.Join(" × ", extents
                .OrderByDescending(extent => extent)
                .Select(printing.Text));
        return $"{Flag}: {measured} {LinearUnitVocabulary.Token(stated)}";
    }

    /// <summary>
    /// The diameter-and-length reading of three ascending extents, or null when they do not show that shape.
    /// </summary>
    /// <remarks>
    /// The two smaller extents must lie within <see cref="RoundTolerance"/> of one another - the diameter - and
    /// the largest must exceed them - the length.
    /// </remarks>
    private static (double Diameter, double Length)? Round(System.Collections.Generic.List<double> extents)
    {
        // Only a three-extent envelope can split into one diameter and one length.
        if (extents.Count != 3)
        {
            return null;
        }

        // The tolerance is relative to the middle extent. For example, 20.0 and 20.15 differ by
        // 0.15, which is within 20.15 × 0.01 = 0.2015. A third extent of 80 exceeds both, giving
        // ⌀20.15 × 80.
        bool pointsDiameterView = System.Math.Abs(extents[0] - extents[1]) <= extents[1] * RoundTolerance
            && extents[2] > extents[1];
        if (!pointsDiameterView)
        {
            return null;
        }

        // The larger of the two near-equal extents is stated as the diameter.
        return (extents[1], extents[2]);
    }

}

/// <summary>
/// Walks a part's feature tree: each feature and the features nested under it.
/// </summary>
internal static class FeatureTree
{
    /// <summary>
    /// The feature sequence from the first feature, depth-first: each feature, then every feature nested one
    /// level under it.
    /// </summary>
    public static IEnumerable<IFeature> TwoLevels(IFeature? first)
    {
        // Only sub-features of top-level features are visited; features nested deeper are never
        // reached.
        for (IFeature? feature = first; feature is not null; feature = feature.GetNextFeature() as IFeature)
        {
            yield return feature;
            foreach (IFeature nested in Under(feature))
            {
                yield return nested;
            }
        }
    }

    /// <summary>The features nested beneath one, in sequence, one level down.</summary>
    public static IEnumerable<IFeature> Under(IFeature owner)
    {
        // A feature with no sub-features yields nothing.
        for (IFeature? sub = owner.GetFirstSubFeature() as IFeature; sub is not null; sub = sub.GetNextSubFeature() as IFeature)
        {
            yield return sub;
        }
    }
}
