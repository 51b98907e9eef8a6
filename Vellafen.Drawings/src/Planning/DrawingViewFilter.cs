using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// <c>omit_view_kinds</c> removes the named view kinds from the plan before
/// the build, so the views are never created.
/// </summary>
public static class DrawingViewFilter
{
	/// <summary>
	/// The view kind a sheet-metal part's drawing cannot be without; a request
	/// to omit it leaves it standing.
	/// </summary>
	public const string FlatPatternKind = "flat_pattern";

	public static void Apply(DrawingPlan plan, DrawingRequest request)
	{
		// With no omit list there is nothing to drop, so the dimension plan is left untouched as
		// well.
		if (plan is null || request is null || request.OmitViewKinds is not { Count: > 0 })
			return;
		var mandatoryKind = RequiresFlatPattern(plan) ? FlatPatternKind : null;
		foreach (var sheet in plan.Sheets)
			FilterSheet(sheet, request.OmitViewKinds, plan.Balloons?.TargetViewId, mandatoryKind);
		// Ids are collected after every sheet is filtered, so a dimension entry survives if its
		// view survives on any sheet.
		var survivingIds = new HashSet<string>(
			plan.Sheets.SelectMany(s => s.Views)
				.Where(v => v.Id is not null).Select(v => v.Id!),
			StringComparer.OrdinalIgnoreCase);
		// The dimension plan must not outlive the views it is keyed on: it was
		// built over the pre-filter plan and can carry entries for a dropped view.
		plan.AnnotationPolicy?.DimensionPlan?.Views.RemoveAll(v => !survivingIds.Contains(v.ViewId));
	}

	/// <summary>
	/// Whether the plan's model is a sheet-metal part, whose flat pattern is
	/// required.
	/// </summary>
	private static bool RequiresFlatPattern(DrawingPlan plan) =>
		string.Equals(plan.Meta?.DrawingType, "sheet_metal_part", StringComparison.OrdinalIgnoreCase);

	private static void FilterSheet(
		DrawingSheetPlan sheet, IReadOnlyList<string> omitKinds, string? pinnedViewId,
		string? mandatoryKind = null)
	{
		var views = sheet.Views;
		// An empty sheet is left as it is.
		if (views.Count == 0) return;
		var omit = new HashSet<string>(omitKinds, StringComparer.OrdinalIgnoreCase);
		// The view the balloons target stays, and so does the mandatory kind
		// (the model type's default view).
		var adjusted = views.Where(v => (!string.IsNullOrEmpty(pinnedViewId) &&
									     string.Equals(v.Id, pinnedViewId, StringComparison.OrdinalIgnoreCase)) ||
								        (mandatoryKind is not null &&
									      string.Equals((v.Kind ?? "").ToLowerInvariant(), mandatoryKind,
										      StringComparison.OrdinalIgnoreCase)) ||
								        !omit.Contains((v.Kind ?? "").ToLowerInvariant())).ToList();
		// Nothing was omitted, so parent links stay exactly as planned.
		if (adjusted.Count == views.Count) return;
		// When every view would go, the sheet keeps all of its original views rather than none.
		if (adjusted.Count == 0) return; // a sheet cannot be left empty
		// A dependent view whose parent was dropped is re-parented onto a
		// surviving base, or dropped with it.
		var surviving = new HashSet<string>(adjusted.Where(s => s.Id is not null).Select(s => s.Id!),
			StringComparer.OrdinalIgnoreCase);
		// Promote BEFORE deciding drops: a sheet whose only base got cut must
		// have its remaining orthographic survivor promoted first, or the
		// drop-sweep would call every RequiresParent survivor orphaned and empty
		// the sheet before promotion can run (front omitted -> top standing next
		// to a perspective render).
		if (adjusted.Any(RequiresParent) && !adjusted.Any(IsUsableBase))
		{
			// Base promotion when none survives: the highest-ranked surviving
			// orthographic view, on its kind's standard model view.
			var successor = adjusted
				.Where(v => OrthographicKinds.Contains((v.Kind ?? "").ToLowerInvariant()))
				.OrderBy(v => PromotionRank(v.Kind)).FirstOrDefault();
			// Views are records, so the promoted copy replaces the old one at the same position.
			if (successor is not null) adjusted[adjusted.IndexOf(successor)] = PromoteToBase(successor);
		}
		// The first usable base in sheet order becomes the new parent for orphans.
		var base0 = adjusted.FirstOrDefault(IsUsableBase)?.Id;
		for (var i = 0; i < adjusted.Count; i++)
		{
			var v = adjusted[i];
			if (!RequiresParent(v)) continue;
			// Views whose parent survived keep their own parent, even when it is not base0.
			if (v.ParentViewId is not null && surviving.Contains(v.ParentViewId)) continue;
			// Otherwise re-parent onto the surviving orthographic base.
			if (base0 is not null && !string.Equals(v.Id, base0, StringComparison.OrdinalIgnoreCase))
				adjusted[i] = WithParent(v, base0);
		}
		// A dependent view whose parent still did not survive is dropped.
		adjusted.RemoveAll(v => RequiresParent(v) && (v.ParentViewId is null || !surviving.Contains(v.ParentViewId)));
		// Dropping orphans can empty the list; the sheet then keeps its original views.
		if (adjusted.Count == 0) { return; } // see above — never leave a sheet empty
		// The list is changed in place, so holders of sheet.Views see the result.
		sheet.Views.Clear();
		sheet.Views.AddRange(adjusted);
	}

	/// <summary>
	/// Order in which surviving orthographic views are promoted to base.
	/// </summary>
	private static readonly string[] BasePromotionPriority =
		["front", "right", "top", "left", "bottom", "back"];

	/// <summary>True when the view is created from a parent view.</summary>
	private static bool RequiresParent(DrawingViewSpec v) =>
		v.CreationIntent is "projected_from_parent" or "section_from_parent";

	/// <summary>A standard orthographic view that can serve as a parent base.</summary>
	private static bool IsUsableBase(DrawingViewSpec v) =>
		v.CreationIntent is "named_model_view" &&
		OrthographicKinds.Contains((v.Kind ?? "").ToLowerInvariant());

	/// <summary>
	/// Case-insensitive, yet callers still lowercase kinds first to match the omit set.
	/// </summary>
	private static readonly HashSet<string> OrthographicKinds = new(StringComparer.OrdinalIgnoreCase)
	{ "front", "top", "right", "left", "bottom", "back" };

	/// <summary>Lower rank = preferred successor.</summary>
	private static int PromotionRank(string? kind)
	{
		var idx = Array.IndexOf(BasePromotionPriority, (kind ?? "").ToLowerInvariant());
		// Unknown kinds rank last; OrthographicKinds and the priority list hold the same six, so
		// all survivors rank.
		return idx < 0 ? int.MaxValue : idx;
	}

	/// <summary>The survivor becomes a base on its kind's standard model view,
	/// falling back to its own model view name.</summary>
	private static DrawingViewSpec PromoteToBase(DrawingViewSpec v) =>
		v with { CreationIntent = "named_model_view",
			ModelViewName = DrawingPlanner.StandardViewName(v.Kind) ?? Supplied.Text(v.ModelViewName),
			ParentViewId = null };

	/// <summary>
	/// Only the parent changes; the creation intent stays projected or section.
	/// </summary>
	private static DrawingViewSpec WithParent(DrawingViewSpec v, string parentId) =>
		v with { ParentViewId = parentId };
}
