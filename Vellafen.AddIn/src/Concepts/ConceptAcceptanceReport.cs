/*
 * Sorts criterion results by status into failures, unchecked and contradicted results, and turns
 * them into sentences. Only failures decide whether the concept is satisfied. Two wordings are
 * built: Missed uses Named, Requirement and Detail, while Told uses the reader-facing
 * ReaderRequirement and ReaderDetail and removes duplicate sentences by exact ordinal match.
 */
namespace Vellafen.AddIn.Core.Concepts;

public sealed record ConceptAcceptanceReport (IReadOnlyList<ConceptCriterionResult> Results)
{
	const char SentenceEnd = '.';

	public IReadOnlyList<ConceptCriterionResult> Failures =>
		Results.Where(r => r.Status == ConceptCriterionStatus.Fail).ToList();

	public IReadOnlyList<ConceptCriterionResult> Unchecked =>
		Results.Where(r => r.Status == ConceptCriterionStatus.Unchecked).ToList();

	public IReadOnlyList<ConceptCriterionResult> Contradictions =>
		Results.Where(r => r.Status == ConceptCriterionStatus.Contradicted).ToList();

	/// <summary>
	/// Unchecked and contradicted results never count against satisfaction.
	/// </summary>
	public bool IsSatisfied => Failures.Count == 0;

	public IReadOnlyList<string> Blockers =>
		Failures.Select(f => "The build does not match the selected concept — " + Missed(f)).ToList();

	public IReadOnlyList<string> ReaderFailures =>
		Failures.Select(Told).Distinct(StringComparer.Ordinal).ToList();

	public IReadOnlyList<string> ReaderContradictions =>
		Contradictions.Select(Told).Distinct(StringComparer.Ordinal).ToList();

	/// <summary>
	/// All unchecked requirements become one sentence: for example, "A", "B" and "A" give "A; B.".
	/// </summary>
	public string? ReaderUnchecked =>
		Unchecked.Count == 0
			? null
			: string.Join("; ", Unchecked.Select(u => u.Criterion.ReaderRequirement).Distinct(StringComparer.Ordinal)) + ".";

	public IReadOnlyList<string> ReaderUnmet
	{
		get
		{
			var failures = ReaderFailures;
			var notCheckedText = ReaderUnchecked;
			// Null adds no "Not checked" entry, so an empty sentence is never listed.
			IEnumerable<string> notChecked = notCheckedText is null ? [] : ["Not checked: " + notCheckedText];
			return failures.Concat(notChecked).ToList();
		}
	}

	/// <summary>
	/// TrimEnd removes any trailing periods so the added period is not doubled: "mass is 2 kg."
	/// ends "mass is 2 kg.".
	/// </summary>
	static string Missed(ConceptCriterionResult failure) =>
		$"{failure.Criterion.Named} requires {failure.Criterion.Requirement}, but {failure.Detail.TrimEnd('.')}.";

	static string Told(ConceptCriterionResult result) =>
		$"{result.Criterion.ReaderRequirement} — {result.ReaderDetail.TrimEnd('.')}{SentenceEnd}";

	/// <summary>
	/// These notes use the untrimmed Detail and keep duplicates.
	/// </summary>
	public IReadOnlyList<string> ContradictionNotes =>
		Contradictions.Select(c =>
			$"Criterion dropped as self-contradictory — {c.Criterion.Named} requires {c.Criterion.Requirement}, but {c.Detail}. Report it to the user as unmet with the " +
			"value you measured, and do NOT keep building against it.").ToList();
}
