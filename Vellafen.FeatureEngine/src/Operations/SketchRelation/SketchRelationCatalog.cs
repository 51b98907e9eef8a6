using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// Public catalog and alias resolution for add_sketch_relation wire names (ISketchManager.SketchAddConstraints).
/// </summary>
public static class SketchRelationCatalog
{
    public const int SymmetryAxisEntities = 1;

    /// <summary>
    /// The SketchAddConstraints string that creates a relation of the given solver type.
    /// Includes the point-pair markers. null when no string creates a relation of that type.
    /// </summary>
    public static string? ConstraintStringFor(int solverType)
        => ConstraintStringsBySolverType.TryGetValue(solverType, out var constraintString)
            ? constraintString
            : null;

    /// <summary>The string that creates a relation of the given type; throws when none does.</summary>
    public static string ConstraintStringCreating(swConstraintType_e solverType)
        => ConstraintStringFor((int)solverType)
            ?? throw new ArgumentOutOfRangeException(nameof(solverType), solverType,
                "no SketchAddConstraints string creates this relation type");

    /// <summary>Canonical wire names in declaration order, comma-joined — for error messages and schemas.</summary>
    public static string ValidTypesList => string.Join(", ", WireNames);

    /// <summary>
    /// Entities the canonical relation consumes, per the catalog. Throws for a name the catalog does not list.
    /// </summary>
    public static int EntityCountFor(string canonical) => EntityCounts[canonical];

    /// <summary>Count-keyed guidance for how many entities each kind of relation takes, for validation errors.</summary>
    public static string ArityGuidance =>
        $"One entity: {NamesTaking(1)}. Two: {NamesTaking(2)}. " +
        $"Three (two entities + a centerline to mirror about): {NamesTaking(3)}.";

    /// <summary>
    /// Lists names in Definitions order, so ArityGuidance follows the catalog order.
    /// </summary>
    private static string NamesTaking(int entityCount) =>
        string.Join(", ", Definitions.Where(d => d.EntityCount == entityCount).Select(d => d.WireName));

    /// <summary>
    /// Returns false, with both outputs empty, for null, blank, unknown or symbol-only input; on
    /// true the outputs are a canonical wire name and its SketchAddConstraints string.
    /// </summary>
    public static bool TryResolve(string? input, out string canonical, out string constraintString)
    {
        // Outputs are set before any early return because out parameters must be assigned on every
        // path.
        canonical = "";
        constraintString = "";

        if (string.IsNullOrWhiteSpace(input))
            return false;

        // Whitespace-only input is already rejected above; this catches input with no letters or
        // digits, e.g. "--" normalizes to "".
        var key = Normalize(input);
        if (key.Length == 0)
            return false;

        // Alias keys are already normalized, so "Right-Angle", "right angle" and "RIGHTANGLE" all
        // find "rightangle" and resolve to perpendicular.
        if (!Aliases.TryGetValue(key, out var c))
            return false;

        canonical = c;
        // Every alias maps to a canonical name listed in Definitions, so this lookup does not
        // miss.
        constraintString = ConstraintStrings[c];
        return true;
    }

    /// <summary>
    /// Keeps only letters and digits and lowercases them, e.g. "Equal_Radius" becomes
    /// "equalradius".
    /// </summary>
    private static string Normalize(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Every wire name add_sketch_relation accepts: wire name → SketchAddConstraints string,
    /// the number of selected entities it takes, and the swConstraintType_e the relation
    /// reports once the editor creates it. ConstraintStrings, EntityCounts and WireNames derive from it.
    /// </summary>
    public static readonly IReadOnlyList<SketchRelationDefinition> Definitions =
    [
        new("coincident", "sgCOINCIDENT", 2, swConstraintType_e.swConstraintType_COINCIDENT),
        new("horizontal", "sgHORIZONTAL2D", 1, swConstraintType_e.swConstraintType_HORIZONTAL),
        new("vertical", "sgVERTICAL2D", 1, swConstraintType_e.swConstraintType_VERTICAL),
        new("parallel", "sgPARALLEL", 2, swConstraintType_e.swConstraintType_PARALLEL),
        new("perpendicular", "sgPERPENDICULAR", 2, swConstraintType_e.swConstraintType_PERPENDICULAR),
        new("collinear", "sgCOLINEAR", 2, swConstraintType_e.swConstraintType_COLINEAR),
        new("equal", "sgSAMELENGTH", 2, swConstraintType_e.swConstraintType_SAMELENGTH),
        new("coradial", "sgCORADIAL", 2, swConstraintType_e.swConstraintType_CORADIAL),
        new("concentric", "sgCONCENTRIC", 2, swConstraintType_e.swConstraintType_CONCENTRIC),
        new("tangent", "sgTANGENT", 2, swConstraintType_e.swConstraintType_TANGENT),
        new("midpoint", "sgATMIDDLE", 2, swConstraintType_e.swConstraintType_ATMIDDLE),
        new("symmetric", "sgSYMMETRIC", 3, swConstraintType_e.swConstraintType_SYMMETRIC),
        new("fix", "sgFIXED", 1, swConstraintType_e.swConstraintType_FIXED),
    ];

    // Wire name (case-insensitive) → SketchAddConstraints string.
    public static readonly IReadOnlyDictionary<string, string> ConstraintStrings =
        Definitions.ToDictionary(d => d.WireName, d => d.ConstraintString, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Static initializers run in textual order, so these derived maps must stay below Definitions
    /// or they would read it as null. ToDictionary throws on a duplicate wire name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> EntityCounts =
        Definitions.ToDictionary(d => d.WireName, d => d.EntityCount, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps Definitions order, which ValidTypesList relies on.
    /// </summary>
    public static readonly string[] WireNames =
        Definitions.Select(d => d.WireName).ToArray();

    // Point-pair markers, keyed by the solver type they report.
    private static readonly IReadOnlyDictionary<int, string> PointPairConstraintStrings =
        new Dictionary<int, string>
        {
            [25] = "sgHORIZONTALPOINTS2D",
            [26] = "sgVERTICALPOINTS2D",
        };

    // Solver type → constraint string, for readback.
    private static readonly IReadOnlyDictionary<int, string> ConstraintStringsBySolverType =
        Definitions.Select(d => KeyValuePair.Create((int)d.SolverType, d.ConstraintString))
            .Concat(PointPairConstraintStrings)
            .ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Later entries overwrite earlier ones with the same normalized key, so an alias shared by two
    /// relations resolves to the one added last.
    /// </summary>
    private static void Add(Dictionary<string, string> map, string canonical, string[] aliases)
    {
        map[Normalize(canonical)] = canonical;
        foreach (var a in aliases)
            map[Normalize(a)] = canonical;
    }

    /// <summary>
    /// Declared after Definitions. BuildAliases uses only Normalize and literals, so its place in
    /// the field order does not matter.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Aliases = BuildAliases();

    private static Dictionary<string, string> BuildAliases()
    {
        // Ordinal is enough here: keys are lowercased by Normalize before insertion and before
        // lookup.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        Add(map, "coincident", ["coincidence", "coincide"]);
        Add(map, "horizontal", ["horiz", "h"]);
        Add(map, "vertical", ["vert", "v"]);
        Add(map, "parallel", ["parallelism"]);
        Add(map, "perpendicular", ["perp", "normal", "orthogonal", "ortho", "rightangle"]);
        Add(map, "collinear", ["colinear", "colinearrelation"]);
        Add(map, "equal", ["equallength", "samelength", "same", "equalradius", "equalradii", "sameradius", "samesize"]);
        Add(map, "coradial", ["coradius"]);
        Add(map, "concentric", ["concentricity", "coaxial"]);
        Add(map, "tangent", ["tangency", "tangential"]);
        Add(map, "midpoint", ["atmidpoint", "atmiddle", "middle", "mid"]);
        Add(map, "symmetric", ["symmetry", "symmetrical", "symmetryabout"]);
        Add(map, "fix", ["fixed", "lock", "locked", "pin", "pinned", "ground", "grounded", "anchor"]);
        return map;
    }
}
