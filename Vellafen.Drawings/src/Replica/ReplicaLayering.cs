namespace Vellafen.Drawings.Replica;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.Drawings.Contracts.Ddm;

using Vellafen.Drawings.Execution;

/// <summary>
/// The reference's own decision - its layer, or its colour - carried over to
/// the object the replica created, kind by kind.
///
/// Both directions are applied - set toward, and cleared - so the replica
/// follows the reference's setup.
///
/// A layer is reproduced rather than merely reported: the replica's document
/// carries the reference's own <see cref="ReplicaLayers"/>, so a layer name
/// resolves there.
/// </summary>
static class ReplicaLayering
{
	const string NoLayer = "";
	const int FirstLine = 0;
	const int ColourSlot = 0;

	/// <summary>
	/// The reference decided where the object should sit, and how it is drawn,
	/// where it decided either - carried over, rather than derived a second
	/// way at every call site.
	/// </summary>
	public static void Apply(
		IAnnotation annotation,
		IDdmLayered reference,
		List<string> faults)
	{
		// An object the reference left without a layer override keeps whatever the replica gave
		// it. Neither its layer nor its colour is touched.
		if (reference.LayerOverride is null)
			return;

		// The layer is set before the colour. Changing the layer can change what colour the object
		// inherits, so the colour override is settled last.
		Layer(annotation, reference, faults);
		Colour(annotation, reference, faults);
	}

	/// <summary>
	/// Compares the colour the object's first line is drawn in with the
	/// colour of the reference's first line.
	/// </summary>
	public static void Drawn(
		IAnnotation annotation,
		DdmDisplayData reference,
		List<string> faults)
	{
		var colour = LineColour(reference);
		if (colour is null)
			return;
		// Display data with no lines has nothing to compare, so it is skipped silently rather than
		// reported.
		if (annotation.GetDisplayData() is not IDisplayData data || data.GetLineCount() == 0)
			return;
		if (data.GetLineAtIndex3(FirstLine) is not double[] line || line.Length == 0)
			return;

		// The stored value is a double and is truncated to an int, so it can be compared with the
		// reference's colour.
		if ((int)line[ColourSlot] != colour)
			faults.Add($"it draws in colour {(int)line[ColourSlot]} where the reference's draws in {colour}");
	}

	/// <summary>The colour of the first line.</summary>
	/// <remarks>
	/// A reference that read no display data answers <c>null</c> - there is
	/// nothing to compare against - and so does one whose first line is empty.
	/// </remarks>
	static int? LineColour(DdmDisplayData? reference) => reference?.Lines.FirstOrDefault() is [var colour, ..] line ? (int)colour : null;

	static void Layer(IAnnotation annotation, IDdmLayered reference, List<string> faults)
	{
		// A missing layer on either side is treated as the empty name, so null and empty count as
		// the same thing.
		var wanted = reference.Layer ?? NoLayer;
		if (string.Equals(annotation.Layer ?? NoLayer, wanted, StringComparison.Ordinal))
			return;

		// Setting the layer is read back, because the assignment can fail without an error. That
		// happens, for example, when the layer is not defined on the replica's document.
		annotation.Layer = wanted;
		var drawn = annotation.Layer;
		if (!string.Equals(drawn ?? NoLayer, wanted, StringComparison.Ordinal))
			faults.Add("it sits on " + Named(drawn) + " where the reference's sits on " + Named(wanted));
	}

	static void Colour(IAnnotation annotation, IDdmLayered reference, List<string> faults)
	{
		// The reference fixed its own colour. The colour is applied only when the override flag or
		// the value differs, and then both are checked afterwards.
		if (AnnotationLayerOverride.ExplicitColour(reference) is { } colour)
		{
			if (AnnotationLayerOverride.OverridesColour(annotation.LayerOverride)
				&& annotation.Color == colour)
				return;

			annotation.Color = colour;
			if (!AnnotationLayerOverride.OverridesColour(annotation.LayerOverride)
				|| annotation.Color != colour)
				faults.Add($"its own colour {colour} did not hold");
			return;
		}

		// The reference takes its colour from the layer or the system. Only the colour bit of the
		// override is cleared, and any other override bits stay set.
		if (!AnnotationLayerOverride.OverridesColour(annotation.LayerOverride))
			return;

		annotation.LayerOverride &= ~(int)swLayerOverride_e.swLayerOverride_Color;
		if (AnnotationLayerOverride.OverridesColour(annotation.LayerOverride))
			faults.Add($"it keeps its own colour {annotation.Color} where the reference's takes its layer's or the system's");
	}

	static string Named(string? layer) =>
		!string.IsNullOrEmpty(layer) ? "layer '" + layer + "'" : "no layer";
}
