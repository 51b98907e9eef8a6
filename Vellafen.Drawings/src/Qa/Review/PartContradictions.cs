namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// Whether a printed element is proven to contradict the part: it states a size of a feature it is
/// bound to, and the part measures that feature at another size. Proof needs both a measured size
/// and a binding, so a value near some other feature, or a feature the part did not measure, proves
/// nothing.
/// </summary>
public static class PartContradictions
{
    /// <summary>
    /// True when <paramref name="printed"/> states a size of <paramref name="feature"/> that the part
    /// does not have: a diameter (or radius) of a hole or round it is attached to, or an overall size
    /// of the part that none of its envelope extents has.
    /// </summary>
    public static bool Proven(PackFeature feature, PackElement printed, ReviewPack drawing)
    {
        ArgumentNullException.ThrowIfNull(feature);
        ArgumentNullException.ThrowIfNull(printed);
        ArgumentNullException.ThrowIfNull(drawing);
        if (!drawing.PartLoaded || printed is not PackDimension { Value: { } value } dimension || feature.Quantities is not { } measured)
        {
            return false;
        }

        // The part itself: an overall size stands against the envelope.
        if (feature.Id == FeatureCoverage.PartId)
        {
            return dimension.Overall && measured.EnvelopeMm.Count > 0
                   && !measured.EnvelopeMm.Any(extent => Math.Abs(extent - value) <= FeatureCoverage.SameSizeMm);
        }

        // A feature's diameter, stated by a dimension attached to that very feature.
        if (measured.DiameterMm is not { } diameter
            || !dimension.Attachments.Any(attachment => FeatureCoverage.Names(attachment, feature.SourceId)))
        {
            return false;
        }

        if (FeatureCoverage.IsDiametric(dimension))
        {
            return Math.Abs(value - diameter) > FeatureCoverage.SameSizeMm;
        }

        return dimension.Type == "radial" && Math.Abs(2 * value - diameter) > FeatureCoverage.SameSizeMm;
    }
}
