using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

/// <summary>
/// Read-back of a component's DIRECT suppression state
/// (Component2::GetSuppression2) for one configuration, walking the
/// configuration's root-component tree.
///
/// Tri-state by purpose. A component shown as suppressed in the FeatureManager
/// tree may be INHERITING that state from an ancestor, so only the component's
/// own state is reported.
/// </summary>
public static class ComponentSuppressionReader
{
    // Bounds on the walk, so a cyclic or very large tree cannot hang it.
    private const int MaxNodes = 5000;
    private const int MaxDepth = 12;

    /// <summary>
    /// Instance names whose DIRECT state is suppressed, in the order the
    /// configuration's tree lists them. Empty when the document is not an
    /// assembly or the configuration does not exist. Duplicate instance names
    /// collapse to one answer.
    /// </summary>
    public static IReadOnlyList<string> ReadSuppressedComponentNames(IModelDoc2? doc, string? configurationName)
    {
        // Results keep the walk's depth-first order, so duplicates have already been dropped and
        // the first-seen instance decides.
        var suppressed = new List<string>();
        foreach (var (name, direct) in WalkComponents(doc, configurationName))
        {
            // A null state (read failed) is left out rather than reported as suppressed.
            if (direct == true)
            {
                suppressed.Add(name);
            }
        }

        return suppressed;
    }

    /// <summary>
    /// Whether one named instance is DIRECTLY suppressed in the configuration.
    /// Null when the document is not an assembly, the configuration does not
    /// exist, the walk cannot see the instance, or its state could not be read.
    /// </summary>
    public static bool? IsComponentSuppressedIn(IModelDoc2? doc, string? configurationName, string? componentName)
    {
        if (string.IsNullOrWhiteSpace(componentName))
        {
            return null;
        }

        foreach (var (name, direct) in WalkComponents(doc, configurationName))
        {
            // Names match without regard to case, the same comparer the walk uses to drop
            // duplicates, so the first instance met answers for all spellings.
            if (string.Equals(name, componentName, StringComparison.OrdinalIgnoreCase))
            {
                return direct;
            }
        }

        // Reached when the walk never met the name, including instances under a suppressed parent
        // or past the depth and node bounds.
        return null;
    }

    /// <summary>
    /// Every distinct instance in the configuration's tree, depth-first, with
    /// its DIRECT state (true = suppressed, false = not suppressed, null = read
    /// failed). Names are Name2 as SolidWorks reports it.
    ///
    /// The subtree of a suppressed component is not descended. Depth and node
    /// count are bounded so a cyclic reference cannot hang.
    /// </summary>
    private static List<(string Name, bool? DirectSuppressed)> WalkComponents(IModelDoc2? doc, string? configurationName)
    {
        var results = new List<(string, bool?)>();
        // Every early exit returns an empty list, so callers cannot tell a missing configuration
        // from an assembly with no components.
        if (doc is null || string.IsNullOrWhiteSpace(configurationName)) return results;
        if (!DocumentContext.IsAssembly(doc)) return results;

        IConfiguration? configuration;
        try { configuration = doc.GetConfigurationByName(configurationName) as IConfiguration; }
        catch { return results; }
        if (configuration is null) return results;

        IComponent2? root;
        // The root is not itself reported; the walk starts at its children at depth 1.
        try { root = configuration.GetRootComponent3(false); }
        catch { return results; }
        if (root is null) return results;

        var stack = new Stack<(IComponent2 Comp, int Depth)>();
        PushChildren(root, 1, stack);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = 0;
        // Visiting stops after MaxNodes pops even if the stack still holds entries, so a very
        // large tree is reported only in part.
        while (stack.Count > 0 && visited < MaxNodes)
        {
            var (comp, depth) = stack.Pop();
            visited++;

            string? name;
            // A component whose name cannot be read is skipped, and its subtree is skipped with
            // it.
            try { name = comp.Name2; } catch { continue; }
            if (string.IsNullOrEmpty(name)) continue;
            // A name seen earlier is skipped before its state is read, which also stops a cycle
            // from being walked twice.
            if (!seen.Add(name)) continue;

            int? rawState = null;
            // A failed read leaves rawState null, which ClassifySuppression maps to null rather
            // than to not suppressed.
            try { rawState = comp.GetSuppression2(); } catch { }
            var direct = ClassifySuppression(rawState);
            results.Add((name, direct));

            // Only a component that is not suppressed has its subtree descended.
            if (direct == true) continue;

            // Children of a component at MaxDepth are never pushed, so nothing deeper than 12
            // levels below the root is reported.
            if (depth < MaxDepth) PushChildren(comp, depth + 1, stack);
        }
        return results;
    }

    /// <summary>
    /// Component2::GetSuppression2 -> suppressed or not, mapped from the
    /// values swComponentSuppressionState_e defines. Only
    /// swComponentSuppressed counts as suppressed; resolved and lightweight
    /// states read as not suppressed; any other value is null.
    /// </summary>
    internal static bool? ClassifySuppression(int? rawState)
    {
        return rawState switch
        {
            (int)swComponentSuppressionState_e.swComponentSuppressed => true,
            (int)swComponentSuppressionState_e.swComponentFullyResolved => false,
            (int)swComponentSuppressionState_e.swComponentLightweight => false,
            (int)swComponentSuppressionState_e.swComponentResolved => false,
            (int)swComponentSuppressionState_e.swComponentFullyLightweight => false,
            _ => null,
        };
    }

    /// <summary>
    /// Children all share one depth; a non-array result or a failed call adds nothing.
    /// </summary>
    private static void PushChildren(IComponent2 parent, int depth, Stack<(IComponent2, int)> stack)
    {
        object? childrenObj;
        try { childrenObj = parent.GetChildren(); }
        catch { return; }
        // Entries that are not IComponent2 are dropped one by one instead of failing the whole
        // list.
        if (childrenObj is not object[] children) return;
        foreach (var child in children)
        {
            if (child is IComponent2 c) stack.Push((c, depth));
        }
    }
}
