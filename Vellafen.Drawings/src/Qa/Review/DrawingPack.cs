namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// Named sections of a drawing's evidence pack.
/// </summary>
public sealed record PackSection(string Key,
                                 string Title,
                                 IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Appended to a section title when the section's lines are not a full record of the evidence.
    /// </summary>
    public const string IncompleteMark = " (incomplete)";

    public const string Sheet = "sheet";
    public const string Views = "views";
    public const string Dimensions = "dimensions";
    public const string Notes = "notes";
    public const string FormatText = "format";
    public const string TitleBlock = "titleBlock";
    public const string Tables = "tables";
    public const string Balloons = "balloons";
    public const string Symbols = "symbols";

    // Model sections.
    public const string Part = "part";
    public const string Components = "components";

    /// <summary>
    /// Placeholder lines for a section with no entries, so an empty section still prints one line.
    /// </summary>
    public static readonly IReadOnlyList<string> Nothing = new[] { "(none)" };
}

/// <summary>
/// One thing a drawing sheet prints.
/// </summary>
/// <remarks>
///     <para>
///     <see cref="SourceId"/> names the source object and
///     <see cref="ViewId"/> its parent sheet view.
///     </para>
/// </remarks>
public abstract record PackElement(string Id,
                                   string Printed,
                                   string SourceId,
                                   string ViewId)
{
    public abstract PackKind Kind { get; }

    /// <summary>
    /// True when the element's id starts with "R.".
    /// </summary>
    public bool IsReference => Id.StartsWith("R.", StringComparison.Ordinal);

    /// <summary>
    /// True when the printed text is not blank.
    /// </summary>
    public bool PrintsText => Printed.Trim().Length > 0;
}

/// <summary>
/// One drawing sheet: its file, position, paper, scale, projection and units.
/// </summary>
public sealed record PackSheet(string Id,
                               string File,
                               int Index,
                               int Count,
                               string Paper,
                               double? WidthMm,
                               double? HeightMm,
                               double? ScaleNumerator,
                               double? ScaleDenominator,
                               bool FirstAngle,
                               string LinearUnit,
                               int? Decimals,
                               string DraftingStandard)
    : PackElement(Id, "", "", null)
{
    /// <summary>
    /// A sheet is itself an element, with blank printed text and blank source, so PrintsText is
    /// always false for it.
    /// </summary>
    public override PackKind Kind => PackKind.Sheet;

    /// <summary>
    /// Null unless both numerator and denominator are set; each side goes through PackText.Number,
    /// so a numerator of 1 and a denominator of 2 print as their two formatted numbers joined by a
    /// colon.
    /// </summary>
    public string? Scale =>
        ScaleNumerator is { } numerator && ScaleDenominator is { } denominator
            ? PackText.Number(numerator) + ":" + PackText.Number(denominator)
            : null;

    /// <summary>
    /// Every sheet reports one of these two projections, since FirstAngle is a plain bool.
    /// </summary>
    public string Projection => FirstAngle ? "first angle" : "third angle";
}
