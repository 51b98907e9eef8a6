/*
 * After a structured build batch, DisputeAsync walks each plan step completed since the given
 * revision and re-opens it when its bound mutation receipt claimed success but missed its stated
 * expectations. If the receipt passes, it re-opens the step when the active document measured by
 * the host fits none of the extents boxes the step's spec commits to. The active document is read
 * through the host probe pair, document metadata first and then mass properties, at most once per
 * call. A step is reported, as its quoted text plus the reason, only when the plan accepts the
 * dispute.
 */
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Rechecks host-backed documents immediately after a structured build batch. A step can
/// be open only while its host evidence is still reusable; once the active document moves
/// on, an old receipt is history and must never certify the earlier step.
/// </summary>
internal sealed class PlanCompletionAudit(HostVerificationProbePair host)
{
    private const string FilePathField = "filePath";
    private const string FileNameField = "fileName";

    private readonly HostVerificationProbePair _host = host ?? throw new ArgumentNullException(nameof(host));

    internal async Task<IReadOnlyList<string>> DisputeAsync(
        AgentSession session, LoopExecutionContext ctx,
        int revisionBeforeBatch, int step, AgentPhase phase, CancellationToken cancellationToken)
    {
        var plan = session.ActivePlan;
        // Plans not in structured authoring are never audited and cause no host reads.
        if (plan is not { StructuredAuthoring: true }) return Array.Empty<string>();

        var disputes = new List<string>();
        // The Lazy task makes every step share one pair of host reads, and skips them entirely
        // when no step reaches the envelope check.
        var active = new Lazy<Task<ActiveDocument?>>(() =>
            ReadActiveDocumentAsync(session, ctx, step, phase, cancellationToken));

        foreach (var complete in plan.StepsCompletedAfter(revisionBeforeBatch))
        {
            // Steps without a bound mutation id, or whose id has no receipt in this run's gate,
            // are left as completed rather than disputed.
            if (complete.BoundMutationId is not { } id) continue;
            if (!ctx.Gate.RunMutationReceipts.TryGetValue(id, out var r)) continue;

            // The receipt's own shortfall is checked first; the active document's
            // envelope is read only when the receipt met what it stated.
            string? dispute = ShortfallOf(r) ?? await EnvelopeMissOf(complete, r, active).ConfigureAwait(false);
            // DisputeCompletion decides whether the step is actually re-opened; only then is the
            // reason reported.
            if (dispute != null && plan.DisputeCompletion(complete.Id, dispute))
                disputes.Add($"\"{complete.Text}\" — {dispute}");
        }
        return disputes;
    }

    private static string? ShortfallOf(MutationReceipt receipt)
    {
        // Only a mutation that claimed success yet fell short of its stated
        // expectations is disputed here.
        if (!receipt.ClaimedSuccess || receipt.Verification.EveryStatedExpectationWasMet) return null;
        return $"Re-opened: {receipt.ToolName} reported success, but the host's reading of it fell short of what "
             + $"it stated ({receipt.Verification.Summary}). Build what the step says, then re-send it completed.";
    }

    private static async Task<string?> EnvelopeMissOf(PlanStep complete, MutationReceipt receipt,
        Lazy<Task<ActiveDocument?>> active)
    {
        var boxes = DeliverableBox.In(complete.Spec?.ExtentsMm);
        // With no committed extents or no named target document there is nothing to compare, so no
        // dispute.
        if (boxes.Count == 0 || string.IsNullOrWhiteSpace(receipt.TargetDocument)) return null;

        var measured = await active.Value.ConfigureAwait(false);
        // The step stands when the host could not be measured, when the active document differs
        // from the receipt's target, or when any measured envelope fits any committed box.
        if (measured == null
            || !measured.Document.NamesTheSameDocumentAs(BuildDocument.Named(receipt.TargetDocument))
            || boxes.Any(box => measured.Envelopes.Any(box.Holds)))
            return null;

        var measuredEnvelope = string.Join("; ", measured.Envelopes.Select(DeliverableBox.Describe));
        return $"Re-opened: {receipt.TargetDocument} measures {measuredEnvelope}, which fits none of the extents its spec "
             + $"commits to ({string.Join("; ", boxes.Select(box => box.Describe()))}). "
             + "Build it to the spec, or re-send the step with the extents it was really built to.";
    }

    private async Task<ActiveDocument?> ReadActiveDocumentAsync(
        AgentSession session, LoopExecutionContext ctx, int step, AgentPhase phase, CancellationToken cancellationToken)
    {
        var metaJson = await _host.ReadAsync("get_doc_meta", null, session, ctx, step, phase, cancellationToken).ConfigureAwait(false);
        var document = DocumentIn(metaJson);
        // Without a document identity, the mass-properties read is skipped.
        if (document == null) return null;

        var massJson = await _host.ReadAsync("get_mass_properties", null, session, ctx, step, phase, cancellationToken).ConfigureAwait(false);
        var envelopes = ProbeMeasurementHarvester.EnvelopesIn(massJson);
        // Missing or empty envelopes count as unmeasured, which suppresses envelope disputes.
        return envelopes != null && envelopes.Count > 0 ? new ActiveDocument(document, envelopes) : null;
    }

    private static BuildDocument? DocumentIn(string? docMetaJson)
    {
        if (string.IsNullOrWhiteSpace(docMetaJson)) return null;
        // Malformed metadata JSON yields null instead of throwing.
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(docMetaJson);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var filePath = Text(root, FilePathField);
            var fileName = Text(root, FileNameField);
            // Either field alone is enough to identify the document; null results only when both
            // are absent.
            return filePath == null && fileName == null ? null : new BuildDocument(filePath, fileName);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Only a non-empty JSON string counts; numbers, nulls and empty strings give null.
    /// </summary>
    private static string? Text(System.Text.Json.JsonElement root, string field) =>
        root.TryGetProperty(field, out var property) && property.ValueKind == System.Text.Json.JsonValueKind.String
            && property.GetString() is { Length: > 0 } text ? text : null;

    private sealed record ActiveDocument(BuildDocument Document, IReadOnlyList<MeasuredEnvelopeMm> Envelopes);
}
