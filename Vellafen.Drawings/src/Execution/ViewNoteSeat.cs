namespace Vellafen.Drawings.Execution;

/// <summary>The room a note may be seated in.</summary>
/// <remarks>
/// <see cref="SafeArea"/> is the sheet's safe area, or nothing when none is known, and <see cref="SheetW"/>/<see cref="SheetH"/>
/// are the sheet's size. <see cref="Gap"/> is the clearance kept from occupied zones.
/// </remarks>
internal sealed record NoteRoom(SheetFormatCatalog.Zone? SafeArea, double SheetW, double SheetH, double Gap);

/// <summary>The seat a note was given, what held it off its asked-for spot, and whether it moved.</summary>
/// <remarks>
/// Blocker is what held it off the spot it asked for (null when nothing did), Shifted whether
/// it ended up elsewhere, and Written the move made to put it there.
/// </remarks>
internal readonly record struct SeatedNote(double[] Box, double[] Blocker, bool Shifted, AnnotationPositionWriter.Move Written);

/// <summary>
/// Seats a note beside its view, centred on it, clear of the other occupied zones.
/// </summary>
internal static class ViewNoteSeat
{
	/// <summary>
	/// How far, in metres, a seat may sit from the asked-for spot and still count as not moved.
	/// </summary>
	private const double SameSpotMetres = 1e-9;

	/// <summary>
	/// Seats the note above or below the view's outline, within <paramref name="room"/>, keeping
	/// clear of <paramref name="occupied"/> by <see cref="NoteRoom.Gap"/>. The note's size is read
	/// from the note itself, or taken from <paramref name="unread"/> when it cannot be read.
	/// </summary>
	public static SeatedNote Beside(SolidWorks.Interop.sldworks.INote note, SolidWorks.Interop.sldworks.IAnnotation annotation,
		double[] outline, double edge, bool above, (double W, double H) unread,
		NoteRoom room, IReadOnlyList<double[]> occupied)
	{
		(double w, double h) = SheetNoteReader.NoteExtent(note) is { } read
			? (RectGeometry.Width(read), RectGeometry.Height(read))
			: unread;
		// Above the view the note's top sits one note height over the edge, so its bottom rests on
		// the edge; below it the top sits on the edge.
		double y = above ? edge + h : edge;
		// This centres the note horizontally on the view's outline.
		double x = RectGeometry.CentreX(outline) - w / 2;
		(double seatX, double seatY, double[]? blocker) = NoteAnchorPolicy.SeatBesideItsView(
			x, y, w, h, outline, room.SafeArea, room.SheetW, room.SheetH, occupied, room.Gap);
		// The note is written at the policy's seat, which may differ from the asked-for spot.
		var moved = AnnotationPositionWriter.To(annotation, seatX, seatY);
		// Shifted when the seat differs from the spot asked for in either direction.
		bool shifted = Math.Abs(seatY - y) > SameSpotMetres || Math.Abs(seatX - x) > SameSpotMetres;
		// The box is built at the seat, not the asked-for spot, so later notes avoid where this
		// one really is.
		return new(NoteAnchorPolicy.BoxAt(seatX, seatY, w, h), blocker, shifted, moved);
	}
}
