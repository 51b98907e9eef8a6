/*
 * Three tolerance verdicts, numbered zero to two in declaration order.
 */
namespace Vellafen.Drawings.Execution;

public enum OverallSizeToleranceVerdict
{
    Untoleranced,
    LeftToTheTitleBlock,
    Write,
}
