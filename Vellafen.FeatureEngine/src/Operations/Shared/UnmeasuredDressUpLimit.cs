namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The one remedy every unmeasured dress-up limit points at.
///
/// Word a limit and its remedy independently and the fallback names a quantity or an edit the model has
/// never been shown. Hand the same fact to one builder and it cannot.
/// </summary>
public static class UnmeasuredDressUpLimit
{
    /// <summary>
    /// The remedy a builder with NO measurements gets: measure the adjacent faces and walls first, then
    /// choose a value below the smallest of them.
    /// </summary>
    public static string For(string quantity) =>
        $"Nothing here measured which face or edge cannot carry the {quantity}, so do not shrink it blindly: read the " +
        $"adjacent face widths and wall thicknesses with get_body_topology and choose a {quantity} below the smallest.";
}
