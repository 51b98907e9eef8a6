using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads and lowers the visibility of the components in a drawing view's component
/// tree.  A COM failure while walking the tree or reading a component counts as
/// nothing to report rather than as an error.
/// </summary>
/// <remarks>
/// This only ever lowers visibility, so a view without a component tree changes nothing.
/// </remarks>
public static class DrawingViewVisibility
{
    /// <summary>
    /// The distinct names of the components in the view's tree that are known to be
    /// invisible.  Components whose visibility or name cannot be read are left out.
    /// </summary>
    public static List<string> Hidden(IView view)
    {
        // A node whose visibility cannot be read yields null, and null is not false, so it is left
        // out rather than counted as hidden.
        return Nodes(view)
            .Where(node => Visible(node) == false)
            .Select(Name)
            .Where(name => name.Length > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Makes every component in the tree whose name is listed invisible, returning
    /// the number made so.
    /// </summary>
    public static int Hide(IView view, IReadOnlyCollection<string> names)
    {
        var made = 0;
        // Names match without regard to case; a node with an unreadable name is compared as the
        // empty string.
        foreach (var node in Nodes(view).Where(node => names.Contains(Name(node), System.StringComparer.OrdinalIgnoreCase)))
        {
            // Each component is set on its own, so the count covers only those the host accepted.
            try
            {
                node.Visible = false;
                made++;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                /* one component refusing may not undo the rest */
            }
        }

        return made;
    }

    /// <summary>
    /// Walked depth first with an explicit stack, so a deep tree does not deepen the call stack;
    /// siblings come out in reverse of the order the host lists them.
    /// </summary>
    private static IEnumerable<DrawingComponent> Nodes(IView view)
    {
        DrawingComponent? root;
        try { root = view.RootDrawingComponent; }
        catch (System.Runtime.InteropServices.COMException) { yield break; }
        // No root or an unreadable root means an empty walk, not an error.
        if (root is null) yield break;

        var pending = new Stack<DrawingComponent>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            yield return node;
            // Entries that are not drawing components are skipped, and a failed child read counts
            // as a leaf.
            foreach (var child in ChildrenOf(node).OfType<DrawingComponent>())
                pending.Push(child);
        }
    }

    private static object?[] ChildrenOf(DrawingComponent node)
    {
        try { return node.GetChildren() as object[] ?? []; }
        catch (System.Runtime.InteropServices.COMException) { return []; }
    }

    private static bool? Visible(DrawingComponent node)
    {
        try { return node.Visible; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }

    private static string Name(DrawingComponent node) => NameOf(node) ?? "";

    private static string? NameOf(DrawingComponent node)
    {
        try { return node.Component?.Name2; }
        catch (System.Runtime.InteropServices.COMException) { return null; }
    }
}
