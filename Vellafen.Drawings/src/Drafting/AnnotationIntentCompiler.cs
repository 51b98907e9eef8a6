using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;


namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Emits the annotations the learned rules describe:
/// component labels, so a drawing names which solid is which;
/// notes the references write into a view; and
/// weld symbols on the joints the model being drawn actually has.
/// </summary>
public static class AnnotationIntentCompiler
{
	public static void Emit(
		DrawingProgram    program,
		ModelContextSummary model,
		Func<string, StandardRule?> learned)
	{
		ArgumentNullException.ThrowIfNull(program);
		ArgumentNullException.ThrowIfNull(model);
		ArgumentNullException.ThrowIfNull(learned);
		// The three passes run in this order and each appends to the shared annotation list. Ids
		// are numbered from that list's count, so reordering them renumbers the ids.
		ComponentLabels(program, model, learned("learn.annotations.component_labels"));
		ProcessNotes   (program, model, learned("learn.annotations.process_notes"));
		WeldSymbols    (program, model, learned("learn.annotations.weld_symbols"));
	}

	// ================================================================ labels

	static void ComponentLabels(DrawingProgram program, ModelContextSummary model, StandardRule? rule)
	{
		var value = rule?.Value as System.Text.Json.Nodes.JsonObject;
		if (value is null) return;

		var textSource = AnnotationTextSources.Canonical(RuleValue.Dominant(value["textSource"], "source"));
		if (!AnnotationTextSources.NamesTheModelsOwnPart(textSource))
		{
			// Text that does not read off a component's own name would label another
			// model with the reference's own analysis, so what was learned is
			// recorded rather than drawn.
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_text_not_a_component_name",
				Message = $"The references label components with {textSource ?? "text of an unread kind"}, "
					    + "which does not read off a component's own name, so no label can be carried to another model."
			});
			return;
		}

		var view   = RuleValue.Dominant(value["viewRole"], "role");
		var matching = LearnedTargets.InRole(program, view);

		if (matching.Count == 0)
		{
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_view_missing",
				View    = view,
				Message = $"The references label components in the {view ?? "?"} view, which this drawing has none of, so no component is labelled."
			});
			return;
		}

		var textCase    = RuleValue.Dominant(value["textCase"], "case");
		var textOffset  = AlongTheFamilysLeader(RuleValue.Median(value["textOffsetMm"]));
		var leaderStyle = LeaderStyles.Canonical(RuleValue.Dominant(value["leaderStyle"], "style"));
		var budget = LabelsPerView(value);
		var every  = LearnedTargets.Components(model).Select(component => component.Name).ToList();
		var labelled   = 0;
		var viewsLabelled = 0;
		var passedBy   = 0;
		foreach (var view_ in matching)
		{
			// The overall and per-view-count limits are checked before each view, so once either
			// is reached, later views in the role get no labels at all.
			if (budget is { } b && (labelled >= b.InAll || viewsLabelled >= b.OverViews)) break;

			var shown = LearnedTargets.Enclosed(view_, model);
			// The per-view cap, the labels still left in the overall budget and the number shown
			// all bound a view. With a budget of 2 per view and 5 in all, where 4 labels are
			// already drawn, a view showing 6 components takes only 1.
			var capacity = budget is { } limits
				? Math.Min(Math.Min(limits.PerView, limits.InAll - labelled), shown.Count)
				: shown.Count;
			// Components cut by the budget are counted here so the budget marker can report them.
			// Components whose label text comes back null are not counted, because capacity was
			// already spent on them.
			passedBy += shown.Count - capacity;

			var carried = 0;
			foreach (var component in NearestTheSubject(shown, view_).Take(capacity))
			{
				var text = ComponentLabelText(component.Name, every, textCase);
				if (text is null) continue;

				// The id comes from the total annotation count, not from the number of labels, so
				// label ids continue on from any annotations already in the program.
				program.Annotations.Add(new AttachedAnnotationIntent
				{
					Id               = $"label-{program.Annotations.Count + 1}",
					View             = view_.Id,
					Component        = component.Name,
					Text             = text,
					TextSource       = textSource,
					AnnotationClass  = "component_label",
					LeaderStyle      = leaderStyle,
					TextOffsetMm     = textOffset,
					Step = new ProgramStep
					{
						Source    = "rule",
						RuleId    = rule!.Id,
						Rationale = $"the references label a component with a token of its own name, and "
							      + $"'{component.Name}' is known by \"{text}\""
					}
				});
				labelled++;
				carried++;
			}

			// Only views that actually received a label count toward the view limit; a view whose
			// components all lacked distinguishing text does not use one up.
			if (carried > 0) viewsLabelled++;
		}

		if (labelled == 0)
		{
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_no_component",
				Message = "The references label components with a token of their own name, but no component of this model has a name that tells it apart from the others, so none is labelled."
			});
		}
		else if (AnnotationTextCases.HasOneRule(textCase) is false)
		{
			// Where the references do not case their labels one way, the labels keep
			// the model's own spelling and the marker says so rather than going quiet.
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_case_unruled",
				Message = $"The references case component labels {textCase ?? "inconsistently"}, so the "
					    + $"{labelled} label(s) are written the way the model spells the component; check the capitalisation."
			});
		}

		// When the budget cut any components, only the budget marker is added and the
		// partial-coverage marker is skipped.
		if (passedBy > 0)
		{
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_budget",
				Message = $"The references write {budget?.PerView} label(s) on a view of this kind. {passedBy} further "
					    + "component(s) fall inside these views and are left unlabelled rather than crowding them."
			});
		}
		else if (RuleValue.Fraction(value["coverage"], "fraction") is { } coverage and < 1)
		{
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_partial_precedent",
				Message = $"The references label {coverage:P0} of the components a view shows; every component this "
					    + "drawing shows in that view is labelled."
			});
		}

		// Drawing a callout the references chose to leave off altogether is its
		// own decision, so it is recorded rather than taken silently.
		if (RuleValue.Whole(value["leaderStyle"]?["leaderless"]) is { } leaderless and > 0)
		{
			program.Markers.Add(new ProgramMarker
			{
				Code    = "annotation.label_leaderless_precedent",
				Message = $"The references write {leaderless} of these labels with no leader at all, sitting beside "
					    + $"what they name; all {labelled} here are drawn on a leader."
			});
		}

		program.Rationale.Add($"{labelled} component label(s) from the references' own naming habit");
	}

	/// <summary>
	/// How many labels a view the references label with this role carries: the
	/// labels of the largest group spread over the views the references label,
	/// never fewer than one per view.
	/// </summary>
	static LabelBudget? LabelsPerView(System.Text.Json.Nodes.JsonObject value)
	{
		var largestGroup = RuleValue.Whole((value["viewRole"] as System.Text.Json.Nodes.JsonArray)
			?.OfType<System.Text.Json.Nodes.JsonObject>()
			.OrderByDescending(role => RuleValue.Whole(role["labels"]) ?? 0)
			.Select(role => role["labels"])
			.FirstOrDefault());
		var views = RuleValue.Whole(value["coverage"]?["labelledViews"]);
		if (largestGroup is not { } inAll || inAll <= 0 || views is not { } over || over <= 0) return null;

		// Example: a largest group of 7 labels over 3 labelled views gives round(2.33) = 2 per
		// view, and 1 label over 4 views still gives 1, because the floor is one label per view.
		// Either figure missing, zero or negative means no budget, and then every component a view
		// encloses is labelled.
		return new LabelBudget(PerView: Math.Max(1, (int)Math.Round((double)inAll / over, MidpointRounding.AwayFromZero)), inAll, over);
	}

	readonly record struct LabelBudget(int PerView, int InAll, int OverViews);

	/// <summary>Nearest the centre of the view's detail first, where the view has one.</summary>
	static IEnumerable<IndexedComponent> NearestTheSubject(IReadOnlyList<IndexedComponent> shown, ProgramView view)
	{
		var centre = view.Detail?.CenterMm;
		// A missing centre, or one with fewer coordinates than there are axes, keeps the given
		// order rather than indexing past the end of the array.
		if (centre is null || centre.Length < GeometryAxis.All.Count) return shown;

		// Components without extents sort last by taking the largest possible distance. The
		// distance is squared, which ranks the same as true distance without a square root.
		double Centred(IndexedComponent component) => component.Extents is { } extents
			? GeometryAxis.All.Sum(axis => { var offset = extents.CenterAlong(axis) - centre[axis]; return offset * offset; })
			: double.MaxValue;

		return shown.OrderBy(Centred);
	}

	/// <summary>
	/// The references' own measured distance, laid along the direction of the
	/// family's leader note text offset.
	/// </summary>
	static double[]? AlongTheFamilysLeader(double? distanceMm)
	{
		// A missing or non-positive learned distance yields no offset at all, rather than scaling
		// the family direction to zero.
		if (distanceMm is null or <= 0) return null;

		var offset = Families.FamilyTables.Default.Numbers(Families.FamilyClauses.LeaderNoteTextOffsetMm);
		if (offset is null || offset.Count < 2) return null;

		// Only the direction of the family offset is kept. Example: a family offset of (3, 4) and
		// a learned distance of 10 mm give (6, 8).
		var magnitude = Math.Sqrt((offset[0] * offset[0]) + (offset[1] * offset[1]));
		return magnitude <= 0 ? null : new[]
		{
			ProgramPrecision.Of(offset[0] / magnitude * distanceMm.Value),
			ProgramPrecision.Of(offset[1] / magnitude * distanceMm.Value)
		};
	}

	/// <summary>
	/// The text a component is known by, in the case the references write, or null
	/// where nothing about this component's own name tells it apart from others.
	/// </summary>
	static string? ComponentLabelText(string name, IReadOnlyList<string> everyName, string? textCase)
	{
		// The component itself is left out by case-insensitive name, so duplicates of its own name
		// never count as others that it must be told apart from.
		var others         = everyName.Where(other => !string.Equals(other, name, StringComparison.OrdinalIgnoreCase));
		var distinguishing = Contracts.ComponentLabels.Of(name, others);

		// A null or empty result means the name has nothing that distinguishes it, so that
		// component is skipped rather than labelled with an ambiguous token.
		if (distinguishing is not { Length: > 0 }) return null;
		return AnnotationTextCases.Apply(textCase, distinguishing);
	}

	// ===================================================== notes and weld symbols

	/// <summary>
	/// The notes the references write are carried to the view that shows what they
	/// are written on. A note that states the reference part, or that no view on
	/// this sheet shows, is marked for review.
	/// </summary>
	static void ProcessNotes(DrawingProgram program, ModelContextSummary model, StandardRule? rule)
	{
		var notes = rule?.Value as System.Text.Json.Nodes.JsonArray;
		if (notes is null) return;

		foreach (var note in notes.OfType<System.Text.Json.Nodes.JsonObject>())
		{
			var text = RuleValue.Text(note["text"]);
			if (text is null) continue;

			var target    = LearnedTarget.Read(note["target"]);
			var view      = RuleValue.Dominant(note["viewRole"], "role");
			var reference = LearnedTargets.Showing(program, target, model, view);
			// Only an explicit false marks a note as style. A missing flag is treated as
			// part-specific, so it goes to review.
			var partSpecific = RuleValue.Flag(note["partSpecific"]) is not false;

			program.Annotations.Add(new AttachedAnnotationIntent
			{
				Id             = $"note-{program.Annotations.Count + 1}",
				View           = reference?.Id ?? "",
				Component      = NamedComponent(model, target.Component)?.Name,
				Feature        = target.Feature,
				Text           = text,
				TextSource     = "literal",
				AnnotationClass = "process_note",
				NoteClass      = RuleValue.Text(note["class"]),
				PartSpecific   = partSpecific,
				Step = new ProgramStep
				{
					Source    = "rule",
					RuleId    = rule!.Id,
					Rationale = partSpecific
						? $"'{target.Describe()}' carries \"{text}\" on the reference drawing, which states "
						  + "that part rather than a style"
						: $"the references instruct \"{text}\" beside {target.Describe()}, and the instruction "
						  + "names no measurement of theirs, so it is how they are built rather than what that one was"
				}
			});

			// A note that states the reference part has to be confirmed before it is
			// trusted here; a note about how the style is built is this family's habit.
			if (partSpecific)
			{
				program.Markers.Add(new ProgramMarker
				{
					Code    = "annotation.part_specific",
					View    = reference?.Id,
					Feature = target.Feature,
					Message = $"The reference drawing writes \"{text}\" on {target.Describe()}. It carries a "
						    + "measurement of that part rather than naming a style, so it is not drawn until you confirm it applies here."
				});
			}
			else if (reference is null)
			{
				program.Markers.Add(new ProgramMarker
				{
					Code    = "annotation.no_view",
					Feature = target.Feature,
					Message = $"The references instruct \"{text}\" on {target.Describe()}, which no view on this "
						    + "sheet shows, so the note is left for you to place."
				});
			}
		}
	}

	/// <summary>
	/// Welds are drawn only where the model being drawn carries the joint.
	///
	/// The joint is found on the model: a component the rule names, or a feature
	/// of the rule's type. The weld size is not read off the reference; a marker
	/// says where it is to come from.
	/// </summary>
	static void WeldSymbols(DrawingProgram program, ModelContextSummary model, StandardRule? rule)
	{
		var welds = rule?.Value as System.Text.Json.Nodes.JsonArray;
		if (welds is null) return;

		var welded = new HashSet<(string View, string Joint)>();
		foreach (var weld in welds.OfType<System.Text.Json.Nodes.JsonObject>())
		{
			var template = Template(weld["template"]);
			if (template.Carries is false) continue;

			var target    = LearnedTarget.Read(weld["target"]);
			var sizeSource = WeldSizeSources.OfSlot(RuleValue.Text(weld["sizeSource"]));
			var role      = RuleValue.Dominant(weld["viewRole"], "role");
			var matching  = LearnedTargets.InRole(program, role);
			var search    = Joints(model, target);

			if (search.PartIsNotInThisModel)
			{
				// The model being drawn carries no such part, and a weld belongs to
				// the joint rather than to any feature of that shape.
				program.Markers.Add(new ProgramMarker
				{
					Code    = "weld.part_absent",
					Message = $"The references weld '{target.Component}' with {template.Symbol ?? "a weld symbol"}. "
						    + "This model has no such part, and a weld belongs to the joint rather than to any feature of that shape, so the symbol is left for you to place."
				});
				continue;
			}

			if (search.Joints.Count == 0)
			{
				program.Markers.Add(new ProgramMarker
				{
					Code    = "weld.no_joint",
					Message = $"The references weld {target.Describe()} with {template.Symbol ?? "a weld symbol"}, "
						    + "which this model has none of, so the symbol is not drawn."
				});
				continue;
			}

			// More joints than the references named: the first ones are welded and
			// the rest are marked as not decided.
			var seen   = RuleValue.Whole(weld["seen"]);
			// With no count learned, every joint found is welded. A learned count of zero or less
			// welds none, yet the size marker below is still added.
			var welding = seen is null ? search.Joints.Count : seen.Value;
			if (search.Joints.Count > welding)
			{
				program.Markers.Add(new ProgramMarker
				{
					Code    = "weld.target_not_discriminating",
					Message = $"The references carry {welding} weld symbol(s) on {target.Describe()}, "
						    + $"but this model has {search.Joints.Count} of those and the reference does not say which, "
						    + $"so the first {welding} are welded and the rest are left for you to place."
				});
			}

			foreach (var joint in search.Joints.Take(welding))
			{
				// The set of views already holding a weld is rebuilt for every joint, so a joint
				// placed earlier in this call steers later joints toward views that do not yet
				// carry a weld.
				var view = Framing(program, matching, joint, welded.Select(entry => entry.View).ToHashSet(StringComparer.Ordinal).ToReadOnlySet());
				if (view is null)
				{
					program.Markers.Add(new ProgramMarker
					{
						Code    = "weld.no_view",
						Message = $"No view on this sheet shows {joint.Describe()}, which the references weld, so the symbol is left for you to place once a view shows it."
					});
					continue;
				}

				// A joint is welded once in a view.
				if (welded.Add((view.Id, joint.Feature ?? joint.Component ?? "")) is false) continue;

				if (role is { Length: > 0 } && !string.Equals(view.Role, role, StringComparison.OrdinalIgnoreCase))
				{
					program.Markers.Add(new ProgramMarker
					{
						Code    = "weld.view_role_differs",
						View    = view.Id,
						Message = $"The references weld {joint.Describe()} on a {role} view. Here it is welded on "
							    + $"the {view.Role} view, which is the one that shows the joint."
					});
				}

				program.WeldSymbols.Add(new WeldSymbolIntent
				{
					Id        = $"weld-{program.WeldSymbols.Count + 1}",
					View      = view.Id,
					Component = joint.Component,
					Feature   = joint.Feature,
					Template  = template,
					SizeSource = sizeSource,
					Step = new ProgramStep
					{
						Source    = "rule",
						RuleId    = rule!.Id,
						Rationale = $"the references weld {target.Describe()} with {template.Symbol ?? "a weld symbol"}, "
							      + $"and this model joins {joint.Describe()} there"
					}
				});
			}

			// This marker is added for every weld rule that gets this far, including one whose
			// joints all failed to find a view, because the size question stands regardless of
			// placement.
			program.Markers.Add(new ProgramMarker
			{
				Code    = sizeSource == "reference" ? "weld.size_part_specific" : "weld.size_unmeasured",
				Message = sizeSource == "reference"
					? $"The reference drawing sizes the {target.Describe()} weld from its own part, so no size is written here; state the size this weldment needs."
					: $"The {target.Describe()} weld takes its size from the model, which states none, so the symbol is drawn without one."
			});
		}

		if (program.WeldSymbols.Count > 0)
		{
			program.Rationale.Add($"{program.WeldSymbols.Count} weld symbol(s) on the joints this model actually has");
		}
	}

	/// <summary>
	/// A weld symbol has to be placed on a view that shows the joint: a detail view
	/// of the joint first, then a view in the role the symbol was learned in, then
	/// any view, preferring one that does not already carry a weld symbol.
	/// </summary>
	static ProgramView? Framing(
		DrawingProgram program, IReadOnlyList<ProgramView> inTheLearnedRole,
		Joint joint, IReadOnlySet<string> alreadyWelded)
	{
		// A detail view of this joint frames it the way the references framed the
		// joint.
		var detail = program.Views.FirstOrDefault(view => view.Detail?.Target?.Encloses(joint.Component, joint.Feature) is true);
		if (detail is not null) return detail;

		// Judged against the joint's extents rather than the view's name.
		var matching = inTheLearnedRole.Where(view => LearnedTargets.Shows(view, joint.Extents)).ToList();
		// The learned role is only a preference: when no view in that role shows the joint, any
		// view that shows it is used, and the role-differs marker below records the switch.
		if (matching.Count == 0)
			matching = program.Views.Where(view => LearnedTargets.Shows(view, joint.Extents)).ToList();

		// Views without a weld are preferred, so symbols spread across the sheet. If every
		// candidate already has one, the first candidate is reused rather than leaving the joint
		// unplaced.
		return matching.FirstOrDefault(view => !alreadyWelded.Contains(view.Id)) ?? matching.FirstOrDefault();
	}

	/// <summary>
	/// The joints a weld callout is attached to, on the model being drawn.
	///
	/// A named component is the joint itself. Otherwise a feature is matched by its
	/// type, which can resolve to more than one joint.
	/// </summary>
	static JointSearch Joints(ModelContextSummary model, LearnedTarget target)
	{
		var component = NamedComponent(model, target.Component);
		if (component is not null)
		{
			return new JointSearch(new[] { new Joint(component.Name, null, component.Extents) }, PartIsNotInThisModel: false);
		}

		// A named component the model being drawn does not carry has no joints
		// to weld, and falling back to features would draw a weld on some other
		// part merely because it is the same kind of feature.
		if (target.NamesThePart)
			return new JointSearch(Array.Empty<Joint>(), PartIsNotInThisModel: true);

		// When the target has no feature type, its feature name is used as the type to search for.
		var joints = LearnedTargets.FeaturesOfType(model, target.FeatureType ?? target.Feature)
			.Select(feature => new Joint(feature.ComponentName, feature.Name, feature.Extents))
			.ToList();

		return new JointSearch(joints, PartIsNotInThisModel: false);
	}

	readonly record struct Joint(string? Component, string? Feature, ExtentsMm? Extents)
	{
		/// <summary>What this joint reads as in a marker message.</summary>
		public string Describe() => Component ?? Feature ?? "the same way";
	}

	readonly record struct JointSearch(IReadOnlyList<Joint> Joints, bool PartIsNotInThisModel);

	static IndexedComponent? NamedComponent(ModelContextSummary model, string? name) =>
		name is { Length: > 0 }
			? LearnedTargets.Components(model).FirstOrDefault(component => ComponentFiles.AreTheSamePart(component.Name, name))
			: null;

	static WeldSymbolTemplate Template(System.Text.Json.Nodes.JsonNode? node)
	{
		if (node is System.Text.Json.Nodes.JsonObject value)
		{
			return new WeldSymbolTemplate
			{
				Symbol     = RuleValue.Text(value["symbol"]),
				TextAbove  = RuleValue.Text(value["topRight"]) ?? RuleValue.Text(value["textAbove"]),
				TextBelow  = RuleValue.Text(value["bottomRight"]) ?? RuleValue.Text(value["textBelow"]),
				Symmetric  = RuleValue.Flag(value["symmetric"]),
				FieldWeld  = RuleValue.Flag(value["fieldWeld"])
			};
		}

		return new WeldSymbolTemplate();
	}
}
