namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Normalizes the standard reference-plane name tokens an operation address may carry.
///
/// A standard plane is addressed by more than one name (<c>Top</c>, <c>top plane</c>,
/// <c>xz</c>, ...); normalizing maps each form to the feature tree's canonical
/// <c>&lt;Tree&gt; Plane</c> name. An axis letter names the plane normal to it:
/// Right for X, Top for Y, Front for Z.
/// </summary>
public static class StandardPlaneNames
{
    public const string Front = "Front Plane";
    public const string Top = "Top Plane";
    public const string Right = "Right Plane";

    // --- Feature-tree selection vocabulary -----------------------------

    /// <summary>
    /// The SelectByID2 "Type" for a reference plane.
    /// </summary>
    public const string SelectType = "PLANE";

    /// <summary>
    /// The SelectByID2 "Type" for a standard reference plane.
    /// </summary>
    public const string ReferenceSelectType = "REFPLANE";

    /// <summary>
    /// Component-scoped standard-plane name for SelectByID2, e.g.
    /// <c>Right Plane@&lt;Component Name&gt;</c>. Returns null for a blank name or
    /// component name, or a name already carrying an @-qualifier.
    /// </summary>
    /// <param name="name">Plane name.</param>
    /// <param name="componentInstanceName">Assembly component instance name (feature-tree label).</param>
    public static string? Qualify(string? name, string? componentInstanceName)
    {
        // A blank plane or component name gives no scoped form; the caller falls back to the bare
        // name.
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (string.IsNullOrWhiteSpace(componentInstanceName)) return null;
        // A name that already carries @ is scoped, and qualifying it again would produce a
        // two-qualifier name.
        if (name.Contains('@', StringComparison.Ordinal)) return null;

        // Both parts are trimmed, so " Top Plane " with "Bracket-1" gives "Top Plane@Bracket-1".
        return $"{name.Trim()}@{componentInstanceName.Trim()}";
    }

    /// <summary>
    /// Candidate SelectByID2 names for a reference plane in an assembly membership scope:
    /// scoped <c>&lt;Plane&gt;@&lt;Component&gt;</c> first, then the bare name.
    /// </summary>
    public static IEnumerable<string> ComponentScopedCandidates(string? name, string? componentInstanceName)
    {
        // A blank name yields nothing at all, not even the bare form.
        if (string.IsNullOrWhiteSpace(name)) yield break;

        string? scoped = Qualify(name, componentInstanceName);
        if (scoped is not null) yield return scoped;

        // The bare name is yielded untrimmed, while the scoped form is trimmed.
        yield return name;
    }

    /// <summary>
    /// The canonical <c>&lt;Tree&gt; Plane</c> form of a standard plane token, or the
    /// trimmed input unchanged for anything else; empty for a blank token.
    /// </summary>
    public static string Normalize(string? name)
    {
        // Matching ignores case, but an unrecognized token is returned with its original casing,
        // only trimmed.
        string trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return string.Empty;

        // The two-letter tokens name the plane the two axes span: xz is Top, which is normal to Y.
        return trimmed.ToLowerInvariant() switch
        {
            "front plane" or "front" or "frontplane" or "xy" or "xy plane" => Front,
            "xz" or "xz plane" or "topplane" or "top plane" or "top" => Top,
            "right plane" or "right" or "rightplane" or "yz" or "yz plane" => Right,
            _ => trimmed,
        };
    }

    /// <summary>True when the token names one of the three standard reference planes.</summary>
    public static bool IsStandard(string? name) => Normalize(name) is Front or Top or Right;

    /// <summary>
    /// The two standard planes that contain the given axis, or <see langword="null"/>
    /// when the letter is not one of the model's axes.
    /// </summary>
    public static (string First, string Second)? PlanePairForAxis(string? axisLetter) =>
        axisLetter?.Trim().ToUpperInvariant() switch
        {
            "X" => (Front, Top),
            "Y" => (Front, Right),
            "Z" => (Right, Top),
            _ => null,
        };

    /// <summary>
    /// The standard reference plane whose normal is the given axis, or <see langword="null"/>
    /// when the letter is not one of the model's axes. An <c>X</c> request denotes the YZ
    /// plane (Right) — the axis token is the <i>normal</i>.
    /// </summary>
    public static string? PlaneNormalToAxis(string? axisLetter) =>
        axisLetter?.Trim().ToUpperInvariant() switch
        {
            "X" => Right,
            "Y" => Top,
            "Z" => Front,
            _ => null,
        };

    /// <summary>
    /// The axis normal to a standard plane — the inverse of <see cref="PlaneNormalToAxis"/>.
    /// </summary>
    public static string? AxisLetterForPlane(string? planeName) => Normalize(planeName) switch
    {
        Right => "X",
        Top => "Y",
        Front => "Z",
        _ => null,
    };
}
