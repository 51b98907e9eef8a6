using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Pairs a title block's label cells with their value cells, and says which value cells the
/// mapping may rewrite.
/// </summary>
public static class TitleBlockValueCells
{
    /// <summary>
    /// Why a label could not be paired: there were no cells to seat it in.
    /// </summary>
    public const string WallsUnread = "its cell walls could not be read";

    /// <summary>
    /// Why a label could not be paired: its own note seats in no cell.
    /// </summary>
    public const string LabelOutsideTheWalls = "no cell wall encloses its label";

    /// <summary>
    /// A value cell shared with another label.
    /// </summary>
    public const string SharedCell = "its cell holds another label's value as well";

    /// <summary>
    /// Two values one label could not choose between.
    /// </summary>
    public const string SeveralValues = "its value cell holds more than one value";

    /// <summary>
    /// Pairs one of the block's labels (<paramref name="label"/> indexes <paramref name="notes"/>)
    /// with the value cell it may rewrite: its own cell first, then the cell beside it in its row,
    /// then the cells above and below it. A pairing for a company-convention slot is kept.
    /// </summary>
    public static ValueCellPairing Pair(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        int label,
        TitleBlockSlot slot
    )
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(notes);
        // With no cells no note can seat, so every label would fail; this answers before any
        // seating is tried.
        if (cells.Count == 0)
        {
            return Unreadable(WallsUnread);
        }
        // label must index notes; an index out of range throws here rather than returning a
        // pairing.
        var own = SeatOf(cells, notes[label]);
        if (own == null)
        {
            return Unreadable(LabelOutsideTheWalls);
        }
        var beside = NextInTheRow(cells, own);
        // Order matters: each step answers null to pass the search on, so a label's own cell
        // outranks the cell beside it, which outranks its column. Only LabelOnly ends the chain
        // without a cell.
        var pairing =
            InItsOwnCell(cells, notes, label, own, slot)
            ?? (beside != null ? InTheCellBeside(cells, notes, beside, slot) : null)
            ?? InItsColumn(cells, notes, own, slot)
            ?? LabelOnly;
        // A company-convention slot never gets an Occupied pairing; its sample is kept as drawn
        // instead of rewritten.
        return
            pairing.Kind == ValueCellKind.Occupied && TitleBlockFieldMapper.IsCompanyConvention(slot)
            ? Kept
            : pairing;
    }

    /// <summary>
    /// What a note in a cell carries.
    /// </summary>
    private enum Role
    {
        Blank,
        Label,
        Sample,
        ShowsTheField,
        AnotherField,
        Other,
    }

    /// <summary>
    /// A label for which no value cell was found.
    /// </summary>
    private static readonly ValueCellPairing LabelOnly =
        new(ValueCellKind.LabelOnly, null, null);

    /// <summary>
    /// A value cell that stays as it is.
    /// </summary>
    private static readonly ValueCellPairing Kept = new(ValueCellKind.Kept, null, null);

    /// <summary>
    /// Runs of white space, collapsed to one space before a note's words are read.
    /// </summary>
    private static readonly Regex Spacing = new("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// A label's own cell: the cell its own note seats in, read for the other notes in it.
    /// </summary>
    private static ValueCellPairing InItsOwnCell(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        int label,
        SheetFormatCells.Cell own,
        TitleBlockSlot slot
    )
    {
        // The label's own note is left out, so a cell holding only the label yields no roles and
        // falls through to the next step.
        var roles = RolesIn(cells, notes, own, slot).Where(entry => entry.Key != label).ToList();
        if (roles.Any(entry => entry.Value == Role.ShowsTheField))
        {
            // A note already linked to this slot's field shows the value, so the cell stays as it
            // is even beside samples.
            return Kept;
        }
        var samples = roles.Where(entry => entry.Value == Role.Sample).ToList();
        if (samples.Count == 0)
        {
            return null;
        }
        // A cell shared with another label, or one holding two values of its own, is one the
        // mapping cannot settle
        if (roles.Any(entry => entry.Value == Role.Label))
        {
            // Checked after samples exist: a second label with no sample still lets the search go
            // on.
            return Unreadable(SharedCell);
        }
        return samples.Count == 1 ? Occupied(samples[0].Key) : Unreadable(SeveralValues);
    }

    /// <summary>
    /// The cell to the right of a label's own cell, on the same row.
    /// </summary>
    private static ValueCellPairing InTheCellBeside(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        SheetFormatCells.Cell beside,
        TitleBlockSlot slot
    )
    {
        // Blank notes are dropped so an empty neighbour counts as having nothing, and ends the
        // search as label-only.
        var roles = RolesIn(cells, notes, beside, slot)
            .Where(entry => entry.Value != Role.Blank)
            .ToList();
        if (roles.Count == 0)
        {
            return LabelOnly;
        }
        // A label beside it is a label of its own, not a value
        if (roles.Any(entry => entry.Value == Role.Label))
        {
            // Null, not LabelOnly, so the column above and below is still tried.
            return null;
        }
        if (roles.Any(entry => entry.Value == Role.ShowsTheField))
        {
            return Kept;
        }
        var samples = roles.Where(entry => entry.Value == Role.Sample).ToList();
        if (samples.Count == 0)
        {
            // Only notes of other kinds remain here: links to other fields pass the search on,
            // while notes that are neither ending the search as kept.
            if (!roles.Any(entry => entry.Value == Role.AnotherField))
            {
                return Kept;
            }
            return null;
        }
        // One sample alone may be rewritten; a sample sharing the cell with a non-sample note is
        // treated as several values, since rewriting it would leave the other.
        if (samples.Count != 1 || samples.Count != roles.Count)
        {
            return Unreadable(SeveralValues);
        }
        return Occupied(samples[0].Key);
    }

    /// <summary>
    /// The cells above and below a label's own cell, on the same column; a side whose next cell
    /// over holds a label is that label's, and is skipped.
    /// </summary>
    private static ValueCellPairing InItsColumn(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        SheetFormatCells.Cell own,
        TitleBlockSlot slot
    )
    {
        var stacks = new[] { Side.Above, Side.Below }
            .Select(side =>
            {
                var stacked = StackedOn(cells, own, side);
                // A side is skipped when the cell two over holds a label, since the stacked cell
                // then reads as that label's value. For example, two label rows stacked above two
                // value rows: the value under one label is not taken by the label above it.
                if (stacked == null || HoldsALabel(cells, notes, StackedOn(cells, stacked, side), slot))
                {
                    return null;
                }
                return RolesIn(cells, notes, stacked, slot)
                    .Where(entry => entry.Value != Role.Blank)
                    .ToList();
            })
            .OfType<List<KeyValuePair<int, Role>>>()
            .Where(roles =>
                roles.Count > 0
                && roles.All(entry => entry.Value == Role.Sample || entry.Value == Role.ShowsTheField)
            )
            .ToList();
        if (stacks.Count == 0)
        {
            return null;
        }
        if (stacks.Any(roles => roles.Any(entry => entry.Value == Role.ShowsTheField)))
        {
            return Kept;
        }
        // Exactly one side with exactly one sample is a value cell; a sample above and one below,
        // or two on one side, cannot be chosen between.
        if (stacks.Count == 1 && stacks[0].Count == 1)
        {
            return Occupied(stacks[0][0].Key);
        }
        return Unreadable(SeveralValues);
    }

    /// <summary>
    /// Whether any note seated in a cell reads as a label; no cell holds none.
    /// </summary>
    private static bool HoldsALabel(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        SheetFormatCells.Cell cell,
        TitleBlockSlot slot
    )
    {
        // A missing cell, as at the block's edge, holds no label, so that side is not skipped for
        // it.
        return cell != null
            && RolesIn(cells, notes, cell, slot).Any(entry => entry.Value == Role.Label);
    }

    /// <summary>
    /// The notes seated in a cell, each by its index with the role it plays there.
    /// </summary>
    private static IEnumerable<KeyValuePair<int, Role>> RolesIn(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        IReadOnlyList<FormatCellNote> notes,
        SheetFormatCells.Cell cell,
        TitleBlockSlot slot
    )
    {
        return notes
            .Select((note, index) => new KeyValuePair<FormatCellNote, int>(note, index))
            .Where(entry => SeatOf(cells, entry.Key) == cell)
            .Select(entry => new KeyValuePair<int, Role>(entry.Value, RoleOf(entry.Key, slot)));
    }

    /// <summary>
    /// The cell a note seats in.
    /// </summary>
    private static SheetFormatCells.Cell SeatOf(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        FormatCellNote note
    )
    {
        return TitleBlockCellGrid.Seating(cells, note.Box, note.Seat);
    }

    /// <summary>
    /// The cell standing to the right of a cell, on the same row.
    /// </summary>
    private static SheetFormatCells.Cell NextInTheRow(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        SheetFormatCells.Cell own
    )
    {
        // The first match wins; the neighbour's left edge must meet this cell's right edge with
        // both top and bottom aligned, so a cell spanning two rows is not beside a one-row cell.
        return cells.FirstOrDefault(cell =>
            Meets(cell.Left, own.Right) && Meets(cell.Bottom, own.Bottom) && Meets(cell.Top, own.Top)
        );
    }

    /// <summary>
    /// The cell standing over or under a cell, on the same column.
    /// </summary>
    private static SheetFormatCells.Cell StackedOn(
        IReadOnlyList<SheetFormatCells.Cell> cells,
        SheetFormatCells.Cell own,
        Side side
    )
    {
        return cells.FirstOrDefault(cell =>
            Meets(cell.Left, own.Left)
            && Meets(cell.Right, own.Right)
            && (
                side == Side.Above
                    ? Meets(cell.Bottom, own.Top)
                    : Meets(cell.Top, own.Bottom)
            )
        );
    }

    /// <summary>
    /// Whether two cell edges are the same edge, within a small tolerance.
    /// </summary>
    private static bool Meets(double edge, double other)
    {
        // The tolerance is 0.00005 × 4 = 0.0002 in the cells' units; edges further apart are
        // different edges.
        return Math.Abs(edge - other) <= 0.00005 * 4.0;
    }

    /// <summary>
    /// What a note says about a cell's value: a note without links is blank, a label or a
    /// sample by its words; a note linking the slot's own field shows it, unless it renders only
    /// its literal words; links to the template's own properties are a sample; links to other
    /// fields or host-resolved properties show another field.
    /// </summary>
    private static Role RoleOf(FormatCellNote note, TitleBlockSlot slot)
    {
        var links = PropertyLinkParser.ExtractLinks(note.Linked);
        if (links.Count == 0)
        {
            // Whitespace is collapsed first so a label wrapped over lines or padded still matches
            // a field's words.
            var words = Spacing.Replace(note.Text, " ").Trim();
            return
                words.Length == 0 ? Role.Blank
                : IsALabel(words) ? Role.Label
                : Role.Sample;
        }
        // The slot's own field is tested before the template-property check, so a note linking
        // both counts by the slot.
        if (links.Any(link => TitleBlockFieldMapper.Map(link.PropertyName) == slot))
        {
            // A link to the slot's own field that renders only its literal words shows nothing
            // resolved, so it counts as a sample to rewrite.
            return PropertyLinkParser.RendersOnlyItsLiteralWords(note.Linked, note.Text)
                ? Role.Sample
                : Role.ShowsTheField;
        }
        // All links must be the template's own properties; one link to anything else keeps the
        // note from being a sample.
        if (links.All(IsATemplatesOwnProperty))
        {
            return Role.Sample;
        }
        if (links.Any(ShowsAnotherField))
        {
            return Role.AnotherField;
        }
        return Role.Other;
    }

    /// <summary>
    /// Whether a link shows a value the host resolves or one another field maps to.
    /// </summary>
    private static bool ShowsAnotherField(PropertyLinkParser.Link link)
    {
        return
            PropertyLinkParser.IsHostResolved(link.PropertyName)
            || TitleBlockFieldMapper.Map(link.PropertyName) != TitleBlockSlot.Unknown;
    }

    /// <summary>
    /// Whether cell words read as a label: they are one of the block's fields' own words.
    /// </summary>
    private static bool IsALabel(string words)
    {
        return TitleBlockFieldMapper.Map(words) != TitleBlockSlot.Unknown;
    }

    /// <summary>
    /// Whether a link names a drawing-scoped property of the template's own, which neither the
    /// host resolves nor any field maps to.
    /// </summary>
    private static bool IsATemplatesOwnProperty(PropertyLinkParser.Link link)
    {
        return link.IsDrawingScoped
            && !PropertyLinkParser.IsHostResolved(link.PropertyName)
            && TitleBlockFieldMapper.Map(link.PropertyName) == TitleBlockSlot.Unknown;
    }

    /// <summary>
    /// Which side of a label a value cell is looked for on.
    /// </summary>
    private enum Side
    {
        Above,
        Below,
    }

    private static ValueCellPairing Occupied(int note)
    {
        return new ValueCellPairing(ValueCellKind.Occupied, note, null);
    }

    private static ValueCellPairing Unreadable(string why)
    {
        return new ValueCellPairing(ValueCellKind.Unreadable, null, why);
    }
}
