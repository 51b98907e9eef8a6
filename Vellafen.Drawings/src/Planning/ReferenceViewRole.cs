/*
 * Eight view roles, numbered zero to seven in declaration order.
 */
namespace Vellafen.Drawings.Planning;

public enum ReferenceViewRole
{
    FlatPattern,
    Section,
    Detail,
    Auxiliary,
    Projected,
    Base,
    Pictorial,
    Primary,
}
