using System;
using System.Collections.Generic;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Turns the two ways a chat turn's model call can die into the user's answer: a free prose
/// refusal and the wire's code for it.
///
/// <para>A turn has TWO dying call sites. <see cref="BedrockToolAgentRunner"/> streams the
/// conservative, deep and driver tapes; the free loop calls <c>AwsApiClient</c>, whose
/// <c>SendMessageAsync</c> runs its own keychain Retry-After ladder and throws a typed
/// <see cref="UpstreamStatusException"/> when that ladder bottoms out. A fix that catches
/// at only one of them leaves the other speaking a raw exception.</para>
/// </summary>
internal static class TransportFailure
{
    /// <summary>
    /// The answer for a failure the model side raised — a stream result's <b><c>Failure</c></b> token,
    /// or a thrown transport exception. Every token <c>SendMessageAsync</c> and
    /// <c>VertexApiClient</c> can finish with is named here; an UNNAMED one is a coding fault and
    /// throws, so a transport that learns a new failure cannot reach the pane as a refusal that
    /// was never written.
    /// </summary>
    public static CodedRefusal RefusalFor(string failure)
    {
        // Lookup ignores case, so "Rate_Limited" and "rate_limited" answer the same.
        if (ByModelFailure.TryGetValue(failure, out var coded)) return coded;

        throw new ArgumentOutOfRangeException(nameof(failure), failure,
            "Every model failure code the gateway can name answers the user with a code.");
    }

    /// <summary>
    /// Any other exception type yields null, leaving the caller to decide how to answer it.
    /// </summary>
    public static CodedRefusal RefusalFor(Exception fault) => fault switch
    {
        // A handler's refusal is already an answer; rewording it as "disconnected" would
        // turn a deliberate 403 into the opposite of what it says.
        CredentialUnavailableException credentials => new(credentials.HostCode, credentials.Message),
        UpstreamStatusException upstream => upstream.IsPermanent && upstream.Failure == "unauthorized"
            // The API still rejects the SignIn token as unauthorized after keychain refreshes;
            // that should break the pipe, not masquerade as a mere mistyped `/login`.
            ? RefusalForARejection(upstream.GatewayError)
            : RefusalFor(upstream.Failure),
        _ => null,
    };

    /// <summary>
    /// The host's answer when BEDROCK ITSELF rejected the credential. The host authenticates as the user; a Bedrock
    /// rejection names the pipe, not the user, so the trial's code works even though the pipe isn't open.
    /// </summary>
    public static CodedRefusal RefusalForARejection(string gatewayError)
        => gatewayError is not null && ByGatewayError.TryGetValue(gatewayError, out var coded)
            ? coded
            : ByModelFailure["unauthorized"];

    /// <summary>
    /// The shape every dying run shares: the TARGET-CORRECT description of what the turn did
    /// to it (see <see cref="BedrockToolAgentRunner.DescribeUnfinishedRun"/>), the images the
    /// round-ZERO ask banked (a session that dies before the graph answers would otherwise
    /// carry only its prose), the gateway's usage-limit descriptor, AND the build-integrity
    /// <see cref="FailureOutcome.Findings"/> — the room never has to rescan the model either.
    /// </summary>
    public static FailureOutcome Outcome(
        StreamedConverseResult failed,
        List<PersistedAttachmentWire> savedAttachments,
        LoopExecutionContext ctx)
    {
        // A stream's own refusal wins; a result with neither refusal nor failure token is treated
        // as "unknown" and gets the unavailable copy.
        var refusal = failed.Refusal ?? RefusalFor(failed.Failure ?? "unknown");
        // With no model changes recorded the transcript is the refusal text alone and no findings
        // are attached.
        var madeChanges = ctx.Ledger.ModelChanges.Any;
        return new FailureOutcome(madeChanges
                ? BedrockToolAgentRunner.DescribeUnfinishedRun(ctx, refusal.Transcript)
                : refusal.Transcript)
        {
            SavedAttachments = savedAttachments,
            Refusal = refusal,
            UsageLimit = failed.UsageLimit,
            Findings = madeChanges ? IncompleteBuildSummary.Findings(ctx) : Array.Empty<HostFinding>(),
        };
    }

    // The unattended model failure tokens, named once for every surface that answers for one: a
    // round the model service would not answer, a turn it answered with nothing, and a turn its own
    // streaming call gave up on — so the pipeline's failure copy and the build summary's
    // unfinished-run prose stay one string per problem.
    private static readonly CodedRefusal Unavailable = new(
        "model.unavailable",
        "The model service couldn't answer this request. Send it again; if it keeps failing, pick another level.");

    // Keyed by the tokens `SendMessageAsync` and `VertexApiClient` already mint — never
    // invented at a call site.
    private static readonly IReadOnlyDictionary<string, CodedRefusal> ByModelFailure =
        new Dictionary<string, CodedRefusal>(StringComparer.OrdinalIgnoreCase)
        {
            ["rate_limited"] =
                new("model.rateLimited",
                    "The model is still rate limited after the wait it asked for. Send it again in a minute."),
            ["unavailable"] = Unavailable,
            // A stream that ended without a `Final` is never a blank round to record — recording one
            // would look, to the model on the next turn, like an answer it chose to give.
            ["unknown"] = Unavailable,
            // The gateway's own token for a spent per-call wall-clock budget (a SOLIDWORKS
            // operation that outlived it). Named, so a shipped gateway's answer never falls through
            // to the credential-rejection copy below.
            ["timeout"] =
                new("model.timedOut", "The model stopped responding. Send it again."),
            ["context_too_large"] = new("model.contextTooLarge",
                "This conversation is too large for the model even after summarizing it. Start a new chat for the next step."),
            ["content_filtered"] = new("model.contentFiltered",
                "The model's safety filter refused this request. Rewording it usually clears it; an attached image or quoted document is the most common cause."),
            // An image over Bedrock's dimension cap that the downscale retry could not get under
            // (one within the dimension cap but over the byte cap is repaired rather than refused).
            ["image_rejected"] = new("model.imageRejected",
                "An image in this conversation is over the model's input limits and couldn't be reduced. Start a new chat and attach a smaller image."),
            // A 401/403 that survived the keychain retry ladder is not specifically "sign in
            // again" — Bedrock also rejects e.g. GPT-5.5 MANTLE access when the role lacks
            // inference-profile permissions. Keep the medicine generic...
            ["unauthorized"] = new("chat.upstreamRejected",
                "The model service rejected this request. Send it again; if it keeps happening, start a new chat."),
        };

    /// <summary>
    /// Only these two gateway errors have their own copy; every other error, and a null one, falls
    /// back to the generic unauthorized refusal.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CodedRefusal> ByGatewayError =
        new Dictionary<string, CodedRefusal>(StringComparer.OrdinalIgnoreCase)
        {
            // ...and map only the wire tokens whose gateway meaning includes the sign-in
            // repair. `plan_forbidden` is the gateway's answer when the route answers for a
            // user whose plan doesn't unlock the mode they picked — a plan that changes under
            // an open session, which was; not a stale credential the keychain can cure.
            // `model_not_allowed` is the route refusing a CATALOGUED model it has not turned
            // on yet, which needs neither sign-in NOR a newer client — it needs an answer.
            ["plan_forbidden"] = new("model.planForbidden",
                "This mode isn't available on your plan right now. Reopen the chat or check your plan in the dashboard."),
            ["model_not_allowed"] = new("model.notAllowed",
                "This model isn't available on the server yet. Pick another level and send again."),
        };
}
