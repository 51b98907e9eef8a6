/*
 * Per-sample release reading: Unreadable by default, else along the wall, with or against the
 * pull.
 */
namespace Vellafen.FeatureEngine.Context.Manufacturability;

public enum SampleRelease
{
    Unreadable,
    AlongTheWall,
    WithThePull,
    AgainstThePull,
}
