using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Turns "treat every .SLDPRT in this folder" into work the local gateway already knows how to
/// do one document at a time.
///
/// Two decisions are made here rather than left to the model. The first is <b>which tools a
/// batch may run</b>: one per document, read-only, and nothing else. The second is <b>the cap</b>:
/// it is not cost control, it is that an unbounded "every part in the factory" request must
/// resolve to a number someone agreed to.
///
/// Pure on purpose — no COM, no I/O, no gateway — so the policy is testable on its own and the
/// tools that call it stay trivial. Everything about batching lives in this one place; the tools
/// only transcribe.
/// </summary>
internal static class LocalBatch
{
    /// <summary>
    /// Past this a batch is a project, not a query, and the answer goes stale before the last
    /// document is read. Documents beyond the cap are not run, and the plan records that it was
    /// truncated so the summary can say so.
    /// </summary>
    internal const int MaxDocuments = 200;

    /// <summary>
    /// The operations a batch is allowed to run — per-part engineering reads.
    ///
    /// Each of these takes no arguments and runs against the active document, which is the whole
    /// reason it is batchable at all. That is also the bright line for extending this: a tool
    /// that needs parameters cannot be batched without inventing a second, per-document argument
    /// shape, and that is a design, not a loop wrapped around one tool.
    /// </summary>
    internal static readonly IReadOnlyList<string> Operations = new[]
    {
        "dfm_review",
        "estimate_cost",
        "model_qa_audit",
        "get_custom_properties"
    };

    /// <summary>
    /// Decides, from the model's name for an operation and the documents found under it, what the
    /// batch will actually do. Separate from the walk so the policy can be tested with no
    /// filesystem in sight.
    ///
    /// <para>
    /// The operation is matched exactly, case aside. A batch is exactly as safe as its
    /// enumeration; matching loosely would admit something adjacent that nobody reviewed.
    /// </para>
    /// </summary>
    internal static LocalBatchPlan Plan(
        string operation,
        IReadOnlyList<string> discovered,
        IReadOnlyList<string> diagnostics)
    {
        // The name is trimmed and compared case-insensitively, and the entry from the list is what
        // the plan carries forward, so " DFM_Review " runs as "dfm_review". A null name is treated
        // as empty and falls through to the refusal below.
        var canonical = Operations.FirstOrDefault(known =>
            string.Equals(known, (operation ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // An unknown name is refused before the documents are looked at, so a bad operation is
        // reported even when the folder is also empty.
        if (canonical is null)
        {
            // The message distinguishes a missing name from an unknown one, and both list the
            // allowed operations so the model can retry with a valid name.
            return LocalBatchPlan.Refuse(string.IsNullOrWhiteSpace(operation)
                ? "no operation was named, so there is nothing to run over the batch. " +
                  $"Choose one of: {string.Join(", ", Operations)}"
                : $"'{operation}' is not something this batch can run. A batch runs one existing read " +
                  $"over every document; it is not a way to reach a tool that is not in this list: " +
                  $"{string.Join(", ", Operations)}");
        }

        // An empty discovery is a refusal, not a zero-count success. Any walk diagnostics are
        // appended so the reason nothing was found reaches the model.
        if (discovered.Count == 0)
        {
            // The colon or full stop depends on whether diagnostics exist, so the sentence reads
            // correctly either way.
            return LocalBatchPlan.Refuse(
                "no Part or Assembly documents were found to run over" +
                (diagnostics.Count > 0 ? $": {string.Join("; ", diagnostics)}" : ".") +
                " A batch over nothing reports a success that opened no file.");
        }

        // Truncated is computed from the full discovered count, before Take trims it. With 250
        // found, the plan holds 200 paths, Discovered stays 250 and Truncated is true.
        var truncated = discovered.Count > MaxDocuments;
        // Discovered keeps the pre-cap count so the summary can say how many were left unread.
        return new LocalBatchPlan(
            canonical,
            discovered.Take(MaxDocuments).ToArray(),
            diagnostics,
            discovered.Count,
            truncated);
    }

    /// <summary>
    /// The single sentence the model sees after a batch.
    /// <para>
    /// It names the cap when it was hit and never reports a count of documents that it
    /// did not open — where there is a mismatch between discovered and processed, the
    /// processed number is the one put into words.
    /// </para>
    /// </summary>
    internal static string Summarise(LocalBatchPlan plan, int succeeded, int failed, long elapsedMs)
    {
        // The count is succeeded plus failed, which are the documents actually attempted, never
        // plan.Discovered. Elapsed milliseconds are shown as seconds to one decimal, so 12345
        // becomes "12.3s".
        var head = $"ran {plan.Operation} over {succeeded + failed} document(s) in {elapsedMs / 1000.0:F1}s";
        // The failure clause is omitted at zero, so a clean run reads as a single clause.
        var failures = failed > 0 ? $"; {failed} failed" : "";
        // The cap clause appears only when the plan was truncated, and it pairs the cap with the
        // discovered total, for example "STOPPED at 200 of 250 found".
        var fence = plan.Truncated
            ? $". STOPPED at {MaxDocuments} of {plan.Discovered} found — the rest were not read"
            : "";
        return head + failures + fence;
    }
}
