using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Planning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// A batch that is running: its run and the frame its answer is written in.
/// </summary>
internal sealed record BatchInProgress(PartTypeBatch Run, BatchFrame Frame)
{
	/// Identifies a batch left unfinished by its card.
	public string? UnfinishedId { get; init; }

	/// What the batch says before it starts to draw anything.
	/// Every item that has nothing of their own plus one item that does —
	/// said only when at least one item has nothing of its own.
	///
	/// The batch asks about an item with a question of its own only when
	/// it has a plan waiting for review, and if the first queued item has
	/// a plan waiting, the batch starts with it. Left bare,
	/// "All N are planned" would be a lie, so the act of reading adds the
	/// one item that has a plan.
	public async Task<LocalizedText?> OpeningAsync(
		Func<BatchItem, CancellationToken, Task<bool>> keeps,
		CancellationToken cancellation)
	{
		// With no inventory to report there is no opening line at all, so the queue is never
		// walked and no item is asked about.
		var found = Frame.Found;
		if (found is null)
		{
			return null;
		}
		// Items are tested one at a time in queue order, so the kept list keeps the queue's order.
		var kept = new List<BatchItem>();
		foreach (var item in Run.Queue)
		{
			if (await keeps(item, cancellation).ConfigureAwait(false))
			{
				kept.Add(item);
			}
		}
		// When any kept item leads, one item with a question of its own is said alongside the
		// rest, so it comes off the planned total. With 5 planned and one leading item kept, the
		// line speaks of 4.
		bool asked = kept.Any(item => item.Leads);
		// Holds is set only when no kept item leads but some queued item does, so the two ways of
		// mentioning a leading item never both apply.
		return BatchSaid.Found(
			found,
			Run.PlannedTotal - (asked ? 1 : 0),
			kept.Count(item => !item.Leads),
			assemblyDrawn: !asked && Run.Queue.Any(item => item.Leads));
	}

	/// The batch was given a plan notice after it began.
	///
	/// A batch's own plan notice is final: it wraps the whole work, so it
	/// is not displaced by a later answer to its steps, which would
	/// overwrite that plan with a single step's.
	public BatchInProgress Noticing(string? planNotice) =>
		planNotice is null || Frame.PlanNotice is not null
			? this
			: this with { Frame = Frame with { PlanNotice = planNotice } };

	/// The answer to the whole batch.
	public BatchAnswer Finish()
	{
		// Telemetry and the log line are written before the answer is built, so the counts are
		// recorded even if building the summary throws.
		var outcome = Run.Outcome;
		DrawingTelemetry.Emit(
			"batch_summary",
			new
			{
				total = Run.PlannedTotal,
				created = outcome.SuccessCount,
				skipped = outcome.SkippedCount,
				failed = outcome.FailedCount,
				cancelled = outcome.CancelledCount,
				declined = outcome.Declined.Count,
				stopped_answering = outcome.StoppedAnswering,
				release_ready = outcome.ReleaseReadyCount,
				needs_rework = outcome.NeedsReworkCount,
				unreached = outcome.Unreached.Count,
			});
		// Skipped items are logged as kept, matching the Kept mark the summary gives them.
		Logger.Info(
			$"[Drawings] {Frame.TelemetryRun}: {outcome.SuccessCount}/{Run.PlannedTotal} created, " +
			$"{outcome.SkippedCount} kept, {outcome.FailedCount} failed, " +
			$"{outcome.Declined.Count} not drawn as the engineer chose.");
		// Lead puts the notices and the plan notice ahead of the outcome, and the scope notes go
		// around it.
		return AssemblyBatchNotes.Around(
			outcome.Drafted(Frame.Name),
			AssemblyBatchNotes.Lead(Frame.Notices, Frame.PlanNotice),
			Frame.ScopeNotes);
	}
}

/// <summary>
/// What a batch ran over and the notes that surround its answer.
/// </summary>
internal sealed record BatchFrame(
	string Name,
	IReadOnlyList<BatchBlock> Notices,
	IReadOnlyList<BatchBlock> ScopeNotes,
	string TelemetryRun,
	string? PlanNotice = null)
{
	/// What the batch found before it started, which is how its summary
	/// takes the shape of what was asked for. Null when the batch has no
	/// inventory to report.
	public BatchFound? Found { get; init; }
}

/// <summary>
/// What a batch found before it started, reduced to the facts a summary of
/// it needs: how many, what of, and how the selection was narrowed. A
/// batch of weldments is not a batch of manufactured components, and
/// neither is a batch of the components an engineer named, and the summary
/// says which.
/// </summary>
internal sealed record BatchFound(int Count, string Kind, IReadOnlyList<string> PartTypes)
{
	/// <summary>
	/// The separators carry their own spaces, so joined nouns need no trimming.
	/// </summary>
	private const string Or = " or ";
	private const string And = " and ";

	/// <summary>
	/// Keys are compared ordinally, so a part type must match its key exactly, case included.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, (string Singular, string Plural)> TypeNouns =
		new Dictionary<string, (string, string)>(StringComparer.Ordinal)
		{
			// Only these two part types can be named; any other throws when a noun is built for
			// it.
			["sheet_metal"] = ("sheet-metal part", "sheet-metal parts"),
			["weldment"] = ("weldment", "weldments"),
		};

	/// What an inventory found, in whatever kind narrowed it: named parts,
	/// part types, manufactured components only, or all components.
	public static BatchFound Of(
		int count, AssemblyBatchSelection selection, bool manufacturedOnly) =>
		selection.NamedPartTokens.Count > 0 ? new(count, "named", []) :
		selection.PartTypes.Count > 0 ? new(count, "typed", selection.PartTypes) :
		manufacturedOnly ? new(count, "manufactured", []) :
		new(count, "all", []);

	/// What the batch ran over: "sheet-metal parts", "matching components",
	/// "manufactured components" or "components", singular for one.
	public string Noun =>
		Kind switch
		{
			"typed" => Named(PartTypes, one: Count == 1, Count == 1 ? Or : And),
			"named" => Count == 1 ? "matching component" : "matching components",
			"manufactured" => Count == 1 ? "manufactured component" : "manufactured components",
			"all" => Count == 1 ? "component" : "components",
			_ => throw new InvalidOperationException(
				$"'{Kind}' is not a kind of component a batch finds"),
		};

	/// What was asked for in a question: "sheet-metal parts or weldments".
	public static string NoneOf(IReadOnlyList<string> partTypes) =>
		Named(partTypes, one: false, Or);

	/// <summary>
	/// With one item the typed noun is singular and joined with "or": one found item is one of the
	/// types, not both.
	/// </summary>
	private static string Named(IReadOnlyList<string> partTypes, bool one, string join) =>
		string.Join(join, partTypes.Select(type =>
			TypeNouns.TryGetValue(type, out var nouns)
				? one ? nouns.Singular : nouns.Plural
				: throw new ArgumentException(
					$"'{type}' is not a part type a batch can be asked for", nameof(partTypes))));
}
