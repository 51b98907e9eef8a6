using System.Text.RegularExpressions;

namespace Vellafen.Drawings.Execution;


/// <summary>
/// Reads the property links embedded in a note's text.
/// </summary>
/// <remarks>
/// Raw note text carries property links written as
/// <c>$PRP:"Name"</c> or a scoped kind such as <c>$PRPSHEET:"Name"</c>; resolved
/// text carries their values.
/// </remarks>
public static class PropertyLinkParser
{
    /// <summary>The property holding the sheet's scale.</summary>
    public const string SheetScaleProperty = "SW-Sheet Scale";

    /// <summary>The property holding the drawing's file name.</summary>
    public const string FileNameProperty = "SW-File Name";

    /// <summary>The property holding the drawing's number of sheets.</summary>
    public const string TotalSheetsProperty = "SW-Total Sheets";

    /// <summary>Opens a bracketed qualifier following a property's name in a link.</summary>
    private const string LabelOpener = "(";

    /// <summary>Prefix of a property the host resolves into a note before the programme reads it.</summary>
    private const string HostResolvedPrefix = "SW-";

    /// <summary>Whether this is a property the host resolves into a note itself.</summary>
    public static bool IsHostResolved(string propertyName) =>
        propertyName.StartsWith(HostResolvedPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>Property links in raw note text: <c>$PRPSHEET:</c>, <c>$PRPSMODEL:</c>, <c>$PRPVIEW:</c>, <c>$PRPMODEL:</c>, <c>$PRPWLD:</c>, <c>$PRP:</c>.</summary>
    /// <remarks>
    /// A link preceded by <c>@</c> is not matched.
    /// </remarks>
    private static readonly Regex Token = new(
        "(?<!@)\\$(?<kind>PRPSHEET|PRPSMODEL|PRPVIEW|PRPMODEL|PRPWLD|PRP):\"(?<name>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Inline custom-property formatting, e.g. <c>&lt;AS1&gt;</c> — renders as nothing.</summary>
    private static readonly Regex FormatCode = new("<[^>]*>", RegexOptions.Compiled);

    /// <summary>Component-scope wrapper, e.g. <c>$COMP:"PRPSGETV(...,&lt;AS1&gt;)"</c> — renders as nothing.</summary>
    private static readonly Regex ComponentScope = new(
        "\\$COMP:\"[^\"]*\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Any chunk of text that renders as nothing of its own.</summary>
    /// <remarks>
    /// A custom-property link, an inline formatting code such as
    /// <c>&lt;FONT …&gt;</c> and the <c>$COMP</c> scope that keeps a line
    /// attached to its component.
    /// </remarks>
    private static readonly Regex LinkSyntax = new(
        $"{Token}|{FormatCode}|{ComponentScope}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A property link of any kind.</summary>
    private static readonly Regex AnyKindOfLink = new(
        "(?<!@)\\$PRP[A-Z]*:\"(?<name>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A reference to a part, assembly or drawing document, <c>name@document.ext</c>, printed as it stands.</summary>
    private static readonly Regex PrintedRaw = new(
        "[\\w\\-]@[^@\\r\\n]+(?:" + string.Join("|", new[] { ".sldprt", ".sldasm", ".slddrw" }.Select(Regex.Escape)) + ")(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A quoted property name followed by the <c>@</c> that names its document.</summary>
    private static readonly Regex PropertyOfADocument = new(
        "\"(?<name>[^\"@]+)@",
        RegexOptions.Compiled);

    /// <summary>Whether printed text shows a document reference as it stands rather than a value.</summary>
    public static bool PrintsALinkRaw(string printedText) =>
        !string.IsNullOrWhiteSpace(printedText) && PrintedRaw.IsMatch(printedText);

    /// <summary>Whether raw note text links to <paramref name="propertyName"/>, in a link of any kind.</summary>
    public static bool Prints(string rawNoteText, string propertyName) =>
        !string.IsNullOrEmpty(rawNoteText)
        && AnyKindOfLink
            .Matches(rawNoteText)
            .Cast<Match>()
            .Any(link => Names(link.Groups["name"].Value, propertyName));

    /// <summary>The property named before the <c>@</c> of a raw note's link, or null where there is none.</summary>
    public static string? PropertyReferenced(string? rawNoteText)
    {
        // A null note is read as empty, so it yields no match and the method returns null.
        var match = PropertyOfADocument.Match(rawNoteText ?? "");
        return match?.Success == true ? match.Groups["name"].Value : null;
    }

    /// <summary>Whether a linked name names <paramref name="property"/>, apart from case, alone or followed by a bracketed qualifier.</summary>
    public static bool Names(string linkedName, string property) =>
        string.Equals(linkedName, property, StringComparison.OrdinalIgnoreCase)
        || linkedName.StartsWith(property + LabelOpener, StringComparison.OrdinalIgnoreCase);

    /// <summary>The links in raw note text, in the order they appear.</summary>
    public static IReadOnlyList<Link> ExtractLinks(string rawNoteText)
    {
        var links = new List<Link>();
        if (string.IsNullOrEmpty(rawNoteText)) return links;
        foreach (Match match in Token.Matches(rawNoteText))
        {
            // The kind is upper-cased so later comparisons against "PRP" and the scope checks see
            // one spelling whatever case the note used.
            links.Add(new Link(match.Groups["name"].Value, match.Groups["kind"].Value.ToUpperInvariant()));
        }
        return links;
    }

    /// <summary>A property link split from its leading label, where a single-line note opens with one.</summary>
    /// <remarks>
    /// Returns null where there is no label, or where the label is not separated from the link by whitespace.
    /// </remarks>
    public static LabelAndValue? LabelBeforeLink(string rawNoteText)
    {
        // Only single-line notes are split; any note with a line break returns null.
        if (string.IsNullOrWhiteSpace(rawNoteText) || rawNoteText.Contains('\n')) return null;
        var match = Token.Match(rawNoteText);
        if (!match.Success) return null;
        var before = rawNoteText[..match.Index];
        // A label must hold more than whitespace and must end in whitespace; text joined straight
        // onto the link, such as "Mass:$PRP", is not split.
        if (before.Trim().Length == 0 || !char.IsWhiteSpace(before[^1])) return null;
        // The label loses its trailing whitespace; the value keeps everything from the link on,
        // trailing whitespace trimmed.
        return new LabelAndValue(before.TrimEnd(), rawNoteText[match.Index..].TrimEnd());
    }

    /// <summary>A note's text before its property link, with the whitespace separating the two taken away, and the rest from the link on.</summary>
    public readonly record struct LabelAndValue(string Label, string Value);

    /// <summary>Property links with their value extracted from a note's resolved text.</summary>
    public static IReadOnlyList<LinkedCell> LinkedCells(string rawNoteText, string resolvedNoteText)
    {
        var links = ExtractLinks(rawNoteText);
        if (links.Count == 0) return Array.Empty<LinkedCell>();

        // Whitespace is collapsed in both texts so a note that wraps or spaces differently still
        // lines up with its raw words.
        var rendered = Collapse(resolvedNoteText);
        // An empty rendering still reports every link, each with a null value, so callers can tell
        // a blank cell from a note without links.
        if (rendered.Length == 0) return links.Select(l => new LinkedCell(l.PropertyName, l.Kind, null)).ToList();
        if (links.Count == 1)
        {
            // A single link's value can be isolated by cancelling the literal words around it;
            // with several links, each cell gets the whole rendered text.
            var value = SoleLinkValue(rawNoteText, rendered);
            // A link that renders as nothing is reported with a null value rather than an empty
            // string.
            if (value is not null) return [new LinkedCell(links[0].PropertyName, links[0].Kind, value.Length == 0 ? null : value)];
        }
        // A single link whose surrounding words could not be cancelled also falls through to here
        // and gets the whole rendered text.
        return links.Select(l => new LinkedCell(l.PropertyName, l.Kind, rendered)).ToList();
    }

    /// <summary>The value a sentence's sole link renders as, by cancelling the sentence's own words.</summary>
    /// <remarks>
    /// Empty where the rendered text is exactly the sentence — the link shows nothing.
    /// </remarks>
    private static string? SoleLinkValue(string rawNoteText, string rendered)
    {
        var match = Token.Match(rawNoteText);
        if (!match.Success) return null;
        // The literal words on either side are collapsed the same way as the rendered text so the
        // prefix and suffix checks compare like with like.
        var before = Collapse(rawNoteText[..match.Index]).TrimEnd();
        var after = Collapse(rawNoteText[(match.Index + match.Length)..]).TrimStart();
        // Too short to hold both surrounding words, the rendering cannot be cancelled and null is
        // returned, which is different from an empty value.
        if (rendered.Length < before.Length + after.Length) return null;
        if (!rendered.StartsWith(before, StringComparison.Ordinal)) return null;
        if (!rendered.EndsWith(after, StringComparison.Ordinal)) return null;
        // For raw "Mass: $PRP:\"Weight\" kg" rendered "Mass: 2.5 kg", the before part "Mass:" and
        // the after part "kg" are cut away, leaving "2.5".
        return rendered[before.Length..^after.Length].Trim();
    }

    /// <summary>Whether the resolved note shows <paramref name="value"/>.</summary>
    public static bool ShowsValue(string rawNoteText, string resolvedNoteText, string value)
    {
        var rendered = Collapse(resolvedNoteText);
        var expected = Collapse(value);
        if (ExtractLinks(rawNoteText).Count == 1)
        {
            var cell = SoleLinkValue(rawNoteText, rendered);
            // Where the value can be isolated it must equal the expected text whole, apart from
            // case; a value merely contained in it does not count.
            if (cell is not null) return string.Equals(cell, expected, StringComparison.OrdinalIgnoreCase);
        }
        // Otherwise any appearance of the value anywhere in the rendering counts, apart from case.
        return rendered.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Whether two strings are the one sentence once spaced alike.</summary>
    public static bool SameWords(string? printed, string? stated)
    {
        var a = Collapse(printed);
        // Two empty or all-whitespace strings never count as the same words.
        return a is not null && a.Length > 0 && string.Equals(a, Collapse(stated), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Text with every run of whitespace collapsed to a single space and the ends trimmed.</summary>
    private static string Collapse(string? text) =>
        string.IsNullOrWhiteSpace(text) ? "" : Regex.Replace(text, @"\s+", " ").Trim();

    /// <summary>A note's literal part: everything except its property links, formatting codes and component scoping.</summary>
    public static string LiteralWords(string? rawNoteText) =>
        Collapse(LinkSyntax.Replace(rawNoteText ?? "", " "));

    /// <summary>Everything but a note's literal part: its property links, formatting codes and component scoping, in order.</summary>
    public static string LinksOnly(string? rawNoteText) =>
        string.Concat(LinkSyntax.Matches(rawNoteText ?? "").Cast<Match>().Select(match => match.Value));

    /// <summary>Whether the resolved note shows exactly its literal words and nothing else.</summary>
    public static bool RendersOnlyItsLiteralWords(string? rawNoteText, string? resolvedNoteText) =>
        string.Equals(Collapse(resolvedNoteText), LiteralWords(rawNoteText), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the note refers to the <c>SW-Mass</c> property.</summary>
    public static bool IsSystemMassLink(string rawNoteText) =>
        !string.IsNullOrWhiteSpace(rawNoteText)
        && rawNoteText.IndexOf("SW-Mass@", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>The raw note with a redundant weight link removed, or <c>null</c> where it has none.</summary>
    /// <remarks>
    /// Drawing-scoped weight links are removed where the note also holds a
    /// model-scoped weight link or a mass link.
    /// </remarks>
    public static string? RemoveRedundantDrawingWeightLink(string? rawNoteText)
    {
        if (string.IsNullOrWhiteSpace(rawNoteText)) return null;
        // A drawing weight link is removed only where the note also shows weight from the model or
        // through SW-Mass; otherwise the note is left as it is.
        if (!ExtractLinks(rawNoteText).Any(link => link.IsModelScoped && IsWeightProperty(link.PropertyName))
            && !IsSystemMassLink(rawNoteText)) return null;

        var changed = false;
        var stripped = Token.Replace(rawNoteText, match =>
        {
            // Only plain PRP links are removed; the model-scoped weight link that justified the
            // removal is kept.
            if (!string.Equals(match.Groups["kind"].Value, "PRP", StringComparison.OrdinalIgnoreCase)
                || !IsWeightProperty(match.Groups["name"].Value)) return match.Value;
            changed = true;
            return "";
        });
        // Null tells the caller nothing was removed, even when the note qualified.
        if (!changed) return null;

        return stripped;
    }

    /// <summary>Whether the property maps to the title block's weight slot.</summary>
    private static bool IsWeightProperty(string name) =>
        TitleBlockFieldMapper.Map(name) == TitleBlockSlot.Weight;

    /// <summary>A drawing-scoped link to a drawing's own property, in SolidWorks' spelling.</summary>
    public static string DrawingLink(string propertyName) => $"$PRP:\"{propertyName}\"";

    /// <summary>Whether the note already links the drawing's own property.</summary>
    /// <remarks>
    /// The linked name is matched across case and with a bracketed qualifier alike.
    /// </remarks>
    public static bool LinksDrawingProperty(string rawNoteText, string propertyName) =>
        ExtractLinks(rawNoteText).Any(link => link.IsDrawingScoped && Names(link.PropertyName, propertyName));

    /// <summary>The note with its property link relinked to a drawing-scoped property, or <c>null</c> where no link says the property.</summary>
    public static string? RelinkDrawingProperty(string rawNoteText, string fromProperty, string toProperty) =>
        InPlaceOfDrawingProperty(rawNoteText, fromProperty, DrawingLink(toProperty));

    /// <summary>The note with the link to a drawing property replaced by literal text, or <c>null</c> where no link says it.</summary>
    public static string? ShowingDrawingProperty(string rawNoteText, string property, string value) =>
        InPlaceOfDrawingProperty(rawNoteText, property, value);

    /// <summary>The note with the link to a drawing property replaced by <paramref name="replacement"/>, or <c>null</c> where no link says it.</summary>
    /// <remarks>
    /// Only a drawing-scoped link to the named property is replaced, in place —
    /// the words around it stay as the author wrote them.
    /// </remarks>
    private static string? InPlaceOfDrawingProperty(string rawNoteText, string property, string replacement)
    {
        if (string.IsNullOrEmpty(rawNoteText)) return null;
        var replaced = false;
        var result = Token.Replace(rawNoteText, m =>
        {
            var kind = m.Groups["kind"].Value;
            var name = m.Groups["name"].Value;
            // Scoped kinds are left as they are, and a name with a bracketed qualifier still
            // counts as the property.
            if (!string.Equals(kind, "PRP", StringComparison.OrdinalIgnoreCase)
                || !Names(name, property))
                return m.Value;
            replaced = true;
            return replacement;
        });
        // Null, not the unchanged text, signals that no matching link was found.
        return replaced ? result : null;
    }

    /// <summary>The note with its model-scoped links to <paramref name="propertyName"/> replaced by a drawing link to <paramref name="drawingProperty"/>, or <c>null</c> where it has none.</summary>
    /// <remarks>
    /// The property's name must match the linked name whole, apart from case.
    /// </remarks>
    public static string? RebindModelScopedToDrawing(string rawNoteText, string propertyName, string drawingProperty)
    {
        if (string.IsNullOrEmpty(rawNoteText)) return null;
        var replaced = false;
        var result = Token.Replace(rawNoteText, m =>
        {
            var kind = m.Groups["kind"].Value;
            var name = m.Groups["name"].Value;
            // The opposite of InPlaceOfDrawingProperty: plain PRP links are kept, and the name
            // must match whole, so a qualified name is not rebound.
            if (string.Equals(kind, "PRP", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(name, propertyName, StringComparison.OrdinalIgnoreCase))
                return m.Value;
            replaced = true;
            // Each matching link is replaced, however many the note holds.
            return DrawingLink(drawingProperty);
        });
        return replaced ? result : null;
    }

    /// <summary>The names of the properties the note links in model scope, in the order they appear.</summary>
    public static IReadOnlyList<string> ModelScopedNames(string rawNoteText)
    {
        var names = new List<string>();
        foreach (var link in ExtractLinks(rawNoteText))
        {
            if (link.IsModelScoped) names.Add(link.PropertyName);
        }
        return names;
    }

    /// <summary>A property link: the property it names and its kind.</summary>
    public readonly record struct Link(string PropertyName, string Kind)
    {
        /// <summary>The drawing's own property: a plain <c>PRP</c> link.</summary>
        public bool IsDrawingScoped => string.Equals(Kind, "PRP", StringComparison.OrdinalIgnoreCase);

        /// <summary>Not the drawing's own property: every model-scoped link, <c>PRPVIEW</c> and <c>PRPWLD</c> included.</summary>
        public bool IsModelScoped => !IsDrawingScoped;
    }

    /// <summary>One cell's content: its link and its rendered value, where the value was determined.</summary>
    /// <remarks>
    /// A <paramref name="Value"/> of <see langword="null"/> means the link is
    /// known and its value could not be read.
    /// </remarks>
    public readonly record struct LinkedCell(string PropertyName, string Kind, string? Value)
    {
        /// <summary>The link names a property but no value can be read beside it.</summary>
        public bool IsBlank => Value is null;

        /// <summary>Whether the link is the drawing's own property.</summary>
        public bool IsDrawingScoped => new Link(PropertyName, Kind).IsDrawingScoped;
    }
}
