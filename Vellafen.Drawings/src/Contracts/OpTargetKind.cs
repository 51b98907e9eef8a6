/*
 * Lists the kinds of drawing element an operation can target.
 */
namespace Vellafen.Drawings.Contracts;

public enum OpTargetKind
{
    View,
    Dimension,
    Note,
    Table,
    Sheet,
}
