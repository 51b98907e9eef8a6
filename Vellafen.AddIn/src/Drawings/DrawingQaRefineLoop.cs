using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Decides what else must be said about a sheet after the drawing agent's turn, and takes the
/// edits back when it makes the sheet harder to read.
/// </summary>
/// <remarks>
/// <para>
/// The turn ends when the agent stops making edits, so a turn that left two titles overlapping still
/// finished. This loop measures the sheet once more and, while it still fails a check, lets the host
/// repair what it can measure or gives the QA-named items to the <see cref="DrawingRefineAgent"/>,
/// judging the sheet after each round, until the sheet is readable, no round can act, or a cap is reached.
/// </para>
/// <para>
/// Every round is judged against the sheet it was asked about:
/// </para>
/// <list type="bullet">
///   <item><description>A round is taken back when the sheet reads worse or the edit broke a convention; a host round is also taken back when it cleared nothing measurable or did not make the sheet read better. Its edits join the completion report only when it is kept.</description></item>
///   <item><description>The host's own repairs take no model round; the agent's round cap spends only on the agent's rounds.</description></item>
/// </list>
/// <para>
/// Reverting happens by putting back a copy of the drawing taken before each round.
/// </para>
/// <para>
/// The constructor takes the asynchronous collaborators directly, so the decision logic is testable
/// without a SolidWorks session.
/// </para>
/// </remarks>
public sealed class DrawingQaRefineLoop
{
    private readonly IDrawingQaPass _qa;
    private readonly Refiner _refine;
    private readonly IDrawingQaRepairs _repairs;
    private readonly IDrawingQaCheckpoints _checkpoints;
    private readonly int _maxRounds;
    private readonly int _maxHostRounds;
    private readonly TimeSpan _wallTime;
    private readonly TimeSpan _lastLookTime;
    private readonly TimeProvider _clock;

    /// <summary>Initializes the loop with its collaborators and budgets.</summary>
    /// <param name="qa">Opens the sheet read-only and turns what it finds into a worklist.</param>
    /// <param name="refine">Runs one bounded agent round for a worklist, under the given cancellation token.</param>
    /// <param name="repairs">Plans and applies the host's own measured repairs, outside the agent's rounds.</param>
    /// <param name="checkpoints">Takes and puts back the copies a round uses.</param>
    /// <param name="maxRounds">Upper bound on the agent rounds that edit the sheet; host repairs are not among them.</param>
    /// <param name="maxHostRounds">Upper bound on the host's own repair passes.</param>
    /// <param name="wallTime">The budget, as measured by <paramref name="clock"/>, after which the whole check-and-repair loop stops.</param>
    /// <param name="lastLookTime">The budget on the one more look at the sheet after the loop stops; the measured re-check stands when this one runs out.</param>
    /// <param name="clock">The clock the budgets count time with.</param>
    /// <exception cref="ArgumentNullException">A collaborator or the clock is <see langword="null"/>.</exception>
    public DrawingQaRefineLoop(
        IDrawingQaPass qa,
        Refiner refine,
        IDrawingQaRepairs repairs,
        IDrawingQaCheckpoints checkpoints,
        int maxRounds,
        int maxHostRounds,
        TimeSpan wallTime,
        TimeSpan lastLookTime,
        TimeProvider clock)
    {
        _qa = qa ?? throw new ArgumentNullException(nameof(qa));
        _refine = refine ?? throw new ArgumentNullException(nameof(refine));
        _repairs = repairs ?? throw new ArgumentNullException(nameof(repairs));
        _checkpoints = checkpoints ?? throw new ArgumentNullException(nameof(checkpoints));
        _maxRounds = maxRounds;
        _maxHostRounds = maxHostRounds;
        _wallTime = wallTime;
        _lastLookTime = lastLookTime;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>Runs the check-and-repair loop on the current worker and returns the report.</summary>
    /// <param name="cancellationToken">Cancels the loop; the drawing is left as the last kept round left it.</param>
    public async Task<DrawingQaRefineResult> RunAsync(CancellationToken cancellationToken)
    {
        var progress = new Progress();

        // The wall timeout stops the loop among its edits and checks. It is deliberately not given
        // to the report, because the edits it stopped are exactly what the report must describe:
        // leaving the drawing edited but reporting nothing would make a repair invisible.
        var ended = await EditAsync(progress, cancellationToken).ConfigureAwait(false);
        // When the sheet could not be read at all, the unchecked round has already built its own
        // report. The last look and the usual result are skipped, since there is no first pass to
        // report against.
        return ended.Unchecked ?? Result(progress, await LastLookAsync(progress, cancellationToken).ConfigureAwait(false), ended.Stop);
    }

    private async Task<Ended> EditAsync(Progress progress, CancellationToken cancellationToken)
    {
        // The wall budget covers only the edit loop and is disposed when it returns. The last look
        // runs under its own separate budget.
        using var budget = new Budget(_wallTime, _clock, cancellationToken);
        try
        {
            return await EditWithinAsync(progress, budget).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (budget.IsSpent && !cancellationToken.IsCancellationRequested)
        {
            // Budget spent, typically mid-SolidWorks call. The drawing and report reflect what
            // landed so far; the caller's own cancellation propagates.
            progress.Diagnostics.Add($"the tidy-up stopped at its {_wallTime.TotalSeconds:0} s budget");
            return new Ended(QaRefineStop.Budget);
        }
    }

    private async Task<Ended> EditWithinAsync(Progress progress, Budget budget)
    {
        // No earlier image judgement exists yet, so the first pass makes its own.
        var first = await InspectAsync(null, budget.Token).ConfigureAwait(false);
        if (first is null)
        {
            // The re-check could not read the sheet at all, which does not mean there is nothing to
            // tidy up; taking it as a pass would let it end unchecked with no round run. The work
            // list was never computed, so the host moves nothing: one bounded unchecked round,
            // reported as exactly that.
            return new Ended(QaRefineStop.QaUnavailable, await RefineUncheckedAsync(budget).ConfigureAwait(false));
        }

        progress.First = first;
        // Pass always holds the latest judged sheet; First stays fixed as the baseline the report
        // measures against.
        var pass = progress.Pass = first;
        var hostDone = false;

        while (true)
        {
            budget.Token.ThrowIfCancellationRequested();

            if (pass.ToRepair.IsEmpty)
            {
                return new Ended(Settled(pass));
            }

            // Host repairs run without a model round, to a bounded count of their own. Work the
            // host cannot measure, and everything once that count is spent, goes to the agent.
            var repairs = hostDone || progress.HostRounds >= _maxHostRounds
                ? Array.Empty<ReadabilityRepair>()
                : _repairs.Plan(pass, budget.Token);
            var byTheHost = repairs.Count > 0;

            // Nothing the host can measure and nothing anyone can act on is not a call to spend a
            // model round: the remaining work is settled in the QA pass.
            if (!byTheHost && pass.ToRepair.Workable.IsEmpty)
            {
                // With no host repair and no workable item, the remaining failures cannot be acted
                // on, so no model round is spent.
                return new Ended(QaRefineStop.NoRepairTool);
            }

            // The cap spends only on the rounds that can edit; the host's own repairs are bounded
            // by their own count above.
            if (!byTheHost && progress.ModelRounds >= _maxRounds)
            {
                // Host rounds are not limited by this cap, so a full agent cap still lets a
                // planned host repair run.
                return new Ended(QaRefineStop.RoundCap);
            }

            // Each round's checkpoint is taken on the sheet the round is asked about. A turn that
            // cannot take the copy stops rather than editing under a copy it does not have.
            var checkpoint = await _checkpoints.TakeAsync(progress.Rounds + 1, budget.Token).ConfigureAwait(false);
            if (checkpoint is null)
            {
                progress.Diagnostics.Add("no copy of the drawing could be taken before the tidy-up, so none ran: an edit that made the sheet worse could not have been undone");
                return new Ended(QaRefineStop.NoCheckpoint);
            }

            progress.Rounds++;
            if (byTheHost)
            {
                progress.HostRounds++;
            }
            else
            {
                progress.ModelRounds++;
            }

            var round = await RoundAsync(
                progress,
                pass,
                judgedFirst: first.Visual,
                repairs,
                byTheHost,
                checkpoint,
                budget).ConfigureAwait(false);

            progress.Pass = pass = round.Pass;
            // A host round rejected for clearing nothing, worsening the sheet or breaking a
            // convention does not end the loop. It only stops further host passes, so the same
            // pass goes to the agent next time around.
            if (byTheHost && round.Stop is QaRefineStop.NothingFixed or QaRefineStop.Worsened or QaRefineStop.ConventionBroken)
            {
                hostDone = true;
            }
            else if (round.Stop is { } stop)
            {
                // A host round, or an agent round that may not move on, ends the loop with its reason.
                if (byTheHost || !MovesOn(progress, round))
                {
                    return new Ended(stop);
                }

                // Each item alone and in turn, then the loop moves on: without this the first item
                // that could not be done without damage would end the drawing, and every other item
                // on it would be delivered to nobody.
                var moved = progress.Items.MoveOnFrom(pass.ToRepair.Workable);
                // A null result means every workable item has already had a round on its own, so
                // the loop ends with the round's reason.
                if (moved is not null)
                {
                    progress.Diagnostics.Add($"round {progress.Rounds} ended {stop}; round {progress.Rounds + 1} works on {moved.Action ?? moved.Text} alone");
                    continue;
                }

                return new Ended(stop);
            }
            // Otherwise the loop goes around for another look at the sheet.
        }
    }

    // An agent round moves on only while the agent has rounds left, and either its edits were put
    // back for making the sheet worse or breaking a convention, or, working item by item, it fixed nothing.
    private bool MovesOn(Progress progress, Round round) =>
        progress.ModelRounds < _maxRounds
        && ((round.Undone && round.Stop is QaRefineStop.Worsened or QaRefineStop.ConventionBroken)
            || (progress.Items.WorksAlone && round.Stop == QaRefineStop.NothingFixed));

    /// <param name="judgedFirst">The image judgement the first pass made, when it made one; the
    /// judgement after the round's edits is sought again for the sheet as it is after that round.</param>
    /// <param name="byTheHost">The host's own expressible repairs, applied with no model round:
    /// the model's round cap never applies to what the host could do alone.</param>
    private async Task<Round> RoundAsync(
        Progress progress,
        DrawingQaPass pass,
        DrawingVisualReview? judgedFirst,
        IReadOnlyList<ReadabilityRepair> repairs,
        bool byTheHost,
        DrawingCheckpoint checkpoint,
        Budget budget)
    {
        Edited edited;
        Round round;
        try
        {
            edited = byTheHost
                ? await RepairGuardedAsync(repairs, pass.Snapshot, checkpoint, budget).ConfigureAwait(false)
                : await RefineGuardedAsync(progress.Items.Hand(pass.ToRepair.Workable), checkpoint, budget).ConfigureAwait(false);

            // Judging happens inside the try, so a budget that runs out during the re-check also
            // puts the round's copy back.
            round = await JudgeAsync(pass, judgedFirst, checkpoint, progress.Broken, byTheHost, budget.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (budget.IsSpent)
        {
            // The budget ended the round before it was judged, so its copy is put back: the
            // drawing the caller is left with must be the drawing that is reported.
            await PutBackUnjudgedAsync(progress, checkpoint).ConfigureAwait(false);
            throw;
        }

        // A host repair has no model step, so it has nothing a model halt could have cut short.
        if (!byTheHost)
        {
            // Only the latest agent round's halt is kept; each agent round overwrites the one
            // before it.
            progress.Halt = edited.Halt;
        }
        progress.Diagnostics.AddRange(edited.Diagnostics);

        // Only an edit the sheet let stand is reported as kept; a rejected round is described by
        // what the judgement did with it.
        if (round.Kept)
        {
            // Edits join the report only when kept, so an undone round's edits never appear as
            // tidied.
            progress.Kept.AddRange(edited.Edits);
        }
        else if (edited.Edits.Count > 0)
        {
            progress.Diagnostics.Add(round.Undone
                ? $"round {progress.Rounds}: {edited.Edits.Count} edit(s) did not make the sheet easier to read, so the drawing was put back as it was before them"
                : $"round {progress.Rounds}: {edited.Edits.Count} edit(s) made the sheet harder to read and the drawing could not be put back; they are not reported as tidied");
        }

        if (round.Undone)
        {
            progress.Undone++;
        }

        return round;
    }

    /// <summary>
    /// The budget ended a round before it was judged, so the copy taken for the round is put back
    /// before the budget's own cancellation surfaces: the drawing the caller is left with must be
    /// the drawing that is reported.
    /// </summary>
    private async Task PutBackUnjudgedAsync(Progress progress, DrawingCheckpoint checkpoint)
    {
        // On its own token: the one that ended the budget is already cancelled.
        if (await _checkpoints.PutBackAsync(checkpoint, CancellationToken.None).ConfigureAwait(false))
        {
            progress.Undone++;
            progress.Diagnostics.Add($"{checkpoint.Id} was still running at the budget, so the drawing was put back as it was before it");
        }
        else
        {
            Logger.Warn($"[DrawingQa] {checkpoint.Id} ran past the tidy-up budget and could not be put back; its edits are not reported as tidied");
        }
    }

    /// <summary>
    /// Takes at most one more look at the sheet as it now is, after the wall loop has stopped. A
    /// pass that already looked, no kept edit, or a re-check that cannot run returns the worklist
    /// the loop already measured.
    /// </summary>
    private async Task<DrawingQaPass?> LastLookAsync(Progress progress, CancellationToken cancellationToken)
    {
        var measured = progress.Pass;
        // The last look is skipped when nothing was measured, when the pass already includes an
        // image judgement, or when no edit was kept. In each case a fresh look could not change
        // what the report says.
        if (measured is null || measured.Looked || progress.Kept.Count == 0)
        {
            // Returns the pass as last measured, which is null when the first inspection never
            // succeeded.
            return progress.Pass;
        }

        // The wall loop's own budget is spent, so this one gets its own short clock.
        using var look = new Budget(_lastLookTime, _clock, cancellationToken);
        try
        {
            // A last look that cannot read the sheet falls back to the measured pass rather than
            // reporting nothing.
            return await InspectAsync(null, look.Token).ConfigureAwait(false) ?? measured;
        }
        catch (OperationCanceledException) when (look.IsSpent && !cancellationToken.IsCancellationRequested)
        {
            // The last look ran past its own budget; the report says what was measured.
            Logger.Info("[DrawingQa] the last look at the sheet image ran past its own budget; the answer reports the measured re-check");
            return measured;
        }
    }

    /// <summary>Reports every kept edit against the drawing's original work list, or, when the
    /// sheet was never measured, the loop's reason for stopping.</summary>
    private DrawingQaRefineResult Result(Progress progress, DrawingQaPass? final, QaRefineStop stop)
    {
        // Without both a first and a final pass there is nothing to compare. The report then
        // carries only counts, diagnostics and the stop reason.
        if (progress.First is not { } first || final is null)
        {
            return new DrawingQaRefineResult(
                Final: null,
                Report: RefinementReport.None,
                Rounds: progress.Rounds,
                Fixed: 0,
                Halt: progress.Halt,
                Stop: stop,
                Diagnostics: progress.Diagnostics)
            {
                RoundsUndone = progress.Undone,
                HostRounds = progress.HostRounds,
            };
        }

        // Resolved is measured against the sheet as the final pass found it, and only what still
        // fails after the last edit is reported as outstanding; the report then overrides the
        // edits and snapshot so they describe the edits the sheet accepted, not the ones that
        // were proposed or made and put back.
        var refinement = first.WorkList.ReportAgainst(final.WorkList, progress.Broken) with
        {
            Edits = progress.Kept,
            Sheet = final.Snapshot,
            SheetImageJudged = final.Looked || (progress.Kept.Count == 0 && first.Looked),
            NotAsPlanned = SheetContent.NotAsPlanned(final.Measured),
        };

        return new DrawingQaRefineResult(
            final,
            refinement,
            progress.Rounds,
            Count(refinement.Applied),
            progress.Halt,
            stop,
            progress.Diagnostics)
        {
            RoundsUndone = progress.Undone,
            HostRounds = progress.HostRounds,
        };
    }

    /// <summary>
    /// Re-reads the sheet after a round and decides whether the round stands. The round is put back
    /// when it left something worse than it found: more fresh failing checks than it cleared, a
    /// sheet that reads worse, or a broken convention. A host round is also put back unless it
    /// cleared something and the sheet reads better for it.
    /// </summary>
    private async Task<Round> JudgeAsync(
        DrawingQaPass before,
        DrawingVisualReview? judgedEarlier,
        DrawingCheckpoint checkpoint,
        List<DrawingRevision> broken,
        bool byTheHost,
        CancellationToken cancellationToken)
    {
        var after = await InspectAsync(judgedEarlier, cancellationToken).ConfigureAwait(false);

        // The sheet could not be read back, so the round is taken back rather than being kept
        // because its effects cannot be described: the check that motivated the turn is then
        // still the best account of the drawing.
        if (after is null)
        {
            // When the re-read fails, both sides of the undo are the earlier pass. The report then
            // stays on the last sheet that was read.
            return await UndoAsync(QaRefineStop.QaUnavailable, before, before, checkpoint).ConfigureAwait(false);
        }

        var resolved = Count(before.MeasuredWorkList.ResolvedBy(after.MeasuredWorkList));
        var fresh = after.MeasuredWorkList.MeasuredSince(before.MeasuredWorkList);
        var conventionsBroken = after.ConventionsBrokenSince(before);

        // A drawing can be left measurably better and still worse to read, so each sheet's
        // readability is judged as itself and compared.
        var (readBefore, readAfter) = (SheetReadability.Of(before.Document, before.Snapshot), SheetReadability.Of(after.Document, after.Snapshot));
        // The sheet counts as worse when more fresh failing checks appear than are cleared. For
        // example, 3 fresh against 2 cleared is worse, and 2 against 2 is not. Readability is only
        // compared when both sheets produced a reading; if either is missing, the marker counts
        // alone decide.
        var worse = fresh > resolved || (readBefore is not null && readAfter is not null && !readAfter.ReadsNoWorseThan(readBefore));

        if (conventionsBroken.Count > 0 || worse)
        {
            var round = await UndoAsync(
                    conventionsBroken.Count > 0 ? QaRefineStop.ConventionBroken : QaRefineStop.Worsened,
                    before,
                    after,
                    checkpoint)
                .ConfigureAwait(false);

            // A round that could not be put back leaves its broken conventions on the sheet.
            if (!round.Undone)
            {
                // Broken conventions accumulate across rounds, so the final report can show every
                // convention left broken on the sheet.
                broken.AddRange(conventionsBroken);
            }

            return round;
        }

        // A host round must both clear at least one marker and read strictly better. If either
        // readability is missing, the round cannot prove it helped, so it is put back as
        // NothingFixed.
        if (byTheHost && !(resolved != 0 && readBefore is not null && readAfter is not null && readAfter.ReadsBetterThan(readBefore)))
        {
            return await UndoAsync(QaRefineStop.NothingFixed, before, after, checkpoint).ConfigureAwait(false);
        }

        // The round stood, so its copy is released; nothing it made is undone.
        _checkpoints.Release(checkpoint);
        // An agent round that cleared nothing is still kept, because it did no harm. Its
        // NothingFixed stop still lets the loop end it or move on item by item.
        return new Round(resolved == 0 ? QaRefineStop.NothingFixed : null, after, Kept: true, Undone: false);
    }

    private async Task<Round> UndoAsync(
        QaRefineStop stop,
        DrawingQaPass before,
        DrawingQaPass after,
        DrawingCheckpoint checkpoint)
    {
        // On its own token: the one that cancelled the round is already cancelled, which would
        // skip the restore and report an edit that was in fact taken back.
        var undone = await _checkpoints.PutBackAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
        if (!undone)
        {
            Logger.Warn($"[DrawingQa] {checkpoint.Id} left the sheet worse and the drawing could not be put back; the answer reports what the re-check measured, not the edits");
        }

        // Undone: the drawing we are reporting is the pass we already hold.
        return new Round(stop, undone ? before : after, Kept: false, Undone: undone);
    }
    /// <summary>
    /// Applies the host's own repairs under the round's checkpoint. A host repair makes no model
    /// call, so it reports no halt.
    /// </summary>
    private async Task<Edited> RepairGuardedAsync(
        IReadOnlyList<ReadabilityRepair> repairs,
        DrawingLayoutSnapshot sheet,
        DrawingCheckpoint checkpoint,
        Budget budget)
    {
        var applied = await GuardedAsync(token => _repairs.ApplyAsync(repairs, sheet, token), checkpoint, budget).ConfigureAwait(false);
        return new Edited(applied, Halt: null, [$"the host moved {applied.Count} of {repairs.Count} measured item(s) before any model round"]);
    }

    private async Task<Edited> RefineGuardedAsync(ReadabilityWorkList workList, DrawingCheckpoint checkpoint, Budget budget)
    {
        var round = await GuardedAsync(token => _refine(workList, token), checkpoint, budget).ConfigureAwait(false);
        return new Edited(round.Applied.Select(applied => applied.Edit).ToList(), round.Halt, round.Diagnostics);
    }

    private async Task<T> GuardedAsync<T>(Func<CancellationToken, Task<T>> edit, DrawingCheckpoint checkpoint, Budget budget)
    {
        try
        {
            var result = await edit(budget.Token).ConfigureAwait(false);
            // An edit that returns after the budget has already run out is treated as cut off.
            // Without this check it would be judged on a clock that no longer allows the re-check.
            budget.Token.ThrowIfCancellationRequested();
            return result;
        }
        catch (OperationCanceledException) when (budget.IsSpent)
        {
            // Its own wall-clock budget stopped the work partway, which is the caller's bound being
            // reached, not an edit that failed: the caller puts this round's copy back.
            throw;
        }
        catch (Exception e) when (!DrawingTurnStop.Describes(e))
        {
            // An edit that began and stopped partway is put back from the checkpoint.
            Logger.Warn($"[DrawingQa] {checkpoint.Id} failed partway ({e.GetType().Name}: {e.Message}); putting the drawing back as it was before it");
            // The restore runs on an uncancelled token, so a failed edit is always rolled back
            // before the exception propagates.
            await _checkpoints.PutBackAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        catch
        {
            // A stop of the drawing's own turn ends it by a revert, which puts this round's edits
            // back, so the copy is only released here.
            _checkpoints.Release(checkpoint);
            throw;
        }
    }
    /// <summary>
    /// Runs a single agent round when the loop could not measure the sheet at all, and judges it
    /// only by the agent's own initial and final layout measurements.
    /// </summary>
    private async Task<DrawingQaRefineResult> RefineUncheckedAsync(Budget budget)
    {
        var checkpoint = await _checkpoints.TakeAsync(1, budget.Token).ConfigureAwait(false);

        // No checkpoint, no edit: a round run now could change the sheet and nothing could put it back.
        if (checkpoint is null)
        {
            return new DrawingQaRefineResult(
                Final: null,
                Report: RefinementReport.None,
                Rounds: 0,
                Fixed: 0,
                Halt: null,
                Stop: QaRefineStop.NoCheckpoint,
                Diagnostics: ["the QA could not read the sheet and no copy of the drawing could be taken, so nothing was tidied"]);
        }

        DrawingRefineAgent.RefineOutcome refined;
        try
        {
            // With a null worklist, the agent measures the sheet itself and chooses its own work.
            refined = await GuardedAsync(token => _refine(null, token), checkpoint, budget).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (budget.IsSpent)
        {
            // The round was cut off by its own budget: put its edits back and let the budget's own
            // cancellation reach the caller.
            await _checkpoints.PutBackAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        // The agent's own measurements of the sheet before and after the round are the only
        // evidence; with no final snapshot the sheet is taken as unchanged.
        var firstMeasured = ReadabilityWorkList.Of(refined.InitialIssues);
        // With no final snapshot, both lists are the same. That gives zero fresh and zero
        // resolved, so the round is never put back on this evidence.
        var afterRound = refined.FinalSnapshot is { } sheet ? ReadabilityWorkList.Of(sheet) : firstMeasured;
        var diagnostics = refined.Diagnostics.ToList();

        // More fresh issues than clearings is the sheet made worse, so the drawing is put back.
        if (afterRound.MeasuredSince(firstMeasured) > Count(firstMeasured.ResolvedBy(afterRound)))
        {
            var undone = await _checkpoints.PutBackAsync(checkpoint, CancellationToken.None).ConfigureAwait(false);
            diagnostics.Add(undone
                ? "the tidy-up left more layout issues than it cleared, so the drawing was put back as it was before it"
                : "the tidy-up left more layout issues than it cleared and the drawing could not be put back; its edits are not reported as tidied");
            return new DrawingQaRefineResult(
                Final: null,
                Report: RefinementReport.None,
                Rounds: 1,
                Fixed: 0,
                Halt: refined.Halt,
                Stop: QaRefineStop.QaUnavailable,
                Diagnostics: diagnostics)
            {
                RoundsUndone = undone ? 1 : 0,
            };
        }

        // The sheet was never read before this round, so the report states the round's edits and
        // diagnostics instead of a judgement.
        _checkpoints.Release(checkpoint);
        // An unchecked kept round reports its edits with no resolved or outstanding counts,
        // because nothing was measured to compare them with.
        var refinement = RefinementReport.None with
        {
            Edits = refined.Applied.Select(applied => applied.Edit).ToList(),
        };

        return new DrawingQaRefineResult(
            Final: null,
            Report: refinement,
            Rounds: 1,
            Fixed: 0,
            Halt: refined.Halt,
            Stop: QaRefineStop.QaUnavailable,
            Diagnostics: diagnostics);
    }

    /// <summary>Re-opens the sheet and works out what is left to repair, or null when it could not be read.</summary>
    private async Task<DrawingQaPass?> InspectAsync(DrawingVisualReview? judgedEarlier, CancellationToken cancellationToken)
    {
        try
        {
            return await _qa.InspectAsync(judgedEarlier, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (!DrawingTurnStop.Describes(e))
        {
            Logger.Warn($"[DrawingQa] the QA pass could not read the sheet ({e.GetType().Name}: {e.Message}); " +
                        "the loop stops on what it last measured");
            return null;
        }
    }

    /// <summary>What the loop says when the sheet contains nothing it is built to repair.</summary>
    private static QaRefineStop Settled(DrawingQaPass pass) =>
        SheetContent.NotAsPlanned(pass.Measured).Count == 0 ? QaRefineStop.Readable : QaRefineStop.Incomplete;

    /// <summary>
    /// Work is counted in markers, not revisions. For example, two revisions with 3 and 1 markers
    /// count as 4.
    /// </summary>
    private static int Count(IEnumerable<DrawingRevision> revisions) =>
        revisions.Sum(revision => revision.Markers.Count);

    private sealed record Round(QaRefineStop? Stop, DrawingQaPass Pass, bool Kept, bool Undone);

    /// <summary>What one round of edits did before its result was judged.</summary>
    private sealed record Edited(
        IReadOnlyList<RefinementEdit> Edits,
        RefineHalt? Halt,
        IReadOnlyList<string> Diagnostics);

    /// <summary>Why the loop stopped, and the finished result when the unchecked round already produced one.</summary>
    private sealed record Ended(QaRefineStop Stop, DrawingQaRefineResult? Unchecked = null);

    /// <summary>The loop's record of what its rounds did, and what still stands in the report.</summary>
    private sealed class Progress
    {
        public DrawingQaPass? First { get; set; }
        public DrawingQaPass? Pass { get; set; }
        public int Rounds { get; set; }
        public int ModelRounds { get; set; }
        public int HostRounds { get; set; }
        public int Undone { get; set; }
        public RefineHalt? Halt { get; set; }
        public List<RefinementEdit> Kept { get; } = [];
        public List<DrawingRevision> Broken { get; } = [];
        public List<string> Diagnostics { get; } = [];
        public ItemByItem Items { get; } = new();
    }

    /// <summary>
    /// Hands an agent round the worklist, and once a round has ended with damage, one item at a
    /// time via <see cref="ReadabilityWorkList.Alone(DrawingRevision)"/>, so an item that cannot be
    /// done without breaking another is retried with no neighbour.
    /// </summary>
    private sealed class ItemByItem
    {
        private readonly HashSet<string> _triedAlone = new(StringComparer.Ordinal);
        private bool _alone;
        private ReadabilityWorkList? _handed;

        /// <summary>The worklist a round is asked about: everything until a round has ended and
        /// the loop moved on, then one untried item at a time.</summary>
        public ReadabilityWorkList Hand(ReadabilityWorkList workable)
        {
            // Once the loop works item by item, each round gets one item not yet tried alone. If
            // every item has been tried, the whole workable list is handed again.
            var handed = _alone && Untried(workable) is { } one ? workable.Alone(one) : workable;
            _handed = handed;
            return handed;
        }

        /// <summary>Retires the item the last round stood on and names the one to go to next, or
        /// nothing when every remaining item has had its turn on its own.</summary>
        public DrawingRevision? MoveOnFrom(ReadabilityWorkList workable)
        {
            // An item is remembered only as the one a round was asked about alone: a shared round
            // may have named the same item among others and must not be charged with having tried it alone.
            if (_handed?.Items is { Count: 1 } taken)
            {
                // Only a round asked about exactly one item marks that item as tried alone. For
                // example, a round handed three items marks none of them.
                _triedAlone.Add(Key(taken[0]));
            }

            _alone = true;
            return Untried(workable);
        }

        public bool WorksAlone => _alone;

        private DrawingRevision? Untried(ReadabilityWorkList workable) =>
            workable.Items.FirstOrDefault(item => !_triedAlone.Contains(Key(item)));

        /// <summary>
        /// Items match by category plus action, or text when there is no action. Two items that
        /// share both count as one for the tried-alone set.
        /// </summary>
        private static string Key(DrawingRevision item) => item.Category + "|" + (item.Action ?? item.Text);
    }

    /// <summary>
    /// The clock for everything one check-and-repair may spend: the caller's own cancellation
    /// still ends it through the turn's token, and <see cref="IsSpent"/> tells the bound apart
    /// from a stop anyone else asked for.
    /// </summary>
    private sealed class Budget : IDisposable
    {
        private readonly CancellationTokenSource _wall;
        private readonly CancellationTokenSource _within;

        public Budget(TimeSpan wallTime, TimeProvider clock, CancellationToken turn)
        {
            _wall = clock.CreateCancellationTokenSource(wallTime);
            // The linked source ends on either the caller's token or the wall clock. IsSpent
            // checks the wall source alone, so handlers can tell the budget apart from caller
            // cancellation.
            _within = CancellationTokenSource.CreateLinkedTokenSource(turn, _wall.Token);
        }

        public CancellationToken Token => _within.Token;
        public bool IsSpent => _wall.IsCancellationRequested;

        public void Dispose()
        {
            _within.Dispose();
            _wall.Dispose();
        }
    }

    /// <summary>Runs one bounded agent round for a worklist under the given cancellation token.</summary>
    public delegate Task<DrawingRefineAgent.RefineOutcome> Refiner(ReadabilityWorkList workList, CancellationToken cancellationToken);
}
