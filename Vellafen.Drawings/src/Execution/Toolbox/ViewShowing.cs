using Vellafen.Drawings.Contracts;

using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Resolving "the view a component is in" is not the same as naming the view.  A component can
/// appear in more than one view on a sheet, or in a different view from the one the caller named.
/// A tool that checked only the named view would answer "no view renders this component" for a
/// component that the sheet plainly shows.
/// </summary>
internal static class ViewShowing
{
    /// <summary>
    /// The view to work in when the caller named <paramref name="request" />'s
    /// <see cref="DrawingEditRequest.ViewName"/> along with a component: the named view when it
    /// renders that component, otherwise the first other view on the sheet that does.
    /// </summary>
    public static string TheComponent(ToolContext context, string tool, DrawingEditRequest request, bool anyInstanceWillDo)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(request);

        string? component = request.Component;
        // Without a component there is nothing to search for, so the named view is used as given,
        // even when it is empty.
        if (component is not { Length: > 0 })
        {
            return request.ViewName;
        }
        // A named edge lives in exactly one view, and the component search below would return the
        // first view that renders the component, which need not be the edge's view.
        if (request.EntityId is { Length: > 0 })
        {
            return request.ViewName;
        }

        // The named view is preferred whenever it shows the component, even if an earlier view on
        // the sheet also does.
        if (ViewTarget.Resolve(context.Drawing, tool, request.ViewName, component, anyInstanceWillDo).Refusal is null)
        {
            return request.ViewName;
        }

        foreach (string viewName in DrawingDocumentProbe.ListViewNames(context.Drawing))
        {
            // The named view has already failed, so it is skipped here; names are matched ignoring
            // case.
            if (string.Equals(viewName, request.ViewName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (ViewTarget.Resolve(context.Drawing, tool, viewName, component, anyInstanceWillDo).Refusal is null)
            {
                return viewName;
            }
        }
        // When no view shows the component, the named view is returned, so its own refusal still
        // reaches the caller in the later resolve.
        return request.ViewName;
    }

    /// <summary>
    /// The response note for a plan that replaced a named view with the one that shows the
    /// component. It is null when there is nothing to tell the caller, because
    /// <paramref name="asked" /> is the view that shows it.
    /// </summary>
    public static string? MovedFrom(string asked, string drawnIn, string tool, string component) =>
        string.Equals(asked, drawnIn, StringComparison.OrdinalIgnoreCase) ? null
            : $"{tool}: '{component}' is not shown in '{asked}', so it was drawn in '{drawnIn}', which shows it";
}
