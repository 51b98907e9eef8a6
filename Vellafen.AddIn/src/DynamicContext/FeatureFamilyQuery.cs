using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Family = Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.FeatureParameterExtractor.FeatureFamily;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Engineering words for feature families ("hole", "rounds", "pocket"), so a filter or a search can
/// name what a feature does rather than the type name SolidWorks gives it. A feature matches when its
/// type name classifies into one of the families; a cut that owns a bore also counts as a hole.
/// </summary>
internal static class FeatureFamilyQuery
{
    private static readonly Dictionary<string, Family[]> Vocabulary = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hole"] = [Family.Hole], ["holes"] = [Family.Hole], ["bore"] = [Family.Hole], ["bores"] = [Family.Hole],
        ["drill"] = [Family.Hole], ["drilled"] = [Family.Hole], ["tap"] = [Family.Hole], ["tapped"] = [Family.Hole],
        ["fillet"] = [Family.Fillet], ["fillets"] = [Family.Fillet], ["round"] = [Family.Fillet], ["rounds"] = [Family.Fillet],
        ["chamfer"] = [Family.Chamfer], ["chamfers"] = [Family.Chamfer], ["bevel"] = [Family.Chamfer], ["bevels"] = [Family.Chamfer],
        ["extrude"] = [Family.Extrude], ["extrusion"] = [Family.Extrude], ["extrusions"] = [Family.Extrude],
        ["boss"] = [Family.Extrude], ["bosses"] = [Family.Extrude],
        ["cut"] = [Family.CutExtrude, Family.RevolveBossCut], ["cuts"] = [Family.CutExtrude, Family.RevolveBossCut],
        ["pocket"] = [Family.CutExtrude], ["pockets"] = [Family.CutExtrude], ["slot"] = [Family.CutExtrude], ["slots"] = [Family.CutExtrude],
        ["revolve"] = [Family.Revolve, Family.RevolveBossCut], ["revolves"] = [Family.Revolve, Family.RevolveBossCut],
        ["shell"] = [Family.Shell], ["shells"] = [Family.Shell],
        ["rib"] = [Family.Rib], ["ribs"] = [Family.Rib],
        ["draft"] = [Family.Draft], ["drafts"] = [Family.Draft],
        ["loft"] = [Family.Loft], ["lofts"] = [Family.Loft],
        ["sweep"] = [Family.Sweep], ["sweeps"] = [Family.Sweep],
        ["mirror"] = [Family.Mirror], ["mirrors"] = [Family.Mirror],
        ["pattern"] = [Family.Pattern], ["patterns"] = [Family.Pattern], ["array"] = [Family.Pattern],
        ["plane"] = [Family.ReferencePlane], ["planes"] = [Family.ReferencePlane],
        ["sheet metal"] = [Family.SheetMetal], ["sheetmetal"] = [Family.SheetMetal], ["flange"] = [Family.SheetMetal], ["flanges"] = [Family.SheetMetal],
        ["sketch"] = [Family.Sketch], ["sketches"] = [Family.Sketch],
    };

    /// <summary>The families a term names; false for a term that is not an engineering word here.</summary>
    internal static bool TryResolve(string? term, out IReadOnlyList<Family> families)
    {
        if (!string.IsNullOrWhiteSpace(term) && Vocabulary.TryGetValue(term!.Trim(), out var found))
        {
            families = found;
            return true;
        }
        families = Array.Empty<Family>();
        return false;
    }

    /// <summary>Whether a feature is a hole: a hole-family type, or any feature that owns a bore.</summary>
    internal static bool IsHole(string? typeName, bool ownsBore) =>
        ownsBore || FeatureParameterExtractor.ClassifyFeatureFamily(typeName) == Family.Hole;

    internal static bool Matches(string? typeName, IReadOnlyList<Family> families) =>
        Matches(typeName, ownsBore: false, families);

    /// <summary>Whether the feature's family is one of <paramref name="families"/>; a bore owner matches the hole family.</summary>
    internal static bool Matches(string? typeName, bool ownsBore, IReadOnlyList<Family> families) =>
        families.Contains(FeatureParameterExtractor.ClassifyFeatureFamily(typeName))
        || (ownsBore && families.Contains(Family.Hole));
}
