using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Keeps the reference drawings of a company drawing standard that are stored on this seat,
/// matches them to the models a turn draws, and replays a matched drawing into a new document.
/// </summary>
public sealed class DrawingReplication : IDrawingReplication
{
    /// <summary>Written before every log line this class produces, so one grep finds the stage.</summary>
    public const string LogPrefix = "[DrawingReplica]";

    /// <summary>Names a standard for a log line when there is none.</summary>
    private const string NoStandard = "none";
    /// <summary>
    /// Appended to every refusal reason in DraftedInstead, after "; ".
    /// </summary>
    private const string DraftedFromTheStandard = "it is drafted from the standard instead";
    private static readonly IReadOnlyCollection<string> NoReferences = Array.Empty<string>();

    /// <summary>
    /// What the replica is saying at each of its stages, so a slow turn names the part of the
    /// drawing it is working on.
    /// </summary>
    internal static IReadOnlyDictionary<string, LocalizedText> StageSteps { get; } =
        new Dictionary<string, LocalizedText>
        {
            ["open"] = DrawingSteps.DrawingSheet,
            ["style"] = DrawingSteps.DrawingSheet,
            ["sheet"] = DrawingSteps.AddingNextSheet,
            ["views"] = DrawingSteps.DrawingViews,
            ["tables"] = DrawingSteps.DrawingTables,
            ["notes"] = DrawingSteps.DrawingNotes,
            ["dimensions"] = DrawingSteps.DrawingDimensions,
            ["settle"] = DrawingSteps.SettlingDrawing,
            // The save gets its own line, so a turn waiting on it does not look dead from outside.
            ["save"] = DrawingSteps.SavingDrawing,
            // Discarding a copy that could not be completed is on no line of its own, so the turn
            // keeps saying the step it was last working on.
            ["discard"] = null,
        };

    private readonly ISldWorks _swApp;
    private readonly ISolidWorksThreadDispatcher _solidWorksThread;
    private readonly ReplicaTargetProbe _targets;
    private readonly Func<CancellationToken, Task<CompanyDrawingStandard?>> _currentStandard;
    private readonly ReplicaStore _store;
    /// <summary>
    /// One writer serves both slot lookup and replay, so the slot that was read is the one written.
    /// </summary>
    private readonly DrawingWriter _writer = DrawingWriterLocation.ForThisAddIn();

    /// <param name="swApp">The live SolidWorks application the measurement opens its document in.</param>
    /// <param name="solidWorksThread">
    /// The one thread COM objects live on, so the replication waits its turn with every other call.
    /// </param>
    /// <param name="currentStandard">
    /// The company drawing standard that is active right now. The <see cref="CancellationToken"/> is
    /// the chat turn's, so reading the standard for an abandoned turn stops with it.
    /// </param>
    /// <param name="store">The reference drawings of the standards stored on this seat.</param>
    public DrawingReplication(
        ISldWorks swApp,
        ISolidWorksThreadDispatcher solidWorksThread,
        Func<CancellationToken, Task<CompanyDrawingStandard?>> currentStandard,
        ReplicaStore store)
    {
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _solidWorksThread = solidWorksThread ?? throw new ArgumentNullException(nameof(solidWorksThread));
        // The probe shares the dispatcher, so measuring a model waits its turn with the replica's
        // own stages.
        _targets = new ReplicaTargetProbe(swApp, solidWorksThread);
        _currentStandard = currentStandard ?? throw new ArgumentNullException(nameof(currentStandard));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <inheritdoc />
    public async Task<StoredReplica?> StoredForAsync(
        string modelPath,
        CancellationToken cancellation)
    {
        // Unlike CandidatesAsync, this lookup is not narrowed by attachments. Any drawing the
        // standard holds may be returned.
        var standard = await _currentStandard(cancellation).ConfigureAwait(false);
        return standard is null
            ? null
            : _store.Find(
                    standard.StandardId,
                    standard.ReferenceFingerprints.Keys,
                    modelPath)
                .Found;
    }

    /// <inheritdoc />
    public async Task<ReplicaSelection> SelectAsync(
        IReadOnlyList<AttachedReference> attached,
        string modelPath,
        CancellationToken cancellation)
    {
        // Find the one drawing, then confirm it. A drawing that cannot be confirmed is not
        // admitted — and it is said about as loudly as the drawing that was deleted.
        var candidates = await CandidatesAsync(attached, [modelPath], cancellation).ConfigureAwait(false);
        // CandidatesAsync was given exactly one path and builds one candidate per path, so Single
        // holds here. A second entry would throw rather than pick one silently.
        var candidate = candidates.Models.Single();
        // With no stored drawing, the candidate's own Unreferenced notice explains why. Candidate
        // always sets one of Stored or Unreferenced, so the throw below is reached only if that
        // rule changes.
        if (candidate?.Stored is not { } stored)
        {
            // The candidate's reason gets the "drafted from the standard" suffix through
            // DraftedInstead, like every other refusal.
            return candidate?.Unreferenced is { } why
                ? DraftedInstead(candidates, why)
                : throw new InvalidOperationException(
                    $"'{Path.GetFileName(modelPath)}' has neither a stored reference nor a reason");
        }
        // Confirmation runs only after a stored drawing is found, because it may open and measure
        // the model on the SolidWorks thread.
        var match = Confirm(stored, modelPath, cancellation);
        return match switch
        {
            ReplicaMatch.Found found => new ReplicaSelection(candidates.Withdrawn, found.Replica, null),
            ReplicaMatch.Governed governed => DraftedInstead(candidates, governed.Notice),
            ReplicaMatch.Held held => new ReplicaSelection(candidates.Withdrawn, null, DrawingSteps.HeldOpen(held.Drawing)),
            ReplicaMatch.Unconfirmed unconfirmed => DraftedInstead(
                candidates,
                new ReplicaNotice(
                    unconfirmed.Reason,
                    ReplicaChat.Refused(unconfirmed.Stored.Reference.File, unconfirmed.Model))),
            _ => throw new InvalidOperationException($"{match.GetType().Name} is not a match a turn knows"),
        };
    }

    /// <summary>
    /// The drawing this turn would have reproduced cannot be used, and the turn draws from the
    /// standard instead. The refusal joins the standard's own withdrawal notices, so the turn says
    /// why no stored drawing was used.
    /// </summary>
    private static ReplicaSelection DraftedInstead(ReplicaCandidates candidates, ReplicaNotice refusal) =>
        new(
            candidates.Withdrawn
                .Append(refusal with { Reason = refusal.Reason + "; " + DraftedFromTheStandard })
                .ToList(),
            null,
            null);

    /// <inheritdoc />
    public async Task<ReplicaCandidates> CandidatesAsync(
        IReadOnlyList<AttachedReference> attached,
        IReadOnlyList<string> modelPaths,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(attached);
        ArgumentNullException.ThrowIfNull(modelPaths);
        cancellation.ThrowIfCancellationRequested();
        var standard = await _currentStandard(cancellation).ConfigureAwait(false);
        var withdrawn = Withdraw(standard);
        var admitted = Admitted(standard, attached);
        // Whether anything was attached decides the wording of a miss. With attachments it says
        // none matched; without them it says nothing is stored on this machine.
        var models = modelPaths.Select(modelPath => Candidate(standard, admitted, attached.Count > 0, modelPath)).ToList();
        // This runs after the candidates are built, because a leftover is any attached reference
        // whose fingerprint no candidate was drawn from.
        var fates = Unused(standard, attached, models);
        // All over an empty list is true. When references are attached and every one was used, the
        // reason is still AllDrawOtherModels, not NoneRecreatable.
        return new ReplicaCandidates(
            standard?.StandardId,
            withdrawn,
            models,
            fates.Select(fate => fate.Reference).ToList(),
            attached.Count == 0
                ? UnreferencedBecause.NothingAttached
                : fates.All(fate => fate.DrawsAnotherModel)
                    ? UnreferencedBecause.AllDrawOtherModels
                    : UnreferencedBecause.NoneRecreatable);
    }

    private sealed record Leftover(UnusedReference Reference, bool DrawsAnotherModel);

    /// <inheritdoc />
    public ReplicaMatch Confirm(StoredReplica stored, string modelPath, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(stored);
        cancellation.ThrowIfCancellationRequested();
        // A model under a protected path is put through the governed path, and nothing of it is
        // measured.
        if (DrawingProtectedPathHold.ForTheDrawingOf(modelPath) is { } protectedModel)
        {
            // A protected path short-circuits every other check. The model is neither opened nor
            // measured, and the stored record is not consulted.
            return new ReplicaMatch.Governed(new ReplicaNotice(protectedModel.Prose, protectedModel.Said));
        }

        var model = Path.GetFileName(modelPath);
        // A record that never measured its model is refused before the model is measured at all.
        if (stored.Identity.Unmeasured is { } unmeasured)
        {
            // Refusing an unmeasured record here avoids opening the model for a comparison that
            // could only fail.
            return new ReplicaMatch.Unconfirmed(stored, model, unmeasured);
        }
        var target = _targets.Measure(modelPath);
        // A model the user has open in a drawing is reported as held rather than compared, and the
        // turn neither reproduces nor drafts it.
        if (target.HeldOpen is { } held)
        {
            return new ReplicaMatch.Held(held);
        }
        return Admit(stored, target, model);
    }

    /// <summary>Deletes the stored reference drawings of a standard that was deleted.</summary>
    public static void Forget(ReplicaStore store, string standardId)
    {
        ArgumentNullException.ThrowIfNull(store);
        var withdrawal = store.Forget(standardId);
        // Nothing is logged when the standard had no stored drawings, so deleting an unused
        // standard leaves no line behind.
        if (withdrawal.Withdrawn.Count > 0)
        {
            Logger.Info(
                $"{LogPrefix} deleted the stored reference drawings of deleted standard " + standardId
                + ": " + string.Join(", ", withdrawal.Withdrawn));
        }
        foreach (var failure in withdrawal.Failures)
        {
            // One that could not be deleted is still on this machine, so a warning.
            Logger.Warn($"{LogPrefix} a stored reference drawing of deleted standard {standardId} was not deleted — {failure}");
        }
    }

    private IReadOnlyList<ReplicaNotice> Withdraw(CompanyDrawingStandard? standard)
    {
        if (standard is null)
        {
            return [];
        }
        // Stored drawings whose fingerprints are no longer among the standard's keys are deleted
        // here. This runs on every candidate search, not only when a standard changes.
        var withdrawal = _store.Withdraw(standard.StandardId, standard.ReferenceFingerprints.Keys);
        foreach (var failure in withdrawal.Failures)
        {
            // A failed delete is only logged. The notice below is built from the drawings actually
            // withdrawn, so a drawing that is still on disk is not announced as gone.
            Logger.Warn($"{LogPrefix} a stored reference drawing the standard no longer holds was not deleted — {failure}");
        }
        return withdrawal.Withdrawn
            .Select(model => new ReplicaNotice(
                $"the stored reference drawing of '{model}' was deleted from this machine: its reference is no longer in standard {standard.StandardId}",
                ReplicaChat.Withdrawn(model)))
            .ToList();
    }

    /// <summary>
    /// One model matched against the stored drawings the active standard admits.
    /// </summary>
    private ReplicaCandidate Candidate(
        CompanyDrawingStandard? standard,
        IReadOnlyCollection<string> admitted,
        bool fromAttachments,
        string modelPath)
    {
        // A null standard passes a null id together with the empty admitted set, and lookup
        // failures are still logged before the miss is returned.
        var lookup = _store.Find(standard?.StandardId, admitted, modelPath);
        foreach (var failure in lookup.Unreadable)
        {
            Logger.Warn("[DrawingReplica] a stored reference could not be read — " + failure);
        }
        if (lookup.Found is not { } found)
        {
            return new ReplicaCandidate(modelPath, null, Unreferenced(standard, fromAttachments, Path.GetFileName(modelPath)));
        }
        return new ReplicaCandidate(modelPath, found, null);
    }

    /// <summary>
    /// Why a model has no match — and every one of the reasons is said, because every one of them
    /// is a thing a user of this add-in has to be able to find out.
    /// </summary>
    private static ReplicaNotice Unreferenced(CompanyDrawingStandard? standard, bool fromAttachments, string model)
    {
        var id = standard?.StandardId ?? NoStandard;
        return fromAttachments
            ? new ReplicaNotice(
                $"no reference drawing attached to this turn is a stored reference drawing of '{model}' in standard {id}",
                ReplicaChat.NotAttached(model))
            : new ReplicaNotice($"no reference drawing of '{model}' in standard {id} is stored on this machine", ReplicaChat.NotStored(model));
    }

    /// <summary>
    /// Every attached drawing that no model was drawn from, and why — say what happened to each
    /// drawing, do not silently fall back.
    /// </summary>
    private IReadOnlyList<Leftover> Unused(
        CompanyDrawingStandard? standard,
        IReadOnlyList<AttachedReference> attached,
        IReadOnlyList<ReplicaCandidate> models)
    {
        if (standard is null)
        {
            return [];
        }
        // Candidates without a stored drawing yield null fingerprints, and OfType drops them, so
        // only drawings actually found count as used.
        var drawn = models.Select(model => model.Stored?.Fingerprint).OfType<string>().ToList();
        return attached
            // Deduplicated by the fingerprint, never by the file name.
            .DistinctBy(reference => DrawingFingerprintKey.Bare(reference.Fingerprint))
            .Where(reference => !drawn.Any(used => DrawingFingerprintKey.Matches(used, reference.Fingerprint)))
            .Select(reference => LeftoverOf(standard, reference, models.Count))
            .ToList();
    }

    private Leftover LeftoverOf(CompanyDrawingStandard standard, AttachedReference reference, int models)
    {
        // A reference that refused to open and one that attached but was not learned are said
        // apart, so a file that would not open is told from a drawing that opened and drew nothing.
        if (reference.Refused is { } refusal)
        {
            // Refusal is checked first, because a refused file has no learned fingerprint that the
            // checks below could meaningfully match.
            return Unrecreatable(reference, ReplicaChat.NotAdded(reference.File, refusal));
        }
        // Matched by the drawing's fingerprint, not by its name.
        if (!standard.ReferenceFingerprints.Keys.Any(
            held => DrawingFingerprintKey.Matches(held, reference.Fingerprint)))
        {
            return Unrecreatable(reference, ReplicaChat.NotLearned(reference.File, WhyNothingWasLearned(standard, reference)));
        }
        // A drawing the standard holds for another model is said to draw that model.
        if (_store.ModelOf(standard.StandardId, reference.Fingerprint) is { } servedModel)
        {
            return new Leftover(
                new UnusedReference(
                    reference.File,
                    ReplicaChat.DrawsAnotherModel(reference.File, servedModel, models)),
                DrawsAnotherModel: true);
        }
        // The last case covers a reference that the standard holds but has no stored copy on this
        // machine. The message depends only on whether the file is a native drawing.
        return Unrecreatable(reference, Vellafen.Shared.DrawingReferenceKinds.IsNativeDrawing(reference.File)
            ? ReplicaChat.NoCopy(reference.File)
            : ReplicaChat.NotADrawing(reference.File));
    }

    /// <summary>
    /// A drawing that could not be reproduced — refused at attach, learned by no model, or of a
    /// kind nothing reproduces — and so draws no other model.
    /// </summary>
    private static Leftover Unrecreatable(AttachedReference reference, ReplicaNotice why) =>
        new(new UnusedReference(reference.File, why), DrawsAnotherModel: false);

    /// <summary>
    /// The failure the standard recorded for a drawing it learned nothing from, if there is one.
    /// </summary>
    private static string? WhyNothingWasLearned(CompanyDrawingStandard standard, AttachedReference reference) =>
        standard.FailedReferences.FirstOrDefault(failed =>
            DrawingFingerprintKey.Matches(failed.Fingerprint, reference.Fingerprint))?.Reason;

    /// <inheritdoc />
    public GeneratedSlot SlotFor(
        string modelPath,
        WhenVellafensDrawingExists policy,
        ReplaceConsent consent,
        string referenceFingerprint) =>
        GeneratedSlotRead.For(
            _solidWorksThread,
            _swApp,
            _writer,
            modelPath,
            policy,
            consent,
            [referenceFingerprint]);

    /// <inheritdoc />
    public ReplicaResult Run(StoredReplica replica, DrawingWriteTarget.Generated target, CancellationToken cancellation, Action<LocalizedText>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(replica);
        ArgumentNullException.ThrowIfNull(target);
        var execution = ReplicaExecutor.Start(
            _swApp,
            new ReplicaRequest
            {
                Reference = replica.Reference,
                Target = target,
                Writer = _writer,
                TemplatePath = BuiltInTemplatePath(),
                SheetFormats = replica.SheetFormats,
                Sink = line => Logger.Info($"{LogPrefix} {line}"),
            });
        // The guard is held for the whole replay, including the catch, and is released only when
        // Run returns.
        using var reentrancy = SolidWorksReentrancyGuard.Enter();
        try
        {
            // The step a slow turn keeps is remembered between stages, so the first stage that is
            // no longer doing it says so once rather than every time the thread comes round.
            LocalizedText? said = null;
            // Progress is reported before the stage is dispatched, so the line names the work the
            // thread is about to do and not the work it has just finished.
            return execution.Run(
                stage =>
                {
                    if (progress is not null)
                    {
                        // Stages missing from StageSteps, and "discard" (mapped to null), leave
                        // the remembered step untouched. "open" followed by "style" both map to
                        // DrawingSheet and say it once.
                        var step = StageStep(stage.Name);
                        // The comparison with the last step said means a repeated stage name adds
                        // no duplicate line to the conversation.
                        if (step is not null && step != said)
                        {
                            said = step;
                            Say(progress, step);
                        }
                    }
                    return Dispatch(_solidWorksThread, stage);
                },
                cancellation);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not Vellafen.FeatureEngine.Context.SolidWorksStopException)
        {
            // Any other fault ends as one failed result; a deliberate stop and an abandoned turn
            // still escape.
            Logger.Error(
                "[DrawingReplica] replica of '" + replica.Reference.File + "' threw",
                ex);
            // The failure carries the exception type and message, produced no document and lists
            // no elements.
            return new ReplicaResult(
                false,
                null,
                ex.GetType().Name + ": " + ex.Message,
                [],
                false);
        }
    }

    /// <summary>
    /// The reference drawings a replica may be taken from. Narrowed to the attached ones when a
    /// chat turn named any, so a drawing is never reproduced from another standard drawing when
    /// the turn brought its own; every held drawing when none were named.
    /// </summary>
    private static IReadOnlyCollection<string> Admitted(CompanyDrawingStandard? standard, IReadOnlyList<AttachedReference> attached)
    {
        // With no active standard, nothing is admitted, and Find gets an empty set.
        var held = standard?.ReferenceFingerprints.Keys ?? NoReferences;
        // When references are attached but none of them is held by the standard, the result is
        // empty and every model comes back unreferenced. It does not fall back to all held
        // drawings.
        return attached.Count == 0
            ? held
            : held
                .Where(fingerprint => attached.Any(named =>
                    DrawingFingerprintKey.Matches(fingerprint, named.Fingerprint)))
                .ToList();
    }

    /// <summary>
    /// Confirmed by measurement: the stored identity is held against the measured target, and a
    /// drawing it refuses is not admitted.
    /// </summary>
    private static ReplicaMatch Admit(StoredReplica found, ReplicaTarget target, string model)
    {
        // Identity is checked against the measured target before anything is logged, so a refused
        // drawing never appears in the log as replicating the model.
        if (found.Identity.Refuses(target) is { } lost)
        {
            return new ReplicaMatch.Unconfirmed(found, model, lost);
        }
        var trace = $"{LogPrefix} '{found.Reference.File}' from {found.Directory} replicates '{model}' "
            + $"({found.SheetFormats.Count} sheet format(s) stored for its {found.Reference.Sheets.Count} sheet(s))";
        // An outdated identity is still admitted. The notice only goes into the trace.
        Logger.Info(trace + (found.Identity.Outdated is { } notice ? "; " + notice : ""));
        return new ReplicaMatch.Found(found);
    }

    /// <summary>The step a stage is saying, or none for a stage that says nothing of its own.</summary>
    internal static LocalizedText? StageStep(string stage) =>
        StageSteps.TryGetValue(stage, out var step) ? step : null;

    /// <summary>Where the built-in document templates live, from the built-in template installer.</summary>
    private static string? BuiltInTemplatePath()
    {
        // The installer runs on every replica, so the template path reflects the current state of
        // the installed templates.
        var installed = new BuiltInTemplateInstaller().Install();
        if (installed.Available)
        {
            return installed.Path;
        }
        // A missing template does not stop the replica. A null path leaves the choice to the
        // host's default.
        Logger.Warn($"{LogPrefix} built-in template unavailable ({installed.Diagnostic}); the host default template is used");
        return null;
    }

    /// <summary>Tells the conversation what the work is doing — best-effort, never the work itself failing.</summary>
    private static void Say(Action<LocalizedText> progress, LocalizedText step)
    {
        // A throwing progress callback is caught, so narration cannot abort a stage between the
        // step being recorded and the dispatch.
        try
        { progress(step); }
        catch (Exception ex)
        {
            // The conversation only narrates; a turn that loses a line is not a turn that failed.
            Logger.Warn($"{LogPrefix} the step '{step.Transcript}' was not delivered: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs one stage on the SolidWorks thread within its budget: a capped stage gets a capped
    /// budget, any other the budget of a host that is answering. A stage that waits for an
    /// abandoned call runs after it; a host that does not return is logged as a hang.
    /// </summary>
    internal static ReplicaResult Dispatch(ISolidWorksThreadDispatcher solidWorksThread, ReplicaStage stage)
    {
        // Only capped stages get a fixed ceiling. Other stages get a budget that keeps extending
        // for as long as the host answers.
        var budget = stage.Capped
            ? SolidWorksCallBudget.Capped(stage.Budget)
            : DrawingHostCall.WhileAnswering(stage.Budget);
        // A stage that must wait for an abandoned earlier call is queued behind it instead of
        // overlapping it on the same thread.
        var result = stage.WaitsForAnAbandonedCall
            ? DrawingHostCall.RunAfterAnEarlierCall(
                solidWorksThread,
                stage.Describe(),
                budget,
                stage.Run,
                ReplicaResult.Hung,
                ReplicaResult.Abandoned)
            : DrawingHostCall.RunWithin(
                solidWorksThread,
                stage.Describe(),
                budget,
                stage.Run,
                ReplicaResult.Hung,
                ReplicaResult.Abandoned);
        // The null check allows for Run returning no result. HostHung is logged with the element,
        // so a hang can be traced to what was being drawn.
        if (result?.HostHung == true)
        {
            Logger.Warn($"{LogPrefix} {stage.Describe()} stopped at '{stage.Element}': {result.Message}");
        }
        return result;
    }
}
