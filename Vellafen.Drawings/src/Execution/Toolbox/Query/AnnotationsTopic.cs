using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// The committed annotation records in view and component scope, ordered by sheet, owner view,
/// notes before weld symbols, then table order. Each record carries structured columns and one
/// fenced text column; weld text slots are joined in key order. Format-owned notes are skipped.
/// </summary>
internal static class AnnotationsTopic
{
	/// <summary>
	/// Unused here; appears as a sentinel for an absent sheet or view level.
	/// </summary>
	private const int SheetLevel = -1;
	/// <summary>
	/// Notes rank before weld symbols within the same sheet and view.
	/// </summary>
	private const int NoteRank = 0;
	private const int WeldRank = 1;
	private const string SlotSeparator = ": ";

	/// <summary>
	/// Each source keeps its own table index so ties within a rank keep table order after merging.
	/// </summary>
	public static IEnumerable<QueryItem> Items(QueryScope scope) =>
		scope.Ddm.Notes
			.Select((note, index) => (note, index))
			.Where(entry => entry.note.FormatOwned != true && scope.InView(entry.note.OwnerView)
				&& scope.OnComponent(entry.note.Attachments))
			.Select(entry => (
				Order: Order(scope, entry.note.Sheet, entry.note.OwnerView, NoteRank, entry.index),
				Item: Note(scope, entry.note)))
			.Concat(scope.Ddm.Annotations.WeldSymbols
				.Select((weld, index) => (weld, index))
				.Where(entry => scope.InView(entry.weld.OwnerView) && scope.OnComponent(entry.weld.Attachments))
				.Select(entry => (
					Order: Order(scope, SheetOf(scope, entry.weld), entry.weld.OwnerView, WeldRank, entry.index),
					Item: Weld(scope, entry.weld))))
			.OrderBy(entry => entry.Order)
			.Select(entry => entry.Item);

	private static QueryItem Note(QueryScope scope, DdmNote note)
	{
		string kind = QueryItemKinds.Of(note);
		return scope.OnSheet(new QueryLine(kind, scope.Handles.Of(note)), note.Sheet)
			.With("view", QueryText.Name(note.OwnerView))
			.With("at", QueryText.Point(note.PositionM))
			.With("component", QueryText.Components(note.Attachments))
			.With("text", QueryText.Fenced(Reference.Ddm.DdmNotes.WrittenText(note)))
			.As(kind);
	}

	private static QueryItem Weld(QueryScope scope, WeldSymbolInfo weld) =>
		scope.OnSheet(new QueryLine("weld", QueryHandle.None("no_op")), SheetOf(scope, weld))
			.With("view", QueryText.Name(scope.ModelView(weld.OwnerView)?.Name))
			.With("at", QueryText.Point(weld.Position))
			.With("component", QueryText.Components(weld.Attachments))
			.With("text", QueryText.Fenced(string.Join(" | ",
				weld.Texts.OrderBy(slot => slot.Key, StringComparer.Ordinal)
					.Select(slot => slot.Key + SlotSeparator + slot.Value))))
			.As("weld");

	/// <summary>
	/// A weld symbol's sheet: its owning view's sheet, or its owner view name when the view is not found.
	/// </summary>
	private static string? SheetOf(QueryScope scope, WeldSymbolInfo weld) =>
		scope.ModelView(weld.OwnerView)?.Sheet ?? weld.OwnerView;

	/// <summary>
	/// Tuples compare element by element, so the order is sheet, view, rank, then index. An unknown
	/// sheet or view gives -1 and sorts first.
	/// </summary>
	private static (int, int, int, int) Order(QueryScope scope, string? sheet, string? owner, int rank, int index) =>
		(scope.Ddm.Sheets.FindIndex(each => each.Id == sheet),
			owner == null ? -1 : scope.Ddm.Views.FindIndex(view => view.Name == owner),
			rank,
			index);
}
