using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

/// <summary>The shape of a base-flange sketch: open profile, closed outline, both, or not read.</summary>
public enum SheetMetalProfileKind
{
    Unread,
    Open,
    Closed,
    Mixed,
}

/// <summary>
/// Reads whether a base-flange sketch is an open profile (a bent part, which needs a width) or a
/// closed outline (a flat part, which takes none), and refuses the wrong pairing.
/// </summary>
public static class SheetMetalProfile
{
    public static SheetMetalProfileKind Read(IFeature? sketchFeature)
    {
        object[]? contours;
        try { contours = (sketchFeature?.GetSpecificFeature2() as ISketch)?.GetSketchContours() as object[]; }
        catch (Exception) { return SheetMetalProfileKind.Unread; }
        if (contours is not { Length: > 0 }) return SheetMetalProfileKind.Unread;

        int open = 0, closed = 0;
        foreach (var contour in contours.OfType<ISketchContour>())
        {
            bool isClosed;
            try { isClosed = contour.IsClosed() is true; }
            catch (Exception) { return SheetMetalProfileKind.Unread; }
            if (isClosed) closed++; else open++;
        }
        return (open, closed) switch
        {
            (0, 0) => SheetMetalProfileKind.Unread,
            (_, 0) => SheetMetalProfileKind.Open,
            (0, _) => SheetMetalProfileKind.Closed,
            _ => SheetMetalProfileKind.Mixed,
        };
    }

    /// <summary>The refusal for this pairing of profile and width, or null when it builds what was asked.</summary>
    public static string? RefusalFor(SheetMetalProfileKind profile, string sketchName, bool hasWidth) => profile switch
    {
        SheetMetalProfileKind.Closed when hasWidth =>
            $"Sketch '{sketchName}' is a closed outline, which builds a flat sheet-metal part, but widthMm was given; a width only applies to an open profile.",
        SheetMetalProfileKind.Open when !hasWidth =>
            $"Sketch '{sketchName}' is an open profile, which builds a bent sheet-metal part and needs widthMm (the width across the bends).",
        SheetMetalProfileKind.Mixed =>
            $"Sketch '{sketchName}' has both open and closed contours; a base flange takes one open profile or one closed outline.",
        _ => null,
    };
}
