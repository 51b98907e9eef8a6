/*
 * Turns an assembly walk and a request's selection into a batch's scope in a single call to Of. Of
 * either returns early with a refusal or fills the queue, the found count and the left-out notes.
 * There are two refusals: components that could not be read, and no part selected while the
 * assembly drawing is not asked for. The type-unread and components-not-read warnings are set
 * before the second refusal check, so a scope refused there still carries them in Notices. Start
 * only logs and emits telemetry from what Of set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What an assembly batch will draw, worked out from the assembly's walk and the request's selection:
/// the queue, what it found, the warnings to say first, the notes on what it left out, and the
/// refusal when there is nothing to draw.
/// </summary>
internal sealed class AssemblyBatchScope
{
    /// <summary>The most parts a refusal lists by name.</summary>
    private const int ListedParts = 10;

    /// <summary>
    /// Kept only so Start can name the assembly file in its log line.
    /// </summary>
    private readonly string _assemblyPath;

    private AssemblyBatchScope(string assemblyPath) => _assemblyPath = assemblyPath;

    public IReadOnlyList<BatchItem> Queue { get; private set; } = Array.Empty<BatchItem>();
    public BatchFound? Found { get; private set; }
    public IReadOnlyList<BatchBlock> Notices { get; private set; } = Array.Empty<BatchBlock>();
    public IReadOnlyList<BatchBlock> ScopeNotes { get; private set; } = Array.Empty<BatchBlock>();
    public LocalizedText? TypesUnread { get; private set; }
    public LocalizedText? ComponentsNotRead { get; private set; }
    public LocalizedText? Refusal { get; private set; }

    /// <param name="pickBasis">The numbered list the request's part numbers were picked from, when it picked by number.</param>
    public static AssemblyBatchScope Of(
        string assemblyPath, AssemblyComponentWalker.WalkResult walk, AssemblyBatchSelection selection,
        IReadOnlyList<string>? pickBasis)
    {
        ArgumentNullException.ThrowIfNull(walk);
        ArgumentNullException.ThrowIfNull(selection);
        var scope = new AssemblyBatchScope(assemblyPath);

        // An unreadable walk refuses before any selection is made, so Queue, Found, Notices and
        // ScopeNotes keep their empty defaults.
        if (walk.ComponentsUnread)
        {
            scope.Refusal = BatchSaid.ComponentsUnread(Path.GetFileName(assemblyPath));
            return scope;
        }

        // The out value is discarded; candidates is both the list filtering starts from and the
        // list a named-part refusal offers back.
        var candidates = walk.SelectPartPaths(selection.ManufacturedPartsOnly, out _);
        // Proven part types are handed to the selector only when the selection filters by type;
        // with no types asked it gets null.
        var parts = AssemblyBatchPartSelector.FilterParts(
            candidates, selection, out var unmatched, pickBasis,
            selection.PartTypes.Count > 0 ? walk.ProvenPartTypes : null);

        // Parts with no type are warned about only when a type filter is asked and at least one
        // such part exists.
        if (selection.PartTypes.Count > 0 && walk.UntypedPartPaths.Count > 0)
            scope.TypesUnread = BatchSaid.TypesUnread(walk.UntypedPartPaths.Count);
        if (walk.UnreadComponents > 0)
            scope.ComponentsNotRead = BatchSaid.ComponentsNotRead(walk.UnreadComponents);
        // OfType drops whichever warning is null, so Notices holds zero, one or two blocks, the
        // type warning always first.
        scope.Notices = new[] { scope.TypesUnread, scope.ComponentsNotRead }
            .OfType<LocalizedText>().Select(BatchBlock.Of).ToList();

        // When the assembly itself is asked for, an empty part list still queues the assembly
        // drawing instead of refusing.
        if (parts.Count == 0 && !selection.IncludeAssembly)
        {
            scope.Refusal = RefusalOf(selection, unmatched, candidates);
            return scope;
        }

        scope.Queue = AssemblyBatchCoordinator.QueueOf(
            selection.IncludeAssembly ? assemblyPath : null!, parts, selection.IncludeAssembly, walk.ConfigurationsToDraw);
        // Found counts the filtered parts, not the queue entries.
        scope.Found = BatchFound.Of(parts.Count, selection, selection.ManufacturedPartsOnly);
        // Left-out components are grouped by their reason, giving one note per reason that lists
        // file names; five components left out for two reasons give two notes.
        scope.ScopeNotes = walk.NeverDrawn
            .GroupBy(component => component.Why)
            .Select(left => BatchBlock.Of(BatchSaid.ComponentsLeftOut(
                left.Key, left.Select(component => Path.GetFileName(component.Path)).ToList())))
            .ToList();
        return scope;
    }

    /// <summary>Drafting begins: the scope it begins with is logged.</summary>
    public void Start()
    {
        // Found is null on a refused scope, so the log then reads 0 found and kind none.
        Logger.Info($"[Drawings] assembly batch of '{Path.GetFileName(_assemblyPath)}' starts: " +
                    $"{Queue.Count} drawing(s) queued, {Found?.Count ?? 0} component(s) found ({Found?.Kind ?? "none"}).");
        DrawingTelemetry.Emit("batch_scope", new
        {
            queued = Queue.Count,
            found = Found?.Count ?? 0,
            kind = Found?.Kind,
            leftOutNotes = ScopeNotes.Count,
        });
    }

    private static LocalizedText RefusalOf(
        AssemblyBatchSelection selection, IReadOnlyList<string> unmatched, IReadOnlyList<string> candidates)
    {
        // Checked in order: parts not asked for, then a type filter that matched nothing, then
        // names that matched nothing; anything else falls to the plain nothing-to-draw refusal.
        if (!selection.IncludeParts) return BatchSaid.NothingToDraw;
        if (selection.PartTypes.Count > 0) return BatchSaid.NoneOfTheType(selection.PartTypes);
        if (unmatched.Count > 0)
        {
            // Candidate names are shown without extension, at most ten of them, with the rest
            // counted: 14 candidates give 10 names and 4 more.
            var available = candidates.Select(Path.GetFileNameWithoutExtension).ToList();
            return BatchSaid.NamedNoMatch(unmatched, available.Take(ListedParts).ToList(),
                Math.Max(0, available.Count - ListedParts));
        }

        return BatchSaid.NothingToDraw;
    }
}
