using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities
{
    /// <summary>
    /// Discovers sketch-bearing features under profile parents (extrusions, revolves, etc.).
    /// </summary>
    public static partial class SketchFeatureDiscovery
    {
        /// <summary>
        /// True when the feature type is a 2D or 3D sketch or a profile feature that may own a sketch subtree.
        /// </summary>
        public static bool IsSketchBearingFeatureTypeName(string typeName)
        {
            // Null, empty and whitespace-only type names are never treated as sketch-bearing.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return false;
            }
            // The four exact names are checked first, so they are accepted before the substring
            // exclusions below can reject them.
            if (string.Equals(typeName, "Sketch", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(typeName, "3DSketch", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(typeName, "ProfileFeature", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(typeName, "3DProfileFeature", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Picture and text types contain "Sketch" in their name, so they must be rejected
            // here, before the broad substring match at the end accepts them.
            if (typeName.IndexOf("SketchPicture", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            if (typeName.IndexOf("SketchText", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            // Some native sketch-owning types may not equal "Sketch" exactly (e.g. "SketchXXX"):
            return typeName.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Builds a <see cref="SketchReference"/> when the IFeature is a sketch node.
        /// </summary>
        public static SketchReference TryCreateSketchReference(IFeature sketchFeature, IModelDoc2 model)
        {
            if (sketchFeature == null)
            {
                return null;
            }
            // A null type name becomes "", which the check below rejects.
            var typeName = sketchFeature.GetTypeName2() ?? "";
            if (!IsSketchBearingFeatureTypeName(typeName))
            {
                return null;
            }
            var nm = sketchFeature.Name;
            // A nameless feature yields no reference, because callers dedupe results by name.
            if (string.IsNullOrWhiteSpace(nm))
            {
                return null;
            }
            return new SketchReference
            {
                Name = nm.Trim(),
                FeatureId = ComInteropHelpers.SafeInvokeInt(sketchFeature, "GetID"),
                PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(model, sketchFeature)
            };
        }

        /// <summary>
        /// Depth-first walk of the sketch tree under <paramref name="root"/> (inclusive), collecting every sketch-bearing feature.
        /// </summary>
        public static void CollectSketchFeaturesRecursive(
            IFeature root,
            IModelDoc2 model,
            List<SketchReference> results,
            HashSet<string> seenNames)
        {
            if (root == null)
            {
                return;
            }

            try
            {
                var self = TryCreateSketchReference(root, model);
                // The node is checked before its children, so results come out in pre-order and
                // the first entry is the shallowest sketch on the leftmost path. A name already in
                // seenNames is skipped, which keeps a sketch reached twice from being listed
                // twice.
                if (self != null && seenNames.Add(self.Name))
                {
                    results.Add(self);
                }

                object childObj;
                try
                {
                    // If the COM call fails, the node is treated as having no children rather than
                    // aborting the walk.
                    childObj = root.GetFirstSubFeature();
                }
                catch
                {
                    childObj = null;
                }

                // The loop also ends when the next sibling is null or not an IFeature.
                while (childObj is IFeature child)
                {
                    CollectSketchFeaturesRecursive(child, model, results, seenNames);
                    try
                    {
                        childObj = child.GetNextSubFeature();
                    }
                    catch
                    {
                        // If fetching the next sibling fails, the remaining siblings are
                        // abandoned, but results already collected are kept.
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first sketch node found in a DFS under <paramref name="parent"/> (inclusive), or null.
        /// </summary>
        public static SketchReference TryGetPrimarySketchUnderFeature(IFeature parent, IModelDoc2 model)
        {
            var list = new List<SketchReference>();
            // Names are deduped case-insensitively here; callers of the recursive method choose
            // their own comparer.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            CollectSketchFeaturesRecursive(parent, model, list, seen);
            // This is the first hit in pre-order, which is the parent itself when the parent is a
            // sketch.
            return list.Count > 0 ? list[0] : null;
        }
    }
}
