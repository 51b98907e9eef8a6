namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Parses and resolves the entity ids a tool is given as operands.
/// </summary>
internal static class EntityOperands
{
	/// <summary>
	/// An operand given as an id: the handle, or a refusal naming why it is not one.
	///
	/// <para>
	/// The ids <c>list_entities</c> prints, never bare indices.
	/// </para>
	/// </summary>
	public static EntityHandle? Parse(string tool, string? entityId, string viewName, out string? refusal)
	{
		refusal = null;
		// A null id fails TryParse and is reported with an empty pair of quotes.
		if (!EntityHandle.TryParse(entityId, out var parsed))
		{
			refusal = $"RC-BAD-ENTITY-ID: {tool}: '{entityId}' is not an entity id — list_entities names them as " +
				$"e:<view>:<n>{EntityHandle.FingerprintSeparator}<fingerprint>, and the fingerprint is what proves the id still names " +
				"the same edge";
			return null;
		}

		if (!parsed.IsIn(viewName))
		{
			refusal = $"RC-BAD-ENTITY-ID: {tool}: entity '{entityId}' belongs to view '{parsed.View}', not '{viewName}'";
			return null;
		}

		return parsed;
	}

	/// <summary>
	/// Finds the entity an id names, or says why none of them is — a stale id, or one that describes more
	/// than one entity away from its index.
	/// </summary>
	public static EntityOperand Find(string tool, EntityWalk walk, EntityHandle handle)
	{
		var lookup = EntityResolver.Find(walk.Entities, handle);
		if (lookup.Entity is { } described)
			return new(described, null);

		// Ambiguous means the fingerprint matches several entities and none sits at the handle's
		// index; stale means it matches none.
		return new(null, lookup.Ambiguous
			? $"RC-AMBIGUOUS-ENTITY: {tool}: '{handle}' describes {lookup.Described.Count} of " +
				$"the {walk.Kind}s '{walk.View}' shows, and none of them sits at index {handle.Index} any more — " +
				"re-run list_entities and take the id it prints now"
			: $"RC-STALE-ENTITY: {tool}: no {walk.Kind} of '{walk.View}' is the one '{handle}' names " +
				$"(the view shows {walk.Total}) — the view has changed since list_entities read it, or the id was " +
				$"minted for a different component, or for a kind other than {walk.Kind}; re-run list_entities on " +
				"this view and take the id it prints now");
	}

	/// <summary>
	/// Every id in <paramref name="ids"/> resolved, in order, or the edges resolved so far and the first
	/// failing id's refusal.
	/// </summary>
	public static (IReadOnlyList<VisibleEntity> Edges, string? Refusal) Resolve(
		string tool, EntityWalk walk, string viewName, IReadOnlyList<string> ids)
	{
		var edges = new List<VisibleEntity>(ids.Count);
		// Resolution stops at the first bad id; the edges already found are returned so the caller
		// can see how far it got.
		foreach (string id in ids)
		{
			var handle = Parse(tool, id, viewName, out string? refusal);
			if (handle is not { } parsed)
				return (edges, refusal);

			var operand = Find(tool, walk, parsed);
			if (operand.Entity is not { } edge)
				return (edges, operand.Refusal);

			// Duplicate ids are not merged; the same edge is added once per occurrence.
			edges.Add(edge);
		}

		return (edges, null);
	}
}
