/*
 * Three coverage states; Unknown comes first, so an unset value reads as Unknown.
 */
namespace Vellafen.Drawings.Qa.Review;

public enum Coverage
{
    Unknown,
    Sized,
    NotSized,
}
