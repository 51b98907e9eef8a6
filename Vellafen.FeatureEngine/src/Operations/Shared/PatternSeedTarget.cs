using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>A solid body that one seed feature made on its own.</summary>
public sealed record PatternSeedBody(IBody2 Body, string BodyName);

/// <summary>
/// Decides whether a pattern's seed is a feature or a whole body. On a multi-body part a seed
/// feature that made a body of its own is patterned as that body: selecting the feature would
/// pattern every body it touches, the ones outside the ring included.
/// </summary>
public static class PatternSeedTarget
{
    /// <summary>The seed's body selection mark, the one the pattern call reads as its bodies.</summary>
    public const int BodyMark = 4;

    /// <summary>
    /// The body every face of which the seed feature made, on a part holding more than one solid
    /// body; null otherwise or when the bodies cannot be read.
    /// </summary>
    public static PatternSeedBody? WholeBodyOwnedBySeed(IModelDoc2 targetDoc, string seedFeatureName)
    {
        if (targetDoc is not IPartDoc part || string.IsNullOrWhiteSpace(seedFeatureName)) return null;
        try
        {
            if (part.GetBodies2((int)swBodyType_e.swSolidBody, false) is not object[] bodies || bodies.Length < 2)
                return null;
            foreach (var body in bodies.OfType<IBody2>())
            {
                if (body.GetFaces() is not object[] faces || faces.Length == 0) continue;
                bool allOwnedBySeed = faces.OfType<IFace2>().All(face =>
                    face.GetFeature() is IFeature owner
                    && string.Equals(owner.Name, seedFeatureName, StringComparison.OrdinalIgnoreCase));
                if (allOwnedBySeed)
                    return new PatternSeedBody(body, body.Name ?? "");
            }
        }
        catch
        {
            // An unreadable body list leaves the feature as the seed.
        }
        return null;
    }

    /// <summary>Selects the body with <see cref="BodyMark"/>, appending to the selection by default.</summary>
    public static bool TrySelectBody(IModelDoc2 doc, IBody2 body, bool append = true)
    {
        try
        {
            var selData = (SelectData)((ISelectionMgr)doc.SelectionManager).CreateSelectData();
            selData.Mark = BodyMark;
            return body.Select2(append, selData);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The sentence a failed pattern adds about how its seed was taken.</summary>
    public static string SeparateBodySeedHint(string seedFeatureName, PatternSeedBody? seedBody) =>
        seedBody is null
            ? $"The seed '{seedFeatureName}' was selected as a feature."
            : $"The seed '{seedFeatureName}' made its own body '{seedBody.BodyName}', so that body was patterned rather than the feature.";
}
