namespace Vellafen.Drawings.Execution;

/// <summary>
/// Checks whether the fields written to a drawing are displayed by its notes.
/// </summary>
public static class TitleBlockVerifier
{
    /// <summary>
    /// The written fields whose value no note displays, evaluated against what the drawing's
    /// notes resolved to after the run; blank written fields have no value to display and are
    /// never reported as invisible.
    /// </summary>
    public static IReadOnlyList<string> FindInvisibleFields(
        IEnumerable<KeyValuePair<string, string>> writtenFields,
        IEnumerable<string> resolvedNoteTexts
    )
    {
        ArgumentNullException.ThrowIfNull(writtenFields);
        // Blank resolved texts cannot contain a non-blank value, so they are dropped once up
        // front; a null list counts as no notes.
        var texts = (resolvedNoteTexts ?? Enumerable.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .ToList();
        var invisible = new List<string>();
        foreach (var field in writtenFields)
        {
            if (string.IsNullOrWhiteSpace(field.Value))
            {
                continue;
            }
            // A case-insensitive substring match: a value is seen wherever its text appears in any
            // note, including inside a longer word or another field's value.
            if (
                !texts.Any(t =>
                    t.IndexOf(field.Value, StringComparison.OrdinalIgnoreCase) >= 0
                )
            )
            {
                invisible.Add(field.Key);
            }
        }
        return invisible;
    }

    /// <summary>
    /// The written fields whose value no note displays, where a note counts only when one of
    /// its links displays the field and its resolved text contains the field's value; blank
    /// written fields are never reported as invisible.
    /// </summary>
    public static IReadOnlyList<string> FindInvisibleFields(
        IEnumerable<KeyValuePair<string, string>> writtenFields,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> notes
    )
    {
        ArgumentNullException.ThrowIfNull(writtenFields);
        var all = notes ?? Array.Empty<SheetNoteReader.SheetNoteTexts>();
        var invisible = new List<string>();
        foreach (var field in writtenFields)
        {
            if (string.IsNullOrWhiteSpace(field.Value))
            {
                continue;
            }
            // Both conditions must hold on the same note: a link displaying this field and
            // resolved text containing its value, so the value showing through an unrelated note
            // does not count.
            var displayed = all.Any(n =>
                PropertyLinkParser.ExtractLinks(n.Raw).Any(link => Displays(link, field.Key))
                && !string.IsNullOrWhiteSpace(n.Resolved)
                && n.Resolved.IndexOf(field.Value, StringComparison.OrdinalIgnoreCase) >= 0
            );
            if (!displayed)
            {
                invisible.Add(field.Key);
            }
        }
        return invisible;
    }

    /// <summary>
    /// Whether a link displays a field: it names the field, or it is a drawing-scoped link to a
    /// property holding the number while the field maps to the drawing number.
    /// </summary>
    private static bool Displays(PropertyLinkParser.Link link, string field)
    {
        // Property names match regardless of case; the number clause lets a drawing-scoped number
        // property display a field that maps to the drawing number.
        return string.Equals(link.PropertyName, field, StringComparison.OrdinalIgnoreCase)
            || (
                link.IsDrawingScoped
                && TitleBlockNumber.HoldsTheNumber(link.PropertyName)
                && TitleBlockFieldMapper.Map(field) == TitleBlockSlot.DrawingNumber
            );
    }

    /// <summary>
    /// Whether any of the properties displays the value in the notes. Blank names are skipped;
    /// a blank value or no names at all is never taken as shown.
    /// </summary>
    public static bool AnyFieldDisplayed(
        IEnumerable<string> propertyNames,
        string value,
        IReadOnlyList<SheetNoteReader.SheetNoteTexts> notes
    )
    {
        ArgumentNullException.ThrowIfNull(propertyNames);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var names = propertyNames.Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        if (names.Count == 0)
        {
            return false;
        }
        // Every name carries the same value, so fewer invisible names than names means at least
        // one is displayed. Two names, one invisible: 1 < 2, so true.
        return FindInvisibleFields(
            names.Select(name => new KeyValuePair<string, string>(name, value)),
            notes
        ).Count < names.Count;
    }
}
