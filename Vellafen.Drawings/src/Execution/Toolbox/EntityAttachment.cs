using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Resolving <c>entityId</c> to an edge, selecting it, and reading what an annotation finished up attached to
/// — the two ends of the entity-attachment story.
///
/// <para>
/// <see cref="Select"/> is the placement end: it walks the named view's visible edges, finds the one the
/// handle names (or the longest one when there is no handle), and selects it.
/// </para>
///
/// <para>
/// <see cref="Check"/> is the receipt end: it does not ask what the caller said the leader attached to, it
/// asks the annotation —
/// <a href="https://help.solidworks.com/2025/English/api/sldworksapi/SOLIDWORKS.Interop.sldworks~SOLIDWORKS.Interop.sldworks.IAnnotation~GetAttachedEntities3.html"><c>IAnnotation.GetAttachedEntities3</c></a>
/// — through <see cref="AttachedEntityReader"/>, which also names the component under the hit.
/// </para>
/// </summary>
internal static class EntityAttachment
{
	/// <summary>
	/// Names the one view an attach runs in — the request's view, or <paramref name="insteadOfTheNamedView"/>
	/// when given — including, when it carries a handle, that the handle names an edge in THIS view before
	/// anyone walks it.
	/// </summary>
	public static AttachTarget Resolve(IDrawingDoc drawing, string tool, DrawingEditRequest request,
		bool anyInstanceWillDo = false, string? insteadOfTheNamedView = null)
	{
		// The override replaces the view for both the handle check and the walk, so an id minted
		// in the request's view is refused when another view is named.
		string viewName = insteadOfTheNamedView ?? request.ViewName;
		if (request.EntityId is null)
		{
			var view = ViewTarget.Resolve(drawing, tool, viewName, request.Component, anyInstanceWillDo);
			return new(view.View, view.Component, null, view.Refusal);
		}

		// A malformed id is refused before any view is resolved, so the caller hears about the id
		// rather than about the view.
		if (!EntityHandle.TryParse(request.EntityId, out var handle))
		{
			return new(null, null, null, $"RC-BAD-ENTITY-ID: {tool}: '{request.EntityId}' is not an entity " +
				$"id — list_entities names them as e:<view>:<n>{EntityHandle.FingerprintSeparator}<fingerprint>, " +
				"and the fingerprint is what proves the id still names the same edge");
		}

		// The view name in the id is compared case-insensitively; an id from another view is
		// refused here, before its edges are walked.
		if (!handle.IsIn(viewName))
		{
			return new(null, null, null, $"RC-BAD-ENTITY-ID: {tool}: entity '{request.EntityId}' belongs to " +
				$"view '{handle.View}', not '{viewName}'");
		}

		var target = ViewTarget.Resolve(drawing, tool, viewName, request.Component,
			anyInstanceWillDo);
		return new(target.View, target.Component, handle, target.Refusal);
	}

	/// <summary>
	/// Selects the one visible edge <paramref name="request"/> names and records it on the context's
	/// selection. Caller must have <paramref name="context"/>'s undo transaction open.
	/// </summary>
	public static AttachedEdge Select(ToolContext context, string tool, DrawingEditRequest request,
		IReadOnlyList<string> members, System.Diagnostics.Stopwatch clock, bool anyInstanceWillDo = false,
		string? insteadOfTheNamedView = null)
	{
		var warnings = new List<string>();

		var named = Resolve(context.Drawing, tool, request, anyInstanceWillDo, insteadOfTheNamedView);
		if (named.Refusal is not null)
			return AttachedEdge.Blocked(ToolReceipt.Refused(named.Refusal, clock.ElapsedMilliseconds), warnings);

		// This activates the view Resolve used, so with insteadOfTheNamedView the activated view and
		// the walked view are the same.
		string viewName = insteadOfTheNamedView ?? request.ViewName;
		var scope = ActiveViewScope.Activate(context.Drawing, viewName, warnings);
		if (!scope.Activated)
		{
			return AttachedEdge.Blocked(ToolReceipt.Failed(
				tool + ": view '" + viewName + "' could not be activated, so the annotation would not have " +
				"attached inside it", clock.ElapsedMilliseconds, members), warnings, scope);
		}

		// A pick left over from before — an earlier call's edge, a note — would be attached alongside the
		// one this call selects, which is not what "the annotation attaches to entityId" means. The
		// transaction is already open, so it unwinds with the rest.
		context.Doc.ClearSelection2(true);

		// The walk is capped at 400 edges, the same figure EntityListing reports as the point
		// where the walk stops.
		var walk = EntityResolver.Walk(named.View, viewName, named.Component,
			swViewEntityType_e.swViewEntityType_Edge, 400);
		if (walk.Diagnostic is not null)
			return AttachedEdge.Blocked(ToolReceipt.Failed(tool + ": " + walk.Diagnostic, clock.ElapsedMilliseconds, members), warnings, scope);

		// Pick runs only after the selection is cleared, so an early refusal here leaves the
		// earlier pick cleared but nothing new selected.
		var (edge, refusal) = Pick(walk, named, tool, request.Component);
		if (edge is null)
			return AttachedEdge.Blocked(ToolReceipt.Refused(refusal!, clock.ElapsedMilliseconds), warnings, scope);

		// append: false replaces rather than adds, which keeps a single edge selected even if the
		// clear above left anything behind.
		var selected = edge.Select(append: false);
		if (!selected.ValueOr(false))
		{
			return AttachedEdge.Blocked(ToolReceipt.Failed(
				$"{tool}: edge {edge.Id} could not be selected ({selected.WhyFalse()}), so the annotation would " +
				"have attached to nothing", clock.ElapsedMilliseconds, members), warnings, scope);
		}

		// ExpectedComponent reads this recorded edge later in Check, so recording must follow a
		// successful select.
		context.Selection.Record(edge);
		return AttachedEdge.Selected(scope, edge, warnings);
	}

	/// <summary>Reads what <paramref name="annotation"/> attached to, and reports what did not come back.</summary>
	public static AttachmentCheck Check(IAnnotation annotation, ToolContext context,
		DrawingEditRequest request, string subject)
	{
		var leaders = ComRead.Attempt("IAnnotation.GetLeaderCount", () => annotation.GetLeaderCount());
		if (!leaders.IsMeasured)
			return new(leaders.Describe(), null);

		// A count read as zero or negative means no leader; both are treated as nothing attaching
		// the annotation to the view.
		if (leaders.Value < 1)
		{
			return new($"{subject} has no leader — it was placed but nothing attaches it to '{request.ViewName}'",
				null);
		}

		var entities = ComRead.Attempt("IAnnotation.GetAttachedEntities3",
			() => annotation.GetAttachedEntities3() as object[]);
		if (!entities.IsMeasured)
			return new(entities.Describe(), null);

		// The note's own drawing component, read from the annotation.
		var owner = AttachmentOwner.Of(annotation);
		// A null array from the API reads as empty, and null slots are dropped, so either case
		// ends in "attaches to nothing".
		var attachments = (entities.Value ?? [])
			.Where(entity => entity is not null)
			.Select(entity => AttachedEntityReader.Classify(entity!, owner))
			.ToList();
		if (attachments.Count == 0)
			return new($"the leader of {subject} attaches to nothing", null);

		var expectedComponent = ExpectedComponent(context, request);
		// Only the first hit with a component is compared; when none has one, first is null and
		// NamesOf compares against an empty name.
		var first = attachments.FirstOrDefault(attachment => attachment.Component is not null);
		if (expectedComponent is not null &&
			!NamesOf(first).Answers(expectedComponent))
		{
			return new($"the leader attaches to {(first is null ? "no component" : "'" + first.Component + "'")}, " +
				$"not '{expectedComponent}'", null);
		}

		// The unknown-kind refusal applies only when no component was expected; with an expected
		// component, a matching component is enough.
		if (expectedComponent is null && attachments.All(attachment => attachment.Kind == "unknown"))
			return new("the leader attaches to an entity of unknown kind", null);

		// The receipt describes only the first hit, even when the leader attached to several.
		return new(Unverified: null, $"{leaders.Value} leader on {Describe(attachments[0])}");
	}

	/// <summary>Says one edge as its id, its curve, its length, and its component — the toolbox's edge vocabulary.</summary>
	public static string Describe(VisibleEntity entity) =>
		$"{entity.Id} ({entity.Curve ?? entity.Kind}{(entity.LengthM is { } length ? " " + Millimetres(length) + " mm" : "")}" +
		$"{(entity.Component is { } owner ? " of " + owner : "")})";

	/// <summary>One attached hit — kind, curve, component and feature, in that order.</summary>
	static string Describe(DdmAttachment attachment) =>
		attachment.Kind + (attachment.Curve is { } curve ? " " + curve : "") +
		(attachment.Component is { } component ? " of " + component : "") +
		(attachment.Feature is { } feature ? " (" + feature + ")" : "");

	/// <summary>
	/// Finds the named edge and says why there is none if there is not.
	///
	/// <para>
	/// With an id, the edge the handle's fingerprint describes; an id that describes none, or more than one
	/// away from its index, is a refusal. With no id, the longest edge of <see cref="EntityResolver.LongestFirst"/>.
	/// </para>
	/// </summary>
	static (VisibleEntity? Entity, string? Refusal) Pick(EntityWalk walk, AttachTarget target, string tool,
		string? component)
	{
		// With a handle the edge must match its fingerprint; there is no fallback to the longest
		// edge.
		if (target.Entity is { } handle)
		{
			var lookup = EntityResolver.Find(walk.Entities, handle);
			if (lookup.Entity is { } described)
				return (described, null);

			return lookup.Ambiguous
				? (null, $"RC-AMBIGUOUS-ENTITY: {tool}: '{handle}' describes {lookup.Described.Count} of " +
					$"the edges '{walk.View}' shows, and none of them sits at index {handle.Index} any more — " +
					"re-run list_entities and take the id it prints now")
				: (null, $"RC-STALE-ENTITY: {tool}: no edge of '{walk.View}' is the one '{handle}' names " +
					$"(the view shows {walk.Total}) — the view has changed since list_entities read it, or the id was " +
					"minted from a different component; re-run list_entities");
		}

		// With no id, the longest edge is taken; edges without a readable length cannot win, which
		// is why the refusal names "readable length".
		var longest = EntityResolver.LongestFirst(walk.Entities).FirstOrDefault();
		var ofWhat = component is null ? "" : "of '" + component + "' ";
		return longest is null
			? (null, $"RC-NO-ENTITY: {tool}: '{walk.View}' shows no edge {ofWhat}with a readable length " +
				$"— {EdgeCensus.Of(walk)}")
			: (longest, null);
	}

	/// <summary>The names the component under an attached hit answers to.</summary>
	static ComponentNames NamesOf(DdmAttachment? attachment) =>
		new(attachment?.Component ?? "", attachment?.ComponentPath);

	/// <summary>
	/// What the attach call asked for: the selected edge's component when the call named an entity, the
	/// caller's <c>component</c> when it did not.
	/// </summary>
	static string? ExpectedComponent(ToolContext context, DrawingEditRequest request) =>
		request.EntityId is not null ? context.Selection.Selected?.Component : Supplied.Text(request.Component);

	/// <summary>
	/// One decimal place at most, with invariant culture so the receipt reads the same on any
	/// locale, e.g. 0.01234 m reads "12.3".
	/// </summary>
	static string Millimetres(double metres) =>
		UnitConvert.MetersToMm(metres).ToString("0.#", CultureInfo.InvariantCulture);
}
