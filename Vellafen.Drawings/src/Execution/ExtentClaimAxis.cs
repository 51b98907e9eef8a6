/*
 * Six axis cases, numbered zero to five in declaration order.
 */
namespace Vellafen.Drawings.Execution;

public enum ExtentClaimAxis
{
    EitherAxis,
    BothAxes,
    NotAnExtent,
    Horizontal,
    Vertical,
    AlongItsModelLine,
}
