using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a view's name-plate label is before the view is recreated, and what putting it back takes.
///
/// A recreated view comes back with the label SolidWorks gives a new view, so the label's name
/// and wording are read first and written back afterwards; anything that cannot be read or
/// restored is reported as a warning.
/// </summary>
internal sealed class ViewLabelIdentity
{
	private enum Held { NoLabel, Label, Unread }   // The view carried none, one whose wording and name were read, or one that could not be read

	/// <summary>
	/// One shared instance serves every view without a label, since it holds nothing.
	/// </summary>
	private static readonly ViewLabelIdentity NoLabel = new(Held.NoLabel);

	private readonly Held _held;
	private readonly string _name;
	private readonly string _wording;
	private readonly string _unread;

	/// <summary>
	/// Empty defaults let each state set only the fields it uses.
	/// </summary>
	private ViewLabelIdentity(Held held, string name = "", string wording = "", string unread = "")
	{
		_held = held;
		_name = name;
		_wording = wording;
		_unread = unread;
	}

	/// <summary>Reads the view's current name-plate label, if it has one.</summary>
	public static ViewLabelIdentity Of(SolidWorks.Interop.sldworks.IView view)
	{
		try
		{
			var label = ViewLabel.Of(view);
			if (label == null) return NoLabel;
			string name = AnnotationOf(label).GetName();
			// A blank name cannot be put back, so it counts as unread.
			return string.IsNullOrWhiteSpace(name)
				? new ViewLabelIdentity(Held.Unread, unread: "its label's name read blank")
				: NoteWording.Of(label) is { } wording
					? new ViewLabelIdentity(Held.Label, name: name, wording: wording)
					// A label is there but its wording cannot be read.
					: new ViewLabelIdentity(Held.Unread, unread: "its label's wording could not be read");
		}
		catch (Exception e) when (!ComConnectionLost.Describes(e))
		{
			// A lost COM connection is let through so the run stops rather than carrying on; any
			// other failure is kept as the reason given in the warning.
			return new ViewLabelIdentity(Held.Unread, unread: $"{e.GetType().Name}: {e.Message}");
		}
	}

	/// <summary>Puts the label back, recording a warning when it cannot be.</summary>
	public void RestoreOn(SolidWorks.Interop.sldworks.IView view, string subject, List<string> warnings)
	{
		if (_held == Held.Unread)
		{
			// Reported rather than passed over quietly.
			warnings.Add($"{subject}: its label could not be read before the re-cut ({_unread}), so it carries the label SolidWorks gave the new view");
			return;
		}
		// A view that had no label needs nothing put back.
		if (_held != Held.Label) return;
		string? outcome = Relabelled(view);
		if (outcome != null) warnings.Add($"{subject}: {outcome}");
	}

	/// <summary>
	/// Writes the recorded wording and name back onto the view's label; returns null when both
	/// took, otherwise what went wrong.
	/// </summary>
	private string? Relabelled(SolidWorks.Interop.sldworks.IView view)
	{
		try
		{
			var label = ViewLabel.Of(view);
			if (label == null) return $"its label '{_name}' did not come back after the re-cut";
			// The wording is written before the name, and what it reports back is compared
			// afterwards rather than read again.
			string result = NoteWording.Put(label, _wording);
			var annotation = AnnotationOf(label);
			// The name is set only when it differs, and is then read back, since setting it may
			// not take.
			if (annotation.GetName() != _name) annotation.SetName(_name);
			string came = annotation.GetName();
			if (came != _name) return $"its label came back as '{came}' where it was '{_name}'";
			// A wording that did not take is reported rather than forced.
			return result == _wording ? null
				: $"its label '{_name}' reads '{result}' where it read '{_wording}'";
		}
		catch (Exception e) when (!ComConnectionLost.Describes(e))
		{
			// Any failure here becomes a warning for this view instead of stopping the repair of
			// the rest.
			return $"its label could not be given back its name '{_name}' after the re-cut ({e.GetType().Name}: {e.Message})";
		}
	}

	/// <summary>
	/// Throwing here lets both callers report a label with no annotation through their own catch.
	/// </summary>
	private static SolidWorks.Interop.sldworks.IAnnotation AnnotationOf(SolidWorks.Interop.sldworks.INote label)
		=> label.GetAnnotation() as SolidWorks.Interop.sldworks.IAnnotation
			?? throw new InvalidOperationException("the label note returned no annotation");
}
