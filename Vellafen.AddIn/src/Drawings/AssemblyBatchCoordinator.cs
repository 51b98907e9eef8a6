using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;


namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Drafts every part SolidWorks resolves out of an assembly and packages the batch's story.
/// The story has one verdict and states the notices that several parts share only once.
/// Each part's own notices appear under its name, along with what was kept or declined.
/// It also names every way an item ended out of the normal way: cancelled, failed, or the
/// one the batch stopped at. Finally it lists the items the batch never reached.
/// </summary>
internal static class AssemblyBatchCoordinator
{
    /// <summary>Joins the qualifiers of a batch verdict's sentence.</summary>
    private const string ListSeparator = ", ";

    /// <summary>
    /// What separates a shared notice's code from its arguments from its wording in its
    /// identity key while a batch's notices are grouped to move once above the batch:
    /// a control character that cannot occur in any notice code or heading, so no two
    /// kinds of notice can ever collide to one key the way any printable separator
    /// could against a free-form word.
    /// </summary>
    private const char NoticeKeySeparator = '\u001F';

    /// <summary>
    /// The queue a chosen set of parts is drafted from. The assembly comes first, when it is
    /// included at all. Then comes each configuration each part is to be drawn under, in the
    /// order given.
    /// </summary>
    /// <param name="assemblyPath">The parts' assembly, or null when it is not in the batch.</param>
    /// <param name="partPaths">The chosen parts' own documents; blank entries are skipped.</param>
    /// <param name="includeAssembly">Whether the batch draws the assembly itself.</param>
    /// <param name="configurationsOf">The configurations a part is to be drawn under, in order; none for a single plain draw.</param>
    /// <exception cref="ArgumentException">The assembly was included without a path, or the batch would draft nothing.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="partPaths"/> or <paramref name="configurationsOf"/> was null.</exception>
    internal static IReadOnlyList<BatchItem> QueueOf(string assemblyPath, IReadOnlyList<string> partPaths, bool includeAssembly, Func<string, IReadOnlyList<DrawnConfiguration>> configurationsOf)
    {
        ArgumentNullException.ThrowIfNull(partPaths);
        ArgumentNullException.ThrowIfNull(configurationsOf);
        // The assembly path is checked only when the assembly is included. When it is not, a null
        // path is allowed and never queued.
        if (includeAssembly && string.IsNullOrWhiteSpace(assemblyPath))
            throw new ArgumentException("The assembly was included in the batch but no assembly path was resolved.", nameof(assemblyPath));

        var queue = new List<BatchItem>();
        if (includeAssembly)
            queue.Add(new(assemblyPath, Leads: true, Configuration: null));

        // Blank part paths are dropped before configurationsOf is called, so the callback never
        // sees them. A part with no configurations still gives one plain item.
        queue.AddRange(
            from path in partPaths where !string.IsNullOrWhiteSpace(path) from configuration in ItemsOf(path, configurationsOf(path)) select configuration);

        // The check runs after blank parts are filtered out, so a list made up only of blank paths
        // without the assembly is also refused.
        if (queue.Count == 0)
            throw new ArgumentException("Batch queue is empty — include the assembly or at least one part.", nameof(partPaths));
        return queue;
    }

    /// <summary>
    /// One queued drawing per configuration a part is to be drawn under, or the single
    /// unconfigured draw a part with no configurations yields — one for each, in the order
    /// given, so a step and what it reports both mean which drawing it is.
    /// </summary>
    private static IEnumerable<BatchItem> ItemsOf(string partPath, IReadOnlyList<DrawnConfiguration> configurations) =>
        configurations.Count is 0
            ? [new(partPath, Leads: false, Configuration: null)]
            : configurations.Select(configuration => new BatchItem(partPath, Leads: false, configuration));

    /// <summary>
    /// One item's attempt. A cancellation, a stop of the whole batch and a failure are each
    /// recorded so the batch's summary can tell them apart.
    /// </summary>
    /// <param name="attempt">The item's drafting pass — opening it, drafting it, and saving the drawing.</param>
    /// <param name="failed">
    /// How an item is reported when it threw anything other than a cancellation, a stop of
    /// the batch, or a drafting turn's own stop.
    /// </param>
    /// <param name="onStep">How an item that is about to start says which one it is — how the user watches a batch advance.</param>
    internal static async Task<T?> AttemptAsync<T>(
        BatchOutcome outcome, BatchItem item, int plannedTotal,
        Func<BatchItem, CancellationToken, Task<T>> attempt,
        Func<ItemOutcome, T> failed,
        Action<LocalizedText> onStep,
        CancellationToken ct) where T : class
    {
        // Cancelled before this item opened: nothing of it was begun, so there is
        // no half-drafted drawing to record.
        if (ct.IsCancellationRequested)
        {
            outcome.Cancelled = true;
            return null;
        }

        var path = item.Path;
        // Settled + 1 gives the 1-based position of this item. For example, with two items run and
        // one declined, the fourth item reads "4 of N".
        onStep?.Invoke(DrawingSteps.DrawingBatchItem(outcome.Settled + 1, plannedTotal, item.FileName));
        try
        {
            // ConfigureAwait(false) lets the rest of this method continue off the caller's
            // context. Outcome is a plain list, so whatever uses it must not run items at the same
            // time.
            return await attempt(item, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-item: this item cannot be called finished and drawn, so it is
            // recorded as cancelled rather than left out of the summary altogether.
            outcome.Items.Add(new(path, Success: false, BatchSaid.Cancelled) { Cancelled = true, Drawn = item.Configuration });
            outcome.Cancelled = true;
            return null;
        }
        // Before the generic catch below: the turn stopped, not the item, and what the
        // rest of the batch did about it is the caller's to say.
        catch (SolidWorksStopException stop)
        {
            Logger.Warn($"[Drawings] batch stopped at '{item.FileName}': {stop.Message}");
            outcome.Items.Add(new(path, Success: false, BatchSaid.StoppedBy(stop)) { Drawn = item.Configuration });
            // Only the latest stop is kept. Summarize adds the advice block for this stop after
            // the notes.
            outcome.StoppedBy = stop;
            return null;
        }
        catch (Exception ex) when (!DrawingTurnStop.Describes(ex))
        {
            Logger.Error($"[Drawings] batch item '{item.FileName}' failed", ex);
            return failed(new(path, Success: false, BatchSaid.Failed) { Drawn = item.Configuration });
        }
    }

    /// <summary>What one queued drawing did — an assembly, or one of its parts, under the configuration it was drafted in.</summary>
    public sealed record ItemOutcome(string ModelPath, bool Success, LocalizedText Said)
    {
        public bool Skipped { get; init; }

        public bool Cancelled { get; init; }

        /// <summary>
        /// The default is true, so an outcome that never sets this counts as release-ready whenever
        /// it succeeds.
        /// </summary>
        public bool ReleaseReady { get; init; } = true;

        /// <summary>The standard's own defaults a part drawn without any was drafted under — null when every tag was given.</summary>
        public DrawingStandardChoice.BuiltIn Defaults { get; init; }

        /// <summary>The document whose metadata supplied a part's own view labels — null when the assembly did, which is the batch's shared business.</summary>
        public string DrawnFrom { get; init; }

        /// <summary>A part's own working note about the assembly it was drafted from — said once above the batch's summary.</summary>
        public LocalizedText? AssemblyNote { get; init; }

        public IReadOnlyList<LocalizedText> Notices { get; init; } = [];

        /// <summary>
        /// The configuration a part was drawn under, or null for one drawn plain. The same part
        /// may be drawn under several configurations, and each of them is its own item.
        /// </summary>
        public DrawnConfiguration Drawn { get; init; }

        /// <summary>
        /// Whether this outcome belongs to a queued item: the same model path under the same
        /// configuration.
        /// </summary>
        public bool Settles(BatchItem item) =>
            string.Equals(ModelPath, item.Path, StringComparison.OrdinalIgnoreCase)
            && Equals(Drawn, item.Configuration);

        /// <summary>An item that finished without producing a drawing, with the story of why.</summary>
        internal static ItemOutcome NotMade(string modelPath, LocalizedText said, string why = null)
        {
            // Only the log uses why. The user-facing story is said itself.
            Logger.Warn($"[Drawings] batch item '{Path.GetFileName(modelPath)}' was not made: {why ?? said.Transcript}");
            return new(modelPath, Success: false, said);
        }

        /// <summary>What a batch item records when its drawing could not be written, read from the slot it resolved to.</summary>
        internal static ItemOutcome Unwritten(string modelPath, GeneratedSlot slot) => slot switch
        {
            GeneratedSlot.Kept kept => Kept(modelPath, kept),
            GeneratedSlot.Full => NotMade(modelPath, GeneratedSlotReplies.Full(modelPath)),
            GeneratedSlot.Held held => NotMade(modelPath, DrawingSteps.HeldOpen(held.Drawing)),
            _ => throw new InvalidOperationException($"'{Path.GetFileName(modelPath)}' was resolved to {slot.GetType().Name}, which a batch item that never asks cannot be"),
        };

        /// <summary>An item whose drawing was already on disk and was kept rather than overwritten.</summary>
        internal static ItemOutcome Kept(string modelPath, GeneratedSlot.Kept kept)
        {
            DrawingTelemetry.Emit("save_skipped_existing", new { modelPath, Name = Path.GetFileName(kept.Drawing.Path) });
            // A kept drawing is recorded as not successful but Skipped. Because of that it counts
            // toward SkippedCount and never toward FailedCount.
            return new(modelPath, Success: false, BatchSaid.Kept(kept.Drawing)) { Skipped = true };
        }
    }

    /// <summary>What a whole assembly batch did — one entry per queued drawing it settled.</summary>
    public sealed class BatchOutcome(IReadOnlyList<BatchItem> planned)
    {
        public List<ItemOutcome> Items { get; } = [];
        public List<BatchItem> Declined { get; } = [];
        /// <summary>Every queued drawing, in the batch's own order.</summary>
        public IReadOnlyList<BatchItem> Planned { get; } = planned ?? throw new ArgumentNullException(nameof(planned));
        /// <summary>How many drawings the selection came to ask about.</summary>
        public int PlannedTotal => Planned.Count;
        /// <summary>True when the batch was cancelled rather than the list simply running out.</summary>
        public bool Cancelled { get; set; }
        /// <summary>
        /// What stopped the batch rather than one of its drawings — an alert SolidWorks owned
        /// that the turn could not write an answer into, which nothing a single drafting turn
        /// can step around. When set, <see cref="Items"/> ends at the drawing that met it and
        /// <see cref="Unreached"/> is everything the batch never got to.
        /// </summary>
        public SolidWorksStopException StoppedBy { get; set; }
        /// <summary>True when the batch stopped at an alert waiting for its answer rather than one SolidWorks answered itself.</summary>
        public bool StoppedAnswering => StoppedBy is SolidWorksUnansweredException;
        /// <summary>
        /// True when the batch ended short of the end of its list, whether cancelled or stopped
        /// by a dialog no batch can answer.
        /// </summary>
        public bool Stopped => Cancelled || StoppedBy is not null;
        public int SuccessCount => Items.Count(i => i.Success);
        public int SkippedCount => Items.Count(i => i.Skipped);
        public int CancelledCount => Items.Count(i => i.Cancelled);
        /// <summary>How many queued drawings settled one way or another, whether run or declined.</summary>
        public int Settled => Items.Count + Declined.Count;
        /// <summary>The items the batch never got to, in the selection's own order — what a batch that stopped was left holding.</summary>
        public IReadOnlyList<BatchItem> Unreached => Planned.Where(planned => !Items.Any(item => item.Settles(planned)) && !Declined.Contains(planned)).ToList();
        /// <summary>
        /// Failed means neither succeeded, kept nor cancelled. A stopped item is therefore counted
        /// as failed, and so is any NotMade or Unwritten outcome that is not kept.
        /// </summary>
        public int FailedCount => Items.Count(i => !i.Success && !i.Skipped && !i.Cancelled);
        public int ReleaseReadyCount => Items.Count(i => i.Success && i.ReleaseReady);
        public int NeedsReworkCount => Items.Count(i => i.Success && !i.ReleaseReady);

        /// <summary>How a batch's summary opens: complete, or stopped short.</summary>
        internal string Verdict => Stopped ? "**Batch stopped.** " : "**Batch complete.** ";

        /// <summary>How a batch summary qualifies its verdict sentence when it neither drew everything nor drew nothing.</summary>
        internal string Qualified(string failedAs)
        {
            var extras = new List<string>();
            if (SkippedCount > 0) extras.Add($"{SkippedCount} already existed");
            if (FailedCount > 0) extras.Add($"{FailedCount} {failedAs}");
            if (CancelledCount > 0) extras.Add($"{CancelledCount} cancelled");
            // An empty qualifier gives an empty string, so the verdict sentence has no empty
            // parentheses. For example, one kept and two failed reads " (1 already existed, 2
            // failed)".
            return extras.Count > 0 ? $" ({string.Join(ListSeparator, extras)})" : "";
        }

        /// <summary>The batch's tallies as a payload, under the file's name when there is one.</summary>
        internal JObject Tallied(string? name, int drawn)
        {
            var tallies = name is null ? new JObject() : LocalizedPayload.FileName(name);
            tallies["count"] = drawn;
            tallies["total"] = PlannedTotal;
            tallies["stopped"] = Stopped;
            tallies["kept"] = SkippedCount;
            tallies["failed"] = FailedCount;
            tallies["cancelled"] = CancelledCount;
            return tallies;
        }

        /// <summary>The batch's answer: the heading over every item's line, then the notes, then what to do about whatever stopped it.</summary>
        internal BatchAnswer Summarize(LocalizedText heading, IEnumerable<BatchBlock> notes) =>
            new([
                .. notes.Prepend(new(heading, Listed())),
                .. StoppedBy is { } stop ? new[] { BatchBlock.Of(SolidWorksAdvice.ForBatch(stop)) } : [],
            ]);

        /// <summary>A draft's own tally — how many drawings it produced, and what state they reached.</summary>
        internal BatchAnswer Drafted(string? name)
        {
            var tallies = Tallied(name, SuccessCount);
            tallies["releaseReady"] = ReleaseReadyCount;
            tallies["needsRework"] = NeedsReworkCount;

            return Summarize(new(
                "drawings.batchDrawn",
                Verdict + $"{SuccessCount} of {Counted.Of(PlannedTotal, "drawing")} created{For(name)}{Qualified("failed")}" + Readiness + ".",
                tallies),
                DraftingNotes());
        }

        /// <summary>How many of the drawn drawings are ready for release and how many need review, once any was drawn.</summary>
        private string Readiness =>
            SuccessCount > 0 ? $": {ReleaseReadyCount} ready for release, {NeedsReworkCount} {(NeedsReworkCount is 1 ? "needs" : "need")} review" : "";

        /// <summary>"" without a name, or " for `name`" with one.</summary>
        private static string For(string? name) => name is null ? "" : $" for `{name}`";

        /// <summary>One line per drawing the batch ran, then one naming the ones it never reached.</summary>
        private IReadOnlyList<BatchLine> Listed()
        {
            var drew = Items.Select(item => BatchLine.Item(Mark(item), Named(item), WithOwnNotices(item)));
            var unreached = Unreached;
            return [.. drew, .. unreached is { Count: > 0 } ? new[] { BatchLine.Of(BatchSaid.NotReached(unreached.Select(Named).ToList())) } : []];
        }

        /// <summary>The story one item's own drawing tells about itself, followed by the configuration it was drawn in when that applies and the notices no other item shares.</summary>
        private LocalizedText WithOwnNotices(ItemOutcome item)
        {
            // The configuration line comes before the item's own notices. Shared notices are left
            // out here because SharedNotices states them once above the summary.
            List<LocalizedText> extras = [.. DrawnInItsAssemblysConfiguration(item), .. item.Notices.Where(notice => !Shared(notice))];
            return extras is { Count: > 0 } ? item.Said.FollowedBy(extras) : item.Said;
        }

        /// <summary>
        /// The line naming the configuration a drawn item was drawn in, when that configuration
        /// is not already part of its file name.
        /// </summary>
        private static IEnumerable<LocalizedText> DrawnInItsAssemblysConfiguration(ItemOutcome item) =>
            item is { Success: true, Drawn: { InTheFileName: false } drawn }
                ? [BatchSaid.DrawnIn(drawn)]
                : [];

        /// <summary>Whether more than one item wrote a notice — the batch moves such a notice once above its own summary, because saying the same sentence once per drawing is what a batch exists to stop doing.</summary>
        private bool Shared(LocalizedText notice) => Items.Count(item => item.Notices.Any(other => SameNotice(other, notice))) > 1;

        /// <summary>
        /// The batch's shared working notes, each once above the per-item summary — the same
        /// notice still reads the way it always did on the single-part drafts the batch ran,
        /// this only changes how a batch of them says it once instead of once per drawing.
        /// </summary>
        private IEnumerable<BatchBlock> SharedNotices() =>
            from notice in Items.SelectMany(item => item.Notices).Where(Shared)
            group notice by NoticeKey(notice) into same
            select BatchBlock.Of(BatchSaid.SharedBy(Items.Where(item => item.Notices.Any(notice => SameNotice(notice, same.First()))).Select(Named).ToList()).FollowedBy([same.First()]));

        /// <summary>
        /// Whether two of a batch's working notes say the same — the same code, arguments and
        /// wording — so a note several items wrote moves above the summary rather than once per item.
        /// </summary>
        private static bool SameNotice(LocalizedText one, LocalizedText other) =>
            string.Equals(NoticeKey(one), NoticeKey(other), StringComparison.Ordinal);

        /// <summary>
        /// The arguments are serialized without indentation so that two notices carrying equal JSON
        /// produce the same key. A null Args joins as an empty field, so a notice without arguments
        /// never matches one whose arguments serialize to text.
        /// </summary>
        private static string NoticeKey(LocalizedText notice) =>
            string.Join(NoticeKeySeparator, [notice.Code, notice.Args?.ToString(Formatting.None), notice.Transcript]);

        /// <summary>What the batch says once rather than on every drawing — each part's assembly note, the shared notices, the kept note, where labels and defaults came from, and what was declined.</summary>
        private IEnumerable<BatchBlock> DraftingNotes()
        {
            // Assembly notes are not deduplicated. Every item that carries one yields its own
            // block, in item order.
            foreach (var note in Items.Select(item => item.AssemblyNote).OfType<LocalizedText>())
                yield return BatchBlock.Of(note);
            foreach (var shared in SharedNotices())
                yield return shared;
            // Stated only when the batch actually had something to keep.
            if (SkippedCount > 0)
                yield return BatchBlock.Of(BatchSaid.KeptNote);
            foreach (var said in DrawnSources())
                yield return BatchBlock.Of(said);
            if (Declined.Count > 0)
                yield return BatchBlock.Of(BatchSaid.Declined(Declined.Select(Named).ToList()));
        }

        /// <summary>One fact per distinct source metadata document and per distinct defaults standard a drawing's labels came out of rather than its own.</summary>
        private IEnumerable<LocalizedText> DrawnSources()
        {
            var drawn = Items.Where(item => item.Success).ToList();
            // Reference sources are grouped by exact, case-sensitive path, so paths that differ
            // only in case are listed as separate sources.
            foreach (var reference in drawn.Where(item => item.DrawnFrom is not null).GroupBy(item => item.DrawnFrom, item => Named(item), StringComparer.Ordinal))
                yield return BatchSaid.FromReference(reference.Key, reference.ToList());
            foreach (var defaulted in drawn
                .Select(item => item.Defaults is { } defaults ? new { Family = defaults.Family, Why = defaults.Because, Name = Named(item) } : null)
                .Where(x => x is not null)!
                .GroupBy(x => (x!.Family, x.Why)))
                yield return BatchSaid.Defaults(defaulted.Key.Family.ToUpperInvariant(), defaulted.Key.Why, defaulted.Select(x => x!.Name).ToList());
        }

        /// <summary>How an item's drawing is named in the batch's own story: its file stem, or its whole file name when another path in the batch shares that stem, together with its configuration.</summary>
        private string Named(ItemOutcome item) => Named(item.ModelPath, item.Drawn);
        private string Named(BatchItem item) => Named(item.Path, item.Configuration);
        private string Named(string modelPath, DrawnConfiguration? drawn)
        {
            var stem = Path.GetFileNameWithoutExtension(modelPath);
            // A stem counts as ambiguous across planned paths and settled paths together, compared
            // without case, so two "Bracket" files in different folders are both named with their
            // extension; a path queued under three configurations still counts once because the
            // paths are made distinct first.
            return DrawnConfiguration.Named(
                Planned.Select(planned => planned.Path).Concat(Items.Select(other => other.ModelPath)).Distinct(StringComparer.OrdinalIgnoreCase).Count(other => string.Equals(Path.GetFileNameWithoutExtension(other), stem, StringComparison.OrdinalIgnoreCase)) > 1 ? Path.GetFileName(modelPath) : stem,
                drawn);
        }

        /// <summary>What a drawing's own success or failure reads as on its own line, so the narration's claim and its evidence never disagree.</summary>
        private static string Mark(ItemOutcome item) =>
            !item.Success ? (item.Skipped ? "•" : (item.Cancelled ? "■" : "✗")) : (item.ReleaseReady ? "✓" : "△");
    }
}
