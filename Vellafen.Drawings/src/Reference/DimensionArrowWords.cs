namespace Vellafen.Drawings.Reference;

using System;
using System.Collections.Generic;

/// <summary>
/// The reference's spelling of the two things SolidWorks stores about a dimension's arrows: which
/// terminator style it puts at the two ends, and whether it puts them inside or outside the
/// extension lines.
/// </summary>
public static class DimensionArrowWords
{
    // Keys are the internal SolidWorks enum names; the OrdinalIgnoreCase tolerates differently cased input.
    private static readonly IReadOnlyDictionary<string, string> Styles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["swOPEN_ARROWHEAD"]      = "open arrowheads",
            ["swCLOSED_ARROWHEAD"]    = "closed arrowheads",
            ["swSLASH_ARROWHEAD"]     = "slash terminators",
            ["swDOT_ARROWHEAD"]       = "dot terminators",
            ["swORIGIN_ARROWHEAD"]    = "origin terminators",
            ["swWIDE_ARROWHEAD"]      = "wide arrowheads",
            ["swISOWIDE_ARROWHEAD"]   = "ISO wide arrowheads",
            ["swRUS_ARROWHEAD"]       = "GOST arrowheads",
            ["swCLOSETOP_ARROWHEAD"]  = "upper half arrowheads",
            ["swCLOSEBOT_ARROWHEAD"]  = "lower half arrowheads",
            ["swNO_ARROWHEAD"]        = "no arrowheads",
        };
    /// <summary>
    /// Keys are the SolidWorks arrow-placement enum names, matched without regard to case like the
    /// styles above.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Sides =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["swDimArrowsInside"]   = "inside the extension lines",
            ["swDimArrowsOutside"]  = "outside the extension lines",
            ["swDimArrowsSmart"]    = "wherever SolidWorks fits them",
            ["swDimArrowsFollowDoc"]= "where the document setting puts them",
        };
    /// <summary>
    /// Surrounding whitespace is trimmed before matching, so " swDimArrowsInside " still finds its
    /// phrase; a null name or one not in the table gives null rather than throwing, leaving the
    /// caller to decide how to word an unrecognised value.
    /// </summary>
    private static string? Lookup( IReadOnlyDictionary<string, string> words, string? swName )
        => swName is not null && words.TryGetValue( swName.Trim(), out var phrase ) ? phrase : null;
    /// <summary>How SolidWorks spells these arrows, or <c>null</c> when it says something nobody has been taught.</summary>
    public static string? Style( string? swName ) => Lookup( Styles, swName );
    /// <summary>Which side of the gap SolidWorks puts them on, or <c>null</c> when it says something nobody has been taught.</summary>
    public static string? Side( string? swName ) => Lookup( Sides, swName );
}
