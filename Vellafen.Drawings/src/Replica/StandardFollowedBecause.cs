/*
 * Four reasons, and RecreationSwitchedOff comes first, so it is the default value.
 */
namespace Vellafen.Drawings.Replica;

public enum StandardFollowedBecause
{
    RecreationSwitchedOff,
    NoReferenceOfTheModel,
    TheUsersWords,
    HasMissingReference,
}
