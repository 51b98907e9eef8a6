using System.Linq;

using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Where an editing call is pointed: at a view, or at one component inside a view.  Both share one
/// obligation, handled here.  Name the view and confirm it is on this sheet.  When a component is
/// given, name it and confirm that the view shows it.
/// </summary>
internal sealed record ViewTarget(IView? View, IComponent2? Component, string? Refusal)
{
    /// <summary>Names listed in a refusal before the rest are counted — enough to pick one,
    /// not so many that the reply is a second sheet.</summary>
    private const int NamesListed = 12;

    public static ViewTarget Resolve(IDrawingDoc drawing, string tool, string viewName, string? component, bool anyInstanceWillDo = false)
    {
        // A blank name never reaches the lookup and is refused the same way as a name that is not
        // on the sheet.
        IView? view = string.IsNullOrWhiteSpace(viewName) ? null : DrawingDocumentProbe.FindView(drawing, viewName);
        if (view is null)
        {
            return new ViewTarget(
                null,
                null,
                $"RC-NO-VIEW: {tool}: no view named '{viewName}' on this sheet — views: " +
                Listed(DrawingDocumentProbe.ListViewNames(drawing)));
        }
        if (string.IsNullOrWhiteSpace(component))
        {
            return new ViewTarget(view, null, null);
        }

        ComRead<IReadOnlyList<IComponent2>> visible = EntityResolver.VisibleComponentsOnceDrawn(view);
        // An unreadable component list refuses rather than reporting "no component", which would
        // wrongly claim the view does not show it.
        if (!visible.IsMeasured)
        {
            return new ViewTarget(
                view,
                null,
                $"RC-NO-COMPONENT: {tool}: the components shown in '{viewName}' could not be read " +
                $"({visible.Describe()}), so '{component}' cannot be resolved");
        }
        var components = visible.Value;

        var matches = EntityResolver.FindComponents(components, component);
        if (matches.Count == 1)
        {
            return new ViewTarget(view, matches[0], null);
        }
        // Several matches are accepted only when the caller allows any instance and every match
        // resolves to one named file; a match with no file keeps the set ambiguous.
        if (matches.Count > 1 && anyInstanceWillDo && AllOneItem(matches))
        {
            // Several renderings of one item give a single answer. The first in document order is
            // deterministic, so it is the one used. Distinct items stay ambiguous.
            return new ViewTarget(view, matches[0], null);
        }
        if (matches.Count != 0)
        {
            return new ViewTarget(
                view,
                null,
                $"RC-AMBIGUOUS-COMPONENT: {tool}: '{component}' names {matches.Count} of the components " +
                $"shown in '{viewName}', so {tool} would take whichever came first — name one of them in full: " +
                Listed(matches.Select(EntityResolver.ComponentName).ToList()));
        }
        return new ViewTarget(
            view,
            null,
            $"RC-NO-COMPONENT: {tool}: '{component}' is neither an instance nor a file shown in " +
            $"'{viewName}' — visible: " +
            Listed(components.Select(each => ComponentNames.Of(each).Describe()).ToList()));
    }

    /// <summary>True when every match has a file, and all of them share one file (compared ignoring case).</summary>
    private static bool AllOneItem(IReadOnlyList<IComponent2> matches) =>
        matches.Select(each => ComponentNames.Of(each).File).All(file => file is { Length: > 0 }) &&
        matches.Select(each => ComponentNames.Of(each).File).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1;

    private static string Listed(IReadOnlyList<string> names)
    {
        if (names.Count == 0)
        {
            return "none";
        }
        // With 15 names the list shows 12 and ends "… and 3 more".
        return string.Join(", ", names.Take(NamesListed)) +
               (names.Count > NamesListed ? $" … and {names.Count - NamesListed} more" : "");
    }
}
