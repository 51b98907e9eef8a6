/*
 * Three zero-printing cases, numbered zero to two in declaration order.
 */
namespace Vellafen.Drawings.Execution;

public enum ZerosPrinted
{
    Removed,
    Shown,
    TrimmedWhenWhole,
}
