using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// What an attachment reading must know about the entity it describes: whether a
/// drawing view is known to hold its silhouette, and so whether a silhouette may be read.
/// </summary>
internal sealed class AttachmentOwner
{
    /// <summary>
    /// GetDimension2 takes this index; only the first dimension of a display dimension is checked
    /// for its filing.
    /// </summary>
    private const int FirstDimension = 0;

    private const string FiledInTheModel = "a model item, filed in its part or assembly: SolidWorks gives its silhouette no drawing view, and every ISilhouetteEdge read dereferences that view";

    private const string OwnedByTheSheet = "owned by the sheet: no drawing view holds its silhouette, and every ISilhouetteEdge read dereferences that view";

    private const string OwnerUnanswered = "IAnnotation.OwnerType named no drawing view, so none is known to hold its silhouette";

    private const string KindUnread = "IAnnotation.GetSpecificAnnotation was not read, so whether the annotation is a model dimension is unknown";

    private const string HeldByAnotherFeature = "owned by a feature other than the drawing view it is shown in, so that view is not known to hold its silhouette";

    private const string FilingUnread = "IDimension.FullName was not read, so whether the dimension is filed in this drawing or in its model is unknown";

    /// <summary>
    /// Lazy, so the COM reads that judge ownership run at most once, and only when a silhouette is
    /// actually asked about.
    /// </summary>
    private readonly Lazy<string?> _silhouettesWithheld;

    private AttachmentOwner(Func<string?> silhouettesWithheld) => _silhouettesWithheld = new(silhouettesWithheld);

    /// <summary>For an annotation whose ownership is the annotation's alone to judge.</summary>
    public static AttachmentOwner Of(IAnnotation annotation) => new(() => Withheld(annotation));

    /// <summary>
    /// For a dimension shown in a drawing view: besides its own ownership, a dimension
    /// whose owning feature is not that view is withheld.
    /// </summary>
    public static AttachmentOwner OfDimensionIn(IAnnotation annotation, string owningFeature, string view) => new(() =>
    {
        // The annotation's own reason wins. Only an otherwise unwithheld dimension is withheld for
        // belonging to another feature. The names are compared case-sensitively.
        return Withheld(annotation) switch
        {
            null when !string.Equals(owningFeature, view, System.StringComparison.Ordinal) => HeldByAnotherFeature,
            var owned => owned,
        };
    });

    /// <summary>
    /// Why the entity may not be read, or null. Only a silhouette edge is ever withheld.
    /// </summary>
    public string? Withholds(object entity) => entity is ISilhouetteEdge ? _silhouettesWithheld.Value : null;

    /// <summary>
    /// Owner type is judged first; the filing is only read when the owner type allows reading.
    /// </summary>
    private static string? Withheld(IAnnotation annotation) => Withheld(AnnotationOwnership.OwnerTypeOf(annotation)) ?? Filing(annotation);

    /// <summary>
    /// Where a dimension is filed: one filed in its model rather than in this drawing is
    /// withheld, and so is one whose filing could not be read.
    /// </summary>
    private static string? Filing(IAnnotation annotation)
    {
        var kind = ComRead.Attempt("IAnnotation.GetSpecificAnnotation", () => annotation.GetSpecificAnnotation());
        // A failed read withholds the silhouette. An annotation that reads as something other than
        // a display dimension is not withheld by its filing.
        if (!kind.IsMeasured) return KindUnread;
        if (kind.Value is not IDisplayDimension display) return null;

        var full = ComRead.Attempt("IDimension.FullName", () =>
            DdmReader.NullIfEmpty(((IDimension)display.GetDimension2(FirstDimension))?.FullName));

        // An unread or empty full name withholds the silhouette as unknown filing.
        return full.Value switch
        {
            null => FilingUnread,
            var name when !DimensionTargetResolver.FiledInTheDrawing(name) => FiledInTheModel,
            _ => null,
        };
    }

    /// <summary>
    /// Only owner type 0 allows reading. A null or unlisted owner type withholds the silhouette as
    /// unanswered.
    /// </summary>
    private static string? Withheld(System.Nullable<int> ownerType) => ownerType switch
    {
        0 => null,
        1 or 2 => OwnedByTheSheet,
        3 or 4 => FiledInTheModel,
        _ => OwnerUnanswered,
    };

    /// <summary>
    /// For an entity read from a drawing view itself: nothing is withheld.
    /// </summary>
    public static readonly AttachmentOwner DrawingView = new(() => null);
}
