using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Every attached model's learning decision — the names learned, the unlearned ones' cause, and the names a
/// learned model's learning left out — together with whether the unlearned ones were all refused. Where
/// upload stopped before learning, every attached model carries that one stop.
/// Keyed case-insensitively, because what is learned, what stopped and the drawing stems being matched
/// against are different views of the same filename, and one can arrive cased differently from another.
/// The names this outcome is asked about are reduced to their stem, so a caller hands over the file name
/// as it wrote it.
/// </summary>
internal readonly record struct DrawingReferenceLearnOutcome(
	IReadOnlyCollection<string> LearnedNames,
	IReadOnlyDictionary<string, UnlearnedReference> UnlearnedBecause,
	IReadOnlyDictionary<string, IReadOnlyList<string>> NotLearned) {
	/// <summary>
	/// Fills both dictionaries so lookups never meet null. TypeChecks stays null and LearnedSheets
	/// stays empty.
	/// </summary>
	public DrawingReferenceLearnOutcome(IReadOnlyCollection<string> learnedNames) : this(learnedNames, new Dictionary<string, UnlearnedReference>(), new Dictionary<string, IReadOnlyList<string>>()) { }

	public IReadOnlyCollection<string> LearnedNames { get; init; } = LearnedNames;

	/// <summary>
	/// The names upload could not learn, each with the code it stopped at.
	/// </summary>
	public IReadOnlyDictionary<string, UnlearnedReference> UnlearnedBecause { get; init; } = UnlearnedBecause;

	/// <summary>
	/// For each learned model whose learning left some names out, those names. A model that was not learned,
	/// or left nothing out, has no entry.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<string>> NotLearned { get; init; } = NotLearned;

	/// <summary>
	/// The fallback code UnlearnedCode returns for a name with no recorded stop.
	/// </summary>
	public string Unlearned => "learn_failed";

	/// <summary>
	/// The sheet types each learned model's learning recorded, keyed by model name like every other view this
	/// outcome has of it. Only learned models with at least one sheet have an entry.
	/// </summary>
	public IReadOnlyDictionary<string, IReadOnlyList<LearnedSheetType>> LearnedSheets { get; init; } = new Dictionary<string, IReadOnlyList<LearnedSheetType>>();

	/// <summary>
	/// A stop before learning overrides any audit: no model counts as learned, and every attached
	/// model carries the same stop code.
	/// </summary>
	public static DrawingReferenceLearnOutcome Of(AutoLearned learned, IReadOnlyList<AttachedReference> attached) =>
		learned.StoppedBecause is not { } stopped
			? Of(AttachedReferenceLearnAudit.Evaluate(learned.Standard, attached))
			: NoneLearned(attached, stopped);

	private static DrawingReferenceLearnOutcome NoneLearned(
		IReadOnlyList<AttachedReference> attached,
		string stopCode) =>
		new(
			Array.Empty<string>(),
			UnlearnedBecause: attached
				.DistinctBy(reference => reference.DisplayName, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(reference => reference.DisplayName, _ => new UnlearnedReference(stopCode, null), StringComparer.OrdinalIgnoreCase),
			NotLearned: new Dictionary<string, IReadOnlyList<string>>());

	/// <summary>
	/// The type check each learned model carried, keyed by model name. Null unless this outcome was built from
	/// an audit, and without an entry for a model that carried none — so <see cref="TypeCheckOf"/> is null then.
	/// </summary>
	public IReadOnlyDictionary<string, ReferenceTypeCheck> TypeChecks { get; init; }

	public ReferenceTypeCheck TypeCheckOf(string fileName) =>
		TypeChecks?.GetValueOrDefault(StemOf(fileName));

	public static DrawingReferenceLearnOutcome Of(AttachedReferenceLearnResult audit) =>
		new(
			audit.Learned,
			UnlearnedBecause: audit.References.Where(reference => !reference.Learned)
				.DistinctBy(reference => reference.Reference.DisplayName, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(reference => reference.Reference.DisplayName, reference => UnlearnedReference.Of(reference.Failure), StringComparer.OrdinalIgnoreCase),
			NotLearned: audit.References.Where(reference => reference.Learned && reference.NotLearned.Count > 0)
				.DistinctBy(reference => reference.Reference.DisplayName, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(reference => reference.Reference.DisplayName, reference => reference.NotLearned, StringComparer.OrdinalIgnoreCase))
		{
			// SelectMany drops learned models that carried no type check, so TypeCheckOf returns
			// null for them rather than a stored null.
			TypeChecks = audit.References.Where(reference => reference.Learned)
				.SelectMany(reference => reference.TypeCheck is { } typeCheck
					? new[] { (reference.Reference.DisplayName, typeCheck) }
					: Array.Empty<(string, ReferenceTypeCheck)>())
				.DistinctBy(typed => typed.Item1, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(typed => typed.Item1, typed => typed.Item2, StringComparer.OrdinalIgnoreCase),
			LearnedSheets = audit.References.Where(reference => reference.Learned && reference.Sheets.Count > 0)
				.DistinctBy(reference => reference.Reference.DisplayName, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(reference => reference.Reference.DisplayName, reference => reference.Sheets, StringComparer.OrdinalIgnoreCase)
		};

	/// <summary>
	/// Contains with a comparer scans the collection, so matching ignores case whatever set type
	/// LearnedNames is.
	/// </summary>
	public bool Learned(string fileName) =>
		LearnedNames.Contains(StemOf(fileName), StringComparer.OrdinalIgnoreCase);

	public UnlearnedReference UnlearnedEntryOf(string fileName) =>
		UnlearnedBecause.TryGetValue(StemOf(fileName), out var unlearned) ? unlearned : null;

	/// <summary>
	/// Names with no entry, learned ones included, get the generic code rather than null. Use
	/// UnlearnedEntryOf to tell the two apart.
	/// </summary>
	public string UnlearnedCode(string fileName) =>
		UnlearnedEntryOf(fileName)?.Code ?? Unlearned;

	public IReadOnlyList<string> NotLearnedBy(string fileName) =>
		NotLearned.TryGetValue(StemOf(fileName), out var names) ? names : Array.Empty<string>();

	public IReadOnlyList<LearnedSheetType> SheetsOf(string fileName) =>
		LearnedSheets.TryGetValue(StemOf(fileName), out var sheets) ? sheets : Array.Empty<LearnedSheetType>();

	/// <summary>
	/// Follows the dictionary's enumeration order, so "first" in SolidWorksStop means first as
	/// UnlearnedBecause enumerates.
	/// </summary>
	private IEnumerable<string> Codes => UnlearnedBecause.Values.Select(reference => reference.Code);

	/// <summary>
	/// The first stop that came from SOLIDWORKS itself: it not answering, being busy, leaving a read unfinished
	/// or running out of graphics resources. It is matched by membership in <see cref="SolidWorksStops"/>
	/// rather than written out.
	/// </summary>
	public string SolidWorksStop =>
		Codes.FirstOrDefault(SolidWorksStops.Contains);

	/// <summary>
	/// Keeps repeats, with one code for each refused name.
	/// </summary>
	public IEnumerable<string> Refusals =>
		Codes.Where(DrawingStandardUploadFailures.IsRefusal);

	/// <summary>
	/// Some names went unlearned and every one of them was refused, so reading drawings would learn nothing
	/// and finding none of their standards is not a fact about them. False where nothing went unlearned.
	/// </summary>
	public bool RefusedEveryUnlearned => UnlearnedBecause.Count > 0 && Codes.All(DrawingStandardUploadFailures.IsRefusal);

	/// <summary>
	/// The one code every unlearned name that was not <see cref="Refusals">refused</see> stopped at; refusals
	/// are left out. Null where nothing but refusals stopped, and where the rest stopped at more than one
	/// thing: stitching two causes into one word would say something about neither.
	/// </summary>
	public string SharedFailure =>
		Codes.Where(code => !DrawingStandardUploadFailures.IsRefusal(code)).Distinct().ToList() is [var code] ? code : null;

	/// <summary>
	/// Every one of a drawing's attached models is one upload refused — the per-drawing shadow of
	/// <see cref="RefusedEveryUnlearned"/>. False for a drawing with no attached models, which is read as a
	/// drawing that was read; hence the count check, since <c>System.Linq</c>'s <c>All</c> is true of nothing.
	/// </summary>
	public bool RefusedEveryDrawingOf(IReadOnlyList<string> pairKeys)
	{
		// Copied to a local because a lambda inside a struct cannot capture this or its members.
		var because = UnlearnedBecause;
		// Keys are looked up as given and are not reduced to their stem, unlike the per-file
		// queries, so they must already be stems.
		return pairKeys.Count > 0
			&& pairKeys.All(key =>
				because.TryGetValue(key, out var unlearned) && DrawingStandardUploadFailures.IsRefusal(unlearned.Code));
	}

	/// <summary>
	/// Why a drawing whose attached models were all refused is not read: the one entry they share, else the
	/// one code they share, else that the models have no drawing.
	/// </summary>
	public UnlearnedReference SharedRefusalOf(IReadOnlyList<string> pairKeys)
	{
		var because = UnlearnedBecause;
		// Throws if any key is not in UnlearnedBecause, so call this only after
		// RefusedEveryDrawingOf has returned true for the same keys. With no keys, both lists are
		// empty and the answer falls through to "model_without_drawing".
		var distinct = pairKeys.Select(key => because[key]).Distinct().ToList();
		if (distinct.Count == 1)
			return distinct[0];

		var stops = distinct.Select(refusal => refusal.Code).Distinct().ToList();
		return new UnlearnedReference(stops.Count == 1 ? stops[0] : "model_without_drawing", null);
	}

	/// <summary>
	/// Drops the folder and only the last extension, so "C:\x\Bracket.SLDPRT" gives "Bracket" and
	/// "a.b.sldprt" gives "a.b".
	/// </summary>
	private static string StemOf(string fileName) => Path.GetFileNameWithoutExtension(fileName);

	/// <summary>
	/// Nothing is learned or unlearned here, so RefusedEveryUnlearned is false, SharedFailure and
	/// SolidWorksStop are null, and every UnlearnedCode is "learn_failed".
	/// </summary>
	public static DrawingReferenceLearnOutcome NotAttempted { get; } = new(Array.Empty<string>());

	/// <summary>
	/// Codes are matched by exact case.
	/// </summary>
	private static readonly IReadOnlySet<string> SolidWorksStops = new HashSet<string>(StringComparer.Ordinal)
	{
		"solidworks_unanswered",
		"solidworks_busy",
		"read_unfinished",
		"solidworks_out_of_graphics",
	}.ToReadOnlySet();
}
