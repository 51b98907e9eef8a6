using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The name a dimension goes by in warnings: its <c>FullName</c> when it has
/// one, else its view's name and its index on that view.
/// </summary>
internal static class DimensionIdentity
{
    internal static string Of(IDimension dimension, string? ownerViewName, int indexOnView)
    {
        return Of(dimension.FullName, ownerViewName, indexOnView);
    }

    internal static string Of(string fullName, string? ownerViewName, int indexOnView)
    {
        // Blank or whitespace-only names fall back to the view name and index, e.g. "Drawing
        // View1#2"; with no view name the prefix is "sheet".
        return string.IsNullOrWhiteSpace(fullName)
            ? $"{ownerViewName ?? "sheet"}#{indexOnView}"
            : fullName;
    }
}
