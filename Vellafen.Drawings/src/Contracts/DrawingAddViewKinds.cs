using System.Linq;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// What a view added to a drawing is, and what may be added. Three kinds are
/// DERIVED views — each tracks its parent. Every other kind is a named standard
/// orientation, purely spatial: it owns no live parent link.
/// </summary>
public static class DrawingAddViewKinds
{
    /// <summary>
    /// Derived kinds are plain words; the named orientations carry a leading '*' as standard view
    /// names do.
    /// </summary>
    public const string Projected = "projected";
    public const string Section = "section";
    public const string Auxiliary = "auxiliary";
    public const string FrontView = "*Front";
    public const string BackView = "*Back";
    public const string TopView = "*Top";
    public const string BottomView = "*Bottom";
    public const string LeftView = "*Left";
    public const string RightView = "*Right";
    public const string IsometricView = "*Isometric";
    public const string DimetricView = "*Dimetric";
    public const string TrimetricView = "*Trimetric";

    /// <summary>
    /// The old kind "detail" is no longer addable here; the lookup points callers to the tool that
    /// replaced it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RetiredKinds =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["detail"] = DrawingEditToolNames.AddDetailView,
        };

    /// <summary>
    /// Keys are bare words matched ignoring case; values are the starred names stored for the view.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CanonicalOrientations =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["front"] = FrontView,
            ["back"] = BackView,
            ["top"] = TopView,
            ["bottom"] = BottomView,
            ["left"] = LeftView,
            ["right"] = RightView,
            ["isometric"] = IsometricView,
            ["dimetric"] = DimetricView,
            ["trimetric"] = TrimetricView,
        };

    /// <summary>
    /// Aliases are checked only after the canonical words, so an alias can never shadow a canonical
    /// word.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> OrientationAliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["rear"] = BackView,
            ["iso"] = IsometricView,
        };

    /// <summary>Kinds that are standard orientations rather than derived views.</summary>
    public static readonly IReadOnlyList<string> NamedOrientationKinds = CanonicalOrientations.Keys.ToArray();

    /// <summary>The derived kinds — each tracks its parent view.</summary>
    public static readonly IReadOnlyList<string> DerivedKinds = [Projected, Section, Auxiliary];

    /// <summary>Every kind this vocabulary admits, named views first.</summary>
    public static readonly IReadOnlyList<string> AddableKinds = NamedOrientationKinds.Concat(DerivedKinds).ToArray();

    /// <summary>
    /// Holds starred names, so IsPictorial expects an already-resolved orientation, not a bare word
    /// like "iso".
    /// </summary>
    private static readonly HashSet<string> PictorialViews = new(StringComparer.OrdinalIgnoreCase)
    {
        IsometricView, DimetricView, TrimetricView,
    };

    /// <summary>The tool that replaced a retired add kind, if any.</summary>
    public static string? ToolThatReplaced(string? kind)
        => kind is not null && RetiredKinds.TryGetValue(kind.Trim(), out var replacement)
            ? replacement
            : null;

    /// <summary>Whether the kind derives from a parent view rather than naming an orientation.</summary>
    public static bool NeedsParent(string? kind)
        => Is(kind, Projected) || Is(kind, Section) || Is(kind, Auxiliary);

    /// <summary>
    /// Trims the kind but not the expected value, so expected must already be a canonical constant.
    /// </summary>
    public static bool Is(string? kind, string expected)
        => kind is not null && string.Equals(kind.Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// &amp;&amp; binds tighter than ||: a named orientation counts unless it names an exploded
    /// view, while the three derived kinds are always supported.
    /// </summary>
    public static bool IsSupported(string? kind)
        => IsNamed(kind) && !StandardViewNames.NamesAnExplodedView(kind)
        || Is(kind, Projected)
        || Is(kind, Section)
        || Is(kind, Auxiliary);

    /// <summary>Whether the kind names one of the standard orientations.</summary>
    public static bool IsNamed(string? kind)
        => NamedOrientation(kind) is not null;

    /// <summary>The canonical view name a kind, alias or localized name stands for, if any.</summary>
    public static string? NamedOrientation(string? kind)
    {
        // Lookup order is canonical word, then alias, then localized standard name.
        if (kind is null) return null;
        var token = kind.Trim();
        if (CanonicalOrientations.TryGetValue(token, out var canonical)) return canonical;
        if (OrientationAliases.TryGetValue(token, out var alias)) return alias;
        return StandardViewNames.InEnglish(token);
    }

    /// <summary>
    /// Whether the named orientation is a pictorial one: isometric, dimetric or trimetric.
    /// </summary>
    public static bool IsPictorial(string? namedView)
        => namedView is not null && PictorialViews.Contains(namedView);
}
