using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// What the swept boss and the swept cut share: which sketches are the profile and the path, and
/// selecting them with the marks the sweep reads (profile 1, path 4).
/// </summary>
public static class SweptProfilePath
{
    public const int ProfileMark = 1;
    public const int PathMark = 4;

    public const string SilentFailureCauses =
        "  • the profile is not a closed contour;\n" +
        "  • the profile's plane does not cross the path, or the path starts away from the profile;\n" +
        "  • the path turns more tightly than the profile is wide, so the sweep would cut into itself;\n" +
        "  • the profile or the path is still open in sketch edit.\n";

    /// <summary>
    /// The profile and path names, an omitted one filled by <paramref name="assign"/> from the free
    /// sketches; refused when a name is omitted and the tree could not be read whole.
    /// </summary>
    public static (string Profile, string Path, IOperationResult? Failure) ResolveNames(
        IModelDoc2 targetDoc,
        string toolName,
        string? profileName,
        string? pathName,
        Func<string?, string?, IReadOnlyList<string>, (string? Profile, string? Path, IOperationResult? Refusal)> assign)
    {
        bool complete = SketchTreeHelper.TryCollectSketchNames(targetDoc, out var free);
        bool bothNamed = !string.IsNullOrWhiteSpace(profileName) && !string.IsNullOrWhiteSpace(pathName);
        if (!complete && !bothNamed)
            return ("", "", OperationResult.PreconditionFailed(
                $"{toolName}: the feature tree could not be read whole, so an omitted profile or path sketch cannot be chosen.",
                "Pass both profileSketchName and pathSketchName from list_features()."));

        var (profile, path, refusal) = assign(
            string.IsNullOrWhiteSpace(profileName) ? null : SketchTreeHelper.StripSwStatusPrefix(profileName!),
            string.IsNullOrWhiteSpace(pathName) ? null : SketchTreeHelper.StripSwStatusPrefix(pathName!),
            free);
        if (refusal is not null) return ("", "", refusal);
        return (profile ?? "", path ?? "", null);
    }

    public static bool TrySelectProfile(IModelDoc2 topDoc, IModelDoc2 targetDoc, IComponent2? component, string profileName) =>
        SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, profileName, ProfileMark, append: true);

    /// <summary>The path as a sketch, or else as a reference curve such as a helix.</summary>
    public static bool TrySelectPath(IModelDoc2 topDoc, IModelDoc2 targetDoc, IComponent2? component, string pathName)
    {
        if (SketchTreeHelper.TrySelectSketchByName(topDoc, targetDoc, component, pathName, PathMark, append: true))
            return true;
        var name = SketchTreeHelper.StripSwStatusPrefix(pathName);
        var qualified = ComponentFeatureName.Qualify(name, component) ?? name;
        try
        {
            return topDoc.Extension.SelectByID2(qualified, "REFCURVE", 0, 0, 0, true, PathMark, null, 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A sentence naming the sketches a path could be, or empty when there are none to name.</summary>
    public static string AvailablePathHint(IModelDoc2 targetDoc) => SketchTreeHelper.AvailableSketchHint(targetDoc);

    public static IFeature? AsFeature(string? featureName, IModelDoc2 doc) =>
        string.IsNullOrWhiteSpace(featureName) ? null : SketchEditHelper.FindFeatureByName(doc, featureName!);
}
