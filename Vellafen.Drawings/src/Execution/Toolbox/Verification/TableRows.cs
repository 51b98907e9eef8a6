using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// Owns header discovery, role-aware revision columns, and full/filled revision-row pairing.
/// </summary>
internal sealed record TableRows(
	IReadOnlyList<string> ColumnTypes,
	IReadOnlyList<string> ColumnTitles,
	IReadOnlyList<IReadOnlyList<string>> Rows,
	bool Truncated
)
{
	/// <summary>
	/// Row ordinals below the title and header rows, or <see langword="null"/> when no header is found.
	/// </summary>
	public IReadOnlyList<int>? BodyRows
	{
		get
		{
			int? header = TableBody.HeaderRow(Rows, ColumnTitles);
			// The header row itself is excluded; a header on the last row yields an empty list
			// rather than null.
			return header == null ? null : Enumerable.Range(header.Value + 1, Rows.Count - header.Value - 1).ToList();
		}
	}

	/// <summary>
	/// Body row ordinals containing at least one non-blank cell, or <see langword="null"/> when no header is found.
	/// </summary>
	public IReadOnlyList<int>? FilledRows
	{
		get
		{
			IReadOnlyList<int>? body = BodyRows;
			// Blankness is judged per whole row, so a row with any non-blank cell counts as
			// filled.
			return body == null ? null : body.Where(row => !TableBody.IsBlank(Rows[row])).ToList();
		}
	}

	/// <summary>
	/// Extracts a table, preserving the DDM cells, types and truncation flag.
	/// </summary>
	public static TableRows Of(DdmTable table) =>
		new(table.ColumnTypes, table.ColumnTitles, table.Rows, table.RowsTruncated);

	/// <summary>
	/// Canonical text for a table's complete cell set, independent of column titles.
	/// </summary>
	public static string Joined(IEnumerable<IEnumerable<string>> rows) =>
		string.Join(RowSeparator, rows.Select(Row));

	private const string CellSeparator = " | ";
	private const string RowSeparator = "; ";

	/// <summary>
	/// Canonical text for one revision row's cells.
	/// </summary>
	public static string Row(IEnumerable<string> cells) => string.Join(CellSeparator, cells);

	/// <summary>
	/// The added row when this table is the baseline with exactly one row added.
	/// </summary>
	public IReadOnlyList<string>? AddedTo(TableRows before)
	{
		// Only a single added row is recognised; equal counts, deletions or several additions all
		// give null.
		if (Rows.Count != before.Rows.Count + 1)
		{
			return null;
		}

		// Each position is tried as the added row; the first whose removal leaves the baseline
		// cell for cell wins, so a duplicated row resolves to its earliest copy.
		return Enumerable.Range(0, Rows.Count)
			.Where(added => Rows.Where((_, index) => index != added).SequenceEqual(before.Rows, SameCells.Instance))
			.Select(added => Rows[added])
			.FirstOrDefault();
	}

	/// <summary>
	/// A cell by column role; the empty string when the column or cell is absent.
	/// </summary>
	public string Cell(IReadOnlyList<string> row, RevisionColumnRole role)
	{
		int? column = Column(role);
		// A row shorter than the table's columns reads as empty rather than throwing.
		return column is { } found && found < row.Count ? row[found] : "";
	}

	/// <summary>
	/// A column's title by role, or the role's name when the column or title is absent.
	/// </summary>
	public string ColumnName(RevisionColumnRole role)
	{
		int? column = Column(role);
		// Falling back to the role name keeps a readable label when no title exists.
		return column is { } found && found < ColumnTitles.Count ? ColumnTitles[found] : role.ToString();
	}

	/// <summary>
	/// One revision row's text: revision and date cells.
	/// </summary>
	public RevisionRow RevisionRowAt(int row) =>
		new(Cell(Rows[row], RevisionColumnRole.Revision), Cell(Rows[row], RevisionColumnRole.Date));

	private int? Column(RevisionColumnRole role) =>
		RevisionColumnClassifier.ColumnOf(ColumnTypes, ColumnTitles, role);

	/// <summary>
	/// Rows are compared by cell sequence, not by list identity; null rows never match.
	/// </summary>
	private sealed class SameCells : IEqualityComparer<IReadOnlyList<string>?>
	{
		internal static readonly SameCells Instance = new();

		public bool Equals(IReadOnlyList<string>? left, IReadOnlyList<string>? right) =>
			left != null && right != null && left.SequenceEqual(right);

		/// <summary>
		/// Hashing by cell count keeps equal rows on equal hashes, since equal sequences share a
		/// count.
		/// </summary>
		public int GetHashCode(IReadOnlyList<string>? row) => row?.Count ?? 0;
	}
}
