using Vellafen.FeatureEngine.Context;
namespace Vellafen.FeatureEngine.Evidence;

// The view tokens a screenshot request may name.
// `trimetric`/`dimetric` stay EXCLUDED from the token list.
public static class ScreenshotViews
{
    // Every standard view in one response.
    public const string AllStandard = "all_standard";

    /// <summary>
    /// Derived from the orientation tokens, so a new orientation appears here automatically unless
    /// filtered.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalTokens = StandardViewOrientation.CanonicalTokens
        .Where(token => token != "trimetric" && token != "dimetric")
        .Append(AllStandard)
        .ToArray();
}
