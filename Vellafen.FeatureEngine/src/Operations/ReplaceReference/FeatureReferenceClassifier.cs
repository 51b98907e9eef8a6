using System;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Resolves a named feature to the kind of reference it carries. Read from the feature's own
/// specific feature and DEFINITION — never VBFeature, never a PropertyManager page.
/// </summary>
internal static class FeatureReferenceClassifier
{
    /// <summary>
    /// What an unreadable family is called. A type that could not be read yields no
    /// <c>GetTypeName2</c> name, and the diagnostic must still be able to say what it found — else
    /// the sentence would end in a colon followed by nothing.
    /// </summary>
    internal const string UnknownFamily = "feature of an unreadable type";

    internal static FeatureReferenceKind? Classify(IFeature feature)
    {
        // SpecificFeature first: a sketch's specific feature is an ISketch.
        object? specific = null;
        // A failed read is logged and falls through to the definition check instead of ending
        // classification.
        try { specific = feature.GetSpecificFeature2(); } catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFeature.GetSpecificFeature2", ex); }
        if (specific is ISketch) return FeatureReferenceKind.SketchPlane;

        object? data = null;
        try { data = feature.GetDefinition(); } catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFeature.GetDefinition", ex); }
        // Order matters: a sketch is caught above before its definition is inspected.
        switch (data)
        {
            case IExtrudeFeatureData2: return FeatureReferenceKind.ExtrudeEndFace;
            // ISimpleFilletFeatureData2 is the SIMPLE fillet only; any other fillet stays
            // unclassified rather than claiming to be an edge fillet it is not.
            case ISimpleFilletFeatureData2: return FeatureReferenceKind.FilletEdges;
        }
        // Null means no kind this tool can reattach; callers should not guess one.
        return null;
    }

    /// <summary>The API's own name for the feature's type, or null when it cannot be read.</summary>
    internal static string? TypeNameOf(IFeature feature)
    {
        try { return feature.GetTypeName2(); } catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFeature.GetTypeName2", ex); return null; }
    }

    /// <summary>
    /// What the feature is, for a diagnostic. The name, when the API gave one, with the one word
    /// every family shares. Total: an unreadable type names an unreadable family rather
    /// than emitting a trailing colon.
    /// </summary>
    internal static string Describe(IFeature feature)
    {
        string? typeName = TypeNameOf(feature);
        // Example: "Fillet" gives "Fillet feature"; null or blank gives UnknownFamily.
        return string.IsNullOrWhiteSpace(typeName)
            ? UnknownFamily
            : $"{typeName} feature";
    }
}
