/*
 * Five undo modes; the cut-list tool declares DeleteCreated and supplies a deleting inverse.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum ToolUndo
{
    None,
    NotApplicable,
    SnapshotOnly,
    DeleteCreated,
    RestoreBeforeState,
}
