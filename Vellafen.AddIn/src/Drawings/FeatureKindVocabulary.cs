/*
 * Maps a model feature to a kind string. Three type-name checks come first; then a lowercased
 * "type|name" probe is tested against marker substrings in a fixed order, and the first rule that
 * matches decides.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>The <c>kind</c> the typed value gives a model feature, decided from the feature's
/// type name and its name.</summary>
public static class FeatureKindVocabulary
{
    public static string Classify(string typeName, string featureName)
    {
        if (ModelFeatureTypes.Is(typeName, "ICE")) return "cut";
        if (ModelFeatureTypes.IsWeldmentOrCutList(typeName)) return "weldment";
        if (ModelFeatureTypes.IsSheetMetal(typeName)) return "sheet_metal";

        // Lower-casing lets the ordinal search in Contains match the all-lowercase markers, and
        // joining the two strings lets a marker count in either of them.
        var probe = (typeName + "|" + featureName).ToLowerInvariant();
        if (Contains(probe, "refplane", "refaxis", "refpoint", "origin", "coordsys", "originprofile")) return "reference";
        if (Contains(probe, "holewzd", "hole wizard")) return "hole";
        if (Contains(probe, "fillet")) return "fillet";
        if (Contains(probe, "chamfer")) return "chamfer";
        if (Contains(probe, "shell")) return "shell";
        if (Contains(probe, "rib")) return "rib";
        if (Contains(probe, "draft")) return "draft";
        if (Contains(probe, "mirror")) return "mirror";
        if (Contains(probe, "pattern", "array")) return "pattern";
        // Sheet-metal features the type check above does not recognise, matched by name.
        if (Contains(probe, "sheetmetal", "sheet metal", "flange", "basebend", "sketchbend")) return "sheet_metal";
        if (Contains(probe, "sweep")) return "sweep";
        if (Contains(probe, "loft")) return "loft";
        if (Contains(probe, "revol")) return "revolve";
        // Cut is tested before extrude, so a probe such as "cutextrude|cut-extrude1" gives "cut",
        // while "boss-extrude1" falls through to "extrude".
        if (Contains(probe, "cut")) return "cut";
        if (Contains(probe, "extru", "boss")) return "extrude";
        if (Contains(probe, "sketch", "profilefeature")) return "sketch";
        return "other";
    }

    /// <summary>
    /// True when any marker occurs in the probe; with no markers it returns false.
    /// </summary>
    private static bool Contains(string probe, params string[] markers)
    {
        foreach (var marker in markers)
        {
            if (probe.Contains(marker, StringComparison.Ordinal)) return true;
        }

        return false;
    }
}
