using Vellafen.Drawings.Contracts;

using Vellafen.FeatureEngine;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// How the designer makes his drawings, read off the models he has drawn rather than asked
/// for: whether a part's dimensions come from the model or are drawn on the sheet as the
/// reference draws them.
/// </summary>
public static class ModelDimensionHabit
{
    /// <summary>
    /// The share of reference dimensions at which a part counts as dimensioned on the sheet.
    /// </summary>
    public const double AuthoredReferenceShare = 0.8;

    /// <summary>
    /// The share at which every dimension of the design is on the sheet.
    /// </summary>
    public const double EveryDimension = 1.0;

    /// <summary>
    /// Where a drawing gets its dimensions. An assembly gets none from here. A part takes the
    /// model's unless the model holds no annotations of its own and the designer is known to
    /// draw every dimension on the sheet.
    /// </summary>
    public static ModelDimensionSource SourceFor(
        bool isAssembly, ReferenceDimensioning? followed, DimensionPolicy? learned, ModelHeldAnnotations held)
        => !isAssembly
            ? held.Any || DrawsEveryDimensionOnTheSheet(followed, learned) != true
                ? ModelDimensionSource.TheModel
                : ModelDimensionSource.TheSheetAsTheReferenceDraws
            : ModelDimensionSource.NoneForAnAssembly;

    /// <summary>
    /// Null means there is no evidence, and SourceFor treats that as "take the model's dimensions".
    /// </summary>
    private static bool? DrawsEveryDimensionOnTheSheet(ReferenceDimensioning? followed, DimensionPolicy? learned)
    {
        // What was measured on the drawings the designer followed, where all of them were read.
        if (followed is not null && followed.Shown > 0 && followed.OwnerUnread == 0)
        {
            // This holds only if no shown dimension was model-owned and at least 80% were
            // reference dimensions. With one unread owner, the learned policy decides instead.
            return followed.ModelOwned == 0 && followed.ReferenceShare >= AuthoredReferenceShare;
        }

        // The learned policy: any model dimension in use means the sheet does not carry them all.
        if (learned?.ModelDimensionRatio is double modelRatio)
        {
            // A recorded model ratio of zero or less is required; any positive share, such as
            // 0.05, makes the answer false.
            return modelRatio <= 0 && learned.ReferenceDimensionRatio >= AuthoredReferenceShare;
        }

        // Without a model ratio, nothing short of a 1.0 reference share counts; a null ratio gives
        // false.
        return learned?.ReferenceDimensionRatio >= EveryDimension;
    }
}
