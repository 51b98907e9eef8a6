/*
 * Lists the two author settings an operation can carry: Any or Host.
 */
namespace Vellafen.Drawings.Contracts;

public enum OpAuthors
{
    Any,
    Host,
}
