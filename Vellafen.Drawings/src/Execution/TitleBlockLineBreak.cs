using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The one place the attached-sticker label/value line break and its cell-bounds check meet.
/// </summary>
public static class TitleBlockLineBreak
{
    /// <summary>
    /// The CR/LF that puts an attached sticker's value on its own line. The CRLF escape
    /// string, not an environment newline, so the label and value render as two paragraphs
    /// of one note.
    /// </summary>
    public const string LineSeparator = "\r\n";

    /// <summary>
    /// Height multiplier: the split note is two box heights tall.
    /// </summary>
    private const int LabelLineAndValueLine = 2;

    /// <summary>
    /// One label line above one value line: returns the two-line note text, or null when
    /// splitting cannot help — the caller keeps the single string. Splits only when:
    /// - the linked text is a label followed by its link;
    /// - the rendered box is wider than the cell's usable interior;
    /// - the rendered text starts with the label and holds more after it;
    /// - two line heights still fit inside the cell in the direction the note grows
    ///   (downward when the anchor is missing).
    /// </summary>
    public static string ValueOnItsOwnLine(
        string linkedText, string renderedText, double[] box, double[] anchor, SheetFormatCells.Cell wall)
    {
        // Only a label followed by its link can be split.
        if (PropertyLinkParser.LabelBeforeLink(linkedText) is not { } sticker)
            return null;
        if (string.IsNullOrWhiteSpace(renderedText) || box == null || box.Length < 4)
            return null;

        // No split while the rendered box already fits the cell's usable width.
        double usable = TitleBlockCellGrid.UsableWidth(wall);
        if (RectGeometry.Width(box) <= usable)
            return null;

        string label = sticker.Label.Trim();
        string value = renderedText.Trim();
        // Ordinal prefix check; a label with nothing after it has no value line to move.
        if (!value.StartsWith(label, StringComparison.Ordinal)
            || value[label.Length..].Trim().Length == 0)
            return null;

        // With a box height of 0.004 the note needs 0.008 of room.
        double extra = LabelLineAndValueLine * RectGeometry.Height(box);
        // The note grows down when the anchor is nearer the box's top edge, box[3], than its
        // bottom edge, box[1], or when the anchor is missing.
        bool growsDown = anchor == null || anchor.Length < 2
            || Math.Abs(anchor[1] - box[3]) <= Math.Abs(anchor[1] - box[1]);
        // A 0.0008 margin is kept from the cell wall on either side.
        bool below = box[3] - extra >= wall.Bottom + 0.0008;
        bool above = box[1] + extra <= wall.Top - 0.0008;
        if (!(growsDown ? below : above))
            return null;

        return sticker.Label + LineSeparator + sticker.Value;
    }
}
