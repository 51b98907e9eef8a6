namespace Vellafen.Drawings.Qa.Review;

public sealed class ReviewPack
{
}
