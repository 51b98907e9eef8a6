/*
 * Four match cases; Same is an alias equal to SameMaterial, zero.
 */
namespace Vellafen.Drawings.Planning;

public enum MaterialMatch
{
    SameMaterial,
    SameFamily,
    DifferentFamily,
    Unread,
    Same = SameMaterial,
}
