namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One loop's per-call view of the batch's mutations. A mutation stays armed under its own mutation id until the gate no
/// longer requires verification, and the batch's last successful model change is remembered only while its document is
/// still the current one.
/// </summary>
internal sealed class BatchVerification
{
    private readonly BatchDocumentVisits _visits;
    private readonly List<ArmedCall> _armed = new();
    private VisitedCall? _lastChange;

    internal BatchVerification(BatchDocumentVisits visits) => _visits = visits;

    /// <param name="call">the call the loop has just executed.</param>
    /// <param name="armedBefore">the arming mutation's id, captured before the call ran.</param>
    internal void NoteCompleted(LoopExecutionContext ctx, ToolCallState call, string? armedBefore)
    {
        // a call that armed a new mutation id is remembered together with that id.
        if (ctx.Gate.PostMutationVerificationRequired)
        {
            // Only a change in the armed id counts as new arming, so a call that leaves the
            // earlier mutation armed adds no entry of its own.
            var armedAfter = ctx.Gate.ArmedMutationId;
            if (armedAfter is not null && !string.Equals(armedAfter, armedBefore, System.StringComparison.Ordinal))
                _armed.Add(new ArmedCall(call, armedAfter));
        }

        // the batch's last change: only a successful, model-mutating call that does not navigate between documents.
        if (BedrockToolAgentRunner.NavigatesDocuments(call.Name) ||
            !BedrockToolAgentRunner.ToolResultIndicatesSuccess(call.Result) ||
            !AgentToolRegistry.IsModelMutating(call.Name))
            return;

        // The visit is captured at success time, so switching to another document later makes
        // LastChangeInTheCurrentDocument return null without clearing this field.
        _lastChange = new VisitedCall(Visit: _visits.Current, call);

        // Reached only for successful, model-mutating calls that do not navigate documents; failed
        // or read-only calls never reach the checkpoint.
        VisualConformanceCheckpoint.NoteLanded(ctx, call.Name);
    }

    /// <summary>The armed call (its id still in the gate) the loop is awaiting a landed look at, or <see langword="null"/> when
    /// none.</summary>
    internal ToolCallState? AwaitingVerification(LoopExecutionContext ctx)
    {
        // Entries are never removed; once the gate stops requiring verification or disarms, they
        // are ignored rather than cleared.
        if (!ctx.Gate.PostMutationVerificationRequired ||
            ctx.Gate.ArmedMutationId is not { } armed)
            return null;

        // FindLast picks the newest entry carrying the armed id; with no match the result is null
        // even while verification is required.
        return _armed.FindLast(entry => string.Equals(entry.MutationId, armed, System.StringComparison.Ordinal))?.Call;
    }

    /// <summary>The batch's last change success, when it still stands in the CURRENT document. <see langword="null"/> when
    /// there was none, or its document is no longer the current one.</summary>
    internal ToolCallState? LastChangeInTheCurrentDocument =>
        _lastChange is { } last && _visits.IsTheCurrentDocument(last.Visit)
            ? last.Call
            : null;

    /// <summary>A change's outcome still owed its landed look - keyed by the ARMING MUTATION'S ID, never the call shape, so a
    /// superseding identical edit is a DIFFERENT entry.</summary>
    private sealed record ArmedCall(ToolCallState Call, string MutationId);

    /// <summary>A mutation's own moment in the batch: the document visit that was current when it succeeded.</summary>
    private sealed record VisitedCall(int Visit, ToolCallState Call);
}
