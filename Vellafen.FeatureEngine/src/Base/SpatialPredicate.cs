namespace Vellafen.FeatureEngine.Base;

/// <summary>How the subject body must sit relative to the volume: contained, or merely reaching it.</summary>
public enum SpatialFit
{
    /// <summary>
    /// The subject's bounding box overlaps the volume's on every axis. Deliberately
    /// box-versus-box: this declares the LAYOUT, not solid containment, because a
    /// finished part inside a machining stock touches the stock's boundary, not its
    /// interior.
    /// </summary>
    Intersects,

    /// <summary>The subject's bounding box lies inside the volume's, inclusive of the boundary.</summary>
    Contained
}

/// <summary>The verdict the spatial probe returns for a declared predicate.</summary>
public enum SpatialOutcome
{
    /// <summary>No predicate was declared (the default), so nothing was inferred and nothing was checked.</summary>
    NotDeclared,

    /// <summary>A Contained predicate held on the measured boxes within tolerance.</summary>
    Contained,

    /// <summary>An Intersects predicate held: the subject's box reaches the volume's.</summary>
    Reached,

    /// <summary>The measurement was taken and the predicate does not hold.</summary>
    Violated,

    /// <summary>
    /// A predicate was declared but either box could not be read, so its truth value
    /// was never evaluated. Distinct from <see cref="Violated"/>: "verified false" and
    /// "could not be verified" are not the same claim.
    /// </summary>
    Unchecked
}
