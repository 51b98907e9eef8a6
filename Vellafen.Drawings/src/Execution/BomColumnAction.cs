/*
 * Lists the three actions an edit of a BOM column can take.
 */
namespace Vellafen.Drawings.Execution;

public enum BomColumnAction
{
    Insert,
    Move,
    Hide,
}
