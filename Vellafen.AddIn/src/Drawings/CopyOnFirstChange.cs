using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Session;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Stands in for the drawing subsystem for one drawing: its first changing edit opens it for
/// editing, possibly on a copy, and calls on that drawing then go to the edited path. Every
/// other call passes straight through.
/// </summary>
internal sealed class CopyOnFirstChange : IDrawingSubsystem
{
    /// <summary>
    /// Appended to the refusal notice whenever opening the drawing for editing was refused.
    /// </summary>
    private const string NothingCanChange = "Nothing on this drawing can be changed this turn.";

    private readonly IDrawingSubsystem _drawings;
    private readonly string _drawing;
    private readonly Action<DrawingEditOpening> _opened;

    public CopyOnFirstChange(IDrawingSubsystem drawings, string drawingPath, Action<DrawingEditOpening> opened)
    {
        _drawings = drawings ?? throw new ArgumentNullException(nameof(drawings));
        ArgumentException.ThrowIfNullOrWhiteSpace(drawingPath);
        _drawing = drawingPath;
        _opened = opened ?? throw new ArgumentNullException(nameof(opened));
    }

    /// <summary>How this turn's drawing came to be editable, or null until its first changing edit.</summary>
    public DrawingEditOpening Opening { get; private set; }

    /// <summary>Whether an edit this turn changed the drawing — only then does
    /// <see cref="SaveChangesAsync"/> save it.</summary>
    public bool Changed { get; private set; }

    /// <summary>The drawing every edit targets this turn: the copy once there is one, otherwise
    /// the drawing itself.</summary>
    public string EditedPath => Opening switch
    {
        DrawingEditOpening.OnACopy copied => copied.Copy,
        DrawingEditOpening.Refused { MovedTo: { } copy } => copy,
        _ => _drawing,
    };

    /// <summary>The remarks of the copy the edit opened, if any.</summary>
    public string Remarks => Opening is DrawingEditOpening.OnACopy copied ? copied.Remarks.Trim() : "";

    /// <summary>The answer, led by the notice of how the edit was opened, when there is one.</summary>
    public LocalizedText Answering(LocalizedText answer) =>
        (Note?.Leading("drawings.answerWithEditNote", "edit", answer) ?? answer);

    /// <summary>
    /// Null until the first changing edit, and also for an opening that is neither a copy nor a
    /// refusal.
    /// </summary>
    private LocalizedText Note => Opening switch
    {
        DrawingEditOpening.OnACopy copied => copied.Notice,
        DrawingEditOpening.Refused refused => refused.Notice,
        _ => null,
    };

    /// <summary>
    /// Returns null, not a result, when no edit changed the drawing, so an untouched drawing is
    /// never saved.
    /// </summary>
    public async Task<DrawingSaveResult> SaveChangesAsync(CancellationToken cancellationToken) =>
        Changed ? await _drawings.SaveAsync(EditedPath, cancellationToken).ConfigureAwait(false) : null;

    /// <summary>An edit that changes this drawing first opens it for editing; when that is
    /// refused, the edit is refused too.</summary>
    public async Task<DrawingEditResult> ExecuteEditAsync(
        string drawingPath, DrawingEditRequest request, DrawingPlan plan = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Edits to other drawings, and tools that do not mutate, never open the drawing. They pass
        // through, redirected to the edited path when they name this drawing.
        if (!IsTheDrawing(drawingPath) || !Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default.Mutates(request.Tool))
            return await _drawings.ExecuteEditAsync(At(drawingPath), request, plan, cancellationToken)
                .ConfigureAwait(false);
        // The edit is opened at most once per turn. A refusal is cached, so every later changing
        // edit is refused without asking again.
        if (await OpenedAsync(cancellationToken).ConfigureAwait(false) is DrawingEditOpening.Refused refused)
            return DrawingEditResult.Refuse($"{refused.Notice.Transcript} {NothingCanChange}");
        try
        {
            var result = await _drawings.ExecuteEditAsync(
                    EditedPath, OnTheEditedDrawing(request), plan, cancellationToken)
                .ConfigureAwait(false);
            // Uses |= so that one unchanged edit cannot clear a change made by an earlier edit.
            Changed |= result.Changed;
            return result;
        }
        catch
        {
            // Any thrown failure marks the drawing changed, so the partial state is still saved.
            Changed = true; // an executor that stops in the middle has still changed what is there
            throw;
        }
    }

    private async Task<DrawingEditOpening> OpenedAsync(CancellationToken cancellationToken)
    {
        // Opening is set before the callback runs, so a callback that calls back in sees the
        // cached opening and does not start a second edit.
        if (Opening is { } already) return already;
        var opened = DrawingEditOpening.Of(await _drawings.StartEditAsync(_drawing, cancellationToken).ConfigureAwait(false));
        Opening = opened;
        _opened(opened);
        return opened;
    }

    /// <summary>On a copy, dimension targets that name the original drawing are moved to the copy.</summary>
    private DrawingEditRequest OnTheEditedDrawing(DrawingEditRequest request) =>
        Opening is not DrawingEditOpening.OnACopy ? request : request with
        {
            DimensionId = DimensionTargetResolver.MovedToDrawing(request.DimensionId, _drawing, EditedPath),
            DimensionFullName = DimensionTargetResolver.MovedToDrawing(request.DimensionFullName, _drawing, EditedPath),
        };

    /// <summary>
    /// Uses the document path comparison rather than plain string equality, so two spellings of the
    /// same drawing path count as one drawing.
    /// </summary>
    private bool IsTheDrawing(string drawingPath) => FeatureEngine.Context.DocumentPath.Same(drawingPath, _drawing);

    /// <summary>Calls on this drawing go to the edited path.</summary>
    private string At(string drawingPath) => IsTheDrawing(drawingPath) ? EditedPath : drawingPath;

    public Task<DrawingPlanResult> PlanAsync(string modelPath, Action<LocalizedText> onStep = null,
        DrawingRequest request = null, CancellationToken cancellationToken = default, string drawnBy = null,
        DrawingChatScope chatScope = null, DrawnConfiguration configuration = null) =>
        _drawings.PlanAsync(modelPath, onStep, request, cancellationToken, drawnBy, chatScope, configuration);

    public GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy, ReplaceConsent consent,
        System.Collections.Generic.IReadOnlyCollection<string> learnedFingerprints,
        DrawnConfiguration configuration = null) =>
        _drawings.SlotFor(modelPath, policy, consent, learnedFingerprints, configuration);

    public Task<AssemblySaveNeed> AssemblySaveNeedAsync(
            string modelPath, DrawingPlan plan, CancellationToken cancellationToken = default) =>
        _drawings.AssemblySaveNeedAsync(modelPath, plan, cancellationToken);

    public Task<DrawingResult> GenerateAsync(
        DrawingWriteTarget.Generated target, DrawingPlan plan, AssemblySaveAnswer assemblySave,
        Action<LocalizedText> onStep = null, CancellationToken cancellationToken = default) =>
        _drawings.GenerateAsync(target, plan, assemblySave, onStep, cancellationToken);

    public Task<DrawingLayoutSnapshot> ReadLayoutAsync(
            string drawingPath, DrawingPlan plan = null, System.Collections.Generic.IReadOnlyList<string> createdViews = null,
            CancellationToken cancellationToken = default) =>
        _drawings.ReadLayoutAsync(At(drawingPath), plan, createdViews, cancellationToken);

    public Task<DrawingLayoutSnapshot> ReadOpenLayoutAsync(string drawingPath,
        CancellationToken cancellationToken = default) =>
        _drawings.ReadOpenLayoutAsync(At(drawingPath), cancellationToken);

    public Task<DrawingDocumentModel> ReadDocumentModelAsync(string drawingPath,
        DdmReadOptions read, CancellationToken cancellationToken = default) =>
        _drawings.ReadDocumentModelAsync(At(drawingPath), read, cancellationToken);

    public Task<byte[]> CaptureSheetPngAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        _drawings.CaptureSheetPngAsync(At(drawingPath), cancellationToken);

    public Task<byte[]> RenderSheetPngAsync(string drawingPath, int dpi, CancellationToken cancellationToken = default) =>
        _drawings.RenderSheetPngAsync(At(drawingPath), dpi, cancellationToken);

    public Task<byte[]> CaptureModelPngAsync(string modelPath, CancellationToken cancellationToken = default) =>
        _drawings.CaptureModelPngAsync(modelPath, cancellationToken);

    public Task<DrawingEditStart> StartEditAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        _drawings.StartEditAsync(At(drawingPath), cancellationToken);

    /// <summary>
    /// A null path is passed on unchanged and is not redirected to the edited path.
    /// </summary>
    public Task<DrawingSaveResult> SaveAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        _drawings.SaveAsync(drawingPath is null ? null : At(drawingPath), cancellationToken);

    public Task<bool> ShowDrawingAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        _drawings.ShowDrawingAsync(At(drawingPath), cancellationToken);

    /// <summary>No review target is registered here: the drawing counts as not opened and the work does not run.</summary>
    public Task<LocalizedText> WhileOpenAsync(string drawingPath, Func<string, Task> work, CancellationToken cancellationToken = default)
        => Task.FromResult(DrawingReviewAnswer.NotOpened(Path.GetFileName(drawingPath)));
}
