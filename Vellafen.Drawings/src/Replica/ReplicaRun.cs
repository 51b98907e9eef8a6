using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using VellafenShared = Vellafen.Shared.ProtectedPathStance;

namespace Vellafen.Drawings.Replica {
public sealed class ReplicaRun
{
    private const string ModelElement = "model";
    private const string FitElement = "fit to the sheet";

    private const string StoppedBeforeSaving = "every stage ran but none saved the replica";
    private const string NotOpened = "a replica stage ran before the replica drawing was opened";
    private const string NotSaved = "SolidWorks did not write it";
    private const string Discarded = "the unfinished replica was closed unsaved and its copy removed";
    private const string KeptAfterTheStop = "the replica stopped on a step SolidWorks had not finished; once it did, what was built was saved";
    private const string NotKeptAfterTheStop = "the replica stopped on a step SolidWorks had not finished; once it did, what was built could not be saved";

    private readonly ISldWorks _sw;
    private readonly ReplicaRequest _request;
    private readonly ReplicaBuild _build;
    private readonly ReplicaLog _log;
    private readonly List<DdmSheet> _sheets;
    // Owns the settling checks, their cap, and what was set aside when a check ran out of time.
    private readonly ReplicaViewChecks _checks;
    private ReplicaContext? _context;
    private bool _viewsDrawn;
    // What the save produced, computed once: the save stage and a save deferred behind a
    // check that timed out share one outcome.
    private readonly Lazy<ReplicaResult> _saved;

    internal ReplicaRun(ISldWorks sw, ReplicaRequest request)
    {
        _sw = sw;
        _request = request;
        _build = new ReplicaBuild(sw, request.Writer, request.Target);
        _log = new ReplicaLog { Sink = request.Sink };
        _sheets = SheetsInOrder(request.Reference);
        _checks = new ReplicaViewChecks(request.Reference, _sheets, TimeProvider.System);
        // Lazy<T> built from a delegate is thread-safe by default, so the save body runs at most
        // once even when the deferred save and the save stage race. A save that throws caches the
        // exception, and later reads of Value rethrow it.
        _saved = new Lazy<ReplicaResult>(SaveChecked);
    }

    // One stage per model operation, each under its own deadline, so the largest corpus model is
    // covered by the same watchdog as the smallest. A stage that times out is named and the run stops
    // there rather than pressing on against a wedged application – and leaves the copy on disk, which
    // is where SolidWorks is still writing.
    public ReplicaResult Run(Func<ReplicaStage, ReplicaResult> dispatch, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        // A refusal comes before anything is opened or copied, so there is nothing to discard.
        if (Refusal() is { } refusal)
        {
            return Failed(refusal);
        }

        ReplicaResult outcome;
        try
        {
            outcome = Dispatched(dispatch, cancellation);
        }
        catch (OrdinatePickedException interrupted) when (_build.Holds)
        {
            // This exception ends the run with its own message once the build has been discarded,
            // unless the discard hangs.
            return HungWhileDiscarding(dispatch) ?? Failed(interrupted.Message);
        }
        catch (Exception) when (_build.Holds)
        {
            // A stage that failed while the build was held: the build belongs to this run
            // and this run is ending, so discarding it is owed before the failure escapes.
            if (HungWhileDiscarding(dispatch) is { } retired)
            {
                return retired;
            }

            // A bare throw keeps the original stack trace of the stage failure.
            throw;
        }

        // A run that failed on its own, not on a host that hung, discards what it built.
        if (!outcome.Success && !outcome.HostHung && _build.Holds)
        {
            return HungWhileDiscarding(dispatch) ?? outcome;
        }

        return outcome;
    }

    // Discarding can hang for the same reasons any other stage can, so it runs under the same
    // watchdog and is reported like one.
    private ReplicaResult? HungWhileDiscarding(Func<ReplicaStage, ReplicaResult> dispatch)
    {
        var retirement = dispatch(new ReplicaStage(
            "discard",
            Path.GetFileName(_build.Copy.CopyPath),
            TimeSpan.FromMilliseconds(20000),
            Discard));
        // Only a discard that itself hung replaces the caller's result. A null answer lets the
        // caller return its own failure or rethrow.
        return retirement is { HostHung: true } ? retirement : null;
    }

    private ReplicaResult? Discard()
    {
        var copy = Path.GetFileName(_build.Copy.CopyPath);
        if (_build.Discard() is { } problem)
        {
            _log.Missed("save", copy, problem);
        }
        else
        {
            _log.Note("save", copy, Discarded);
        }

        if (_context is { } context)
        {
            Released(context.Models);
        }

        return null;
    }

    private ReplicaResult Dispatched(Func<ReplicaStage, ReplicaResult> dispatch, CancellationToken cancellation)
    {
        foreach (var stage in Stages())
        {
            // Cancellation is observed only between stages. A stage already dispatched is not
            // interrupted by it.
            cancellation.ThrowIfCancellationRequested();
            // A non-null outcome ends the run at this stage. Null means the stage finished and the
            // next one follows.
            if (Ran(dispatch, stage) is { } outcome)
            {
                return outcome;
            }

            // The flag only ever turns on, and only after a "views" stage returned no outcome. A
            // later stage that stops can then still keep what was built.
            _viewsDrawn |= stage.Name == "views";
        }

        if (Checked(dispatch, cancellation) is { } forfeited)
        {
            return forfeited;
        }

        cancellation.ThrowIfCancellationRequested();
        // A save stage that returns null leaves no result to report, so the run fails.
        return Ran(dispatch, SaveStage) ?? Failed(StoppedBeforeSaving);
    }

    // A stage either answers or outlives its deadline. One that outlived it while its call is
    // still running is abandoned; once views were drawn, what was built is saved when the call
    // finally finishes, and the result names where the run stopped.
    private ReplicaResult? Ran(Func<ReplicaStage, ReplicaResult> dispatch, ReplicaStage stage)
    {
        // The wrapper lets a call that outlives its deadline be abandoned while it keeps running,
        // with a follow-up action attached.
        var running = new ReplicaStageCall(stage.Run);
        var outcome = dispatch(stage with { Run = running.Run });
        if (outcome is not { HostHung: true })
        {
            return outcome;
        }

        if (!outcome.StillRunning)
        {
            return outcome;
        }

        var stop = KeepsWhatWasBuilt(stage);

        // A call that finished before it could be abandoned gives its own answer.
        var forfeit = stop is null ? null : (Action)KeepWhatWasBuilt;
        // Abandon returns true only when the call was still running and is now left behind, and
        // then the forfeit runs whenever that call finishes. False means the call finished first,
        // so its own answer is used and nothing is kept in the background.
        return running.Abandon(forfeit) ? outcome with { Stop = stop } : running.Answered();
    }

    // Each check is offered on its own deadline for the element it names. A check whose call
    // is still running past the deadline is set aside and abandoned, and the save is deferred
    // until that call finishes.
    private ReplicaResult? Checked(Func<ReplicaStage, ReplicaResult> dispatch, CancellationToken cancellation)
    {
        foreach (var stage in Checks())
        {
            cancellation.ThrowIfCancellationRequested();
            var running = new ReplicaStageCall(stage.Run);
            var outcome = dispatch(stage with { Run = running.Run });
            if (outcome is not { HostHung: true })
            {
                continue;
            }

            if (!outcome.StillRunning)
            {
                // The check hung but its call is no longer running, so no save is deferred.
                // Returning null ends the checks, and the normal save stage runs next.
                return null;
            }

            // Set aside before abandoning, so the deferred save counts this element as unchecked.
            _checks.SetAside(stage.Element);
            if (running.Abandon(SaveOnceChecked))
            {
                return SavedBehind(dispatch, stage);
            }

            // The call finished before it could be abandoned, so it is no longer set aside and the
            // remaining checks go on.
            _checks.Resumed();
        }

        return null;
    }

    // Settles the replica that stopped on a check: the save waits its turn behind the call
    // it just left.
    private ReplicaResult SavedBehind(Func<ReplicaStage, ReplicaResult> dispatch, ReplicaStage check)
    {
        // A work item that outlived it is not resent behind the host it is waiting on and
        // takes its own turn once that host has let go.
        var outcome = Ran(dispatch, SaveStage with { WaitsForAnAbandonedCall = true });
        // A created value means the deferred save already ran, and its result outranks the answer
        // of the stage queued behind it.
        if (_saved.IsValueCreated)
        {
            // The deferred save got through while this request was still settling its host:
            // its answer is this run's.
            return _saved.Value;
        }

        // A host that hung but no longer runs the call, or any other non-null outcome, is returned
        // with the stop naming the check. A null outcome means nothing reported a save.
        return (outcome is { HostHung: true, StillRunning: false } hung ? hung : outcome) is { } recorded
            ? recorded with { Stop = KeepsWhatWasBuilt(check) }
            : Failed(StoppedBeforeSaving);
    }

    // The deferred save, run once the abandoned check finishes. A failure of its own is
    // logged rather than dropped quietly.
    private void SaveOnceChecked()
    {
        try
        {
            // Reading Value is what runs the save. Its result stays in _saved for SavedBehind and
            // the save stage to return.
            _ = _saved.Value;
        }
        catch (Exception failure)
        {
            _log.Missed("save", Path.GetFileName(_build.Copy.CopyPath), $"{NotSaved}: {failure.GetType().Name}: {failure.Message}");
        }
    }

    private ReplicaResult SaveChecked()
    {
        // The pass is the run's last model operation, so whichever elements were set aside
        // when it ran out of time are counted from the settled sheet before it is written,
        // whether the save runs inside the run or once a timed-out call has finished.
        _checks.NoteUnchecked(Context);
        // NoteUnchecked must run before Unchecked reads the count from the same context.
        return Save(Context) with { Unchecked = _checks.Unchecked(Context) };
    }

    private ReplicaStage SaveStage =>
        new(
            "save",
            Path.GetFileName(_request.Target.Path),
            ToolBudgets.WholeDocument,
            () => _saved.Value);

    private IEnumerable<ReplicaStage> Checks() =>
        _checks.Due().Select(check => new ReplicaStage(
            "settle",
            check.Name,
            ReplicaViewChecks.ViewBudget,
            () => Check(check))
        { Capped = true });

    private ReplicaResult? Check(ReplicaElement check)
    {
        _checks.Run(Context, check);
        return null;
    }

    // What was built is kept after a stop only once views were drawn, while the build is
    // held, and when the stage that stopped was not the save itself.
    private ReplicaStop? KeepsWhatWasBuilt(ReplicaStage stage)
    {
        if (!_viewsDrawn || !_build.Holds || stage.Name == "save")
        {
            return null;
        }

        return new ReplicaStop(stage.Name, stage.Sheet, _sheets.Count, Path.GetFileName(_request.Target.Path));
    }

    private void KeepWhatWasBuilt()
    {
        var copy = Path.GetFileName(_build.Copy.CopyPath);
        try
        {
            var saved = Save(Context);
            _log.Note("save", copy, saved.Success ? KeptAfterTheStop : NotKeptAfterTheStop);
        }
        catch (Exception failure)
        {
            _log.Missed("save", copy, $"{NotKeptAfterTheStop}: {failure.GetType().Name}: {failure.Message}");
        }
    }

    // Open, copy styling, every sheet's views and annotations, then the settling stages
    // across all sheets. Each stage is one model operation under its own deadline.
    private IEnumerable<ReplicaStage> Stages()
    {
        var reference = _request.Reference;
        var sheets = _sheets;
        yield return new ReplicaStage("open", Path.GetFileName(_request.Target.ModelPath), ToolBudgets.WholeDocument, Open);

        // Each of the three styling elements gets its own 20000 ms deadline.
        foreach (var stage in Each("style", 20000, [ReplicaStyle.Element, ReplicaLayers.Element, ReplicaShownItems.PickingElement]))
        {
            yield return stage;
        }

        foreach (var sheet in sheets)
        {
            // The first sheet arrives with the created document, so only later sheets are added as
            // elements.
            foreach (var stage in Drawn(reference, sheet, !ReferenceEquals(sheet, sheets[0])))
            {
                yield return stage;
            }
        }

        foreach (var stage in Each("settle", 20000, [ReplicaShownItems.Element]))
        {
            yield return stage;
        }

        foreach (var sheet in sheets)
        {
            foreach (var stage in Each("settle", 20000, On(sheet, ReplicaViewSketches.Elements(reference, sheet))))
            {
                yield return stage;
            }
        }

        // The annotations the source shows only after drawing: once per model, ahead of the
        // rest of the settling, with a longer deadline.
        foreach (var stage in Each("settle", 180000, [ReplicaConcealedAnnotations.Element]))
        {
            yield return stage;
        }

        // Once, on the first sheet.
        foreach (var stage in Each("settle", 20000, On(sheets[0], [ReplicaTitleNumber.For(reference)])))
        {
            yield return stage;
        }

        foreach (var sheet in sheets)
        {
            foreach (var stage in Each("settle", 20000, On(sheet, Settled(reference, sheet))))
            {
                yield return stage;
            }
        }

        // Once, after every sheet has settled.
        foreach (var stage in Each("settle", 20000, [ReplicaViews.RenameElement]))
        {
            yield return stage;
        }

        // Last of all: a link may target a view on another sheet, so links are resolved
        // once every view exists.
        foreach (var sheet in sheets)
        {
            foreach (var stage in Each("settle", 20000, On(sheet, ReplicaTableLinks.Elements(reference, sheet))))
            {
                yield return stage;
            }
        }
    }

    private IEnumerable<ReplicaStage> Drawn(DrawingDocumentModel reference, DdmSheet sheet, bool added) =>
        Drawing(reference, sheet, added).Select(drawn =>
            Stage(drawn.Stage, drawn.Milliseconds, drawn.Element) with { Sheet = _sheets.IndexOf(sheet) + 1 });

    // What one source sheet needs in the replica, in order: the sheet itself when it is not
    // the first one, its views, tables, notes, sketches, dimensions and symbols.
    internal static IEnumerable<ReplicaDrawn> Drawing(DrawingDocumentModel reference, DdmSheet sheet, bool added) =>
        new[]
        {
            Of("sheet", 60000, added ? [ReplicaSheet.Adding(sheet)] : Array.Empty<ReplicaElement>()),
            Of("views", 60000, On(sheet, ReplicaViews.Elements(reference, sheet))),
            Of("views", 20000, On(sheet, ReplicaViews.RescaleElements(reference, sheet))),
            // Once the views are placed and rescaled, the layout is fitted to the sheet.
            Of("views", 20000, On(sheet, [FitToTheSheet])),
            Of("views", 60000, On(sheet, [ReplicaBendLines.Element])),
            Of("tables", 120000, On(sheet, ReplicaTables.Elements(reference, sheet))),
            Of("notes", 20000, On(sheet, ReplicaAnnotations.Elements(reference, sheet))),
            Of("notes", 20000, On(sheet, ReplicaSketchBlocks.Elements(reference, sheet))),
            Of("notes", 20000, On(sheet, ReplicaSheetSketch.Elements(sheet))),
            Of("dimensions", 20000, On(sheet, ReplicaDimensions.Elements(reference, sheet))),
            Of("dimensions", 20000, On(sheet, ReplicaSymbols.Elements(reference, sheet))),
            // After the views and annotations, so it sees what the replica sheet actually holds.
            Of("dimensions", 20000, ReplicaCoverage.Elements(reference, sheet)),
        }.SelectMany(drawn => drawn);

    private static IEnumerable<ReplicaDrawn> Of(string stage, int milliseconds, IEnumerable<ReplicaElement> elements) =>
        elements.Select(element => new ReplicaDrawn(stage, milliseconds, element));

    // Settles what the views and the sheet format leave at their own call: see ReplicaSettling.
    private static IEnumerable<ReplicaElement> Settled(DrawingDocumentModel reference, DdmSheet sheet) => ReplicaViews.SettleElements(reference, sheet).Concat(ReplicaFormatNotes.Elements(reference, sheet));

    // In the order of the source's sheet indices.
    private static List<DdmSheet> SheetsInOrder(DrawingDocumentModel reference) => reference.Sheets.OrderBy(sheet => sheet.Index).ToList();

    internal static IEnumerable<ReplicaElement> On(DdmSheet sheet, IEnumerable<ReplicaElement> elements) => elements.Select(element => element with { Sheet = sheet });

    private IEnumerable<ReplicaStage> Each(string stage, int milliseconds, IEnumerable<ReplicaElement> elements) => elements.Select(element => Stage(stage, milliseconds, element));

    private ReplicaStage Stage(string stage, int milliseconds, ReplicaElement element) =>
        new(
            stage,
            element.Name,
            TimeSpan.FromMilliseconds((long)milliseconds * element.Budgets),
            () => Build(element));

    private ReplicaResult? Build(ReplicaElement element)
    {
        ReplicaGuard.Draw(Context, element);
        return null;
    }

    // A single fit of the view layout to the sheet, rather than one per view.
    private static ReplicaElement FitToTheSheet { get; } = new("views", FitElement, context =>
    {
        // The fit changes the view, and the redraw brings the graphics up to date with it.
        context.Doc.ViewZoomtofit2();
        context.Doc.GraphicsRedraw2();
    }, 1);

    private ReplicaResult? Open()
    {
        // The external references the open model resolved at load, reported once the log is
        // wired.
        var resolved = new List<string>();
        var model = DrawingSheetSetup.OpenModel(_sw, _request.Target.ModelPath);
        if (model is null)
        {
            return Failed($"'{Path.GetFileName(_request.Target.ModelPath)}' could not be opened");
        }

        DrawingSheetSetup.ResolveAssemblyComponents(model, resolved);

        // An open drawing of this model with unsaved changes refuses the run.
        var contested = OpenDrafts.Clear(_sw, _request.Target.ModelPath, resolved).Unsaved;
        if (contested is not null)
        {
            return Held(contested);
        }

        // A copy left behind by an earlier run is cleared first; one that cannot be cleared
        // refuses the run.
        if (!_build.Copy.ClearLeftover(_sw, resolved))
        {
            return Held(new DrawingHeldOpen.LeftByAnEarlierRun(_build.Copy.CopyPath));
        }

        var models = ReplicaModels.Resolve(_sw, _request.Reference, _sheets, _request.Target.ModelPath, resolved);
        // _sheets is not empty here, because Refusal rejects a reference with no sheets before any
        // stage runs.
        var first = _sheets[0];
        if (Created(first, models) is not { } document)
        {
            return Failed("the replica drawing could not be created");
        }

        _context = new ReplicaContext
        {
            Sw = _sw,
            Doc = document.Doc,
            Drawing = document.Drawing,
            DrawingPath = _request.Target.Path,
            ModelPath = _request.Target.ModelPath,
            Model = model,
            Models = models,
            Reference = _request.Reference,
            Sheet = first,
            SheetFormats = _request.SheetFormats,
            SheetWidthM = document.WidthM,
            SheetHeightM = document.HeightM,
            Log = _log,
        };

        foreach (var detail in resolved)
        {
            _log.Note("diagnostics", ModelElement, detail);
        }

        return null;
    }

    // When the replica drawing could not be created, no context exists to own the resolved
    // models, so they are released here.
    private ReplicaSheetDocument? Created(DdmSheet sheet, ReplicaModels models)
    {
        ReplicaSheetDocument? created = null;
        try
        {
            created = ReplicaSheet.Create(_sw, _request, _build, sheet, _log);
            return created;
        }
        finally
        {
            // Created is still null when Create threw or returned null. Either way no context will
            // own the models.
            if (created is null)
            {
                Released(models);
            }
        }
    }

    // Saved into the copy and the save result is checked: a save can fail or take the
    // confirmation as an answer without writing, and either way no replica exists to
    // report. Every failed save, whatever SolidWorks answered, is refused and its cause
    // reported.
    private ReplicaResult Save(ReplicaContext context)
    {
        // The rebuild comes before Finish, so what is written reflects the last changes.
        context.Doc.EditRebuild3();
        var className = Path.GetFileName(context.DrawingPath);
        var result = Finished(context);
        if (result is not { Saved: true, Path: { } written })
        {
            context.Log.Missed("save", className, result.Reason ?? NotSaved);
            // A failed save returns a result that is neither successful nor hung, so Run goes on
            // to discard the copy.
            return new ReplicaResult(false, null, context.Log.Summary(), context.Log.Steps, false);
        }

        // The file was written, but with a fault in its build name: reported as approximate.
        if (result.BuildNameFault is { } faulted)
        {
            context.Log.Approximate("save", Path.GetFileName(written), $"saved, but {faulted}");
        }
        else
        {
            context.Log.Done("save", Path.GetFileName(written), "saved");
        }

        foreach (var note in result.Notices)
        {
            context.Log.Note("save", Path.GetFileName(written), note);
        }

        // A copy left on disk would make the next run refuse against its own leftovers.
        if (_build.Copy.RemoveCopy() is { } problem)
        {
            context.Log.Note("save", Path.GetFileName(_build.Copy.CopyPath), problem);
        }

        return new ReplicaResult(true, written, context.Log.Summary(), context.Log.Steps, false)
        {
            PassedOver = result.PassedOver,
            Replaced = result.Replaced,
            StillPrintsItsBuildName = result.StillPrintsItsBuildName,
            NotSavedAfterItsRebuild = result.NotSavedAfterItsRebuild,
        };
    }

    // Whether or not the build saved, the models opened for it are released.
    private DrawingSaveResult Finished(ReplicaContext context)
    {
        try
        {
            return _build.Finish();
        }
        finally
        {
            Released(context.Models);
        }
    }

    private void Released(ReplicaModels models)
    {
        foreach (var closed in models.Release(_sw))
        {
            _log.Note("diagnostics", ModelElement, closed);
        }
    }

    /// <summary>
    /// Any stage reading the context before Open has set it throws.
    /// </summary>
    private ReplicaContext Context => _context ?? throw new InvalidOperationException(NotOpened);

    private ReplicaResult Failed(string message) => new(false, null, message, _log.Steps, false);

    private ReplicaResult Held(DrawingHeldOpen held) => Failed(held.Refusal) with { HeldOpen = held };

    // Refuses a model or destination in a protected location, a reference drawing of
    // another model, and a reference drawing without sheets.
    private string? Refusal()
    {
        // Checks run in order: model path, destination, model match, sheet count. The first
        // refusal found is the one reported.
        if (ProtectedPathGuard.RefusalForPath(_request.Target.ModelPath, VellafenShared.UserProtected) is { } model)
        {
            return model;
        }

        if (ProtectedPathGuard.RefusalForPath(_request.Target.Path, VellafenShared.UserProtected) is { } destination)
        {
            return destination;
        }

        if (ReplicaExecutor.NotThisModel(_request.Reference, _request.Target.ModelPath) is { } stranger)
        {
            return $"not a replica of this model: {stranger}";
        }

        return _request.Reference.Sheets.Count == 0 ? $"'{_request.Reference.File}' has no sheet to replicate" : null;
    }
}

internal readonly record struct ReplicaSheetDocument(IModelDoc2 Doc, IDrawingDoc Drawing, double WidthM, double HeightM);

}
