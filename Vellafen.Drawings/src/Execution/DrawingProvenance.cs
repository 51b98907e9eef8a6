/*
 * Three provenance cases for a drawing, numbered zero to two in order.
 */
namespace Vellafen.Drawings.Execution;

public enum DrawingProvenance
{
    Copied,
    Composed,
    Replicated,
}
