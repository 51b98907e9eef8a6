using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.AddIn.Core.Drawings.Toolbox;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>
/// The drawing side of the chat agent. Every call runs on the SolidWorks thread the add-in owns,
/// and edits go through the add-in's tool dispatch kernel.
/// </summary>
internal sealed class DrawingsSolidWorks : IDrawingsSolidWorks
{
    /// <summary>The resolution a sheet picture is rendered at.</summary>
    public const int RenderDpi = 100;

    /// <summary>
    /// What activating a document may take. Image render and part type get their own budgets.
    /// </summary>
    private static readonly TimeSpan ActivationBudget = TimeSpan.FromSeconds(20);
    /// <summary>
    /// A sheet picture gets more time than activating a document.
    /// </summary>
    private static readonly TimeSpan RenderBudget = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PartTypeBudget = TimeSpan.FromSeconds(30);

    /// <summary>A turn's reads from a drawing the agent has open are the open model, not the file.</summary>
    private static readonly DdmReadOptions SessionRead = new() { SettleBeforeRead = false };

    /// <summary>
    /// Every host call in this class is marshalled through this dispatcher, so work never runs on
    /// the caller's thread.
    /// </summary>
    private readonly ISolidWorksThreadDispatcher _thread;
    private readonly Func<ISldWorks> _swApp;
    private readonly ToolDispatchKernel _kernel;
    private readonly DrawingModelReader _read;
    private readonly ModelFactsReader _readModel;
    private readonly DrawingFileFingerprint _fingerprint;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// One run per drawing path, compared without regard to case, so the same file spelled with a
    /// different case shares its journal.
    /// </summary>
    private readonly Dictionary<string, DrawingRun> _runs =
        new(StringComparer.OrdinalIgnoreCase);

    public DrawingsSolidWorks(
        ISolidWorksThreadDispatcher thread,
        Func<ISldWorks> swApp,
        ToolDispatchKernel kernel,
        DrawingModelReader read,
        ModelFactsReader readModel,
        DrawingFileFingerprint fingerprint,
        Func<DateTimeOffset> clock)
    {
        _thread = thread ?? throw new ArgumentNullException(nameof(thread));
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _kernel = kernel ?? throw new ArgumentNullException(nameof(kernel));
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _readModel = readModel ?? throw new ArgumentNullException(nameof(readModel));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>
    /// The surface over the add-in's own kernel, its writer and location the button's, its thread and
    /// connection the task pane's.
    /// </summary>
    public static DrawingsSolidWorks Over(
        ISolidWorksThreadDispatcher thread,
        Func<ISldWorks> swApp,
        FeatureTreeExtractor? extractor)
    {
        // One clock is shared by the kernel and this surface, so the journal marks and the
        // kernel's times agree.
        Func<DateTimeOffset> clock = () => DateTimeOffset.UtcNow;
        // With no extractor, or no file on disk at that path, the model facts are empty, and
        // ModelFacts then returns null.
        string AboutModel(ISldWorks app, string modelPath) =>
            extractor is null || !File.Exists(modelPath)
                ? ""
                : global::Vellafen.Drawings.Model.ModelAnswerFacts.Render(
                    new ModelContextProjector(extractor).FromFile(thread, app, modelPath));
        return new DrawingsSolidWorks(thread, swApp,
            kernel: new ToolDispatchKernel(thread,
                registry: global::Vellafen.Drawings.Execution.Toolbox.DrawingToolRegistry.Default,
                swApp: swApp,
                clock: clock, writer: DrawingWriterLocation.ForThisAddIn()),
            read: (drawing, app) => new DdmReader(SessionRead, thread.Headroom)
                .ReadOpenDocument(drawing, app), readModel: AboutModel,
            fingerprint: static path => DrawingFileState.Of(path),
            clock: clock);
    }

    /// <inheritdoc />
    public DocumentsInFront Front(global::Vellafen.Drawings.Session.SessionDraft? chatDraft) =>
        Budgeted("reading which documents are in front", ActivationBudget, () =>
            DocumentsInFront.Of(_swApp(), chatDraft),
            _ => DocumentsInFront.Unread);

    /// <inheritdoc />
    public string? ModelFacts(string modelPath)
    {
        // A failure or timeout comes back as an empty string, which is folded into null just
        // below.
        string? rendered = Budgeted("reading the model '" + Path.GetFileName(modelPath) + "'",
            ToolBudgets.WholeDocument, () => _readModel(_swApp(), modelPath), _ => "");
        // Empty text and failure both come back as null, so callers have a single "no facts" case.
        return rendered is { Length: > 0 } ? rendered : null;
    }

    /// <inheritdoc />
    public string? BringForward(string drawingPath) =>
        Budgeted("bringing '" + Path.GetFileName(drawingPath) + "' forward", ActivationBudget, () =>
            FrontDocument.BringTheTurnsDocumentForward(_swApp(), drawingPath), Failed);

    /// <inheritdoc />
    public DrawingRead Read(string drawingPath) =>
        Budgeted("reading '" + Path.GetFileName(drawingPath) + "'", ToolBudgets.WholeDocument, () =>
        {
            var app = _swApp();
            var doc = OpenDocument.At(app, drawingPath);
            return doc is null
                ? DrawingRead.Failed(DrawingTargetReplies.NotOpen(drawingPath))
                : DrawingRead.Of(_read(doc, app));
        }, DrawingRead.Failed);

    /// <inheritdoc />
    public StatementSheet? CurrentSheet(string drawingPath) =>
        Budgeted("measuring the sheet of '" + Path.GetFileName(drawingPath) + "'",
            KernelProgramHost.SheetReadBudget,
            () => SheetMeasure.Of(_swApp(), drawingPath), _ => null);

    /// <inheritdoc />
    public DrawingEditStart StartEdit(string drawingPath) =>
        BoundedDrawingWrites.StartEdit(_thread, _kernel.Writer, _swApp, drawingPath);

    /// <inheritdoc />
    public ToolReceipt Snapshot(string drawingPath)
    {
        // Taking a copy writes next to the file, so a drawing in a directory the add-in must not
        // write into takes no copy at all, and the refusal is the receipt.
        var refusal = ProtectedPathGuard.RefusalForPath(drawingPath);
        // The refusal receipt carries 0, since no copy was taken.
        return refusal is null
            ? DrawingHostCall.Answered(_kernel.Snapshot(drawingPath, RunFor(drawingPath)))
            : ToolReceipt.Refused(refusal, 0);
    }

    /// <inheritdoc />
    public void Discard(string snapshotPath) => _kernel.Snapshots.Discard(snapshotPath);

    /// <inheritdoc />
    public void ReleaseSnapshots(string held) => _kernel.Snapshots.DiscardAllBut(held);

    /// <inheritdoc />
    public string? Keep(string snapshotPath) => _kernel.Snapshots.Keep(snapshotPath);

    /// <inheritdoc />
    public DrawingDocumentState? State(string drawingPath)
    {
        // A failed or timed-out read gives null here rather than false, so a drawing whose state
        // is unknown is never taken as saved.
        bool? unsaved = Budgeted("reading whether '" + Path.GetFileName(drawingPath) + "' is saved",
            ActivationBudget, () => DrawingUndoRestore.Unsaved(_swApp(), drawingPath), _ => null);
        // With the saved flag unknown, no state is given, rather than half of one.
        if (unsaved is not bool hasUnsavedChanges)
            return null;
        // The file on disk is read last, and an unreadable file also leaves the state unknown.
        DrawingFileState? fingerprint = Fingerprint(drawingPath);
        return fingerprint is null ? null : new DrawingDocumentState(hasUnsavedChanges, fingerprint);
    }

    /// <inheritdoc />
    public IProgramHost ProgramHost(string drawingPath) =>
        new KernelProgramHost(_kernel, _thread, _swApp, drawingPath, keepOuts: null, run: RunFor(drawingPath));

    /// <inheritdoc />
    public DrawingSaveResult Save(string drawingPath) =>
        BoundedDrawingWrites.Save(_thread, _kernel.Writer, _swApp, drawingPath);

    /// <inheritdoc />
    public DrawingRestore Restore(string drawingPath, DrawingCheckpoint checkpoint, DrawingDocumentState checkedState)
    {
        // The same directory rule: the restore writes the file it puts back, so a drawing kept in a
        // directory the add-in must not write into gets no put-back at all.
        if (ProtectedPathGuard.RefusalForPath(drawingPath) is { } refusal)
            return new DrawingRestore.Refused(refusal);
        // The kept copy's path is reserved before the restore runs, so that the restore can write
        // the current drawing there before putting the checkpoint back.
        string kept = _kernel.Snapshots.NextCopy();
        var run = Budgeted("putting '" + Path.GetFileName(drawingPath) + "' back as it was before " +
                           checkpoint.Id, ToolBudgets.WholeDocument,
            () => DrawingUndoRestore.Run(_swApp(), _kernel.Writer, drawingPath, checkpoint,
                checkedState, kept),
            failure => DrawingRestoreRun.Refused(failure));
        // The kept copy is booked on the run's operation journal like every other snapshot.
        if (run.Kept is SnapshotResult snapshot)
        {
            // A failure to book the copy is logged, not thrown, so a completed put-back is still
            // reported.
            string? bookingFailure = RunFor(drawingPath).Journal
                .Mark(snapshot.ToReceipt(run.KeptMs), _clock())
                .Failure;
            if (bookingFailure is not null)
                Logger.Warn("[DrawingsAgent] the copy kept at " + kept +
                            " is not in the operation journal: " + bookingFailure);
        }
        // A restore that never wrote the drawing back needs no kept copy, and it is released.
        if (run.Result is not DrawingRestore.PutBack)
            _kernel.Snapshots.Discard(kept);
        // A kept copy survives only when the drawing was put back, because it then holds the state
        // the restore replaced.
        return run.Result;
    }

    /// <inheritdoc />
    public ToolReceipt ListEntities(string drawingPath, QueryRequest query) =>
        DrawingHostCall.Answered(_kernel.Apply(drawingPath, new DrawingEditRequest
        {
            Tool = "list_entities", Mode = "user_requested",
            ViewName = query.View, Component = query.Component, EntityKind = query.Kind,
        }, keepOuts: null, run: RunFor(drawingPath)));

    /// <inheritdoc />
    public DrawingPicture RenderSheet(string drawingPath) =>
        Budgeted("picturing '" + Path.GetFileName(drawingPath) + "'", RenderBudget, () =>
            OpenDocument.InFront(_swApp(), drawingPath) is null
                ? DrawingPicture.Behind(DrawingTargetReplies.NotInFront(drawingPath))
                : DrawingPicture.Of(SheetPicture.Png(_swApp(), drawingPath, RenderDpi)),
            _ => DrawingPicture.Of(null));

    /// <inheritdoc />
    public string? PartTypeScope(string modelPath) =>
        Budgeted("typing '" + Path.GetFileName(modelPath) + "'", PartTypeBudget, () =>
        {
            // A model that is not open gives no scope rather than opening it.
            if (OpenDocument.At(_swApp(), modelPath) is not { } part)
                return (string?)null;
            var type = PartTypeDetector.Detect(_swApp(), part).Type;
            return RuleScopes.ForPartType(type);
        }, _ => null);

    /// <summary>
    /// Runs are created lazily and never removed, so every later call on the same drawing books
    /// onto the same journal and run id.
    /// </summary>
    private DrawingRun RunFor(string drawingPath)
    {
        if (_runs.TryGetValue(drawingPath, out var existing))
            return existing;
        var opened = OpJournal.Open(_kernel.Writer.Records, drawingPath,
            DrawingTelemetry.NewRunId(), _clock());
        var run = new DrawingRun(opened, DocumentGuard.Staying());
        _runs[drawingPath] = run;
        return run;
    }

    /// <summary>
    /// Only IO and access failures are absorbed. Any other exception from the fingerprint still
    /// propagates.
    /// </summary>
    private DrawingFileState? Fingerprint(string drawingPath)
    {
        try
        {
            // A file that is locked, missing or denied gives null, and State then reports nothing.
            return _fingerprint(drawingPath);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[DrawingsAgent] '{Path.GetFileName(drawingPath)}' could not be read to tell " +
                        $"whether it changed: {failure.GetType().Name}: {failure.Message}");
            return null;
        }
    }

    /// <summary>
    /// The surface's reads go through <see cref="DrawingHostCall.RunWithin{T}"/> with a budget, and a
    /// failure is logged and handed to <paramref name="failed"/> instead of being thrown.
    /// </summary>
    private T Budgeted<T>(string what, TimeSpan budget, Func<T> work, Func<string, T> failed)
    {
        try
        {
            // A SolidWorksStopException is let through so a stop request still ends the turn.
            // Every other failure, including a blown budget, becomes the fallback value.
            return DrawingHostCall.RunWithin(_thread, what, budget, work);
        }
        catch (Exception failure) when (failure is not SolidWorksStopException)
        {
            Logger.Warn($"[DrawingsAgent] {what} failed: {failure.GetType().Name}: {failure.Message}");
            // The message handed on matches the logged one, so the text the agent reads names the
            // same step as the log.
            return failed($"{what} failed: {failure.GetType().Name}: {failure.Message}");
        }
    }

    /// <summary>
    /// Used as the fallback so a failed bring-forward returns the failure message itself in place
    /// of null.
    /// </summary>
    private static string Failed(string failure) => failure;
}
