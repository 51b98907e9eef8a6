using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Operations.HoleWizard;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// Every diameter-like scalar an Hole Wizard hole definition exposes, and
/// where each one belongs. No single member of IWizardHoleFeatureData2 is
/// the bore for every hole type, so the set written is derived from the
/// feature's own family.
/// </summary>
public static class HoleDiameterMembers
{
    /// <summary>Drilled hole bore, in the order readers should trust them.</summary>
    private static readonly HoleDiameterMember[] DrilledBore =
    {
        HoleDiameterMember.HoleDiameter,
        HoleDiameterMember.Diameter,
        HoleDiameterMember.ThruHoleDiameter,
    };

    /// <summary>
    /// A tapped/pipe-tapped hole carries the drill as well, and the drill —
    /// not Diameter — is what the hole cuts, so it is tried first.
    /// </summary>
    private static readonly HoleDiameterMember[] TappedBore =
    {
        HoleDiameterMember.TapDrillDiameter,
        HoleDiameterMember.HoleDiameter,
        HoleDiameterMember.Diameter,
        HoleDiameterMember.ThruHoleDiameter,
    };

    /// <summary>
    /// Thread-class sizes a tapped hole carries besides its bore; they are written alongside the
    /// bore so the whole thread definition moves together.
    /// </summary>
    private static readonly HoleDiameterMember[] ThreadCompanions =
    {
        HoleDiameterMember.MinorDiameter,
        HoleDiameterMember.MajorDiameter,
        HoleDiameterMember.ThreadDiameter,
    };

    /// <summary>
    /// A counterbore has only one recess member, so that recess is the only companion.
    /// </summary>
    private static readonly HoleDiameterMember[] CounterBoreCompanions =
    {
        HoleDiameterMember.CounterBoreDiameter,
    };

    /// <summary>
    /// Both countersink and counterdrill recesses are listed, because a countersink hole may expose
    /// either.
    /// </summary>
    private static readonly HoleDiameterMember[] CounterSinkCompanions =
    {
        HoleDiameterMember.CounterSinkDiameter,
        HoleDiameterMember.CounterDrillDiameter,
    };

    /// <summary>The bore candidates for a family, drilled one first.</summary>
    public static IReadOnlyList<HoleDiameterMember> BoreCandidates(HoleFamily family) =>
        family is HoleFamily.Tap or HoleFamily.PipeTap ? TappedBore : DrilledBore;

    /// <summary>Recess / thread-class companions for a family. Empty for a plain drilled hole.</summary>
    public static IReadOnlyList<HoleDiameterMember> Companions(HoleFamily family) => family switch
    {
        HoleFamily.Tap or HoleFamily.PipeTap => ThreadCompanions,
        HoleFamily.Counterbore => CounterBoreCompanions,
        HoleFamily.Countersink => CounterSinkCompanions,
        _ => Array.Empty<HoleDiameterMember>(),
    };

    /// <summary>
    /// The family's companions plus the members also present on this hole,
    /// without the family's bore candidates and without repeats.
    /// </summary>
    public static IReadOnlyList<HoleDiameterMember> Companions(
        HoleFamily family, IEnumerable<HoleDiameterMember> alsoPresent)
    {
        // Bore candidates are taken out so a member is never counted as both bore and companion,
        // even if a hole reports it as present.
        var bore = BoreCandidates(family);
        // Family companions come first and Distinct keeps the first occurrence, so the family's
        // expected order survives any extra members reported for this hole.
        return Companions(family).Concat(alsoPresent)
            .Where(m => !bore.Contains(m))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Every member a data interface carries: those that read a finite,
    /// strictly positive size.
    /// </summary>
    public static IReadOnlyList<HoleDiameterMember> Present(IWizardHoleFeatureData2 data) =>
        Enum.GetValues<HoleDiameterMember>()
            .Where(m => Read(data, m) is not null)
            .ToList();

    /// <summary>
    /// Every member a request may legitimately write against a data interface:
    /// the family's bore candidates plus its companions.
    /// </summary>
    public static IReadOnlyList<HoleDiameterMember> WriteSet(HoleFamily family) =>
        WriteSet(family, Array.Empty<HoleDiameterMember>());

    /// <summary>
    /// The family's write set, also admitting any member given as present on
    /// this hole even when the family table does not expect it.
    /// </summary>
    public static IReadOnlyList<HoleDiameterMember> WriteSet(
        HoleFamily family, IEnumerable<HoleDiameterMember> alsoPresent) =>
        BoreCandidates(family)
            .Concat(Companions(family, alsoPresent))
            .Distinct()
            .ToList();

    /// <summary>
    /// Read one member. A member that throws, or a reading that is not finite
    /// and strictly positive, is absent.
    /// </summary>
    public static double? Read(IWizardHoleFeatureData2 data, HoleDiameterMember member)
    {
        // Members a hole type does not support can throw from the COM getter; catching here lets
        // Present probe every enum value without aborting.
        try
        {
            // An enum value with no mapped property reads 0, which the positivity check below
            // turns into absent.
            double value = member switch
            {
                HoleDiameterMember.HoleDiameter => data.HoleDiameter,
                HoleDiameterMember.Diameter => data.Diameter,
                HoleDiameterMember.ThruHoleDiameter => data.ThruHoleDiameter,
                HoleDiameterMember.TapDrillDiameter => data.TapDrillDiameter,
                HoleDiameterMember.MinorDiameter => data.MinorDiameter,
                HoleDiameterMember.MajorDiameter => data.MajorDiameter,
                HoleDiameterMember.ThreadDiameter => data.ThreadDiameter,
                HoleDiameterMember.CounterBoreDiameter => data.CounterBoreDiameter,
                HoleDiameterMember.CounterDrillDiameter => data.CounterDrillDiameter,
                HoleDiameterMember.CounterSinkDiameter => data.CounterSinkDiameter,
                _ => 0d,
            };
            // Zero, negative, NaN and infinity all count as "not carried", so a hole type that
            // leaves a member at 0 never puts that member in Present.
            return double.IsFinite(value) && value > 0 ? value : null;
        }
        catch
        {
            // A throwing getter is treated exactly like an unset one, so callers only ever see a
            // usable size or null.
            return null;
        }
    }

    /// <summary>
    /// Write one member. A setter that throws returns false rather than
    /// propagating, and a non-finite or non-positive size is refused before
    /// the call: SolidWorks would otherwise surface it as a COM error far from
    /// the real cause.
    /// </summary>
    public static bool Write(IWizardHoleFeatureData2 data, HoleDiameterMember member, double meters)
    {
        // Rejected before touching COM, so a bad size never reaches the feature data at all.
        if (!double.IsFinite(meters) || meters <= 0) return false;
        // The true result below only means the setter call returned; whether the geometry moved is
        // decided afterwards by measurement.
        try
        {
            // Each case assigns exactly one property; nothing else on the data object is touched
            // here.
            switch (member)
            {
                case HoleDiameterMember.HoleDiameter: data.HoleDiameter = meters; break;
                case HoleDiameterMember.Diameter: data.Diameter = meters; break;
                case HoleDiameterMember.ThruHoleDiameter: data.ThruHoleDiameter = meters; break;
                case HoleDiameterMember.TapDrillDiameter: data.TapDrillDiameter = meters; break;
                case HoleDiameterMember.MinorDiameter: data.MinorDiameter = meters; break;
                case HoleDiameterMember.MajorDiameter: data.MajorDiameter = meters; break;
                case HoleDiameterMember.ThreadDiameter: data.ThreadDiameter = meters; break;
                case HoleDiameterMember.CounterBoreDiameter: data.CounterBoreDiameter = meters; break;
                case HoleDiameterMember.CounterDrillDiameter: data.CounterDrillDiameter = meters; break;
                case HoleDiameterMember.CounterSinkDiameter: data.CounterSinkDiameter = meters; break;
                // An unmapped member reports failure instead of claiming a write that never
                // happened.
                default: return false;
            }
            // No read-back is done here, so a setter that silently ignores the value still returns
            // true.
            return true;
        }
        catch
        {
            // Any COM or setter exception is swallowed into false, so one member failing never
            // stops the caller's loop over the write set.
            return false;
        }
    }

    /// <summary>All dimension values the feature exposes, keyed by member.</summary>
    public static IReadOnlyDictionary<HoleDiameterMember, double> ReadAll(
        IWizardHoleFeatureData2 data, HoleFamily family)
    {
        // Keyed by member, so a later before/after comparison pairs values member by member rather
        // than by position.
        var values = new Dictionary<HoleDiameterMember, double>();
        // The write set is widened with Present(data), so members the family table does not expect
        // are still snapshotted when this hole carries them.
        foreach (var member in WriteSet(family, Present(data)))
            if (Read(data, member) is { } value) values[member] = value;
        return values;
    }

    /// <summary>True when every value in <paramref name="before"/> is matched in <paramref name="after"/>.</summary>
    public static bool SameValues(
        IReadOnlyDictionary<HoleDiameterMember, double> before,
        IReadOnlyDictionary<HoleDiameterMember, double> after,
        double toleranceMeters)
    {
        // A member that appears or disappears between snapshots changes the count and fails the
        // comparison, even when every shared value matches.
        if (before.Count != after.Count) return false;
        // Each value is compared within tolerance, not for exact equality, since rebuild
        // round-trips can shift doubles slightly.
        foreach (var (member, value) in before)
            if (!after.TryGetValue(member, out var now) || Math.Abs(now - value) > toleranceMeters)
                return false;
        // Two empty snapshots compare as the same.
        return true;
    }
}
