/*
 * Three cases; EditCopy is an alias with the same value as EditedCopy.
 */
namespace Vellafen.Drawings.Execution.Journal;

public enum WrittenAs
{
    EditedCopy,
    Batch,
    GeneratedDrawing,
    EditCopy = EditedCopy,
}
