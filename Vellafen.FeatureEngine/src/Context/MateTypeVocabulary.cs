/*
 * Holds one table of mate types: each entry binds a kind, its wire name, its SolidWorks
 * enumeration value, how it is applied, and the entities it takes in order. Three lookups are
 * built from that table: by kind, by SolidWorks type, and by a canonicalised text token that
 * covers wire names and aliases. The supported-type, alias and entity-order lists are rendered
 * from the same table, in table order. Static fields initialise in textual order, so every index
 * must stay declared after the table it reads.
 */
using SolidWorks.Interop.swconst;
using static SolidWorks.Interop.swconst.swMateType_e;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One row of the vocabulary. EntityOrder and UseWhen are free text that the list properties render
/// verbatim, and only the hinge row sets the limited fields.
/// </summary>
public sealed record MateTypeDefinition(
    MateKind Kind,
    string WireName,
    swMateType_e SwType,
    MateApplication Application,
    int EntityCount,
    string EntityOrder,
    string UseWhen,
    IReadOnlyList<string> Aliases,
    //The entity count of the limit-mate form, when it differs from EntityCount.
    //A hinge with both angle limits is six entities; the same joint without limits is four.
    int? LimitedEntityCount = null,
    string? LimitedEntityOrder = null,
    //True when AddMate5 has no argument the mate-data object could carry, but the old face-only
    //route still asked SolidWorks to make this mate type. It is a route, not a promise.
    bool EntityPairFallback = false)
{
    /// <summary>
    /// True only for the entity-pair rows, such as coincident or lock. It is false for every
    /// typed-data row, gear included, even though gear has the fallback flag.
    /// </summary>
    public bool ResolvesFacesAutonomously => Application == MateApplication.EntityPair;

    /// <summary>
    /// Uses the limited count only when the caller asks for the limited form and the row defines
    /// one. A limited hinge gives 6 and an unlimited hinge gives 4. A limited distance still gives
    /// 2, because that row sets no limited count.
    /// </summary>
    public int EntityCountWhen(bool limited) => limited && LimitedEntityCount is { } n ? n : EntityCount;
    /// <summary>
    /// Follows the same rule as the count: the limited order applies only when both the flag and
    /// the row's limited text are present.
    /// </summary>
    public string EntityOrderWhen(bool limited) => limited && LimitedEntityOrder is { } o ? o : EntityOrder;
}

/// <summary>
/// The mate types the tool maps, each tied to its SolidWorks enumeration value.
/// </summary>
public static class MateTypeVocabulary
{
    private const int PairEntities = 2;
    private const int TripleEntities = 3;
    private const int QuadEntities = 4;

    // The full limit-mate hinge form.
    private const int LimitedHingeEntities = 6;

    /// <summary>
    /// Row order sets the order of WireNames, SupportedList, AliasList and EntityOrderList. A
    /// second row with the same kind or SolidWorks type makes a ToDictionary call below throw while
    /// the class initialises, so the whole class becomes unusable.
    /// </summary>
    private static readonly MateTypeDefinition[] Definitions =
    {
        new(MateKind.Coincident, "coincident", swMateCOINCIDENT, MateApplication.EntityPair,
            PairEntities, "two planar faces, edges or vertices that must touch",
            "Two faces sit flush against each other.", new[] { "flush", "planar", "coplanar", "touching" }),
        new(MateKind.Concentric, "concentric", swMateCONCENTRIC, MateApplication.EntityPair,
            PairEntities, "two cylindrical faces or circular edges that must share an axis",
            "A shaft, pin or boss shares an axis with a bore or ring.", new[] { "coaxial", "coaxis", "axial" }),
        new(MateKind.Parallel, "parallel", swMatePARALLEL, MateApplication.EntityPair,
            PairEntities, "two planar faces or two axes that must stay parallel",
            "Two faces or axes stay parallel without touching.", Array.Empty<string>()),
        new(MateKind.Perpendicular, "perpendicular", swMatePERPENDICULAR, MateApplication.EntityPair,
            PairEntities, "two planar faces or axes that must meet at 90°",
            "Two faces or axes are held at 90°.", new[] { "normal", "orthogonal" }),
        new(MateKind.Tangent, "tangent", swMateTANGENT, MateApplication.EntityPair,
            PairEntities, "a curved face and the face or curve it must touch",
            "A cylinder or sphere rests on a face without overlapping it.", Array.Empty<string>()),
        new(MateKind.Distance, "distance", swMateDISTANCE, MateApplication.EntityPair,
            PairEntities,
            "the two entities the gap is measured between",
            "A fixed gap between two faces; with minDistanceMm + maxDistanceMm it becomes a limit mate that slides inside that range.",
            new[] { "gap", "offset" }),
        new(MateKind.Angle, "angle", swMateANGLE, MateApplication.EntityPair,
            PairEntities,
            "the two entities the angle is measured between",
            "A fixed angle between two faces or axes; with minAngleDeg + maxAngleDeg it becomes a limit mate that swings inside that range.",
            Array.Empty<string>()),
        new(MateKind.Lock, "lock", swMateLOCK, MateApplication.EntityPair,
            PairEntities, "the two COMPONENTS to weld (not faces)",
            "Two components move as one rigid body — all six degrees of freedom removed.",
            new[] { "locked", "rigid", "fixed", "weld" }),

        new(MateKind.Width, "width", swMateWIDTH, MateApplication.TypedData,
            QuadEntities, "widthFace1, widthFace2, tabFace1, tabFace2 — the two faces of the SLOT or channel first, then the two faces of the TAB that sits in it",
            "Centres a tab inside a slot or a plate inside a channel. This is how 'centred' is expressed as a constraint instead of a dimension.",
            new[] { "centred", "centered" }),
        new(MateKind.Symmetric, "symmetric", swMateSYMMETRIC, MateApplication.TypedData,
            TripleEntities, "entity1, entity2, symmetryPlane — the two entities to mirror, then the plane or planar face they are symmetric about",
            "Holds two entities symmetric about a plane, so moving one moves the other.",
            new[] { "symmetry" }),
        new(MateKind.ProfileCenter, "profileCenter", swMatePROFILECENTER, MateApplication.TypedData,
            PairEntities, "the two profiles (rectangular or circular faces) whose centres must coincide",
            "Centre-aligns two profiles — a boss on a pad, a plate on a plate — in one mate instead of two.",
            new[] { "profilecentre" }),
        new(MateKind.Hinge, "hinge", swMateHINGE, MateApplication.TypedData,
            QuadEntities, "concentricFace1, concentricFace2, coincidentFace1, coincidentFace2 — the two bores that share the pivot axis, then the two faces that seat against each other",
            "A single-axis pivot: concentric plus coincident in one mate. Add minAngleDeg + maxAngleDeg to limit the swing — that form takes two more entities, the faces the angle is measured between.",
            new[] { "pivot" }, LimitedHingeEntities,
            "concentricFace1, concentricFace2, coincidentFace1, coincidentFace2, angleFace1, angleFace2 — the pivot bores, the seating faces, then the two faces the swing angle is measured between"),
        new(MateKind.Slot, "slot", swMateSLOT, MateApplication.TypedData,
            PairEntities, "the slot face, then the axis, cylindrical face or slot that travels in it",
            "Constrains a pin, bolt or second slot to travel along a slot; slotConstraint chooses free travel, centred, a distance from one end, or a percentage.",
            Array.Empty<string>()),
        new(MateKind.CamFollower, "cam", swMateCAMFOLLOWER, MateApplication.TypedData,
            PairEntities, "the cam profile face, then the follower face",
            "Keeps a follower on a cam profile as the cam turns. Add it in SolidWorks: the 2020 API cannot.",
            new[] { "camfollower", "cam_follower" }),
        new(MateKind.Gear, "gear", swMateGEAR, MateApplication.TypedData,
            PairEntities, "the two cylindrical faces or axes that must turn together",
            "Couples two rotations at a ratio — gearRatioNumerator turns of the first per gearRatioDenominator of the second.",
            Array.Empty<string>(), EntityPairFallback: true),
        new(MateKind.RackPinion, "rackPinion", swMateRACKPINION, MateApplication.TypedData,
            PairEntities, "the rack's linear edge or face first, then the pinion's cylindrical face or axis",
            "Turns rotation into travel; give either pinionPitchDiameterMm or rackTravelPerRevolutionMm.",
            new[] { "rack_pinion", "rackandpinion", "rack" }),
        new(MateKind.Screw, "screw", swMateSCREW, MateApplication.TypedData,
            PairEntities, "the two cylindrical faces or axes — the screw, then what it drives",
            "Couples rotation to travel along the same axis; give either revolutionsPerMm or distancePerRevolutionMm.",
            new[] { "leadscrew" }),
        new(MateKind.UniversalJoint, "universalJoint", swMateUNIVERSALJOINT, MateApplication.TypedData,
            PairEntities, "the two shaft axes or cylindrical faces the joint couples",
            "Couples two shafts that meet at an angle.",
            new[] { "universal_joint", "universal", "ujoint", "cardan" }),
        new(MateKind.LinearCoupler, "linearCoupler", swMateLINEARCOUPLER, MateApplication.TypedData,
            PairEntities, "the two entities whose linear travel is coupled",
            "Couples two linear motions at a ratio — one slide moves couplerRatioNumerator per couplerRatioDenominator of the other.",
            new[] { "linear_coupler", "coupler" }),
    };

    /// <summary>
    /// Indexed by kind. Duplicate kinds throw here rather than one silently replacing the other.
    /// </summary>
    private static readonly IReadOnlyDictionary<MateKind, MateTypeDefinition> ByKind =
        Definitions.ToDictionary(d => d.Kind);

    /// <summary>
    /// Builds the case-insensitive token index. Unlike the other two indexes, it uses the indexer
    /// rather than Add, so a token that collides is not an error. A later row's token replaces an
    /// earlier one.
    /// </summary>
    private static IReadOnlyDictionary<string, MateTypeDefinition> BuildTokenIndex()
    {
        var index = new Dictionary<string, MateTypeDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in Definitions)
        {
            // Keys are canonicalised so that "rack_pinion" and "rackPinion" both land on the key
            // "rackpinion". The duplicate "camfollower" alias pair collapses to a single key for
            // the same row.
            index[Canonicalize(definition.WireName)] = definition;
            foreach (var alias in definition.Aliases)
                index[Canonicalize(alias)] = definition;
        }
        return index;
    }

    /// <summary>
    /// Declared after Definitions on purpose. If it came earlier, BuildTokenIndex would run against
    /// a null array.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, MateTypeDefinition> ByToken = BuildTokenIndex();

    /// <summary>
    /// Duplicate SolidWorks enumeration values throw here as well.
    /// </summary>
    private static readonly IReadOnlyDictionary<swMateType_e, MateTypeDefinition> BySwType =
        Definitions.ToDictionary(d => d.SwType);

    public static IReadOnlyList<MateTypeDefinition> All => Definitions;

    /// <summary>
    /// Keeps only letters and digits, then lowercases them. For example, "Cam_Follower" becomes
    /// "camfollower" and "universal joint" becomes "universaljoint".
    /// </summary>
    private static string Canonicalize(string token) =>
        new string([.. token.Where(char.IsLetterOrDigit)]).ToLowerInvariant();

    /// <summary>
    /// Throws KeyNotFoundException for any kind that has no row. Use it only for kinds known to be
    /// in the table.
    /// </summary>
    public static MateTypeDefinition For(MateKind kind) => ByKind[kind];

    /// <summary>
    /// Returns false for SolidWorks mate types the table does not map. In that case the out value
    /// is null despite the non-null annotation.
    /// </summary>
    public static bool TryResolve(swMateType_e swType, out MateTypeDefinition definition) =>
        BySwType.TryGetValue(swType, out definition!);

    // Wire name or any alias , punctuation, spacing and case all ignored.
    public static bool TryResolve(string token, out MateTypeDefinition definition)
    {
        // The out value must be assigned before the short-circuit below, because a blank token
        // skips TryGetValue entirely.
        definition = null!;
        // Null, empty or whitespace tokens fail without being canonicalised. Any other token is
        // matched after stripping punctuation and case, so "Rack-Pinion" resolves to the
        // rack-and-pinion row.
        return !string.IsNullOrWhiteSpace(token) && ByToken.TryGetValue(Canonicalize(token), out definition!);
    }

    // Derived, never restated, so a type someone adds is one change and cannot drift.
    public static IReadOnlyList<string> WireNames => [.. Definitions.Select(d => d.WireName)];
    /// <summary>
    /// Renders every wire name in table order, starting with "coincident, concentric, parallel".
    /// </summary>
    public static string SupportedList => string.Join(", ", WireNames);

    /// <summary>
    /// Rows with no aliases are left out. Each remaining row renders as its aliases joined by
    /// slashes and then its wire name, for example "flush/planar/coplanar/touching → coincident".
    /// Rows are separated by semicolons.
    /// </summary>
    public static string AliasList => string.Join("; ", Definitions
        .Where(d => d.Aliases.Count > 0)
        .Select(d => $"{string.Join("/", d.Aliases)} → {d.WireName}"));

    /// <summary>
    /// Produces one line per row, plus an extra line for each row that has a limited form.
    /// </summary>
    public static string EntityOrderList => string.Join("\n", Definitions.SelectMany(DescribeEntityOrders));

    private static IEnumerable<string> DescribeEntityOrders(MateTypeDefinition definition)
    {
        // Renders as, for example, "  hinge (4): concentricFace1, …", with the count in brackets
        // taken from the unlimited form.
        yield return $"  {definition.WireName} ({definition.EntityCount}): {definition.EntityOrder}";
        // Only rows with a limited count get the second line, so the hinge appears twice, as "(4)"
        // and then "limited (6)".
        if (definition.LimitedEntityCount is { } limited)
            yield return $"  {definition.WireName}, limited ({limited}): {definition.EntityOrderWhen(true)}";
    }
}
