/*
 * Implements IDrawingSubsystem over a running SolidWorks session, sending every call that touches
 * the session through _thread under the whole-document budget. PlanAsync reads the model and picks
 * a standard: the chat's, the account's active one, or the built-in family defaults, possibly
 * pausing to ask. It then plans, compiles the drafting program into the plan and validates it.
 * GenerateAsync later re-reads the model, lowers the plan to operations and runs them through a
 * kernel host into the target SlotFor chose. Edits, reads, pictures, saves and showing share the
 * same kernel, writer and per-drawing DrawingRun.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Drawings.Toolbox;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The drawing service in process: plans a model's drawing against the active standard (or the family defaults),
/// lowers the plan's program and runs it into a new drawing, and reads, edits, renders and saves drawings - every
/// SolidWorks call on the SolidWorks thread.
/// </summary>
public sealed class DrawingPlanSubsystem : IDrawingSubsystem
{
    private const string Working = "working on the drawing";

    private readonly ISldWorks _swApp;
    /// <summary>
    /// Built from the UI target passed in; SolidWorks calls in this class are marshalled through
    /// it.
    /// </summary>
    private readonly ISolidWorksThreadDispatcher _thread;
    private readonly FeatureTreeExtractor _extractor;
    private readonly DrawingStandardClient _standards;
    private readonly IModelTurnClient? _chat;
    private readonly string? _modelId;
    /// <summary>
    /// Owns the Writer, so generation, slot finding, edits and saves all write through the same
    /// writer and records.
    /// </summary>
    private readonly ToolDispatchKernel _kernel;
    private readonly DrawingLayoutReader _layouts = new();
    /// <summary>
    /// One run per drawing path, keyed case-insensitively so differently cased paths share a run;
    /// only touched under the lock in RunFor.
    /// </summary>
    private readonly Dictionary<string, DrawingRun> _runs = new(StringComparer.OrdinalIgnoreCase);

    public DrawingPlanSubsystem(ISldWorks swApp, ISynchronizeInvoke uiTarget, FeatureTreeExtractor extractor,
        DrawingStandardClient standards, AgentDrawingUndo undo, IModelTurnClient? chat = null, string? modelId = null)
    {
        // The app, extractor and standards client are required; the chat client and model id may
        // be null.
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _thread = SolidWorksThreadDispatcher.For(uiTarget);
        _extractor = extractor ?? throw new ArgumentNullException(nameof(extractor));
        _standards = standards ?? throw new ArgumentNullException(nameof(standards));
        _chat = chat;
        _modelId = modelId;
        // The kernel gets the app as a factory, a UTC clock, this add-in's writer location and the
        // undo passed in.
        _kernel = new ToolDispatchKernel(_thread, DrawingToolRegistry.Default, () => _swApp,
            () => DateTimeOffset.UtcNow, DrawingWriterLocation.ForThisAddIn(), undo);
    }

    /// <summary>How a plan asks for the standard; the family defaults stand when nothing is learned.</summary>
    public DrawingStandardAsking Asking { get; init; } = DrawingStandardAsking.OnATurn;

    /// <summary>What an edit on the drawing writes into: the learned standard's conventions.</summary>
    public Func<CancellationToken, Task<EditConventions>>? Conventions { get; init; }

    private DrawingWriter Writer => _kernel.Writer;

    /// <summary>Why a model that is no longer on disk is not drawn.</summary>
    public static string ModelGone(string modelPath) =>
        "'" + Path.GetFileName(modelPath) + "' is no longer on disk, so its drawing was not made.";

    public async Task<DrawingPlanResult> PlanAsync(string modelPath, Action<LocalizedText>? onStep = null, DrawingRequest? request = null,
        CancellationToken cancellationToken = default, string? drawnBy = null, DrawingChatScope? chatScope = null,
        DrawnConfiguration? configuration = null)
    {
        // A blank or missing model fails with the ModelGone message before any SolidWorks call; a
        // null path is named as an empty string.
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            return DrawingPlanResult.Fail(ModelGone(modelPath ?? ""));

        onStep?.Invoke(DrawingSteps.ReadingFile(Path.GetFileName(modelPath)));
        // Cancellation is checked only here, before the model read; later steps run to the end.
        cancellationToken.ThrowIfCancellationRequested();
        var model = ReadModel(modelPath, configuration);

        // The learned standard is the one the chat settled on, else the account's active standard. Without
        // either, the asking decides: the family answered, the defaults, or a question that pauses the turn.
        var standard = chatScope?.Standard ?? await ActiveStandardAsync(cancellationToken).ConfigureAwait(false);
        // Stays null when a learned standard was found, so the result tells whether the built-in
        // defaults were used.
        DrawingStandardChoice.BuiltIn? builtIn = null;
        if (standard is null)
        {
            var partType = DrawingPartTypes.Normalize(model.PartTypeGuess);
            // A normalized part type with no rule scopes gives a null choice, which falls straight
            // to the defaults below.
            var choice = RuleScopes.ForPartType(partType) is null
                ? null
                : DrawingStandardAskPolicy.Choose(null!, partType, Path.GetFileName(modelPath), Array.Empty<string>(),
                    Array.Empty<PartTypeReadiness>(), string.Empty, Asking, new ReferenceHint(Path.GetFileName(modelPath), null!), _ => true);
            // An Asks choice returns needs_input carrying the question instead of a plan, pausing
            // the turn.
            if (choice is DrawingStandardChoice.Asks asks)
                return new DrawingPlanResult { Outcome = "needs_input", Ask = asks.Ask, Message = "The drawing waits for its standard to be chosen." };
            // Any choice other than BuiltIn falls back to Asking.Defaults with the NoReference
            // reason.
            builtIn = choice as DrawingStandardChoice.BuiltIn ?? new DrawingStandardChoice.BuiltIn(Asking.Defaults, null, DefaultsBecause.NoReference);
            standard = CompanyDrawingStandard.BuiltIn(builtIn.Family);
            onStep?.Invoke(DrawingSteps.PlanningWithDefaults(builtIn.Family));
        }

        var plan = new DrawingPlanner().Plan(standard, model, today: DateTime.Today, request: request, drawnBy: drawnBy);
        // The program the drawing is run from, compiled against the model just read; the plan carries its views.
        var program = DraftingCompiler.Compile(new DraftingCompilerInput { Model = model, DraftingStandard = plan.Meta.Standard ?? "ASME" });
        plan = ProgramPlanAdapter.Apply(plan, program, model);
        // The program is only filled in when applying the adapter left Program unset.
        plan.Program ??= program;

        // Validation only blocks on a missing sheet or a plan with no view at all.
        var report = Validate(plan, model);
        return DrawingPlanResult.Ok(plan, report, DrawingPlanMarkdownRenderer.Render(plan, report), builtIn);
    }

    public GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy, ReplaceConsent consent,
        IReadOnlyCollection<string> learnedFingerprints, DrawnConfiguration? configuration = null) =>
        DrawingHostCall.RunWithin<GeneratedSlot>(_thread, "finding where the drawing of '" + Path.GetFileName(modelPath) + "' goes",
            ToolBudgets.WholeDocument, () => Writer.SlotFor(modelPath, policy, consent, learnedFingerprints, configuration));

    public Task<AssemblySaveNeed> AssemblySaveNeedAsync(string modelPath, DrawingPlan plan, CancellationToken cancellationToken = default)
    {
        // A part has no components to save; an assembly whose document is saved asks nothing either.
        if (!DrawingDocumentKind.IsAssembly(modelPath)) return Task.FromResult(AssemblySaveNeed.Nothing);
        return Task.FromResult(DrawingHostCall.RunWithin<AssemblySaveNeed>(_thread, "reading whether '" + Path.GetFileName(modelPath) + "' is saved",
            ToolBudgets.WholeDocument, () =>
            {
                var open = OpenDocument.At(_swApp, modelPath);
                // Consent is asked only when the assembly is open and its save flag is set; an
                // assembly that is not open needs nothing.
                return open is not null && open.GetSaveFlag() ? new AssemblySaveNeed.Consent(modelPath) : AssemblySaveNeed.Nothing;
            }));
    }

    public Task<DrawingResult> GenerateAsync(DrawingWriteTarget.Generated target, DrawingPlan plan, AssemblySaveAnswer assemblySave,
        Action<LocalizedText>? onStep = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(plan);
        // The model is read again from disk at generation, without a configuration, rather than
        // reusing the one read while planning.
        if (!File.Exists(target.ModelPath)) return Task.FromResult(DrawingResult.Fail(ModelGone(target.ModelPath)));

        var model = ReadModel(target.ModelPath, null);
        // A plan that cannot run against this model fails before any operation is lowered.
        var unrunnable = ProgramGeneration.Unrunnable(plan, model);
        if (unrunnable != null) return Task.FromResult(DrawingResult.Fail(unrunnable));
        cancellationToken.ThrowIfCancellationRequested();

        var ops = ProgramGeneration.Lower(plan, model, DateTime.Today, target.ModelPath);
        onStep?.Invoke(DrawingSteps.RunningOperations(ops.Count));
        // The host is disposed when the method returns; the run it records into is the shared one
        // for the build's drawing path.
        var build = new DrawingBuildCopy(Writer, target);
        using var host = new KernelProgramHost(_kernel, _thread, () => _swApp, build, plan.KeepOuts, RunFor(build.DrawingPath));
        // The program runs synchronously here, and its result is handed back as an already
        // completed task.
        return Task.FromResult(ProgramGeneration.Run(host, Writer.Records, build.DrawingPath, ops, replayed: false, plan.Program, model));
    }

    public Task<DrawingLayoutSnapshot> ReadLayoutAsync(string drawingPath, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("reading '" + Path.GetFileName(drawingPath) + "'",
            () => _layouts.ReadOpeningIfClosed(_swApp, drawingPath, plan, createdViews)));

    public Task<DrawingLayoutSnapshot> ReadOpenLayoutAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("reading the open '" + Path.GetFileName(drawingPath) + "'",
            () => _layouts.ReadIfOpen(_swApp, drawingPath)
                  ?? throw new InvalidOperationException(DrawingTargetReplies.NotOpen(drawingPath))));

    public async Task<DrawingEditResult> ExecuteEditAsync(string drawingPath, DrawingEditRequest request, DrawingPlan? plan = null,
        CancellationToken cancellationToken = default)
    {
        // Conventions are fetched before the edit and stay null when no source was set.
        var conventions = Conventions is null ? null : await Conventions(cancellationToken).ConfigureAwait(false);
        // The edit records into the same run as generation for this drawing path and respects the
        // plan's keep-outs when a plan is given.
        return _kernel.Apply(drawingPath, request, plan?.KeepOuts, RunFor(drawingPath), conventions).ToEditResult();
    }

    public Task<DrawingDocumentModel> ReadDocumentModelAsync(string drawingPath, DdmReadOptions read, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("reading '" + Path.GetFileName(drawingPath) + "' in full", () =>
        {
            // A drawing that is not open is opened silently first; a failed open throws with
            // SolidWorks' codes.
            var open = OpenDocument.At(_swApp, drawingPath) ?? Opened(drawingPath);
            return new DdmReader(read, _thread.Headroom).ReadOpenDocument(open, _swApp);
        }));

    public Task<byte[]?> CaptureSheetPngAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("taking a picture of '" + Path.GetFileName(drawingPath) + "'", () =>
        {
            var open = OpenDocument.At(_swApp, drawingPath) ?? Opened(drawingPath);
            // A fresh GUID name per call keeps concurrent captures from sharing a temp file, which
            // is deleted after reading.
            var file = Path.Combine(Path.GetTempPath(), "vellafen-sheet-" + Guid.NewGuid().ToString("N") + ".png");
            return new ScreenshotService().CaptureDrawingSheet(open, file) ? ReadAndDelete(file) : null;
        }));

    public Task<byte[]?> RenderSheetPngAsync(string drawingPath, int dpi, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("rendering '" + Path.GetFileName(drawingPath) + "'", () =>
        {
            var open = OpenDocument.At(_swApp, drawingPath) ?? Opened(drawingPath);
            var file = Path.Combine(Path.GetTempPath(), "vellafen-sheet-" + Guid.NewGuid().ToString("N") + ".png");
            // A4 landscape at the asked resolution: the sheet is scaled into it with its border and title block.
            var width = Math.Max(1, (int)Math.Round(297 / 25.4 * dpi));
            var height = Math.Max(1, (int)Math.Round(210 / 25.4 * dpi));
            return new ScreenshotService().CaptureDrawingSheet(open, file, width, height) ? ReadAndDelete(file) : null;
        }));

    public Task<byte[]?> CaptureModelPngAsync(string modelPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("taking a picture of '" + Path.GetFileName(modelPath) + "'", () =>
        {
            // A model is pictured only when already open; otherwise null is returned and nothing
            // is opened.
            var open = OpenDocument.At(_swApp, modelPath);
            if (open is null) return null;
            var file = Path.Combine(Path.GetTempPath(), "vellafen-model-" + Guid.NewGuid().ToString("N") + ".png");
            return new ScreenshotService().CaptureIsometric(open, file) ? ReadAndDelete(file) : null;
        }));

    public Task<DrawingEditStart> StartEditAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("opening '" + Path.GetFileName(drawingPath) + "' for editing",
            () => Writer.StartEdit(_swApp, drawingPath)));

    public Task<DrawingSaveResult> SaveAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("saving '" + Path.GetFileName(drawingPath) + "'",
            () => Writer.Save(_swApp, drawingPath)));

    public Task<bool> ShowDrawingAsync(string drawingPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(OnTheThread("showing '" + Path.GetFileName(drawingPath) + "'", () =>
        {
            // Open already: brought to the front, its own work left alone.
            if (OpenDocument.At(_swApp, drawingPath) is { } open)
            {
                int activated = 0;
                // The drawing is activated without a rebuild; the call counts as shown when
                // SolidWorks returns a document.
                return _swApp.ActivateDoc3(open.GetTitle(), false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref activated) is not null;
            }
            // A drawing not open is opened silently and counts as shown; a failed open throws
            // instead.
            Opened(drawingPath);
            return true;
        }));

    public async Task<LocalizedText> WhileOpenAsync(string drawingPath, Func<string, Task> work, CancellationToken cancellationToken = default)
    {
        // Whether the drawing was open is read before showing it, since showing opens it; that
        // decides which message is returned.
        var opened = OnTheThread("finding '" + Path.GetFileName(drawingPath) + "'", () => OpenDocument.At(_swApp, drawingPath) is null);
        await ShowDrawingAsync(drawingPath, cancellationToken).ConfigureAwait(false);
        // The work runs after the drawing is shown; if it throws, the exception propagates and no
        // message is returned.
        await work(drawingPath).ConfigureAwait(false);
        var name = Path.GetFileName(drawingPath);
        return opened
            ? new LocalizedText("drawings.openedForReview", "Opened " + name + " for the review.", LocalizedPayload.FileName(name))
            : new LocalizedText("drawings.reviewedOpen", "Reviewed the open " + name + ".", LocalizedPayload.FileName(name));
    }

    private async Task<CompanyDrawingStandard?> ActiveStandardAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation passes through; any other failure is logged and returns null, which
            // sends PlanAsync down the defaults path.
            var read = await _standards.GetActiveStandardAsync(ct).ConfigureAwait(false);
            return ActiveDrawingStandardCache.Parse(read?.Json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An unreadable standard plans to the family defaults rather than stopping the drawing.
            Logger.Warn($"[Drawings] the active standard could not be read ({ex.Message}); planning to the defaults.");
            return null;
        }
    }

    private ModelContextSummary ReadModel(string modelPath, DrawnConfiguration? configuration) =>
        OnTheThread("reading '" + Path.GetFileName(modelPath) + "'",
            () => new ModelContextProjector(_extractor).FromFile(_thread, _swApp, modelPath, configuration?.NameInTheFile));

    /// <summary>What stops a plan from being drawn: no sheet, or no view on any sheet.</summary>
    private static DrawingPlanValidationReport Validate(DrawingPlan plan, ModelContextSummary model)
    {
        var report = new DrawingPlanValidationReport();
        // Only the first applicable issue is added: no sheet at all, else every sheet without
        // views; a single view on any sheet passes.
        if (plan.Sheets.Count == 0)
            report.BlockingIssues.Add(new PlanValidationIssue { Code = "no_sheet", Severity = "error", Message = "The plan has no sheet." });
        else if (plan.Sheets.All(sheet => sheet.Views.Count == 0))
            report.BlockingIssues.Add(new PlanValidationIssue
            {
                Code = "no_views", Severity = "error", Message = "No view of '" + model.File + "' was planned."
            });
        return report;
    }

    private DrawingRun RunFor(string drawingPath)
    {
        lock (_runs)
        {
            // An existing run is reused, so generation and later edits of one drawing share one
            // journal.
            if (_runs.TryGetValue(drawingPath, out var existing)) return existing;
            // A new run opens its journal on the writer's records with a fresh run id and the
            // current UTC time.
            var run = new DrawingRun(OpJournal.Open(Writer.Records, drawingPath, DrawingTelemetry.NewRunId(), DateTimeOffset.UtcNow),
                DocumentGuard.Staying());
            _runs[drawingPath] = run;
            return run;
        }
    }

    private T OnTheThread<T>(string what, Func<T> work) => DrawingHostCall.RunWithin<T>(_thread, what, ToolBudgets.WholeDocument, work);

    /// <summary>Opens a drawing that is not open, silently; a refusal throws with SolidWorks' codes.</summary>
    private IModelDoc2 Opened(string drawingPath)
    {
        // OpenDoc6 fills the error and warning codes by reference; a null document becomes an
        // exception naming them.
        int errors = 0, warnings = 0;
        return _swApp.OpenDoc6(drawingPath, (int)swDocumentTypes_e.swDocDRAWING, (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                   "", ref errors, ref warnings)
               ?? throw new InvalidOperationException($"'{Path.GetFileName(drawingPath)}' did not open (errors {errors}, warnings {warnings}).");
    }

    private static byte[]? ReadAndDelete(string file)
    {
        try
        {
            // A capture that wrote no file yields null.
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }
        finally
        {
            // An IOException while deleting is ignored so the bytes already read are still
            // returned; other exceptions propagate.
            try { File.Delete(file); } catch (IOException) { }
        }
    }
}
