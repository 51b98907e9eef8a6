namespace Vellafen.Drawings.Replica;

using SolidWorks.Interop.sldworks;

using Vellafen.Drawings.Contracts.Ddm;

/// <summary>
/// How the replica's document is made to carry the reference's own layers -
/// its name, description, colour, style, width, visibility and printing - so
/// that an object the reference placed on a layer has that layer to sit on
/// in the replica.
/// </summary>
static class ReplicaLayers
{
	const string Phase = "sheet";
	const string LayersElement = "layers";
	const int Created = 1;
	const int Unset = 0;

	/// <summary>Defines the reference's layers on the replica's document.</summary>
	/// <remarks>
	/// Only noted when the reference read no layer table at all - which is the
	/// answer a reference learned before layers were read gets - and a no-op
	/// when the table it read is empty.
	/// </remarks>
	static void Build(ReplicaContext context)
	{
		// A null table means layers were never read. This is different from an empty table, which
		// means the reference had no layers.
		if (context.Reference.Document.Layers is not { } layers)
		{
			context.Log.Note(Phase, LayersElement, "the reference's layers were not read when it was learned");
			return;
		}
		if (layers.Count == 0)
			return;
		if (context.Doc.GetLayerManager() is not ILayerMgr manager)
		{
			context.Log.Missed(Phase, LayersElement, "the replica drawing has no layer manager");
			return;
		}

		var added = new List<string>();
		var faults = new List<string>();
		foreach (var wanted in layers)
		{
			if (manager.GetLayer(wanted.Name) is not ILayer actual)
			{
				// A layer is looked up again after AddLayer reports it was created. Any other
				// return value, or a failed lookup, counts as a failure to add.
				actual = manager.AddLayer(
					wanted.Name,
					wanted.Description ?? string.Empty,
					wanted.Color ?? Unset,
					wanted.Style ?? Unset,
					wanted.Width ?? Unset) == Created
					&& manager.GetLayer(wanted.Name) is ILayer created
					? created
					: null!;
				if (actual is null)
				{
					faults.Add($"'{wanted.Name}' could not be added");
					continue;
				}

				added.Add(wanted.Name);
			}

			// Properties are conformed on every layer, new or existing, because creation may not
			// honour all of them.
			if (Conform(actual, wanted) is { } fault)
				faults.Add($"'{wanted.Name}' {fault}");
		}

		var summary = added is { Count: > 0 } defined
			? $"added {string.Join(", ", defined.Select(name => "'" + name + "'"))} of the reference's {layers.Count} layer(s)"
			: $"all {layers.Count} of the reference's layer(s) are defined";
		// Any fault lowers the whole element to approximate, with the summary followed by each
		// fault.
		if (faults.Count == 0)
			context.Log.Done(Phase, LayersElement, summary);
		else
			context.Log.Approximate(Phase, LayersElement, summary + "; " + string.Join("; ", faults));
	}

	/// <summary>
	/// Drives a layer already present to the reference's properties, and names
	/// any of those that would not hold - <c>null</c> when they all did.
	/// </summary>
	/// <remarks>
	/// Reporting what would not hold beats claiming a conformance it did not achieve.
	/// </remarks>
	static string? Conform(ILayer drawn, DdmLayer wanted)
	{
		// Each property is written only when it differs, and only when the reference recorded it.
		if (wanted.Color is { } colour)
			if (drawn.Color != colour) drawn.Color = colour;
		if (wanted.Style is { } style)
			if (drawn.Style != style) drawn.Style = style;
		if (wanted.Width is { } width)
			if (drawn.Width != width) drawn.Width = width;
		if (wanted.Visible is { } shown)
			if (drawn.Visible != shown) drawn.Visible = shown;
		if (wanted.Printable is { } printed)
			if (drawn.Printable != printed) drawn.Printable = printed;

		// Every property is read back after all the writes, so a value the document rejected or
		// changed is reported instead of assumed.
		var faults = new List<string>();
		if (wanted.Color is { } expectedColour && drawn.Color != expectedColour)
			faults.Add($"draws in colour {drawn.Color} not {expectedColour}");
		if (wanted.Style is { } expectedStyle && drawn.Style != expectedStyle)
			faults.Add($"has line style {drawn.Style} not {expectedStyle}");
		if (wanted.Width is { } expectedWidth && drawn.Width != expectedWidth)
			faults.Add($"has line weight {drawn.Width} not {expectedWidth}");
		if (wanted.Visible is { } expectedShown && drawn.Visible != expectedShown)
			faults.Add(expectedShown ? "stays hidden" : "stays shown");
		if (wanted.Printable is { } expectedPrinted && drawn.Printable != expectedPrinted)
			faults.Add(expectedPrinted ? "does not print" : "prints");

		return faults.Count == 0 ? null : string.Join(", ", faults);
	}

	/// <summary>The element under audit.</summary>
	public static ReplicaElement Element { get; } = new(Phase, LayersElement, Build, ReplicaKinds.Layers);
}
