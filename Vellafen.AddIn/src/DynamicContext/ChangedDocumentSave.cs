using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.SolidWorksAutomation;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The host's own save at the end of a turn: every unsaved document the turn changed is written where
/// it lives, unless the turn's save rule blocks it; each document ends in one finding (saved, or not
/// saved with the reason), and the changes that still did not reach the disk are reported after a re-read.
/// </summary>
internal static class ChangedDocumentSave
{
    internal static IReadOnlyList<HostFinding> Run(
        LoopExecutionContext ctx,
        UnsavedWork unsaved,
        Func<string, DocumentWrite> write,
        Func<OpenDocumentSaveState> reread)
    {
        var rule = TurnSaveRule.Of(ctx);
        var changedThisTurn = ctx.Ledger.ModelChanges.DocumentsChanged();
        var labels = new Dictionary<HostFindingKind, List<string>>();
        void Note(HostFindingKind kind, string label)
        {
            if (!labels.TryGetValue(kind, out var list)) labels[kind] = list = new List<string>();
            if (!list.Contains(label, StringComparer.OrdinalIgnoreCase)) list.Add(label);
        }

        foreach (var document in unsaved.Documents ?? Array.Empty<UnsavedDocument>())
        {
            // A component listed under its holder carries no changes of its own.
            if (!document.HoldsItsOwnChanges) continue;
            if (string.IsNullOrWhiteSpace(document.Path))
            {
                Note(HostFindingKinds.NotSavedNoFile, document.Label);
                continue;
            }

            if (rule.Blocks(document.Path) is { } block)
            {
                var changed = changedThisTurn.Any(name =>
                    BuildDocument.Named(name).NamesTheSameDocumentAs(BuildDocument.Named(document.Path)));
                Note(block == SaveBlock.EarlierChanges && !changed
                        ? HostFindingKinds.NotSavedUntouched
                        : SaveBlocks.Finding(block),
                    document.Label);
                continue;
            }

            var written = write(document.Path);
            switch (written.Refusal)
            {
                case DocumentWriteRefusal.None:
                    Note(HostFindingKinds.Saved, document.Label);
                    ctx.Ledger.ForgetUnwrittenChangesIn(document.Path);
                    ctx.Ledger.RecordSavedFile(document.Path);
                    break;
                case DocumentWriteRefusal.Unchanged:
                    ctx.Ledger.ForgetUnwrittenChangesIn(document.Path);
                    break;
                case DocumentWriteRefusal.NotOpen:
                    Note(HostFindingKinds.NotSavedClosed, document.Label);
                    break;
                case DocumentWriteRefusal.Refused when (written.Detail ?? "").IndexOf("protected", StringComparison.OrdinalIgnoreCase) >= 0:
                    Note(HostFindingKinds.NotSavedProtected, document.Label);
                    break;
                default:
                    Note(HostFindingKinds.NotSavedRefused, document.Label);
                    break;
            }
        }

        var findings = labels
            .Select(entry => new HostFinding(entry.Key) { Names = entry.Value })
            .ToList();

        // A re-read that finds nothing unsaved settles the changes no document was named for.
        var after = reread();
        if (after.WalkCompleted && after.Documents.Count == 0)
            ctx.Ledger.ForgetUnattributedUnwrittenChanges();
        if (UnsavedMutationGate.ChangesNotWrittenFinding(ctx.Ledger.ChangesNotWrittenToDisk) is { } notWritten)
            findings.Add(notWritten);
        return findings;
    }
}
