using Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

/// <summary>
/// Whether a document already contains sheet-metal artefacts.
/// </summary>
public readonly record struct SheetMetalArtefactReading(bool HasSheetMetalFeature, bool HasFlatPattern)
{
    /// <summary>True only when the part is already sheet metal enough to unfold/export flat.</summary>
    public bool IsSheetMetal => HasSheetMetalFeature && HasFlatPattern;
}

/// <summary>
/// Artefact inspection + outcome classification for base-flange creation.
///
/// A part is sheet metal only when it carries BOTH a <c>SheetMetal</c> feature
/// and a <c>FlatPattern</c> feature — the two artefacts that persist the bends and let
/// the part unfold/export flat. A created feature without them is a plain solid that merely
/// looks like sheet metal.
/// </summary>
public static class SheetMetalArtefact
{
    /// <summary>
    /// These strings are compared case-insensitively against GetTypeName2 results.
    /// </summary>
    public const string SheetMetalTypeName = "SheetMetal";
    public const string FlatPatternTypeName = "FlatPattern";

    /// <summary>Inspect a document for ALL the sheet-metal artefacts a base flange must leave.</summary>
    public static SheetMetalArtefactReading Read(IModelDoc2? targetDoc) => new(
        HasSheetMetalFeature: SheetMetalFeatureScan.HasFeatureOfType(targetDoc, SheetMetalTypeName),
        HasFlatPattern: SheetMetalFeatureScan.HasFeatureOfType(targetDoc, FlatPatternTypeName));

    /// <summary>Why the call failed — no feature, or a feature that isn't really sheet metal.</summary>
    public static string FailureMessage(
        string sketchName, bool flangeReturned, int delta, SheetMetalArtefactReading artefact)
    {
        // The returned feature is checked first; the artefact reading is only consulted once a
        // feature exists.
        if (!flangeReturned)
            return $"InsertSheetMetalBaseFlange2 returned no feature for sketch '{sketchName}', and the " +
                   $"feature count moved by {delta}. The shape of the sketch was already checked before the " +
                   "call, so the remaining causes are geometric: a self-intersecting profile, a contour " +
                   "SolidWorks cannot thicken at this material thickness, or a bend radius too tight for the " +
                   "geometry. Try a larger bendRadiusMm, or simplify the profile.";
        // Both artefacts are reported individually so the message shows which one is missing.
        if (!artefact.IsSheetMetal)
            return $"A feature was created from sketch '{sketchName}', but the part is NOT sheet metal: " +
                   $"{SheetMetalTypeName} feature {(artefact.HasSheetMetalFeature ? "present" : "MISSING")}, " +
                   $"{FlatPatternTypeName} feature {(artefact.HasFlatPattern ? "present" : "MISSING")}. " +
                   "Without both, the part carries no bend table and cannot be unfolded or exported as a " +
                   "flat pattern, so it is a solid that merely looks like sheet metal.";
        // Reached when a feature came back and both artefacts exist, yet the feature-count delta
        // was judged wrong by the caller.
        return $"The base flange from sketch '{sketchName}' did not register as a new feature " +
               $"(count delta {delta}).";
    }
}
