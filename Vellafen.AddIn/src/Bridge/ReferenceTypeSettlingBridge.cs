using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Answering ONE OR MORE drawings with paths to parts now makes the machine GUESS THE TYPE of every
/// reference the engineer did not name - the reference is still on the library as standard, the
/// guess just decides which project folder it is AFTER it is committed, and an "ask" answer would
/// only STOP the commit until the engineer had guessed for them; so it holds the answers and asks
/// what to do about what it guessed, once, when nothing else was left to ask.
///
/// The guessing happens over the network, so it comes AFTER this question, and whoever signs out
/// in between stops it - the question is still answered, so nothing is left waiting. Nothing is
/// taken off the library, and the tree already committed is the engineer's to change.
/// </summary>
internal sealed class ReferenceTypeSettlingBridge
{
    private const string TypeReferencesOperation = "standard_type_references";

    private const string SettleTypesOperation = "standard_settle_types";

    private readonly Func<string, DrawingArtifactScope> _scopeOf;

    private readonly Func<AccountLease, DrawingStandardClient> _standardsFor;

    private readonly Func<IWebViewBridge, string, string, bool, Task> _answer;

    private readonly Func<IWebViewBridge, Task> _typed;

    // The questions and plans held between the steps of one settlement.
    private readonly PendingTypeSettlement _pending = new();

    public ReferenceTypeSettlingBridge(
        Func<string, DrawingArtifactScope> scopeOf,
        Func<AccountLease, DrawingStandardClient> standardsFor,
        Func<IWebViewBridge, string, string, bool, Task> answer,
        Func<IWebViewBridge, Task> typed)
    {
        _scopeOf = scopeOf ?? throw new ArgumentNullException(nameof(scopeOf));
        _standardsFor = standardsFor ?? throw new ArgumentNullException(nameof(standardsFor));
        _answer = answer ?? throw new ArgumentNullException(nameof(answer));
        _typed = typed ?? throw new ArgumentNullException(nameof(typed));
    }

    /// <summary>
    /// The questions the just-committed picks could not settle for themselves, or null when the
    /// paths fixed everything. The settlement is held, so answering the questions continues the
    /// read it interrupted.
    /// </summary>
    public ReferenceTypingPayload Hold(IEnumerable<CommittedPick> committed)
    {
        // Only the first committed pick that carries a reference-type settlement is held; any
        // later ones in the same commit are not asked about.
        var settlement = committed.Select(pick => pick.Settlement).OfType<ReferenceTypeSettlement>().FirstOrDefault();
        if (settlement == null) return null;

        // Holding replaces nothing the page can see yet; the plan id sent below is what a later
        // answer must quote to take this hold back.
        _pending.Hold(settlement);

        return new ReferenceTypingPayload(
            settlement.PlanId,
            settlement.Questions.Select(q => new ReferenceTypeQuestionPayload(q.OptionId, q.FileName, q.Choices)).ToList());
    }

    /// <summary>
    /// Types the held references with the engineer's answers, reads the standard's files again and
    /// sends the plan built from both. Without held questions, or when the listing cannot be read,
    /// the page is told there is no plan.
    /// </summary>
    public async Task TypeReferencesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var request = ReferenceTypeAnswersRequest.Of(envelope.Payload);
        var scope = request == null ? null : _scopeOf(request.StandardId);

        // Take the held questions before the first await, so a second answer cannot claim them too.
        var held = request == null || scope == null ? null : _pending.TakeQuestions(request.PlanId, scope);
        // Typed returns null when the answers do not fit the held questions, and that falls into
        // the same no-plan reply as a missing hold.
        var typed = held?.Settlement.Typed(request!.Answers);
        if (typed == null)
        {
            SettingsOperationLog.Record(TypeReferencesOperation, false);
            await DrawingStandardWire.SendPlanAsync(
                    bridge,
                    envelope.RequestId,
                    DrawingStandardWire.NoPlanPayload(request?.StandardId ?? string.Empty, false, "action_failed"))
                .ConfigureAwait(false);
            return;
        }

        // Scope is non-null from here on, because a held settlement is only taken when a scope was
        // found.
        await SignedInWork.RunAsync(
                scope,
                $"typing the references just learned into '{scope!.StandardId}'",
                async () =>
                {
                    var filing = new StandardFiles(Files());

                    // The standard's files are listed again; an unreadable listing settles nothing.
                    var after = await filing.ListedAsync(scope).ConfigureAwait(false);
                    SettingsOperationLog.Record(TypeReferencesOperation, after is not null);

                    if (after is null)
                    {
                        await DrawingStandardWire.SendPlanAsync(
                                bridge,
                                envelope.RequestId,
                                DrawingStandardWire.NoPlanPayload(scope.StandardId, false, "action_failed"))
                            .ConfigureAwait(false);
                        return;
                    }

                    // The plan is built from both the answers and the fresh listing, so files that
                    // changed since the commit are planned from what the listing now shows.
                    var settlement = held!.Settlement.PlanFor(typed, after);
                    // The plan is held again under the same questions, so SettleTypesAsync can
                    // take it back with the plan id the page is sent.
                    _pending.HoldPlan(held, typed, settlement);
                    await DrawingStandardWire.SendPlanAsync(
                            bridge,
                            envelope.RequestId,
                            DrawingStandardWire.PlanPayload(settlement))
                        .ConfigureAwait(false);
                },
                () => DrawingStandardWire.SendPlanAsync(
                    bridge,
                    envelope.RequestId,
                    DrawingStandardWire.NoPlanPayload(scope.StandardId, true, null)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The engineer's answers onto what still has to be learned about their references: an answered
    /// type is typed and filed AT the type, and one they could not give keeps no guessed name - the
    /// reference comes back as if 'Reference' had never been chosen for it.
    ///
    /// Nothing is taken off the library.
    /// </summary>
    public async Task SettleTypesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
        var request = ReferenceCommitRequest.Of(envelope.Payload);
        var scope = request == null ? null : _scopeOf(request.StandardId);

        // Same rule as the typing half: pull the hold before awaiting.
        var held = request == null || scope == null ? null : _pending.TakePlan(request.PlanId, scope);
        // A hold taken before any plan was built carries no plan, and is refused like a missing
        // one.
        var typed = held?.Plan != null ? held.Typed : null;
        var decided = typed == null ? null : held!.Plan!.Commit(request!.Answers, request.NewStandardName);

        // A learning plan can shape the standard, and nothing here commits it: there is no model in
        // hand, so there is no project folder to file it under. Withdraw it rather than guess one.
        if (decided == null || decided.NewStandard != null)
        {
            SettingsOperationLog.Record(SettleTypesOperation, false);
            await _answer(bridge, envelope.RequestId, "action_failed", false).ConfigureAwait(false);
            return;
        }

        await SignedInWork.RunAsync(
                scope,
                $"typing the references of '{scope!.StandardId}'",
                async () =>
                {
                    // Scope and typed are non-null here, because decided is only non-null when
                    // both were found.
                    var settled = await new ReferenceTypeSettling(Files()).TypedAsync(scope, typed!, decided).ConfigureAwait(false);

                    Logger.Info(
                        $"[Settings] typed {settled.Typed} reference(s) in '{scope.StandardId}' after their drawings were read" +
                        (settled.TakenBack == 0 ? string.Empty : $"; took back {settled.TakenBack} the engineer did not keep") +
                        (settled.Complete ? string.Empty : $"; {settled.NotTyped} could not be typed"));

                    // A partial typing is logged as a failure even though the references it did
                    // type stay typed.
                    SettingsOperationLog.Record(SettleTypesOperation, settled.Complete);

                    // The page is told the types changed before the request is answered, so it
                    // rereads its listing whatever the outcome.
                    await _typed(bridge).ConfigureAwait(false);
                    await _answer(bridge, envelope.RequestId, settled.Complete ? null : "action_failed", false).ConfigureAwait(false);
                },
                () => _answer(bridge, envelope.RequestId, null, true))
            .ConfigureAwait(false);
    }

    private HostStandardFileWrites Files() => new(_standardsFor);
}
