using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// What <see cref="ProgramExecutor"/> runs a program against: one opened drawing, a way to
/// dispatch a request onto it, and a way to report, save and reread where that drawing stands.
/// </summary>
public interface IProgramHost
{
    /// <summary>Runs one request on the drawing and returns what the tool reported.</summary>
    ToolReceipt Dispatch(DrawingEditRequest request);

    /// <summary>Where the drawing stands now, taken as a phase snapshot.</summary>
    ToolReceipt Snapshot();

    /// <summary>The sheet's width and height in millimetres, or null when it cannot be read.</summary>
    double[]? SheetExtentMm();

    /// <summary>The drawing's document model as it reads now, or null when it cannot be read.</summary>
    DrawingDocumentModel? ReadDocument();

    /// <summary>Saves the drawing.</summary>
    DrawingSaveResult Save();

    /// <summary>Reopens the saved drawing; the fault in words, or null when it reopened.</summary>
    string? Reopen();
}
