/*
 * Names the two engines; Route is zero, so an unset value reads Route.
 */
namespace Vellafen.Drawings.Agent;

public enum DrawingsEngine
{
    Route,
    Agent,
}
