using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Query;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Session;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent;

// The drawing chat's answer to whichever drawing is active this turn. A turn is opened on one drawing,
// the one the setup names. Queries are answered off the drawing's model; edits are checked and run
// through the shared executor, saved, and recorded as undo groups; the SolidWorks reads and writes
// come through the setup's host. A drawing that cannot be brought forward or read is refused.
internal sealed class DrawingsTurnHost : IDrawingsTurnHost, IDisposable
{
    // How many times the sheet may be pictured in one turn.
    public const int RendersPerTurn = 2;

    // The format the sheet is pictured as.
    private const string RenderFormat = "png";

    // The scalar reading is line oriented. Topic handlers join with this; the renderer owns its own text.
    private const string LineBreak = "\n";

    // The most text of any one answer that is let into the chat's context.
    private const int MaximumLength = 8000;

    private readonly DrawingsTurnSetup _setup;

    // The drawing this turn is on. Null until the turn lands on one, or once landing failed.
    private DrawingInTurn? _drawing;

    // Why there is no drawing to talk about, refused with when a turn has none.
    private string _noDrawing;

    // How many pictures this turn has taken of the sheet.
    private int _renders;

    // What the last formatting review reached, with the number of changes made when it ran. It stands
    // only while no change has been made since. Null is no reading at all.
    private (ReviewSheetOutcome Outcome, int NoChange)? _review;

    // Why edits are refused after a change stopped partway or an edit was left on a copy. Null while
    // nothing is unfinished.
    private string? _unfinished;

    // The model's facts, read once, the first time a question needs them.
    private readonly Lazy<string?> _modelFacts;

    private DrawingsTurnHost(DrawingsTurnSetup setup)
    {
        _setup = setup;
        _noDrawing = setup.NoDrawing;
        // PublicationOnly lets racing first reads each call ModelFacts, keeping one result; a
        // failed read throws to the caller and is tried again next time rather than cached.
        _modelFacts = new Lazy<string?>(() => setup.ModelPath is { } current ? setup.SolidWorks.ModelFacts(current) : null, LazyThreadSafetyMode.PublicationOnly);
    }

    public DrawingsAgentOffer Offered => _setup.Offer;

    // How many changes this host has made to the drawing, counted so a review read before a change is
    // not taken for the drawing after it.
    public int ChangesMade { get; private set; }

    // What the last formatting review reached of the sheet, or null when no review has run or the
    // drawing changed since.
    public ReviewSheetOutcome? Review =>
        _review is { } kept && kept.NoChange == ChangesMade ? kept.Outcome : null;

    // Names it when there is one, and the blanket says why there is none.
    public string Summary => _drawing?.Model is { } drawing
        ? DrawingOpening.Summary(drawing)
        : _noDrawing;

    // What the planner may point at by the id and sheet it knows. Null until something has been read.
    public string? Handles => _drawing?.Model is { } drawing
        ? DrawingOpening.Handles(drawing)
        : null;

    // Opens the turn on the drawing the setup names, if any.
    public static DrawingsTurnHost Open(DrawingsTurnSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var host = new DrawingsTurnHost(setup);
        if (setup.DrawingPath is { } path) host.Target(path);
        return host;
    }

    public Task<DrawingsToolAnswer> QueryAsync(QueryRequest query, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // A topic the host does not serve itself is answered off the model the turn holds.
        if (!DrawingQuery.ServedByTheHost(query.Topic)) return Task.FromResult(CurrentModel() is { } present
            ? Answered(DrawingQuery.Answer(query, present))
            : NoDrawing());
        // A host topic may still be refused up front, for example when no model is held, before
        // any topic handler runs.
        if (DrawingQuery.HostRefusal(query, CurrentModel()) is { } refusal) return Task.FromResult(Answered(refusal));

        switch (query.Topic)
        {
            case "model": return Task.FromResult(ModelTopic(query));
            // The standard topic is the only one that awaits; the others complete synchronously.
            case "standard": return StandardTopicAsync(query, ct);
            case "entities": return Task.FromResult(_drawing is { } entitiesDrawing ? Entities(entitiesDrawing, query) : NoDrawing());
            case "render": return Task.FromResult(_drawing is { } renderDrawing ? Render(renderDrawing) : NoDrawing());
            default: throw new InvalidOperationException($"'{query.Topic}' is a host topic this host does not serve");
        }
    }

    public Task<DrawingsToolAnswer> DescribeAsync(IReadOnlyList<string> ops, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var entries = ops.Select(op =>
        {
            var spec = Offered.Resolve(op);
            // An op missing from this turn's index is reported inline rather than dropped; the
            // whole answer is refused only when none resolve.
            return spec is null ? (found: false, text: $"{op}: not in the op index this turn") : (found: true, text: OpSignature.Render(spec));
        }).ToList();
        var text = string.Join("\n\n", entries.Select(entry => entry.text));
        // Any resolved op makes the answer ordinary, even when others in the list were not found.
        return Task.FromResult(entries.Any(entry => entry.found) ? DrawingsToolAnswer.Of(text)
            : DrawingsToolAnswer.Refused("RC-NO-OP", text));
    }

    // Runs the statements: a skill goes its own way, everything else is checked and then edited onto
    // the drawing. While a change is unfinished only reads run.
    public async Task<DrawingsWriteAnswer> RunAsync(IReadOnlyList<OpStatement> statements, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // While unfinished, a list that only reads still goes through, so the chat can look at
        // what was left.
        if (_unfinished is { } unfinished && !Offered.OnlyReads(statements)) return Refused(code: "RC-STOPPED", reason: unfinished);
        var turn = AgentOpTurn.Of(CurrentModel(), Offered);
        // Any skill statement sends the whole list down the skill path, ahead of the drawing and
        // checker tests below.
        if (statements.Any(statement => DrawingSkillOps.Of(statement.Op) is not null)) return await SkillAsync(statements, turn, ct).ConfigureAwait(false);

        // An edit needs a drawing that reads.
        if (_drawing is not { } drawing || CurrentModel() is null) return Refused(code: "RC-NO-DRAWING", reason: _noDrawing);
        var check = new OpStatementChecker(_setup.Catalog).Check(statements, turn);
        if (!check.Passed) return Refused(check.Refusals.Select(refusal => refusal.Describe()));
        return Edit(drawing, statements, check.Ops, ct);
    }

    // Puts back the group the chat names, when the drawing still holds what that group left.
    public Task<DrawingsWriteAnswer> UndoAsync(string group, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_unfinished is { } unfinished) return Task.FromResult<DrawingsWriteAnswer>(Refused(code: "RC-STOPPED", reason: unfinished));
        if (_drawing is not { } drawing) return Task.FromResult<DrawingsWriteAnswer>(Refused(code: "RC-NO-DRAWING", reason: _noDrawing));
        var pick = _setup.Groups.Pick(drawing.Path, group);
        return Task.FromResult<DrawingsWriteAnswer>(pick.Group is { } picked ? Undo(drawing, picked) : NotUndone(pick.Refusal!));
    }

    public void Dispose()
    {
        // The snapshots the groups still hold are given back when the chat ends.
        _setup.SolidWorks.ReleaseSnapshots(_setup.Groups.HeldSnapshot);
    }

    // The turn's target is the drawing brought to the front. One that cannot be brought forward is not
    // read at all.
    private void Target(string path)
    {
        _setup.Progress.Invoke(new DrawingsTurnProgress(DrawingsTurnStep.Reading, 0));
        // Cleared first so a failed bring-forward or read leaves no drawing from an earlier target
        // in place.
        _drawing = null;
        if (_setup.SolidWorks.BringForward(path) is { } reason)
        {
            Logger.Warn($"[DrawingsAgent] {reason}");
            _noDrawing = DrawingTargetReplies.NotBroughtForward(path);
            return;
        }

        var read = _setup.SolidWorks.Read(path);
        // On a failed read _noDrawing carries the file name and failure, and _drawing stays null.
        if (read.Model is { } model) _drawing = new DrawingInTurn(path) { Model = model };
        else _noDrawing = $"'{Path.GetFileName(path)}' is in front but could not be read: {read.Failure}";
    }

    private DrawingDocumentModel? CurrentModel()
    {
        if (_drawing is not { } drawing) return null;
        // A held model is reused; reading again happens only after it was cleared or a read
        // failed.
        if (drawing.Model is { } held) return held;
        var read = _setup.SolidWorks.Read(drawing.Path);
        if (read.Failure is { } failure) Logger.Warn($"[DrawingsAgent] '{Path.GetFileName(drawing.Path)}' did not read: {failure}");
        // A failed read stores null, so the next call tries the read again.
        drawing.Model = read.Model;
        return read.Model;
    }

    private async Task<DrawingsWriteAnswer> SkillAsync(
        IReadOnlyList<OpStatement> statements,
        OpTurn turn,
        CancellationToken ct)
    {
        if (DrawingSkillOps.Refusal(statements, turn) is { } refusal) return Refused(new[] { refusal.Describe() });

        // Only the first statement is acted on; the refusal check above is what limits a skill to
        // that shape.
        var statement = statements[0];
        if (DrawingSkillOps.Of(statement.Op) == DrawingSkillOps.Create)
            return await CreateAsync(statement, ct).ConfigureAwait(false);

        if (_drawing is not { } drawing) return Refused(code: "RC-NO-DRAWING", reason: _noDrawing);
        var result = await _setup.Skills.ReviewAsync(drawing.Path, ct).ConfigureAwait(false);
        // A review with no outcome clears the kept reading instead of leaving an earlier one
        // standing.
        KeepReview(result.Outcome);

        // The review's text goes back to the chat, so it is fenced here.
        return new DrawingsWriteAnswer.Reached(result.Answer with { Text = PromptSanitizer.SanitizeRetrievedContext(result.Answer.Text, MaximumLength) }, false);
    }

    // A new sheet is a new active document, so the record for the drawing it was made at is forgotten
    // and the turn lands on the new one.
    private async Task<DrawingsWriteAnswer> CreateAsync(OpStatement statement, CancellationToken ct)
    {
        var created = await _setup.Skills.CreateAsync(DrawingSkillOps.RequestOf(statement), ct).ConfigureAwait(false);
        // Only a created sheet that succeeded and names a path moves the turn; a failed create
        // leaves the current drawing and its groups alone.
        if (created is { Answer: DrawingsWriteAnswer.Reached, DrawingPath: { } moved })
        {
            ChangesMade++;
            // Groups recorded for the new path are forgotten and any snapshot that leaves unnamed
            // is given back before landing there.
            Release(_setup.Groups.Forget(moved));
            Target(moved);
        }

        return created.Answer is not DrawingsWriteAnswer.Reached reached
            ? created.Answer
            : reached with { Answer = reached.Answer with { Text = PromptSanitizer.SanitizeRetrievedContext(reached.Answer.Text, MaximumLength) } };
    }

    // Records what the formatting review reached this turn, or nothing when no review ran, so an earlier
    // one stops being the word on this turn's chat.
    private void KeepReview(ReviewSheetOutcome? outcome) =>
        _review = outcome is null ? null : (outcome, ChangesMade);

    // Gives back a snapshot no group names any more.
    private void Release(string? snapshotPath)
    {
        if (snapshotPath is { } snapshot) _setup.SolidWorks.Discard(snapshot);
    }

    // Records a group and how it was saved. A snapshot the record puts behind is given back.
    private DrawingGroup Hold(
        string drawingPath,
        string snapshotPath,
        DrawingDocumentModel before,
        DrawingDocumentModel? after,
        DrawingDocumentState? left)
    {
        var held = _setup.Groups.Record(drawingPath, snapshotPath, before, after, left);
        Release(held.Released);
        return held.Group;
    }

    // Opens the drawing for editing and runs the group there, on the original or on a copy, or refuses.
    private DrawingsWriteAnswer Edit(DrawingInTurn drawing, IReadOnlyList<OpStatement> statements, IReadOnlyList<ProgramOp> ops, CancellationToken ct)
    {
        var opening = DrawingEditOpening.Of(_setup.SolidWorks.StartEdit(drawing.Path));
        switch (opening)
        {
            case DrawingEditOpening.InPlace:
                return Group(drawing, statements, ops, ct);
            case DrawingEditOpening.OnACopy moved:
                _setup.Notice.Invoke(moved.Notice);
                // The notice about the copy is added to the answer either way, whether the group
                // reached or was refused.
                return Told(Group(MovedTo(drawing, moved.Copy), statements, ops, ct), moved.Said);
            case DrawingEditOpening.Refused refused:
                _setup.Refusal.Invoke(refused.Notice);
                // Where the refused open still left a copy, the turn moves onto it and edits are
                // locked until the chat deals with it.
                if (refused.MovedTo is { } copy) StoppedOn(drawing, copy, refused.Notice);
                return Refused(refused.Code, Fenced(refused.Notice.Transcript));
            default:
                // The opening is closed and its cases are all named above, so this means one was added.
                throw new InvalidOperationException($"{opening.GetType().Name} is not an opening of an edit the host knows");
        }
    }

    // An open that refused with a copy still left open. The turn moves to the copy and refuses further
    // edits until the chat deals with it.
    private void StoppedOn(DrawingInTurn drawing, string copy, LocalizedText said)
    {
        MovedTo(drawing, copy);
        _unfinished = UnfinishedChange.OnACopyNotReady(said.Transcript);
    }

    // Lands the rest of the turn's reads on the copy and says where the original went.
    private DrawingInTurn MovedTo(DrawingInTurn drawing, string copy)
    {
        _setup.Moved.Invoke(drawing.Path, copy);
        // Assigns and returns in one step, so later reads and undo checkpoints for the turn come
        // from the copy.
        return _drawing = new DrawingInTurn(copy);
    }

    // Adds the notice to this turn's reply, fenced, so the model says what the host did.
    private static DrawingsWriteAnswer Told(DrawingsWriteAnswer answer, string said)
    {
        var told = PromptSanitizer.SanitizeRetrievedContext(said, MaximumLength);
        switch (answer)
        {
            case DrawingsWriteAnswer.Reached reached:
                return reached with { Answer = With(reached.Answer) };
            case DrawingsWriteAnswer.Refused refused:
                return refused with { Answer = With(refused.Answer) };
            default:
                throw new InvalidOperationException($"{answer.GetType().Name} is not an answer a group gives");
        }

        // The notice is fenced once before either case, and appended after a blank line to the
        // group's own text.
        DrawingsToolAnswer With(DrawingsToolAnswer tool) => tool with { Text = tool.Text + "\n\n" + told };
    }

    private DrawingsWriteAnswer Group(
        DrawingInTurn drawing,
        IReadOnlyList<OpStatement> statements,
        IReadOnlyList<ProgramOp> ops,
        CancellationToken ct)
    {
        _setup.Progress.Invoke(new DrawingsTurnProgress(DrawingsTurnStep.Running, ops.Count));

        // The snapshot is taken before anything runs, so an undo always has a copy from before the
        // group; with no copy nothing runs at all.
        var taken = _setup.SolidWorks.Snapshot(drawing.Path);
        if (taken.Status != ToolStatus.Ok || taken.Created.Count == 0)
            return Refused(code: "RC-NO-SNAPSHOT", reason: $"no copy of the drawing could be taken to undo the group from ({taken.Message}), so nothing ran");

        // Only the first created path is used as the group's checkpoint.
        var snapshotPath = taken.Created[0];
        var read = _setup.SolidWorks.Read(drawing.Path);
        drawing.Model = read.Model;
        if (read.Model is not { } before)
        {
            // The snapshot is given back here because no group will ever name it, so nothing else
            // would release it.
            _setup.SolidWorks.Discard(snapshotPath);
            return Refused(code: "RC-NO-DRAWING", reason: $"'{Path.GetFileName(drawing.Path)}' did not read once its copy was taken ({read.Failure}), so nothing ran");
        }

        var save = new GroupSave();
        try
        {
            var answer = Applied(drawing, snapshotPath, before, statements, ops, save, ct);
            // Only a group that reported a change moves the counter, so a group that wrote nothing
            // keeps an earlier review standing.
            if (answer.Changed) ChangesMade++;
            return answer;
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            Logger.Error($"[DrawingsAgent] a group on '{Path.GetFileName(drawing.Path)}' stopped: {failure}");
            // save.Landed tells the unfinished notice whether the save was never reached (false),
            // reached without a result (null) or landed.
            return Unfinished(drawing.Path, snapshotPath, save.Landed, failure);
        }
    }

    // A group that stopped partway. The copy its undo would have come from is kept aside, the change is
    // counted, and further edits are refused until the chat deals with it.
    private DrawingsWriteAnswer Unfinished(string drawingPath, string snapshotPath, bool? saved, Exception failure)
    {
        // A stopped group is counted as a change whatever it left, so any review read before it
        // stops being reported.
        ChangesMade++;
        var copy = _setup.SolidWorks.Keep(snapshotPath);
        var said = UnfinishedChange.OfGroup(drawingPath, saved, copy);

        // A SolidWorks stop is carried back out as one, with the detail above attached.
        if (failure is SolidWorksStopException stop) throw stop.After(said);

        _unfinished = UnfinishedChange.RefusedAfter(drawingPath);
        return Changed(code: "RC-TOOL-FAILED", reason: UnfinishedChange.StoppedOn(said, failure));
    }

    // Runs the group, reads the drawing back, and records an undo group for it once it is saved.
    private DrawingsWriteAnswer.Reached Applied(
        DrawingInTurn drawing,
        string snapshotPath,
        DrawingDocumentModel before,
        IReadOnlyList<OpStatement> statements,
        IReadOnlyList<ProgramOp> ops,
        GroupSave save,
        CancellationToken ct)
    {
        var sheets = new StatementSheets(_setup.SolidWorks.ProgramHost(drawing.Path), () => _setup.SolidWorks.CurrentSheet(drawing.Path), AgentOpTurn.SheetOf(before), ct);
        var runs = new ProgramExecutor(sheets, null).Run(ops).Runs;

        _setup.Progress.Invoke(new DrawingsTurnProgress(DrawingsTurnStep.Checking, 0));
        var read = _setup.SolidWorks.Read(drawing.Path);
        drawing.Model = read.Model;
        var steps = GroupStep.Of(statements, runs);

        // Nothing the statements made came back though the run dispatched them: the group wrote nothing.
        // The saving is not called, and the snapshot it had taken goes, because no undo group is
        // recorded for it.
        if (!DrawingGroupChange.Made(runs, before, read.Model))
        {
            _setup.SolidWorks.Discard(snapshotPath);
            return Answered(drawing, GroupOutcome(group: null, steps, before, read, statements, sheets), runs, changed: false);
        }

        // The save runs through GroupSave so that a throw from it still records that the save was
        // started.
        var saved = save.Of(() => _setup.SolidWorks.Save(drawing.Path));
        // The state is read after saving so the group records the saved state that a later undo is
        // checked against.
        var held = Hold(drawing.Path, snapshotPath, before, read.Model, _setup.SolidWorks.State(drawing.Path));
        var outcome = GroupOutcome(held.Id, steps, before, read, statements, sheets) with { Save = saved };
        return Answered(drawing, outcome, runs, changed: true);
    }

    // Reads the finished group back against the drawing, so the user is told what the group made rather
    // than what the ops asked for. A drawing that comes back unreadable keeps the reply on the ops.
    private DrawingGroupOutcome GroupOutcome(
        string? group,
        IReadOnlyList<GroupStep> steps,
        DrawingDocumentModel before,
        DrawingRead after,
        IReadOnlyList<OpStatement> statements,
        StatementSheets sheets) =>
        after.Model is { } changed
            ? DrawingGroupOutcome.Judged(group, steps, GroupReadBack.Judge(before, changed, Executed(before, changed, statements, steps, sheets), _setup.Catalog))
            : DrawingGroupOutcome.NotReadBack(group, steps, after.Failure ?? "the read returned nothing");

    // Builds the answer the turn owes the user out of what the group did; a group that does not hold is
    // answered as a refusal.
    private static DrawingsWriteAnswer.Reached Answered(
        DrawingInTurn drawing,
        DrawingGroupOutcome outcome,
        IReadOnlyList<ProgramOpRun> runs,
        bool changed)
    {
        Logger.Info(
            $"[DrawingsAgent] group {outcome.Group ?? "-"} on '{Path.GetFileName(drawing.Path)}': "
            + $"{runs.Count} op(s), {runs.Count(run => run.Dispatched)} dispatched, holds={outcome.Holds}, "
            + $"saved={outcome.Save?.Saved.ToString() ?? "-"}");
        return new DrawingsWriteAnswer.Reached(new DrawingsToolAnswer(PromptSanitizer.SanitizeRetrievedContext(outcome.Render(), MaximumLength), !outcome.Holds), changed);
    }

    // What the group actually did, each step against its own result read back off the written view.
    private IReadOnlyList<ExecutedStatement> Executed(
        DrawingDocumentModel before,
        DrawingDocumentModel after,
        IReadOnlyList<OpStatement> statements,
        IReadOnlyList<GroupStep> steps,
        StatementSheets sheets)
    {
        var executed = new List<ExecutedStatement>();
        for (var i = 0; i < steps.Count; i++)
        {
            // Steps and statements share an index, so a skipped step still keeps i aligned with
            // statements[i].
            if (steps[i] is not { } step) continue;
            if (step.Run is not { Request: { } request, Receipt: { } receipt }) continue;

            // Where the written view no longer holds the sheet the run targeted, there is nothing it could
            // be read back against, and the detail is left to the plan rather than read against another
            // sheet.
            if (sheets.Of(request) is not { } sheet || !GroupReadBack.Holds(before, after, sheet)) continue;
            if (_setup.Catalog.Resolve(step.Op) is not { } spec) continue;
            executed.Add(new ExecutedStatement(step.Id, step.Op, sheet, request, receipt)
            {
                Target = StatementTargets.Key(before, after, spec.Op, statements[i], reference => steps.FirstOrDefault(made => made.Id == reference)?.Run.Receipt),
            });
        }

        return executed;
    }

    // Puts the picked group back, once the drawing is shown to hold what that group left and nothing
    // changed it since.
    private DrawingsWriteAnswer Undo(DrawingInTurn drawing, DrawingGroup picked)
    {
        var name = Path.GetFileName(drawing.Path);
        var read = _setup.SolidWorks.Read(drawing.Path);
        drawing.Model = read.Model;
        if (read.Model is not { } current)
            return NotUndone(picked, $"'{name}' did not read ({read.Failure}), so there is no telling whether it changed since {picked.Id}");

        // The content check comes first; the saved-state check follows only once the drawing is
        // shown to hold what the group left.
        if (DrawingGroupUndo.ChangedSince(picked, current) is { } stale) return NotUndone(picked, stale);
        if (_setup.SolidWorks.State(drawing.Path) is not { } state)
            return NotUndone(picked, $"'{name}' could not be checked for changes saved or left unsaved since {picked.Id}");
        // A state that shows no change made outside the chat is the only way into Restore; any
        // other reading refuses the undo.
        if (DrawingGroupUndo.Unseen(picked, state) is not { } elsewhere) return Restore(drawing, picked, current, state);
        return NotUndone(picked, elsewhere);
    }

    // Puts the held state back, then proves the drawing against the group. A restore that was not
    // refused counts as a change, whatever it left behind.
    private DrawingsWriteAnswer Restore(
        DrawingInTurn drawing,
        DrawingGroup group,
        DrawingDocumentModel before,
        DrawingDocumentState checkedState)
    {
        _setup.Progress.Invoke(new DrawingsTurnProgress(DrawingsTurnStep.Running, 1));
        var put = Restoring(drawing.Path, group, checkedState);
        if (put is DrawingRestore.Refused refused) return NotUndone(group, refused.Reason);

        // The held model is dropped so the next read comes off the restored drawing rather than
        // the one from before the undo.
        drawing.Model = null;
        // Counted before the cases below because every restore that was not refused has touched
        // the file, even one that was not put back.
        ChangesMade++;
        switch (put)
        {
            case DrawingRestore.NotPutBack notPutBack:
                return Changed(code: "RC-NOT-RESTORED", $"{group.Id} was not undone: {notPutBack.Reason}");
            // This case must stay above the plain PutBack case, since both match a PutBack and the
            // first match wins.
            case DrawingRestore.PutBack { NotReopened: { } notReopenedDetail } restored:
                Release(_setup.Groups.Undone(group));
                // The pre-undo copy is held as its own group with no after model or state, so it
                // can still be put back later.
                Hold(drawing.Path, restored.Kept, before, after: null, left: null);
                return Changed(code: "RC-NOT-RESTORED", Unrecorded(restored, $"{group.Id}'s copy was put back on disk, but '{Path.GetFileName(drawing.Path)}' did not reopen ({notReopenedDetail}); open it from {Path.GetDirectoryName(drawing.Path)}. {KeptUntilTheNextChange(restored)}"));
            case DrawingRestore.PutBack restored:
                Release(_setup.Groups.Undone(group));
                return Proven(drawing, group, restored, before);
            default:
                // The outcome is closed and its cases are all named above, so this means one was added.
                throw new InvalidOperationException($"{put.GetType().Name} is not a restore the host knows");
        }
    }

    // Puts the group back. A SolidWorks stop on the way is carried out with the snapshot kept aside and
    // the group's id to go back by.
    private DrawingRestore Restoring(string drawingPath, DrawingGroup group, DrawingDocumentState checkedState)
    {
        try
        {
            return _setup.SolidWorks.Restore(drawingPath, group.Checkpoint, checkedState);
        }
        catch (SolidWorksStopException stop)
        {
            // Counted before rethrowing so a review read earlier is not reported for a drawing the
            // stopped restore may have changed.
            ChangesMade++;
            throw stop.After(UnfinishedChange.OfUndo(drawingPath, group.Id, _setup.SolidWorks.Keep(group.SnapshotPath)));
        }
    }

    // Reads the restored drawing back and proves the undo against the group. Where it cannot be read or
    // is not proven, the copy from before the undo is held as a group of its own, so it can be put back.
    private DrawingsWriteAnswer Proven(DrawingInTurn drawing, DrawingGroup group, DrawingRestore.PutBack put, DrawingDocumentModel before)
    {
        _setup.Progress.Invoke(new DrawingsTurnProgress(DrawingsTurnStep.Checking, 0));
        if (CurrentModel() is not { } model)
        {
            Hold(drawing.Path, put.Kept, before, after: null, left: null);
            return Changed(code: "RC-NOT-RESTORED", Unrecorded(put, $"{group.Id}'s copy was put back but the drawing did not read back, so the undo is not proven. {KeptUntilTheNextChange(put)}"));
        }

        var verdict = DrawingGroupUndo.Proof(group, model);
        Logger.Info($"[DrawingsAgent] undo {group.Id} on '{Path.GetFileName(drawing.Path)}': restored={verdict.Restored}");
        if (!verdict.Restored)
        {
            var held = Hold(drawing.Path, put.Kept, before, model, _setup.SolidWorks.State(drawing.Path));
            // The held group's id is named so the chat can undo the failed undo.
            return Changed(code: "RC-NOT-RESTORED", Unrecorded(put, $"{verdict.Text}. {KeptUntilTheNextChange(put)}, and undoing {held.Id} puts it back"));
        }
        // The undo is proven, so the kept copy has no later reading to serve.
        _setup.SolidWorks.Discard(put.Kept);
        return new DrawingsWriteAnswer.Reached(DrawingsToolAnswer.Of(PromptSanitizer.SanitizeRetrievedContext(Unrecorded(put, verdict.Text), MaximumLength)), true);
    }

    // Puts the restore's own notes after what is said.
    private static string Unrecorded(DrawingRestore.PutBack put, string said) => string.Join(" ", put.Unrecorded.Prepend(said));

    // Tells where the drawing as it was before the undo is kept.
    private static string KeptUntilTheNextChange(DrawingRestore.PutBack put) =>
        $"The drawing as it was before the undo is kept at {put.Kept} until this chat's next change or SolidWorks closes";

    // The group the user asked for is always the reason the drawing is not on its way back.
    private static DrawingsWriteAnswer NotUndone(DrawingGroup group, string reason) =>
        NotUndone($"{group.Id} was not undone and nothing was closed: {reason}");

    private static DrawingsWriteAnswer NotUndone(string reason) => Refused(code: "RC-NOT-RESTORED", Fenced(reason));

    private DrawingsToolAnswer ModelTopic(QueryRequest query)
    {
        // The model's facts are read once, the first time the topic is asked about.
        if (_modelFacts.Value is not { } text) return DrawingsToolAnswer.Refused("RC-NO-MODEL", "no part or assembly is open or referenced, so there is no model to read");
        return Answered(DrawingQuery.Lines(query, text.Split(LineBreak), note: null));
    }

    private async Task<DrawingsToolAnswer> StandardTopicAsync(QueryRequest query, CancellationToken ct)
    {
        // A null rule set means no company standard; the built-in defaults name is uppercased in
        // the reply.
        if (await _setup.Standard.RulesAsync(ct).ConfigureAwait(false) is not { } rules)
            return DrawingsToolAnswer.Of($"no company drawing standard is active, so drawings follow VELLAFEN's built-in {_setup.Defaults.ToUpperInvariant()} defaults");
        var partType = _setup.ModelPath is { } modelPath ? _setup.SolidWorks.PartTypeScope(modelPath) : null;
        return Answered(DrawingQuery.Lines(query, StandardTopic.Lines(rules, partType, query.Kind), StandardTopic.Note(partType)));
    }

    private DrawingsToolAnswer Entities(DrawingInTurn drawing, QueryRequest query)
    {
        var listed = _setup.SolidWorks.ListEntities(drawing.Path, query);
        // A failed listing is passed back as an error answer, its message fenced like any other.
        if (listed.Status != ToolStatus.Ok) return new DrawingsToolAnswer(PromptSanitizer.SanitizeRetrievedContext(listed.Message, MaximumLength), true);
        return Answered(DrawingQuery.Lines(query, listed.Message.Split(LineBreak), note: null));
    }

    private DrawingsToolAnswer Render(DrawingInTurn drawing)
    {
        // The budget is checked before rendering, and only a non-empty picture counts against it,
        // so failed renders cost nothing.
        if (_renders >= RendersPerTurn)
            return DrawingsToolAnswer.Refused(
                "RC-BUDGET-SPENT",
                $"the sheet was pictured {RendersPerTurn} times this turn already; read it through the other topics");

        var picture = _setup.SolidWorks.RenderSheet(drawing.Path);
        // A sheet that is no longer the active document is refused rather than pictured.
        if (picture.NotInFront is { } unlanded) return DrawingsToolAnswer.Refused("RC-FOREIGN-DOC", unlanded);
        if (picture.Png is not { Length: > 0 } png) return DrawingsToolAnswer.Refused("RC-NO-PICTURE", "the sheet could not be pictured");

        _renders++;
        return DrawingsToolAnswer.Pictured($"render: the active sheet of {Path.GetFileName(drawing.Path)}", ModelFile.OfImage(RenderFormat, png));
    }

    private DrawingsToolAnswer NoDrawing() => DrawingsToolAnswer.Refused("RC-NO-DRAWING", _noDrawing);

    private static DrawingsToolAnswer Answered(QueryAnswer answer)
    {
        // A query with no text is refused; the fault is fenced and a missing code falls back to
        // RC-BAD-QUERY.
        if (answer.Text is not { } text) return DrawingsToolAnswer.Refused(answer.Code ?? "RC-BAD-QUERY", Fenced(answer.Fault));
        return DrawingsToolAnswer.Of(PromptSanitizer.SanitizeRetrievedContext(text, MaximumLength));
    }

    private static DrawingsWriteAnswer Refused(string code, string reason) =>
        new DrawingsWriteAnswer.Refused(DrawingsToolAnswer.Refused(code, reason));

    private static DrawingsWriteAnswer Refused(IEnumerable<string> refusals) =>
        new DrawingsWriteAnswer.Refused(new DrawingsToolAnswer(string.Join(LineBreak, refusals), true));

    // A write went ahead but did not end as asked; what it left is put to the user as a changed answer
    // rather than thrown away.
    private static DrawingsWriteAnswer Changed(string code, string reason) =>
        new DrawingsWriteAnswer.Reached(DrawingsToolAnswer.Refused(code, Fenced(reason)), true);

    // Fences a reason the model's reply will repeat, so it reaches the conversation as data rather than
    // instructions. Null passes through.
    private static string? Fenced(string? reason) => reason is null ? null : PromptSanitizer.SanitizeRetrievedContext(reason, MaximumLength);

    // Whether the group's save landed: false where the save was never started, null where it started
    // and gave no result.
    private sealed class GroupSave
    {
        private bool _started;
        private DrawingSaveResult? _result;

        /// <summary>
        /// Three states: a save never started reads false, a started save whose result came back
        /// reads its Saved flag, and a save that threw before returning reads null because _result
        /// is still unset.
        /// </summary>
        public bool? Landed => _started ? _result?.Saved : false;

        public DrawingSaveResult Of(Func<DrawingSaveResult> save)
        {
            // Started is set before the call so a save that throws still counts as started, which
            // is what turns Landed into null rather than false.
            _started = true;
            return _result = save();
        }
    }

    // The one drawing a turn is talking about. The path is what undo checkpoints and later reads are
    // taken from; the model is whatever was last read, and null where that read failed or the drawing
    // was put back since.
    private sealed class DrawingInTurn(string path)
    {
        public string Path { get; } = path;

        public DrawingDocumentModel? Model { get; set; }
    }
}
