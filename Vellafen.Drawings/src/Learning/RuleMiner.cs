using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Turns the references an author has accepted into the learned rules that make the next drawing of
/// the same kind possible.
/// </summary>
/// <remarks>
/// <para>
/// This is the second half of the loop the module promises: observe → derive a <see cref="RuleSet"/>
/// → suggest a starting Part from prior drawings. Without it the standards module only ever absorbs
/// words, which is observation collection, not learning.
/// </para>
/// <para>
/// Every rule this emits is <b>observed</b> (<see cref="LearnedRules.Observed"/>): it carries how
/// many references it was seen on and, where the prose carries a number, the range of values. None
/// is presented as a hardware constraint — the tool turns a smaller table into finer ticks, it does
/// not move a wall.
/// </para>
/// <para>
/// A drawing with no references, or any number of references but none cover a pair the witness
/// carries, yields rules with <c>Count = 0</c>. That is not an error: the reader still needs the
/// rule's name, just with nothing behind it. The mining tests assert this shape.
/// </para>
/// </remarks>
public sealed partial class RuleMiner
{
	/// <summary>
	/// The leader notes that name their component say two things the drawing needs: what the caption
	/// on that component says, and how the part list card reads. Both are now rules a new record of
	/// the kind is judged against and stamped from.
	/// </summary>
	/// <remarks>
	/// What the caption says is learned per <b>view role</b>, because the tool arranges views by role
	/// and a caption names the view it sits on — naming the role first is what lets a generator
	/// stamp a caption on the view it builds rather than on any view. Each note's leader target (the
	/// attribute or section point the leader ends on) becomes a rule companion
	/// too: the records of a kind that put their leaders on the same kind of point are the ones a
	/// generator should put its leaders on, and one whose leader lands anywhere else is the one to
	/// flag.
	/// </remarks>
	private void ComponentLabelRules(StandardRuleSet set, string scope, List<AnnotationRead> reads)
	{
		// Each note keeps its record and DDM, so the rule can cite the records behind it. The same
		// record can appear many times here, which is why the distinct record count is taken
		// separately when the rule is added.
		var labels = reads.SelectMany(r => r.Notes
			.Where(n => n.Kind == "component_label" && n.NamesItsComponent)
			.Select(n => (r.Record, r.Ddm, Note: n))).ToList();
		// Returning before anything is added means a drawing with no component-naming leader notes
		// gets no component_labels rule at all, not one with a zero count. The early return also
		// protects caseGroups[0] below, which would throw on an empty list.
		if (labels.Count == 0) return;

		// The leader notes that do not name a component: a caption (`bearing B-B`), which
		// `learn.annotations.captions` already learns per view — the same words, so this rule does
		// not re-learn them under a second id.
		var unresolvedNotes = reads.Sum(r => r.Notes.Count(n => !n.NamesItsComponent));

		// What the note says, learned from the notes themselves. `text_offsets` reads the gap as
		// a fraction of the glyph height, but a leader note's offset is in drawing units: it pops
		// clear of a focused part well beyond the six-millimetre ceiling `LabelTextRules` keeps,
		// and the learned window is what lets a generator stamp such a caption rather than
		// clamping it small.
		var textOffsets = labels
			.Select(n => n.Note.TextOffsetMm)
			.Where(o => o.HasValue)
			.Select(o => o!.Value)
			.ToList();

		// Coverage is computed over every read, including reads with no component labels. The
		// reported coverage therefore reflects all references, not only those that contributed a
		// label.
		var coverage = Coverage(reads);

		// What the caption names its component as. The first note's literal is rarely the
		// dominant one in a drawing that learned across many leaves, so the rule states the
		// ranked orderings rather than a single string it would misstate.
		var textSource = labels
			.GroupBy(n => (Source: n.Note.Origin.Source, Property: n.Note.Origin.Property))
			.OrderBy(g => LabelTextSources.Rank(g.Key.Source))
			.ThenByDescending(g => g.Count())
			.Select(g => (JsonNode)new JsonObject
			{
				// The groups are ordered by source rank first and only then by how often they were
				// seen. A higher-ranked source with fewer sightings still comes before a more
				// frequent lower-ranked one, so the array is not sorted by frequency alone.
				["source"] = g.Key.Source, ["property"] = g.Key.Property, ["seen"] = g.Count()
			})
			.ToArray();

		// The case a caption is written in, aggregated over the notes: a generator should choose a
		// new caption's case against the one this drawing uses. The dominant case
		// is the most common one, but every case seen is stated so a
		// reader can see the drawing is not of one mind about it.
		var caseGroups = labels
			.GroupBy(n => n.Note.TextCase, StringComparer.Ordinal)
			.OrderByDescending(g => g.Count())
			.ToList();
		// caseGroups is never empty here because labels has at least one note. When two cases tie
		// on count, the dominant one is whichever group GroupBy produced first, because
		// OrderByDescending is a stable sort.
		var textCase = new JsonObject
		{
			["dominant"] = caseGroups[0].Key,
			["seen"] = new JsonArray(caseGroups.Select(c => (JsonNode)new JsonObject
			{
				// The "seen" counts across all cases add up to labels.Count, so a reader can tell
				// how split the drawing is.
				["case"] = c.Key, ["seen"] = c.Count()
			}).ToArray()),
		};

		// Every label counts as either literal or property-sourced, so the message splits
		// labels.Count into captioned and labels.Count − captioned. For example, 12 labels with 3
		// literal reads as 9 from a property and 3 literal.
		var captioned = labels.Count(n => n.Note.Origin.IsLiteral);
		set.Rules.Add(Observed("learn.annotations.component_labels", scope,
			$"{labels.Count} leader notes name the component they point at: {labels.Count - captioned} take their text from a " +
			$"property on that component, {captioned} from literal text stamped part-specific.",
			new JsonObject
			{
				["viewRole"] = new JsonArray(labels.GroupBy(n => n.Note.ViewRole, StringComparer.Ordinal)
					.OrderByDescending(g => g.Count())
					.Select(g => (JsonNode)new JsonObject { ["role"] = g.Key, ["labels"] = g.Count() })
					.ToArray()),
				["coverage"] = coverage,
				["textSource"] = new JsonArray(textSource),
				["textCase"] = textCase,
				["leaderStyle"] = new JsonObject
				{
					["leadered"] = labels.Count(n => n.Note.Leadered),
					["leaderless"] = labels.Count(n => !n.Note.Leadered),
					["attachTo"] = new JsonArray(labels
						.Where(n => n.Note.Target.Kind is not null)
						.GroupBy(n => n.Note.Target.Kind!, StringComparer.Ordinal)
						.OrderByDescending(g => g.Count())
						.Select(g => (JsonNode)new JsonObject { ["kind"] = g.Key, ["seen"] = g.Count() })
						.ToArray()),
				},
				["textOffsetMm"] = MedianAndRange(textOffsets, 1),
				["per"] = PerOf(labels.Select(n => n.Note)),
				["partSpecific"] = captioned,
				["unresolvedNotes"] = unresolvedNotes
			},
			labels.Select(n => n.Record),
			labels.Select(n => n.Record).Distinct().Count(), reads.Count,
			"the leader notes that name components on a new drawing of this kind", null));
	}
}
