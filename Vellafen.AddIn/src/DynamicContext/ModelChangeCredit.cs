using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Credits a landed model-changing result to this run's model-changed note. Shared by the loop and its
/// inline batch driver so one rule decides both: what landed is attributed once, by whichever runs it.
/// </summary>
internal static class ModelChangeCredit
{
    internal static void Note(LoopExecutionContext ctx, string toolName, string resultJson)
    {
        // Only tools the registry marks as model-mutating are credited; reads and probes never
        // reach the ledger.
        if (!AgentToolRegistry.IsModelMutating(toolName))
            return;
        using var document = ToolResultJson.TryParseRootObject(resultJson);
        if (document is null) return;
        var root = document.RootElement;
        // The receipt names the document(s) a change targets; the result may list more of its own.
        var listed = ToolResultJson.StringsAt(root, "changedDocuments");
        // A result that neither reports success nor lands a batch item still counts when it lists
        // changed documents of its own.
        if (!Landed(resultJson, root) && listed.Count == 0) return;
        var receipt = VerificationEvidenceFactory.TryReadMutationReceipt(root);
        // With no receipt, only the result's own changedDocuments list names the documents; the
        // entry is still recorded even when both are empty.
        var receiptDocuments = receipt is null ? [] : ModelChange.Receipted(toolName, receipt).Documents;
        ctx.Ledger.ModelChanges.Record(new ModelChange(toolName, receiptDocuments.Concat(listed).ToList()));
    }

    private static bool Landed(string resultJson, JsonElement root)
        => ToolResultJson.TryReadSuccess(resultJson, out var succeeded, out _) && succeeded
           || (BatchOutcomeReader.TryRead(root) is { } batch && batch.AnyItemLanded);
}
