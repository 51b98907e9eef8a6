/*
 * Five sheet roles, and ExplodedAssembly comes first, so it is the default value.
 */
namespace Vellafen.Drawings.Reference;

public enum ReferenceSheetRole
{
    ExplodedAssembly,
    Assembly,
    ExplodedStateUnread,
    AnotherModel,
    NoModel,
}
