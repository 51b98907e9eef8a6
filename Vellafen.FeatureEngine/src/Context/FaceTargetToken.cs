namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Sketch-plane disambiguation: the "Vellafen_TargetFaceToken" Custom Property is a tiny
/// delimited record, not a bare face PID. It carries the PointOnFace selector ALONGSIDE the target
/// PID so the relation-minting layer can reconstruct the exact QueryTargetFace that placed the
/// feature.
///
/// Token format, current:    "&lt;pidB64&gt;#sel=&lt;SX&gt;,&lt;SY&gt;,&lt;SZ&gt;" (mm units)
/// Token format, legacy:     "&lt;pidB64&gt;"            (no selector)
///
/// Legacy bare-PID tokens stay loadable (Split returns no selector) so existing fixtures keep working.
/// </summary>
public static class FaceTargetToken
{
    private const string SelectorMarker = "#sel=";

    /// <summary>
    /// Compose the current-format token from a target PID and its PointOnFace selector (mm).
    /// <paramref name="selector"/> is null when no selector exists to record, so the
    /// token degrades to the legacy bare-PID form.
    /// </summary>
    public static string Compose(string facePid, string selector)
    {
        // Null or blank PID comes back as-is (null becomes an empty string); no selector is
        // attached to a missing PID.
        if (string.IsNullOrWhiteSpace(facePid)) return facePid ?? "";
        if (string.IsNullOrWhiteSpace(selector)) return facePid;                 // legacy bare-PID form
        // An already-composed token is returned unchanged, so composing twice never adds a second
        // marker.
        if (facePid.Contains(SelectorMarker, System.StringComparison.Ordinal)) return facePid; // already composed
        return facePid + SelectorMarker + selector.Trim();
    }

    /// <summary>
    /// Split a token into its target PID and PointOnFace selector (mm, e.g. "61.300,50.000,0.000").
    /// A token with no selector marker is the LEGACY bare-PID form — <c>Selector</c> comes back null
    /// and callers must degrade rather than guess.
    /// </summary>
    public static (string FacePid, string Selector) Split(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return (token ?? "", null);
        // The first marker splits the token; with a second marker present, everything after the
        // first one, including it, becomes the selector.
        int i = token.IndexOf(SelectorMarker, System.StringComparison.Ordinal);
        if (i < 0) return (token, null);
        string pid = token[..i];
        string sel = token[(i + SelectorMarker.Length)..].Trim();
        // A marker with nothing after it reads as the legacy form, so a selector is never an empty
        // string.
        return (pid, string.IsNullOrWhiteSpace(sel) ? null : sel);
    }

    /// <summary>Just the target PID, selector stripped — for callers that don't need it.</summary>
    public static string StripSelector(string token) => Split(token).FacePid;
}
