using System;
using System.Collections;
using System.Collections.Generic;

namespace Vellafen.FeatureEngine.Base
{
    /// <summary>A single feature-tree error condition (optionally a warning) encountered during a
    /// tree walk.</summary>
    public readonly record struct FeatureErrorRecord(string Name, string TypeName, int Code, bool IsWarning);

    /// <summary>
    /// The walk over a document's feature tree. A caller either passes a live document, whose
    /// features are read through COM, or builds a lazy <see cref="IFeatureTreeNode"/> root sequence
    /// of its own. Both paths run this one implementation.
    /// </summary>
    public static class FeatureTreeErrorWalk
    {
        /// <summary>
        /// The sub-folder recursion depth: Mate Controller wizard features nest groups inside mate
        /// references, so scans recurse one level into folders and never deeper.
        /// </summary>
        public const int MateDepth = 1;

        /// <summary>
        /// The default cap on feature nodes visited per scan (separate from the issue cap, which
        /// bounds recorded errors). An error node's sub-feature sub-tree is still enumerated past the
        /// issue cap, so without this count cap a degenerate tree can force near-unbounded work.
        /// </summary>
        public const int DefaultMaxVisited = 4000;

        /// <summary>The <see cref="ComReadLog"/> site name for the lazy root enumeration (the one read
        /// not scoped to a subject node).</summary>
        public const string RootEnumeration = "feature tree root walk";

        /// <summary>
        /// Type names the walk does not record errors for: structural container features.
        /// Comparison ignores case.
        /// </summary>
        static readonly HashSet<string> ContainerTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "OriginProfileFeature", "ReferencePoint", "CameraFeature", "Lighting",
            "AnnotationView", "DetailCircle", "SensorFeature", "MateGroup",
        };

        /// <summary>
        /// True for types the walk records errors for — i.e. not structural containers, whose errors
        /// appear as faults inside their children's properties (double counted). Exposed so each check
        /// module applies the exact same exclusion rather than re-stating it.
        /// </summary>
        public static bool ReportsItsOwnErrors(string typeName) => !ContainerTypes.Contains(typeName ?? "");

        /// <summary>
        /// Walk the model's feature tree, recording errored / warned features with their type names
        /// and codes, depth-limited to <paramref name="maxDepth"/>, stopping once
        /// <paramref name="maxIssues"/> is reached. Failed reads are not returned by this overload;
        /// callers that need them use the overload below.
        /// </summary>
        public static List<FeatureErrorRecord> Collect(SolidWorks.Interop.sldworks.IModelDoc2? doc,
            int maxIssues, int maxDepth, out bool truncated, int maxVisited = DefaultMaxVisited)
            => Collect(doc, maxIssues, maxDepth, out truncated, out _, maxVisited);

        /// <summary>
        /// Walk the model's feature tree as in the (document, limits) overload, and also return the
        /// COM reads that failed along the way, so a caller that surfaces the result can tell the user
        /// the undercount is in question rather than definitive.
        /// </summary>
        public static List<FeatureErrorRecord> Collect(SolidWorks.Interop.sldworks.IModelDoc2? doc,
            int maxIssues, int maxDepth, out bool truncated, out ComReadLog unread,
            int maxVisited = DefaultMaxVisited)
        {
            unread = new ComReadLog();
            // A null document gives an empty, untruncated result with an empty read log.
            if (doc == null) { truncated = false; return []; }
            return Walk(ComFeatureNode.Roots(doc, unread), maxIssues, maxDepth, unread, maxVisited,
                out truncated);
        }

        /// <summary>
        /// Walk a caller-supplied feature tree — the pure core. The same depth, issue cap, and
        /// structural-container exclusion as the document walk, against nodes that need not come
        /// from a live model.
        /// </summary>
        public static List<FeatureErrorRecord> Collect(IEnumerable<IFeatureTreeNode> roots,
            int maxIssues, int maxDepth, out bool truncated,
            int maxVisited = DefaultMaxVisited)
            => Collect(roots, maxIssues, maxDepth, out truncated, out _, maxVisited);

        /// <summary>
        /// Walk a caller-supplied feature tree as in the (roots, limits) overload, and also return the
        /// node read failures recorded along the way, enumerations included.
        /// </summary>
        public static List<FeatureErrorRecord> Collect(IEnumerable<IFeatureTreeNode> roots,
            int maxIssues, int maxDepth, out bool truncated,
            out ComReadLog unread,
            int maxVisited = DefaultMaxVisited)
        {
            unread = new ComReadLog();
            return Walk(roots, maxIssues, maxDepth, unread, maxVisited, out truncated);
        }

        static List<FeatureErrorRecord> Walk(IEnumerable<IFeatureTreeNode> roots, int maxIssues,
            int maxDepth, ComReadLog unread, int maxVisited, out bool truncated)
        {
            var issues = new List<FeatureErrorRecord>();
            int visited = 0;
            bool cut = false;

            // Both caps share this one check, so whichever limit is hit first ends the walk. A
            // maxIssues or maxVisited of zero or less yields an empty list with truncated set, as
            // soon as the first node is reached.
            bool Exhausted() => issues.Count >= maxIssues || visited >= maxVisited;

            void Scan(IFeatureTreeNode node, int depth)
            {
                // A node past the depth limit is skipped without counting as visited and without
                // setting truncated. With maxDepth 1, a root at depth 0 and its children at depth
                // 1 are scanned, and grandchildren are dropped silently.
                if (depth > maxDepth) return;
                // The cap is checked before the count goes up, so at most maxVisited nodes are
                // ever read.
                if (Exhausted()) { cut = true; return; }
                visited++;

                try
                {
                    string name = node.TypeName;
                    // Container types are still counted and recursed into; only their own error
                    // code is not recorded.
                    if (ReportsItsOwnErrors(name))
                    {
                        int code = node.ErrorCode;
                        if (code != 0)
                            issues.Add(new FeatureErrorRecord(node.Name, name, code, node.ErrorIsWarning));
                    }

                    // An exception thrown while enumerating children lands in the catch below. It
                    // drops the rest of that node's siblings but keeps the issues already
                    // recorded.
                    foreach (var sub in node.SubFeatures)
                    {
                        Scan(sub, depth + 1);
                        // Re-check after each subtree: an error node can carry thousands of
                        // children, so breaking only at the top of Scan overruns the cap.
                        if (Exhausted()) { cut = true; return; }
                    }
                }
                catch (Exception ex)
                {
                    // The node's own read failed: log it (with the feature it was scanning) and move
                    // on, so one faulted feature does not abort the rest of the walk.
                    unread.Record(nameof(IFeatureTreeNode.ErrorCode), unread.Read(nameof(IFeatureTreeNode.Name), "", () => node.Name, ""), ex);
                }
            }

            // The lazy root sequence can throw while advancing. This outer catch logs it under
            // RootEnumeration and keeps whatever was collected.
            try
            {
                foreach (var root in roots)
                {
                    Scan(root, 0);
                    if (Exhausted()) { cut = true; break; }
                }
            }
            catch (Exception ex)
            {
                unread.Record(RootEnumeration, "", ex);
            }

            // Truncated when either cap stopped the walk or any read failed, so a caller never
            // treats a partial scan as complete. A failed read alone is enough to set it, even if
            // every node was visited.
            truncated = cut || unread.Any;
            return issues;
        }

        /// <summary>
        /// A live <see cref="SolidWorks.Interop.sldworks.IFeature"/> as a tree node. Each property read
        /// is guarded so one faulted node cannot abort a model-wide walk, and a read that fails is
        /// reported through the walk's <see cref="ComReadLog"/>.
        /// </summary>
        sealed class ComFeatureNode : IFeatureTreeNode
        {
            readonly SolidWorks.Interop.sldworks.IFeature _feature;
            readonly ComReadLog _unread;

            // Name and error state are read once per node and cached.
            string? _name;
            (int Code, bool Warning)? _error;

            ComFeatureNode(SolidWorks.Interop.sldworks.IFeature feature, ComReadLog unread)
            {
                _feature = feature;
                _unread = unread;
            }

            // A failed enumeration read yields null and so ends the walk, same as a null FirstFeature.
            public static IEnumerable<IFeatureTreeNode> Roots(SolidWorks.Interop.sldworks.IModelDoc2 doc, ComReadLog unread)
            {
                // A failed FirstFeature read yields null, which ends the enumeration. The failure
                // is still logged, so the walk reports itself as truncated.
                var feature = unread.Read(nameof(SolidWorks.Interop.sldworks.IModelDoc2.FirstFeature), "",
                    () => doc.FirstFeature() as SolidWorks.Interop.sldworks.IFeature, null);
                while (feature != null)
                {
                    // The current feature is copied into a local so the GetNextFeature lambda
                    // reads this node and not a later value of the loop variable.
                    var current = feature;
                    var node = new ComFeatureNode(current, unread);
                    yield return node;
                    // The next read is labelled with node.Name, so a failure can be traced to the
                    // feature it followed.
                    feature = unread.Read(nameof(SolidWorks.Interop.sldworks.IFeature.GetNextFeature), node.Name,
                        () => current.GetNextFeature() as SolidWorks.Interop.sldworks.IFeature, null);
                }
            }

            /// <summary>
            /// Only a successful read or its fallback is cached. A failed Name read is logged once,
            /// and the empty string is kept from then on.
            /// </summary>
            public string Name => _name ??= _unread.Read(nameof(SolidWorks.Interop.sldworks.IFeature.Name), "", () => _feature.Name ?? "", "");

            /// <summary>
            /// TypeName is not cached, so every access is a fresh COM read. The walk reads it once
            /// per node.
            /// </summary>
            public string TypeName => _unread.Read(nameof(SolidWorks.Interop.sldworks.IFeature.GetTypeName2), Name, () => _feature.GetTypeName2() ?? "", "");

            public int ErrorCode => Error.Code;

            public bool ErrorIsWarning => Error.Warning;

            // A faulted read contributes no error rather than crashing the scan.
            (int Code, bool Warning) Error => _error ??= ReadError();

            (int Code, bool Warning) ReadError()
            {
                try
                {
                    // The error code and warning flag come from one call and are cached together,
                    // so ErrorCode and ErrorIsWarning always agree.
                    int code = _feature.GetErrorCode2(out bool warning);
                    return (code, warning);
                }
                catch (Exception ex)
                {
                    _unread.Record(nameof(SolidWorks.Interop.sldworks.IFeature.GetErrorCode2), Name, ex);
                    // A code of 0 counts as no error in the walk, so a failed read is only visible
                    // through the log.
                    return (0, false);
                }
            }

            public IEnumerable<IFeatureTreeNode> SubFeatures
            {
                get
                {
                    // Children are produced lazily, so a failure here, or at any later
                    // GetNextSubFeature read, ends that child list without throwing.
                    var sub = _unread.Read(nameof(SolidWorks.Interop.sldworks.IFeature.GetFirstSubFeature), Name, () => _feature.GetFirstSubFeature() as SolidWorks.Interop.sldworks.IFeature, null);
                    while (sub != null)
                    {
                        var current = sub;
                        yield return new ComFeatureNode(current, _unread);
                        sub = _unread.Read(nameof(SolidWorks.Interop.sldworks.IFeature.GetNextSubFeature), Name,
                            () => current.GetNextSubFeature() as SolidWorks.Interop.sldworks.IFeature, null);
                    }
                }
            }
        }
    }
}
