/*
 * Absent shares Unheard's value, so the two names compare equal and both are the default.
 */
namespace Vellafen.Drawings.Reference;

public enum VerdictApplied
{
    Unheard,
    Taught,
    Overruled,
    Kept,
    Refused,
    Absent = Unheard,
}
