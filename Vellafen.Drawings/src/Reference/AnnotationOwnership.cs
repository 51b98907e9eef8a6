namespace Vellafen.Drawings.Reference;

using SolidWorks.Interop.sldworks;

/// <summary>
/// The boundary's reading of whether an annotation belongs to the view's own format or was attached to it
/// from the model rather than placed there, from IAnnotation::OwnerType.
/// </summary>
public static class AnnotationOwnership
{
    /// <summary>True when the annotation belongs to the view's own format, false when it was attached, null when it cannot be read.</summary>
    public static bool? FormatOwned(int? ownerType) =>
        ownerType is { } v ? v == 2 : (bool?)null;

    /// <summary>The annotation's OwnerType, or null when there is no annotation or the COM read itself throws.</summary>
    public static int? OwnerTypeOf(IAnnotation? annotation)
    {
        if (annotation is null) return null;
        // Any COM failure reads as unknown rather than attached, so callers can tell the two
        // apart.
        try { return annotation.OwnerType; }
        catch { return null; }
    }
}
