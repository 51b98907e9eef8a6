using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Session;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The in-process drawing service the chat model is offered (<c>direct-drawing-model-tools</c>): the drawing capability
/// reaches SolidWorks on the caller's thread rather than as its own plugin, so generation, editing, and closure are
/// in-process calls and a save answers whether it completed.
/// </summary>
public interface IDrawingSubsystem
{
    /// <summary>
    /// Plans the drawing of the model; onStep is told each step as it lands, and configuration
    /// picks which one is drawn when not the default.
    /// </summary>
    Task<DrawingPlanResult> PlanAsync(string modelPath, Action<LocalizedText>? onStep = null, DrawingRequest? request = null,
        CancellationToken cancellationToken = default, string? drawnBy = null, DrawingChatScope? chatScope = null, DrawnConfiguration? configuration = null);

    /// <summary>What the slot a generated drawing of a model would land in costs if its own drawing is there to be
    /// replaced, held open or held in a copy being edited or awaiting a save.</summary>
    /// <remarks>
    /// The drawing itself builds on the thread SolidWorks was asked on: a drawing in the model's own folder that
    /// nobody has open is read from disk like any other, so the common case never comes back marked as unknown. A
    /// drawing nobody has open that carries work the model does not is marked unknown rather than read from disk,
    /// for the reason <see cref="DrawingWriter.SlotFor"/> gives.
    /// </remarks>
    GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy, ReplaceConsent consent,
        IReadOnlyCollection<string> learnedFingerprints, DrawnConfiguration? configuration = null);

    /// <remarks>
    /// The model is opened on the SolidWorks thread like everything else, because the approval an assembly's save is
    /// answered at waits there afterwards: a model held open on any other thread would fail to open again against
    /// itself, and the approval dialog would leave that thread while the drawing sat waiting on it.
    /// </remarks>
    Task<AssemblySaveNeed> AssemblySaveNeedAsync(string modelPath, DrawingPlan plan, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the drawing into the target slot agreed beforehand, with the assembly's save answered
    /// first so generation does not stop to ask.
    /// </summary>
    Task<DrawingResult> GenerateAsync(DrawingWriteTarget.Generated target, DrawingPlan plan, AssemblySaveAnswer assemblySave,
        Action<LocalizedText>? onStep = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the saved drawing's layout; with a plan and created views, the reading can be matched
    /// against what was meant to be drawn.
    /// </summary>
    Task<DrawingLayoutSnapshot> ReadLayoutAsync(string drawingPath, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null,
        CancellationToken cancellationToken = default);

    /// <summary>The drawing that is open, read rather than opened — how "the current drawing" is read from.</summary>
    Task<DrawingLayoutSnapshot> ReadOpenLayoutAsync(string drawingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies one edit to the drawing at the path; the plan, when given, lets the edit be read
    /// against the layout it came from.
    /// </summary>
    Task<DrawingEditResult> ExecuteEditAsync(string drawingPath, DrawingEditRequest request, DrawingPlan? plan = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the drawing into its document model, with the read options choosing how much of it is
    /// read.
    /// </summary>
    Task<DrawingDocumentModel> ReadDocumentModelAsync(string drawingPath, DdmReadOptions read, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when no sheet image could be taken.
    /// </summary>
    Task<byte[]?> CaptureSheetPngAsync(string drawingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// The drawing's sheets as an upright image with its border and title block, rendered by SolidWorks at
    /// <paramref name="dpi"/> — the same surface PDF and PNG export publish.
    /// </summary>
    Task<byte[]?> RenderSheetPngAsync(string drawingPath, int dpi, CancellationToken cancellationToken = default);

    /// <summary>What the model <c>show me</c> displays: its real render, isometric, with the headless fallback applied.</summary>
    Task<byte[]?> CaptureModelPngAsync(string modelPath, CancellationToken cancellationToken = default);

    /// <summary>Opens the saved drawing in SolidWorks' own editor, for the user to change and save. Never writes the file.</summary>
    Task<DrawingEditStart> StartEditAsync(string drawingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the edited drawing back, and answers what the user now has: saved in place, or with the write refused but
    /// the open document kept for them to finish.
    /// </summary>
    Task<DrawingSaveResult> SaveAsync(string drawingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a drawing that is finished in SolidWorks so the user can look at it. A drawing already opened needs no
    /// opening: its tab is brought to the front and its own work is left alone.
    /// </summary>
    /// <returns>Whether this call opened it, or found it open and surfaced it rather than closing it on the way down.</returns>
    Task<bool> ShowDrawingAsync(string drawingPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs <paramref name="work"/> with the drawing registered as a review target, so a change it reads on its own
    /// can reach the <c>drawings:updated</c> wire event and re-render the review window.
    /// </summary>
    Task<LocalizedText> WhileOpenAsync(string drawingPath, Func<string, Task> work, CancellationToken cancellationToken = default);
}
