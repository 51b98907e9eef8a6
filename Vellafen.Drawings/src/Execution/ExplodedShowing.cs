/*
 * Four cases; Shown and ReadsAssembled are aliases equal to Exploded and Settled.
 */
namespace Vellafen.Drawings.Execution;

public enum ExplodedShowing
{
    Refused,
    Unread,
    Exploded,
    Settled,
    Shown = Exploded,
    ReadsAssembled = Settled,
}
