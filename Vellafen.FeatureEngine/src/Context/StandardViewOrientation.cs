using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using static SolidWorks.Interop.swconst.swStandardViews_e;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Maps Vellafen orientation tokens to SolidWorks <see cref="IModelDoc2.ShowNamedView2"/>
/// targets: each token resolves to its <c>*Front</c> … <c>*Dimetric</c> named view and
/// the matching <c>swStandardViews_e</c> value.
///
/// It positions the view of an open, active model doc: calls
/// <see cref="IModelDoc2.ShowNamedView2"/>, optionally zooms to fit, and returns.
/// </summary>
public static class StandardViewOrientation
{
    /// <summary>
    /// Resolution result: token recognized. <see cref="Canonical"/> is the normalized name,
    /// <see cref="NamedView"/> is the string passed to <c>ShowNamedView2</c>, and
    /// <see cref="ViewId"/> is the matching enum value.
    /// </summary>
    public readonly record struct Spec(string Canonical, string NamedView, swStandardViews_e ViewId);

    /// <summary>
    /// Canonical token set.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalTokens =
    [
        "front", "back", "left", "right", "top", "bottom",
        "isometric", "trimetric", "dimetric",
    ];

    /// <summary>
    /// Resolve a wire token to a <see cref="Spec"/>. Accepts the canonical lowercase names
    /// plus the common synonyms (<c>iso</c>, <c>below</c>, <c>above</c>, <c>rear</c>, etc.).
    /// Case, hyphen and space variations are normalized first. Returns <see langword="false"/>
    /// for unknown tokens — callers can surface a friendly diagnostic from
    /// <see cref="CanonicalTokens"/>.
    /// </summary>
    public static bool TryResolve(string? token, out Spec spec)
    {
        // On failure the out value is left default, so its Canonical is null.
        spec = default;
        string? normalized = NormalizeToken(token);
        if (normalized is null) return false;

        // NormalizeToken returns only these nine values, so the default arm is reached only if the
        // two lists drift apart.
        spec = normalized switch
        {
            "front" => new Spec("front", "*Front", swFrontView),
            "back" => new Spec("back", "*Back", swBackView),
            "left" => new Spec("left", "*Left", swLeftView),
            "right" => new Spec("right", "*Right", swRightView),
            "top" => new Spec("top", "*Top", swTopView),
            "bottom" => new Spec("bottom", "*Bottom", swBottomView),
            "isometric" => new Spec("isometric", "*Isometric", swIsometricView),
            "trimetric" => new Spec("trimetric", "*Trimetric", swTrimetricView),
            "dimetric" => new Spec("dimetric", "*Dimetric", swDimetricView),
            _ => default,
        };

        // The default Spec is the failure signal, because every real Spec carries a non-null
        // Canonical.
        return spec.Canonical is not null;
    }

    /// <summary>
    /// Apply the view to <paramref name="doc"/> by calling
    /// <see cref="IModelDoc2.ShowNamedView2"/> with the named view and (optionally)
    /// <see cref="IModelDoc2.ViewZoomtofit2"/>. This method assumes it is already on the
    /// SolidWorks thread and the doc is the active model doc.
    ///
    /// <para><paramref name="zoomToFit"/> defaults to true so the frame fits the
    /// part into the viewport.</para>
    /// </summary>
    public static void Apply(IModelDoc2 doc, Spec spec, bool zoomToFit = true)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // This guards against a default Spec from a failed TryResolve. Without the check,
        // ShowNamedView2 would be given a null or empty view name.
        if (string.IsNullOrEmpty(spec.NamedView))
            throw new ArgumentException("Spec.NamedView is required.", nameof(spec));

        // The -1 is passed as the view-id argument, so the view is chosen by name alone and
        // spec.ViewId is not used here.
        doc.ShowNamedView2(spec.NamedView, -1);
        if (zoomToFit) doc.ViewZoomtofit2();
    }

    /// <summary>
    /// Convenience: <see cref="TryResolve"/> followed by <see cref="Apply(IModelDoc2, Spec, bool)"/>,
    /// throwing <see cref="ArgumentException"/> on an unknown token.
    /// </summary>
    public static void Apply(IModelDoc2 doc, string? token, bool zoomToFit = true)
    {
        // The error message lists the canonical tokens only; synonyms are accepted but not
        // advertised.
        if (!TryResolve(token, out Spec spec))
            throw new ArgumentException(
                $"Unknown orientation '{token}'. Valid: {string.Join(", ", CanonicalTokens)}.", nameof(token));
        Apply(doc, spec, zoomToFit);
    }

    private static string? NormalizeToken(string? token)
    {
        string trimmed = (token ?? string.Empty).Trim();
        // Hyphens and spaces become underscores before matching, so "Top View", "top-view" and
        // "TOP_VIEW" all reach "top_view". A token with no letters (such as whitespace only) is
        // caught by the length check.
        string lower = trimmed.ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        if (lower.Length == 0) return null;

        return lower switch
        {
            "front" or "front_view" => "front",
            "back" or "rear" or "back_view" or "behind" => "back",
            "left" or "left_view" => "left",
            "right" or "right_view" => "right",
            "above" or "top" or "top_view" => "top",
            "below" or "bottom" or "bottom_view" => "bottom",
            "isometric" or "iso" or "isometric_view" => "isometric",
            "trimetric" or "trimetric_view" => "trimetric",
            "dimetric" or "dimetric_view" => "dimetric",
            _ => null,
        };
    }
}
