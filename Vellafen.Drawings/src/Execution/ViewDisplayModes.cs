namespace Vellafen.Drawings.Execution;

/// <summary>
/// Parses and names the <c>swViewDisplayMode_e</c> display modes a view spec may request.
/// </summary>
/// <remarks>
/// The vocabulary the ecosystem docs and the spec carry is SolidWorks's own — <c>HLV</c> is hidden lines
/// greyed (mode 1), <c>HLR</c> hidden lines removed (mode 2). <c>shaded</c> with the
/// <c>ShowEdgesInShadedMode</c> flag set is shaded with edges (the RHV pictorial); without the flag it is
/// plain shaded.
/// </remarks>
internal static class ViewDisplayModes
{
    /// <summary>
    /// This text is shown only in the unknown-mode message; the accepted aliases are the wider set
    /// in TryResolve.
    /// </summary>
    public const string Vocabulary =
        "wireframe, hlv (hidden lines visible), hlr (hidden lines removed), shaded, shaded_edges";

    public static string Unknown(string displayMode) =>
        $"'{displayMode}' is not a display mode — use one of {Vocabulary}";

    private static readonly string[] PictorialKinds =
    {
        "isometric", "iso", "dimetric", "trimetric", "perspective", "custom",
    };

    /// <summary>
    /// Whether a view <paramref name="kind"/> is named and not pictorial — a view that carries center
    /// geometry in the sheet's own frame.
    /// </summary>
    /// <remarks>
    /// Single source for the kind names <c>HolePatternCenter</c> and <c>Block1View</c> both need:
    /// <c>HolePatternCenter.Exclude</c> masks a pictorial view off the both-sheet hole-pattern search,
    /// and <c>Block1View.Covers</c> makes a pictorial view supply no <i>shape name</i> to a cut
    /// family. Two vocabularies for one fact are not allowed.
    /// </remarks>
    public static bool CarriesCenterGeometry(string kind)
    {
        // Null, empty and whitespace-only kinds count as unnamed and return false; matching
        // ignores case and surrounding spaces, so " ISO " counts as pictorial.
        string trimmed = (kind ?? "").Trim().ToLowerInvariant();
        return trimmed.Length > 0 && Array.IndexOf(PictorialKinds, trimmed) < 0;
    }

    public static bool TryResolve(string displayMode, out int mode, out bool edgesInShaded)
    {
        // The out values are reset to wireframe without edges first, so a false return never
        // leaves them stale.
        mode = 0;
        edgesInShaded = false;
        if (displayMode is null) return false;
        // Spaces, hyphens and underscores are removed and case is folded, so "Shaded_Edges",
        // "shaded edges" and "SHADEDEDGES" all resolve alike.
        switch (Separatorless(displayMode))
        {
            case "wireframe": mode = 0; return true;
            case "hlv" or "hiddengreyed" or "hiddenlinesvisible" or "hiddenlinesgrey"
                 or "hiddenlinesgrayed" or "hiddenlinesgreyed":
                mode = 1; return true;
            case "hlr" or "hiddenlinesremoved" or "hiddenremoved" or "nohiddenlines":
                mode = 2; return true;
            case "shaded": mode = 3; return true;
            // Shaded with edges has no mode of its own here: it is mode 3 with the edge flag set.
            case "shadedwithedges" or "shadededges":
                mode = 3; edgesInShaded = true; return true;
            default: return false;
        }
    }

    private static string Separatorless(string raw)
    {
        var folded = new System.Text.StringBuilder(raw.Length);
        foreach (char character in raw.Trim().ToLowerInvariant())
        {
            // Only these three separators are dropped; any other punctuation remains and the name
            // then fails to match.
            if (character is not (' ' or '-' or '_')) folded.Append(character);
        }
        return folded.ToString();
    }

    /// <summary>The canonical spec token for a <paramref name="mode"/>/<paramref name="edgesInShaded"/> pair.</summary>
    /// <remarks>
    /// Inverse of <see cref="TryResolve"/>, the round-trip a spec serializer needs: SolidWorks carries
    /// the shaded-with-edges view as mode 3 plus the <c>ShowEdgesInShadedMode</c> flag, and a model read
    /// back off a file should spell itself exactly as the spec vocabulary spells <c>shaded_edges</c>.
    /// </remarks>
    public static string Token(int mode, bool edgesInShaded) =>
        edgesInShaded && mode == 3 ? Token(7) : Token(mode);

    /// <summary>The canonical spec token one view's two display-mode properties read back as, or
    /// <see langword="null"/> when that mode cannot be read.</summary>
    /// <remarks>
    /// Only a <c>shaded</c> token depends on the edge flag; when that flag could not be read, the
    /// shaded token is unverifiable and comes back <see langword="null"/>.
    /// </remarks>
    public static string? Shown(string? token, bool? edgesInShaded) =>
        token != Token(3) ? token : edgesInShaded.HasValue ? Token(3, edgesInShaded.Value) : null;

    /// <summary>The canonical spec token for a raw <c>swViewDisplayMode_e</c> value.</summary>
    public static string Token(int raw) => raw switch
    {
        0 => "wireframe",
        1 => "hlv",
        2 => "hlr",
        3 => "shaded",
        7 => "shaded_edges",
        4 => "faceted_wireframe",
        6 => "faceted_hidden",
        5 => "faceted_hidden_greyed",
        8 => "default",
        _ => $"mode({raw})",
    };
}
