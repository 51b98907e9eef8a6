using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Qa;

/// <summary>
/// Whether an assembly drawing view shows anything at all. An assembly whose
/// components are all hidden in a view, or that holds no component with a body,
/// puts no geometry on the page through that view.
/// </summary>
public static class AssemblyViewContent
{
    /// <summary>
    /// Component paths nest by this separator; a hidden path holds every component below it.
    /// </summary>
    private const char ComponentPathSeparator = '/';

    /// <summary>
    /// The view-content findings of <paramref name="ddm"/>'s assembly views, unchecked
    /// where the model could not be read.
    /// </summary>
    public static IEnumerable<GateFinding> Of(DrawingDocumentModel ddm, ModelContextSummary? model)
    {
        ArgumentNullException.ThrowIfNull(ddm);
        // Views not known to reference an assembly, false or unread, are skipped, and a view that
        // shows something yields no finding.
        return ddm.Views.Where(view => view.RefModelIsAssembly == true).Select(view => Judged(view, model)).OfType<GateFinding>();
    }

    private static GateFinding? Judged(DdmView view, ModelContextSummary? model)
    {
        // A view whose reference names another file is left unchecked, not judged against the
        // wrong assembly.
        if (model is null || !IsTheModelOf(view, model))
            return ViewContent.Unchecked(view, "its assembly was not read");
        var components = model.Geometry?.Components ?? [];
        // With no components read, a model known to show no geometry is a finding; otherwise the
        // view cannot be judged.
        if (components.Count == 0)
            return model.ShowsNoGeometry
                ? ViewContent.ShowsNothing(view, model.File + " holds no component with a body")
                : ViewContent.Unchecked(view, "the components of its assembly were not read");
        // One component that shows a body in the view is enough for the view to pass.
        return components.Any(component => ShowsABodyIn(view, component))
            ? null
            : ViewContent.ShowsNothing(view, "no component of " + model.File + " with a body is shown in it");
    }

    /// <summary>
    /// Whether the view's referenced model is the model's own file: both agree on the
    /// file name without extension, case aside. An unread reference names no model.
    /// </summary>
    private static bool IsTheModelOf(DdmView view, ModelContextSummary model) =>
        string.Equals(Path.GetFileNameWithoutExtension(view.RefModelFile),
            Path.GetFileNameWithoutExtension(model.File), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether <paramref name="component"/> gives a body to this view. A subassembly gives
    /// none; a component that shows no geometry gives none; and one hidden in the view
    /// gives none.
    /// </summary>
    private static bool ShowsABodyIn(DdmView view, IndexedComponent component) =>
        !component.IsSubAssembly
        && !MissingParts.ShowsNoGeometry(component)
        && !HiddenIn(view, component);

    /// <summary>
    /// Whether <paramref name="component"/> is hidden in this view: only a component with
    /// a single instance counts, and it is hidden when the view hides it or a path that
    /// holds it.
    /// </summary>
    private static bool HiddenIn(DdmView view, IndexedComponent component) =>
        component.InstanceCount == 1
        && view.HiddenComponents.Any(hidden => IsOrHolds(hidden, component.Name));

    /// <summary>Whether a hidden-component path is this component or holds it, case aside.</summary>
    private static bool IsOrHolds(string hidden, string component) =>
        string.Equals(hidden, component, StringComparison.OrdinalIgnoreCase)
        || component.StartsWith(hidden + ComponentPathSeparator, StringComparison.OrdinalIgnoreCase);
}
