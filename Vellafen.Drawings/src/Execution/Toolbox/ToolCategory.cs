/*
 * Ten tool categories; the weldment cut-list tool files itself under Table.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum ToolCategory
{
    Control,
    Table,
    View,
    Dimension,
    Annotation,
    Sheet,
    Read,
    Layout,
    History,
    Geometry,
}
