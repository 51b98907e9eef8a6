namespace Vellafen.Drawings.Execution;

using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

/// <summary>
/// <para>
/// The insert and re-list of a drawing BOM table's template-borne options:
/// its kind, its numbering, whether it groups by configuration, and the
/// assembly configuration its rows list.
/// </para>
/// <para>
/// The list-of-configurations option is the one SolidWorks keeps behind a
/// document lock (0x80048259): an insert or an update cannot set it, and
/// the column sets the same for the same reason. A standard's standard
/// therefore fills it where the BOM names a configuration to list, and
/// does not otherwise: a sheet a caller did not ask for gains nothing.
/// </para>
/// <para>
/// A BOM's position (on an insert, <see cref="Insert"/>'s own arguments, or
/// as part of the <see cref="BomTableShape"/> a removed BOM comes back
/// with) is the same, and the same lock's to refuse: a BOM has no places
/// of its own and SolidWorks has no way to reposition one, so where a
/// caller asks a BOM goes where it was, as an insert lands it in the
/// standard's own corner.
/// </para>
/// <para>
/// A BOM takes no keep-out inputs of its own, unlike a borderless table's
/// insert: its no-overlap here leans on
/// <see cref="DrawingEditKeepOutGuard.WholeSheet"/>, backed by the
/// generation-time check (<see cref="SheetContentCheck.WholeSheet"/>),
/// which already covers the BOM brief holds read-only rather than
/// ever placed.
/// </para>
/// </summary>
internal static class BomTableWriter
{
	/// <summary>
	/// The model's own place for a BOM at an insert. A BOM refuses
	/// whatever it is asked: its position, and so its anchor (not a
	/// corner of one), sit behind a document lock nothing can take
	/// off, and the one way to reposition it is to switch off its own
	/// real view association, which costs what that view's numbering
	/// carries down with it. So a requested place never applies: a BOM
	/// lands where its shape said, at the sheet's own corner, any
	/// place left out.
	/// </summary>
	public static IBomTableAnnotation? Insert(IView view, bool anchored, double x, double y, swBOMConfigurationAnchorType_e anchor, string? configuration, BomTableShape shape)
		=> view.InsertBomTable4(anchored, x, y, (int)anchor,
			(int)shape.BomType, ListedConfiguration(view, configuration), BomTemplate.Standard(),
			false, (int)shape.Numbering, shape.DetailedCutList);

	/// <summary>
	/// The configuration a BOM is inserted to list, falling back to the
	/// view's own <see cref="IView.ReferencedConfiguration"/> where the
	/// request names none, and to "" (the model's active configuration)
	/// where the view holds none either.
	/// </summary>
	public static string ListedConfiguration(IView view, string? stated)
		=> Supplied.Text(stated) ?? Supplied.Text(view.ReferencedConfiguration) ?? "";

	/// <summary>
	/// Whether a BOM is kept linked to the view whose number is placed as
	/// an (anchored) balloon: this repo's normal read-back only ever
	/// echoes a choice the caller made explicitly, this instead applies
	/// one whenever a BOM got inserted, because numbering a balloon
	/// against an unlinked view silently numbers nothing useful. With no
	/// link a balloon against a real assembly view reads 0 regardless of
	/// how many rows the BOM lists, which reads as a broken drawing rather than an
	/// unfinished command. Switching the link off is the one way
	/// SolidWorks refuses to keep positioning a BOM by hand, dropping
	/// its item numbers with it: an assembly sheet's table falls back to
	/// this same corner either way, and a balloon stopped seeing its
	/// rows is the worse of the two trades.
	/// </summary>
	public static ComRead<bool> LinkBalloons(IView view, string bomName)
		=> bomName.Length == 0
			? ComRead<bool>.Unsupported("IView.SetKeepLinkedToBOM", "the BOM reports no name to link balloons to")
			: ComRead.Attempt("IView.SetKeepLinkedToBOM", () => view.SetKeepLinkedToBOM(true, bomName));

	/// <summary>
	/// A BOM table already on this sheet to update in place instead of
	/// guessing where to put another: <see cref="InsertBomTable4"/>
	/// itself answers the <em>n</em>th time a second insert finds one
	/// already there as "already exists", so every arrival of the standard's
	/// BOM checks first rather than leaning on that error alone. Name
	/// identity is no longer the yardstick (see <see cref="DrawingTableKinds"/>).
	/// </summary>
	public static IBomTableAnnotation? FindOnCurrentSheet(IDrawingDoc drawing)
		=> (from table in DrawingTableEditOps.TablesOnCurrentSheet(drawing)
		    where DrawingTableKinds.Is(table.Kind, "bom")
		    select table.Table as IBomTableAnnotation).FirstOrDefault(bom => bom is not null);
}
