using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Lines a walk's result for the agent, so both tools present one format.
///
/// <para>
/// Every listed entity is described, even one with no length: a drawing arc is perfectly real, and
/// dropping it would leave a gap in the ids a caller reads.
/// </para>
/// </summary>
internal static class EntityListing
{
	/// <summary>How many entity lines <c>list_entities</c> will print.</summary>
	public const int MaxLines = 40;

	const string Separator = " | ";

	/// <summary>
	/// Every fact about one edge, for the caller to judge — which component it came from, how long it is,
	/// and which feature it came from — NEXT to its id.
	///
	/// <para>
	/// Cut off at <see cref="MaxLines"/>, with the remainder said to be there.
	/// </para>
	/// </summary>
	public static string Render(EntityWalk walk)
	{
		var listed = new System.Text.StringBuilder();
		listed.Append(walk.Total).Append(" visible ").Append(walk.Kind).Append("(s) in '").Append(walk.View).Append('\'');

		// With nothing visible, only the unread gaps follow the header line.
		if (walk.Total == 0)
			return Unread(listed, walk).ToString();

		int written = 0;
		foreach (var entity in walk.Entities)
		{
			// Entities beyond MaxLines are counted below rather than printed.
			if (written == MaxLines)
				break;

			listed.Append('\n').Append(Line(entity));
			written++;
		}

		// Total may exceed Entities.Count when the walk stopped early, so omitted counts entities
		// both with and without ids.
		int omitted = walk.Total - written;
		if (omitted > 0)
		{
			// The withheld entities are named by count rather than omitted silently, and those the walk
			// still carried an id for are said apart from those it stopped before.
			listed.Append("\n… and ").Append(omitted).Append(" more, of which ").Append(walk.Entities.Count - written)
				.Append(" carry an id; the walk stops at ").Append(400)
				.Append(" entities, so name a component to see the rest by id");
		}

		return Unread(listed, walk).ToString();
	}

	/// <summary>Says what the walk could not read, under the entities it could — so the count above it is not left to stand for all of them.</summary>
	static System.Text.StringBuilder Unread(System.Text.StringBuilder listed, EntityWalk walk)
	{
		// Unread gaps follow even a truncated list, so they are never cut off by MaxLines.
		foreach (var gap in walk.Unread)
			listed.Append("\nunread — ").Append(gap);

		return listed;
	}

	/// <summary>One entity per line: id, kind and curve type, length, then the component and feature it came from.</summary>
	static string Line(VisibleEntity entity)
	{
		var parts = new List<string>
		{
			entity.Id,

			// The curve type tells a caller which kind of edge an id names before it tries to use it.
			entity.Curve is { } curve ? entity.Kind + " " + curve : entity.Kind
		};

		// An edge with no length gets no length column rather than a zero, so line widths vary.
		if (entity.LengthM is { } length)
			parts.Add(UnitConvert.MillimetreText(length) + " mm");

		// The component and the feature an edge was drawn from appear only when they carry something,
		// rather than padding every line with empty names.
		if (entity.Component is { } component)
			parts.Add(component);

		if (entity.Feature is { } feature)
			parts.Add(feature);

		return string.Join(Separator, parts);
	}
}

/// <summary>The edge an id names, or the refusal that says why none does.</summary>
internal readonly record struct EntityOperand(VisibleEntity? Entity, string? Refusal);
