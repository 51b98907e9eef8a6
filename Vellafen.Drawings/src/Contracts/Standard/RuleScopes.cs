namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// The rule scopes — what a rule is allowed to speak for, kept in step with the
/// plugin (`VALID_RULE_SCOPES`, `PART_TYPE_SCOPES`, `RULE_SCOPES_BY_PART_TYPE` in
/// skill/commands/standards.mjs; plugin-code.test.mjs pins the three to one set).
///
/// `assembly/weldment` and `assembly/exploded` are scopes of their own: a welded assembly, and an exploded
/// view of an assembly, each learning rules of its own instead of riding `assembly`.
/// </summary>
public static class RuleScopes
{
    /// <summary>
    /// All scope values are compared ordinally, so case and spelling must match exactly.
    /// </summary>
    public const string Any = "any";
    public const string Machined = "machined";
    public const string SheetMetal = "sheet_metal";
    public const string Weldment = "weldment";
    public const string Molded = "molded";
    public const string Casting = "casting";
    public const string Assembly = "assembly";
    /// <summary>
    /// The "/" makes ClassOf treat this scope and AssemblyExploded as members of the Assembly
    /// class.
    /// </summary>
    public const string AssemblyWeldment = "assembly/weldment";
    public const string AssemblyExploded = "assembly/exploded";
    /// <summary>
    /// `part` is absent from All and PartTypes, so Known("part") is false even though
    /// LegacyScopeOf("machined") returns it.
    /// </summary>
    public const string LegacyPart = "part";

    /// <summary>True for a part type's own scope — the ones a per-scope file can be named for.</summary>
    public static bool IsPartType(string scope) => scope is not null && PartTypes.Contains(scope, StringComparer.Ordinal);

    /// <summary>True for the exploded-view assembly's own scope.</summary>
    public static bool IsExploded(string scope) => string.Equals(scope, AssemblyExploded, StringComparison.Ordinal);

    /// <summary>True for any scope a rule may speak for: `any` or a part type.</summary>
    public static bool Known(string scope) => scope is not null && All.Contains(scope, StringComparer.Ordinal);

    /// <summary>
    /// The retired label a current scope was written under (SC2), or null when there is none.
    /// </summary>
    public static string? LegacyScopeOf(string scope)
        => Legacy.Where(legacy => string.Equals(legacy.Value, scope, StringComparison.Ordinal))
            .Select(legacy => legacy.Key)
            .FirstOrDefault();

    /// <summary>
    /// The older labels a rule in <paramref name="scope"/> may also have been filed under; empty when
    /// there are none.
    /// </summary>
    public static IReadOnlyList<string> LegacyLabelsOf(string scope)
        => LegacyLabels.TryGetValue(scope, out var labels) ? labels : Array.Empty<string>();

    /// <summary>
    /// The class a label belongs to: every `assembly/…` label counts as <see cref="Assembly"/>;
    /// any other label is its own class.
    /// </summary>
    public static string? ClassOf(string? scope)
        => scope is not null && scope.StartsWith("assembly/", StringComparison.Ordinal) ? Assembly : scope;

    /// <summary>True when two labels belong to the same class.</summary>
    public static bool SameClass(string? a, string? b)
        => ClassOf(a) is { } left && string.Equals(left, ClassOf(b), StringComparison.Ordinal);

    /// <summary>
    /// The scope the plugin's own classifier names for this part type: turned,
    /// prismatic, purchased, plate and tube parts are <see cref="Machined"/>, and a retired label maps to
    /// its current scope. Returns null for any other state the plugin may write, such as <c>unknown</c>,
    /// so the caller can decide what that means per flow.
    /// </summary>
    public static string? ForPartType(string? partType)
        => partType switch
        {
            SheetMetal => SheetMetal,
            Weldment => Weldment,
            Assembly => Assembly,
            "machined" or "turned" or "prismatic" or "purchased" or "plate" or "tube" => Machined,
            AssemblyWeldment => AssemblyWeldment,
            AssemblyExploded => AssemblyExploded,
            Molded => Molded,
            Casting => Casting,
            _ => Legacy.TryGetValue(partType ?? "", out var legacyScope) ? legacyScope : null
        };

    /// <summary>The part-type scopes.</summary>
    public static readonly IReadOnlyList<string> PartTypes =
    [
        Machined,
        SheetMetal,
        Weldment,
        Molded,
        Casting,
        Assembly,
        AssemblyWeldment,
        AssemblyExploded
    ];

    /// <summary>Every scope a rule may speak for: `any` and the part types.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        Any,
        .. PartTypes
    ];

    /// <summary>
    /// Retired labels and the current scope each now stands for (SC2): `part` became `machined`
    /// when parts split.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Legacy = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [LegacyPart] = Machined
    };

    /// <summary>
    /// The older labels a current assembly scope's rules were filed under: a welded assembly under
    /// `assembly` and `weldment`, an exploded assembly under `assembly`.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> LegacyLabels = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
    {
        ["assembly/weldment"] = [Assembly, Weldment],
        ["assembly/exploded"] = [Assembly]
    };
}
