/*
 * Five edit kinds; the weldment cut-list tool declares itself Structural.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum EditToolKind
{
    Structural,
    Layout,
    Annotation,
    CreateSection,
    Mutation,
}
