using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities
{
    public static partial class SketchFeatureDiscovery
    {
        /// <summary>
        /// Every sketch under <paramref name="parent"/> (inclusive), in pre-order, each name once
        /// (names compared case-insensitively).
        /// </summary>
        public static List<SketchReference> CollectSketchReferences(IFeature parent, IModelDoc2 model)
        {
            var list = new List<SketchReference>();
            CollectSketchFeaturesRecursive(parent, model, list, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>
        /// The first sketch-bearing feature in a pre-order walk under <paramref name="parent"/>
        /// (inclusive), or null; a failed COM read ends that branch, as in the reference walk.
        /// </summary>
        public static IFeature? TryGetPrimarySketchFeatureUnderFeature(IFeature? parent)
        {
            if (parent == null)
            {
                return null;
            }

            try
            {
                if (IsSketchBearingFeatureTypeName(parent.GetTypeName2() ?? ""))
                {
                    return parent;
                }

                var childObj = parent.GetFirstSubFeature();
                while (childObj is IFeature child)
                {
                    if (TryGetPrimarySketchFeatureUnderFeature(child) is { } found)
                    {
                        return found;
                    }
                    childObj = child.GetNextSubFeature();
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
