/*
 * Four sheet layout routes, numbered zero to three in declaration order.
 */
namespace Vellafen.Drawings.Execution;

public enum SheetLayoutRoute
{
    ExactReplay,
    FollowsReference,
    ExplodedFill,
    Solved,
}
