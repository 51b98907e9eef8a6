namespace Vellafen.Drawings.Execution;

using Vellafen.FeatureEngine.Context;

using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Model;

/// <summary>
/// One overall size a plan has stated as a drawn dimension: its value, and
/// the exact directions the plan named. <see cref="ClaimsOnlyOne"/> marks
/// the one form that ignores direction: a stated rotational envelope,
/// which defines a single size however often it is named or whichever way
/// around its circles it is dimensioned.
/// </summary>
internal sealed record StatedSize(double ValueMm, IReadOnlyList<Vec3> Along, bool ClaimsOnlyOne = false)
{
    /// <summary>
    /// Every model axis as a unit direction: a size stated along all of
    /// them matches an extent whichever axis it lies along.
    /// </summary>
    public static readonly IReadOnlyList<Vec3> AlongAnyAxis = Enum.GetValues<EnvelopeDimensionWriter.ModelAxis>()
        .Select(EnvelopeDimensionWriter.UnitVector).ToList();

    /// <summary>
    /// One stated fact that the extent is this size however its geometry is
    /// measured – a rotational envelope, whose circles the stated facts on
    /// its enclosing plan state only partially.
    /// </summary>
    public static StatedSize OfOneExtent(double valueMm)
        => new(valueMm, AlongAnyAxis, ClaimsOnlyOne: true);
}

/// <summary>
/// The sizes facts one billing scope stated – the unclaimed ones its own
/// dimensions state, and the ones simple dimensions on views sharing its
/// model state – with the claims already resolved, so every extent is
/// asked for the same statement.
/// </summary>
internal sealed class StatedSizes
{
    private readonly List<StatedSize> _unclaimed;
    private readonly Lazy<List<StatedSize>> _elsewhere;
    private readonly bool _rotationalEnvelope;
    private readonly double? _sheetThicknessMm;
    /// <summary>
    /// Values already matched; only a stated rotational envelope reads them back, to bill the same
    /// size again.
    /// </summary>
    private readonly List<double> _claimed = new();

    public StatedSizes(
        IEnumerable<StatedSize> here,
        Func<IEnumerable<StatedSize>> elsewhere,
        bool rotationalEnvelope,
        double? sheetThicknessMm)
    {
        // Materialised once: claims remove entries from these lists, and
        // the other scopes are read only when first needed.
        _unclaimed = here.ToList();
        // Deferred so the other scopes are gathered only when this scope cannot match an extent
        // itself.
        _elsewhere = new Lazy<List<StatedSize>>(() => elsewhere().ToList());
        _rotationalEnvelope = rotationalEnvelope;
        _sheetThicknessMm = sheetThicknessMm;
    }

    /// <summary>
    /// Whether an extent along a direction is one a stated size already
    /// bills: a value-and-direction match among this scope's sizes, else
    /// among the other scopes' ones. A match is recorded as claimed.
    /// </summary>
    public bool States(double extentMm, Vec3 along)
    {
        // A rotational envelope already claimed keeps matching its value here, without using up
        // another stated size.
        if (StatesTheSize(extentMm))
            return true;
        // This scope is searched first; the other scopes are tried only when nothing here matches.
        if ((ClaimFrom(_unclaimed, extentMm, along)
                ?? ClaimFrom(_elsewhere.Value, extentMm, along)) is not { } value)
            return false;
        // Recorded even when the stated size stays listed, so a later extent of the same value can
        // match through the envelope rule.
        _claimed.Add(value);
        return true;
    }

    /// <summary>
    /// Whether an extent is the size one stated rotational envelope bills:
    /// measuring around its axis, the swept outline reaches it whichever
    /// way the part is dimensioned and however often it is named. No claim
    /// follows: the envelope is billed once.
    /// </summary>
    public bool StatesTheSize(double extentMm)
        => _rotationalEnvelope && _claimed.Any(value
            => EnvelopeDimensionWriter.Matches(value, extentMm));

    /// <summary>
    /// The extents along model axes that no stated size bills, single
    /// occurrences included: a part dimensioned only on some views leaves
    /// its few‑instance extents unbilled to the instance they sit in, and
    /// the package measures them in the charts where they appear.
    /// </summary>
    public IReadOnlyList<double> Missing(IReadOnlyList<double> extentsXyzMm)
        => (extentsXyzMm ?? Array.Empty<double>())
            .Zip(StatedSize.AlongAnyAxis, (extent, axis) => (extent: Math.Abs(extent), axis))
            .Where(extent => extent.extent > 0 && !States(extent.extent, extent.axis))
            .Select(extent => extent.extent)
            .ToList();

    /// <summary>
    /// Returns the matched value, or null when no stated size in the list has a matching value
    /// along a parallel direction.
    /// </summary>
    private double? ClaimFrom(List<StatedSize> unclaimed, double extentMm, Vec3 along)
    {
        // The first pass skips envelopes, so a directional fact is used before an envelope that
        // could also match.
        var index = unclaimed.FindIndex(
            stated => !stated.ClaimsOnlyOne
                && EnvelopeDimensionWriter.StatesTheExtent(
                    stated.ValueMm, extentMm, _sheetThicknessMm)
                && stated.Along.Any(direction => ParallelDirections.Parallel(direction, along)));
        // Directional facts are preferred; a size none of them states is
        // claimed by an envelope that states it.
        if (index < 0)
            index = unclaimed.FindIndex(
                stated => EnvelopeDimensionWriter.StatesTheExtent(
                        stated.ValueMm, extentMm, _sheetThicknessMm)
                    && stated.Along.Any(direction => ParallelDirections.Parallel(direction, along)));
        // Neither pass matched, so nothing is claimed and the list is unchanged.
        if (index < 0)
            return null;
        // Only envelopes are removed below; a directional size stays listed and can match further
        // extents of the same value.
        var claimed = unclaimed[index];
        // An envelope states a single size, so it is claimed only once.
        if (claimed.ClaimsOnlyOne)
            unclaimed.RemoveAt(index);
        return claimed.ValueMm;
    }
}
