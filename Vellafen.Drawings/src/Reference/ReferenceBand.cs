/*
 * Document shares Grey's value, so the two names compare equal and both are the default.
 */
namespace Vellafen.Drawings.Reference;

public enum ReferenceBand
{
    Grey,
    Rich,
    Agreed,
    Document = Grey,
}
