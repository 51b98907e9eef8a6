/*
 * Ten kinds of pack, in a fixed order; Sheet comes first and is the default value.
 */
namespace Vellafen.Drawings.Qa.Review;

public enum PackKind
{
    Sheet,
    Dimension,
    TitleField,
    Table,
    Balloon,
    Symbol,
    Feature,
    Component,
    Note,
    View,
}
