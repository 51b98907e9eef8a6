using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// The reading of one part's per-face draft against its mould parting direction.
/// </summary>
/// <param name="MinDraftDeg">Signed draft of the least-supported sampled face, in degrees. An
/// overhang reads as a NEGATIVE value; a face at exactly 0° is parallel to the pull direction.</param>
/// <param name="MaxDraftDeg">Signed draft of the most-supported sampled face, in degrees.</param>
/// <param name="Verdict">The part's aggregate verdict against the required draft.</param>
/// <param name="SampledNormals">How many face normals the reading rests on.</param>
public readonly record struct DraftReading(double MinDraftDeg, double MaxDraftDeg,
    DraftVerdict Verdict, int SampledNormals);

/// <summary>
/// Pure classification of a part's faces against its mould pull: the draft each face normal
/// makes with the pull direction, and whether the part as a whole releases cleanly, lacks the
/// required draft, carries an undercut, or straddles the pull.
/// </summary>
public static class DraftRule
{
    /// <summary>
    /// The default draft a part is confirmed against: 1°. Raising it is the caller's choice.
    /// </summary>
    public const double DefaultRequiredDraftDeg = 1.0;

    /// <summary>
    /// A part whose drafts all lie within this many degrees of zero has faces that run along the
    /// pull: its verdict is <see cref="DraftVerdict.PerpendicularToPull"/>.
    /// </summary>
    public const double PerpendicularToleranceDeg = 0.05;

    /// <summary>The label for the core side of the mould.</summary>
    public const string CoreSide = "core";

    /// <summary>The label for the cavity side of the mould.</summary>
    public const string CavitySide = "cavity";

    /// <summary>The reading when nothing could be sampled — no parting direction or no readable
    /// normal — so nothing is asserted.</summary>
    public static DraftReading Unreadable => new(0.0, 0.0, DraftVerdict.Unknown, 0);

    /// <summary>
    /// The draft angle, in degrees, between a face and the pull direction, from the face's outward
    /// normal. Positive toward the pull, 0 for a face parallel to it, negative for an undercut.
    /// </summary>
    public static double DraftAngleDeg(double[] outwardNormal, double[] pullDirection)
    {
        // The dot product is clamped because rounding can push it just past ±1, where Asin returns
        // NaN. Asin rather than Acos gives the angle from the face's plane: a normal along the
        // pull gives 90°, one perpendicular to it gives 0°.
        double cos = Math.Clamp(SurfaceClassificationReader.Dot3(outwardNormal, pullDirection), -1.0, 1.0);
        return MeasurementPrecision.AngleDegFromRadians(Math.Asin(cos));
    }

    /// <summary>
    /// Reads one part's drafts against a pull direction: the min (the least-supported face), the
    /// max, and the resulting verdict. Normals that are missing or too short are simply not
    /// sampled — the reading is exactly as good as its normals, no more.
    /// </summary>
    public static DraftReading Read(IReadOnlyList<double[]> outwardNormals, double[]? pullDirection,
        double requiredDraftDeg)
    {
        // No pull direction or no normals means nothing can be asserted, so the reading is Unknown
        // with zero samples rather than a zero-degree pass.
        if (pullDirection is not { Length: >= 3 } || outwardNormals is null || outwardNormals.Count == 0)
            return Unreadable;
        // Sentinels chosen so the first sampled draft replaces both; they never survive, because a
        // zero sample count returns early.
        double min = double.MaxValue;
        double max = double.MinValue;
        int sampled = 0;
        foreach (double[]? normal in outwardNormals)
        {
            // Short or null normals are skipped rather than failing the whole reading.
            if (normal is null || normal.Length < 3) continue;
            double draft = DraftAngleDeg(normal, pullDirection);
            min = Math.Min(min, draft);
            max = Math.Max(max, draft);
            sampled++;
        }
        // Every normal was unusable; returning the sentinels would report huge bogus drafts.
        if (sampled == 0) return Unreadable;
        return new DraftReading(min, max, Classify(min, max, requiredDraftDeg), sampled);
    }

    /// <summary>
    /// Classifies a part pulled against <paramref name="requiredDraftDeg"/> (degrees, ≥ 0; default
    /// <see cref="DefaultRequiredDraftDeg"/>).
    /// </summary>
    public static DraftVerdict Classify(double minDraftDeg, double maxDraftDeg, double requiredDraftDeg)
    {
        // A negative required draft is treated as zero, so the bar is never below zero.
        double bar = Math.Max(0.0, requiredDraftDeg);
        // Straddling is checked first: a part with faces clearly on both sides of the pull is
        // reported as such even though each side alone might pass. E.g. min -3°, max 4°, bar 1° →
        // Straddles.
        if (minDraftDeg < -bar && maxDraftDeg > bar) return DraftVerdict.Straddles;
        // Checked before the insufficient-draft test, which would otherwise catch every all-zero
        // part since 0 < bar.
        if (Math.Abs(minDraftDeg) <= PerpendicularToleranceDeg
            && Math.Abs(maxDraftDeg) <= PerpendicularToleranceDeg)
            return DraftVerdict.PerpendicularToPull;
        // Either extreme below the bar in magnitude fails; e.g. min 0.5°, max 10°, bar 1° →
        // InsufficientDraft.
        if (Math.Abs(minDraftDeg) < bar || Math.Abs(maxDraftDeg) < bar)
            return DraftVerdict.InsufficientDraft;
        // Past the earlier tests both extremes are at least the bar in magnitude and not
        // straddling, so min's sign settles the side.
        return minDraftDeg > 0.0 ? DraftVerdict.Positive : DraftVerdict.Negative;
    }

    /// <summary>
    /// True when the verdict is a finding: the part straddles the pull, carries a negative value,
    /// or sits below the required draft.
    /// </summary>
    public static bool NeedsAttention(DraftVerdict verdict) => verdict is
        DraftVerdict.Straddles or DraftVerdict.Negative or DraftVerdict.InsufficientDraft;

    /// <summary>
    /// The mould side a part's faces lie on, named from the sum of its min and max draft:
    /// negative → the cavity; otherwise the core.
    /// </summary>
    public static string SideOfPull(DraftReading reading) =>
        reading.MinDraftDeg + reading.MaxDraftDeg >= 0.0 ? CoreSide : CavitySide;
}
