/*
 * Builds the one-line JSON trace of a drawing review. ReleaseReview calls NothingListed when it
 * stops before asking the reviewer, and Of after the leash result and the reviewer's answer exist.
 * Both build an anonymous object and serialize it with TraceJson. Of records the verdict, the rule
 * values behind shown items, shown and dropped items with the rule that dropped each, the measured
 * groups, excused and skipped facts, each image sent with its pixel size, and the token estimates.
 */
using System.Text.Json;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Qa.Review;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>
/// What got sent out this time as one JSON line for the trace — what was seen, what was
/// said, what was dropped and which rule dropped it, and whether the reviewer failed.
/// </summary>
internal static class ReleaseReviewTrace
{
	/// <summary>
	/// These two strings are the only values the madeBy field takes, chosen by Authorship from the
	/// input's MadeByVellafen flag.
	/// </summary>
	private const string MadeByVellafen = "vellafen";
	private const string MadeByTheCustomer = "customer";

	/// <summary>
	/// Copies the ModelJson.ModelReadable settings but turns indentation off, so each trace stays
	/// on a single line.
	/// </summary>
	private static readonly JsonSerializerOptions TraceJson = new(ModelJson.ModelReadable)
	{
		WriteIndented = false
	};

	public static string NothingListed(ReviewAnswer answer, ReleaseReviewInput input)
	{
		var phase = new
		{
			verdict = answer.Outcome.Verdict,
			gaps = answer.Outcome.Gaps,
			basis = answer.Outcome.Basis,
			scope = answer.Outcome.Scope,
			madeBy = Authorship(input),
			reference = Reference(input.Reference)
		};
		return JsonSerializer.Serialize(phase, TraceJson);
	}

	public static string Of(
		ReviewAnswer answer,
		ReleaseReviewInput input,
		ReviewPack drawing,
		ReviewPack? reference,
		ReviewRules? rules,
		MeasuredFindings measured,
		LeashResult leash,
		IReadOnlyList<ReviewImage> images,
		ReviewerAnswer? said)
	{
		// The rules field has three shapes: null when the precedent is not judged by a standard,
		// the text "rules unavailable" when rules were wanted but none were available, and
		// otherwise only the rules the shown items cited.
		var phase = new
		{
			verdict = answer.Outcome.Verdict,
			gaps = answer.Outcome.Gaps,
			basis = answer.Outcome.Basis,
			scope = answer.Outcome.Scope,
			madeBy = Authorship(input),

			reference = Reference(input.Reference),

			rules = rules is null ? null : rules.Available ? (object)CitedRules(leash, rules) : "rules unavailable",

			shown = leash.Shown.Select(shown => new
			{
				kind = shown.Item.Kind,
				originalKind = shown.OriginalKind,
				subject = shown.Item.Subject,
				category = shown.Category,
				cites = shown.Item.Cites,
				line = shown.Item.Line,
				evidence = shown.Item.Evidence
			}),

			dropped = leash.Dropped.Select(dropped => new
			{
				rule = dropped.Rule,
				also = dropped.AlsoFiring,
				kind = dropped.Item.Kind,
				originalKind = dropped.OriginalKind,
				subject = dropped.Item.Subject,
				cites = dropped.Item.Cites,
				line = dropped.Item.Line,
				evidence = dropped.Item.Evidence
			}),

			measured = measured.Groups.Select(group => new
			{
				kind = group.Id,
				name = group.Kind.Name,
				cites = group.Cites,
				codes = group.Codes
			}),

			excused = measured.Excused.Select(Skip),

			skipped = measured.Skipped.Select(Skip),

			imagesSent = images.Select(image => new
			{
				label = image.Label,
				pixels = SizeOf(image)
			}),

			sheetTokens = drawing.EstimatedTokens,

			referenceTokens = reference?.EstimatedTokens,

			postLayoutWarnings = drawing.Incomplete,

			said = said is null ? null : new { readable = said.Report is not null, failure = said.Failure }
		};
		return JsonSerializer.Serialize(phase, TraceJson);
	}

	/// <summary>
	/// Which precedent was checked against — its reference, its relation, whether its picture was
	/// shown and whether it was read.
	/// </summary>
	private static object Reference(ChosenReference chosen) => new
	{
		latest = chosen.Precedent.Reference,
		relation = chosen.Relation.ToString(),
		shown = chosen.Render is { Length: > 0 },
		read = chosen.Read
	};

	private static string Authorship(ReleaseReviewInput input) =>
		input.MadeByVellafen ? MadeByVellafen : MadeByTheCustomer;

	private static IEnumerable<object> CitedRules(LeashResult leash, ReviewRules rules)
	{
		// Only cites that start with "R.RULE" count as rule ids, and a rule cited by several shown
		// items appears once.
		var ids = leash.Shown
			.SelectMany(shown => shown.Item.Cites)
			.Where(cite => cite.StartsWith("R.RULE", StringComparison.Ordinal))
			.Distinct(StringComparer.Ordinal);

		// An id that rules.Find cannot resolve becomes null, and OfType then removes it, so
		// unknown ids leave no entry.
		return ids.Select(id => rules.Find(id) is { } value
			? new { id, family = value.Family, value = value.Value, support = value.Support, of = value.Of }
			: null)
			.OfType<object>();
	}

	private static object Skip(MeasuredSkip skip) => new
	{
		kind = skip.Kind,
		code = skip.Code,
		cites = skip.Cites,
		because = skip.Because
	};

	/// <summary>
	/// Gives [width, height] when BedrockImageGuard can read a size from the PNG bytes, and null
	/// otherwise.
	/// </summary>
	private static int[]? SizeOf(ReviewImage image) =>
		BedrockImageGuard.SizeOf(image.Png) is { } size ? new[] { size.width, size.height } : null;
}
