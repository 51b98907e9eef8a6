using System.Runtime.InteropServices;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution
{
  /// <summary>
  /// One resolved part instance under a drawing view, with its key, its path, the chain of
  /// component paths above it and its transform.
  /// </summary>
  public sealed record DrawingViewComponent(
    Component2 Component,
    string Key,
    string Path,
    IReadOnlyList<string> PathChain,
    double[]? ToDrawnModel);

  /// <summary>The leaf (part-instance) nodes of a drawing view's component tree.</summary>
  public static class DrawingViewComponents
  {
    /// <summary>
    /// The part instances under <paramref name="view"/>: one entry per occurrence chain, with
    /// the chain of component paths from the drawing top down (<paramref name="warnings"/> gets
    /// a line for each view or node whose component tree will not be read).
    /// </summary>
    public static List<DrawingViewComponent> Leaves(
      IView view, string subject, List<string> warnings)
    {
      ArgumentNullException.ThrowIfNull(view);
      var leaves = new List<DrawingViewComponent>();
      DrawingComponent? root;
      try
      {
        root = view.RootDrawingComponent;
      }
      catch (COMException ex)
      {
        // One unreadable view adds one warning and gives no leaves, so the caller can go on to the
        // next view.
        warnings.Add($"{subject}: {DrawingViewNames.OrPlaceholder(view)} would not report its components: {ex.Message}");
        return leaves;
      }
      // A view with no component tree, such as one of a single part, gives no leaves and no
      // warning.
      if (root is null)
      {
        return leaves;
      }
      var chain = new List<string>();
      void Walk(DrawingComponent node)
      {
        // A node whose component cannot be read still has its children walked; it just adds
        // nothing to the chain.
        var component = NodeComponent(node);
        var path = component is null ? "" : ComponentPath(component);
        var pathed = !string.IsNullOrWhiteSpace(path);
        // Only nodes with a path join the chain, so chain entries and pushes stay matched one for
        // one.
        if (pathed)
        {
          chain.Add(path);
        }
        var children = ChildNodes(node, subject, warnings);
        // A node that has children is never a leaf, even if it has a component.
        if (children.Count > 0)
        {
          foreach (var child in children)
          {
            Walk(child);
          }
        }
        else if (component is not null)
        {
          // The chain is copied because it keeps changing as the walk goes on.
          leaves.Add(new(
            component,
            ComponentKey(component, path),
            path,
            [.. chain],
            ComponentTransform.TryGetTransformArray(component)));
        }
        // Pops just this node's path, so the chain is back to the parent's state for the next
        // sibling.
        if (pathed)
        {
          chain.RemoveAt(chain.Count - 1);
        }
      }
      Walk(root);
      return leaves;
    }

    /// <summary>
    /// The children a node reports, or an empty list when the member will not be read — a view's
    /// tree has to say something rather than throw part way down.
    /// </summary>
    private static List<DrawingComponent> ChildNodes(
      DrawingComponent node, string subject, List<string> warnings)
    {
      try
      {
        // Entries that are not DrawingComponent are dropped rather than failing the whole list.
        return [.. (((IDrawingComponent)node).GetChildren() as object[] ?? []).OfType<DrawingComponent>()];
      }
      catch (COMException ex)
      {
        warnings.Add($"{subject}: a drawing component would not report its children: {ex.Message}");
        return [];
      }
    }

    private static Component2? NodeComponent(DrawingComponent node)
    {
      try
      {
        return ((IDrawingComponent)node).Component;
      }
      catch (COMException)
      {
        return null;
      }
    }

    private static string ComponentPath(Component2 component)
    {
      try
      {
        return ((IComponent2)component).GetPathName() ?? "";
      }
      catch (COMException)
      {
        return "";
      }
    }

    private static string ComponentKey(Component2 component, string path)
    {
      string configuration;
      try
      {
        configuration = ((IComponent2)component).ReferencedConfiguration ?? "";
      }
      catch (COMException)
      {
        configuration = "";
      }
      // The same part file under two configurations gives two keys, for example "a.sldprt|Default"
      // and "a.sldprt|Long"; an unread configuration leaves a trailing "|".
      return path + "|" + configuration;
    }
  }
}
