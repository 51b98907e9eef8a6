/*
 * Two scopes: PartContradictions, which is the default value, and OwnPrecedent.
 */
namespace Vellafen.Drawings.Qa.Review;

public enum ReleasedSheetScope
{
    PartContradictions,
    OwnPrecedent,
}
