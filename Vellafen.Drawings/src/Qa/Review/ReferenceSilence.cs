/*
 * A single member, PartNeedsGround, which is therefore also the enum's default value.
 */
namespace Vellafen.Drawings.Qa.Review;

public enum ReferenceSilence
{
    PartNeedsGround,
}
