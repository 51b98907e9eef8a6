namespace Vellafen.Drawings.Reference;

using Contracts;
using SolidWorks.Interop.sldworks;

/// <summary>
/// A center line's own drawn geometry, read through IDisplayData::GetLineAtIndex3 on the annotation's own
/// display data: the first drawn line, when the display data holds any lines.
/// </summary>
internal static class CenterLineGeometry
{
    /// <summary>The first drawn line; GetLineAtIndex3 indexes from 0.</summary>
    const int FirstLine = 0;

    /// <summary>
    /// With no display data or zero lines the read yields null rather than indexing into an empty
    /// list.
    /// </summary>
    public static ComRead<DisplayLine> Drawn(IAnnotation annotation) =>
        ComRead.Attempt("IDisplayData.GetLineAtIndex3", () =>
            annotation.GetDisplayData() is IDisplayData data && data.GetLineCount() > 0
                ? DisplayLine.Of(data.GetLineAtIndex3(FirstLine) as double[])
                : null);
}
