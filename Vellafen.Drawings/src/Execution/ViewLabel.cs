using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Finds a drawing view's name-plate label: the first of the view's notes whose wording reads
/// as a view label.
/// </summary>
internal static class ViewLabel
{
	/// <summary>All notes attached to the view, whether or not they are a label.</summary>
	public static IReadOnlyList<SolidWorks.Interop.sldworks.INote> NotesOf(SolidWorks.Interop.sldworks.IView view)
		=> (view.GetNotes() as object[] ?? Array.Empty<object>()).OfType<SolidWorks.Interop.sldworks.INote>().ToList();

	/// <summary>A view's label, or null when it carries none.</summary>
	public static SolidWorks.Interop.sldworks.INote Of(SolidWorks.Interop.sldworks.IView view)
		=> NotesOf(view).FirstOrDefault(IsLabel);

	/// <summary>True when the note's wording is one a view's name-plate is written with.</summary>
	public static bool IsLabel(SolidWorks.Interop.sldworks.INote note)
		=> DdmNotes.IsViewLabelText(NoteWording.Of(note));
}
