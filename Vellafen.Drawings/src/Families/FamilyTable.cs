using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vellafen.Drawings.Families;

/// <summary>
/// One drafting family's clause table: every measurement, proportion, label and limit the
/// completion writers use, looked up by the clause it comes from instead of written into code.
/// </summary>
public sealed class FamilyTable
{
    /// <summary>
    /// Clause lengths are stored in millimetres; Metres divides by this, so 2.5 mm reads as 0.0025
    /// m.
    /// </summary>
    private const double MmPerMetre = 1000;

    private readonly IReadOnlyDictionary<string, FamilyClauseEntry> _clauses;
    private readonly IReadOnlyDictionary<string, FamilyPaperSize> _paperByToken;

    internal FamilyTable(string resourceName, FamilyTableFile file)
    {
        Family = file.Family;
        Aliases = file.Aliases;
        ResourceName = resourceName;
        _clauses = file.Clauses;

        // Entries with no portraitOf are landscape sizes. They are built first so that each
        // portrait entry can find the landscape its portraitOf names.
        var landscapes = file.PaperSizes
            .Where(pair => pair.Value.PortraitOf is null)
            .Select(pair => new FamilyPaperSize(file.Family, pair.Key, pair.Value, landscape: null))
            .ToDictionary(size => size.Token, StringComparer.Ordinal);
        // The table's own order is kept. A landscape entry reuses the instance built above, so a
        // portrait's LandscapeOf refers to the very object listed here.
        PaperSizes = file.PaperSizes
            .Select(pair =>
            {
                var sizeClass = pair.Value.PortraitOf;
                // Portrait entries resolve their landscape through the ordinal, case-sensitive
                // dictionary above, so portraitOf must match the landscape's token exactly, letter
                // case included.
                return sizeClass is null
                    ? landscapes[pair.Key]
                    : new FamilyPaperSize(file.Family, pair.Key, pair.Value, LandscapeOf(sizeClass, pair.Key, landscapes, resourceName));
            })
            .ToList();
        // Lookups by token ignore letter case. Two tokens in one table that differ only in case
        // make ToDictionary throw during loading.
        _paperByToken = PaperSizes.ToDictionary(size => size.Token, StringComparer.OrdinalIgnoreCase);

        // Every clause is checked at load time, so a bad entry fails when the table is built
        // rather than when a writer first asks for it.
        foreach (var (name, entry) in _clauses)
        {
            // Validation runs before the map is copied, so the kind count sees the entry as it was
            // deserialised.
            Validate(name, entry);
            if (entry.Map is { } map)
            {
                // The deserialised map compares keys ordinally. It is replaced with a
                // case-insensitive copy so that Map() honours its promise to ignore letter case.
                entry.Map = new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>The standard as the tables call it ("ASME"): the key a model states.</summary>
    public string Family { get; }

    /// <summary>The other ways a model states the same standard.</summary>
    public IReadOnlyList<string> Aliases { get; }

    /// <summary>The name the table was loaded under, for the errors that name it.</summary>
    public string ResourceName { get; }

    /// <summary>Every paper size the family draws with, in the table's order.</summary>
    public IReadOnlyList<FamilyPaperSize> PaperSizes { get; }

    /// <summary>Every clause the table declares, alphabetical.</summary>
    public IReadOnlyList<string> ClauseNames => _clauses.Keys.OrderBy(name => name, StringComparer.Ordinal).ToList();

    /// <summary>The clause as a length in millimetres.</summary>
    public double Mm(FamilyClause clause)
        => Entry(clause).Mm is { } value ? value : throw Wrong(clause, "a millimetre length");

    /// <summary>The clause as a length in metres.</summary>
    public double Metres(FamilyClause clause)
        => Mm(clause) / MmPerMetre;

    /// <summary>The clause as a plain number: a proportion, a ratio.</summary>
    public double Number(FamilyClause clause)
        => Entry(clause).Number is { } value ? value : throw Wrong(clause, "a plain number");

    /// <summary>The clause as a whole number the code indexes or counts with.</summary>
    public int Count(FamilyClause clause)
    {
        // Count reads the same JSON field as Number; a table supplies whole numbers through
        // "number".
        var value = Number(clause);
        // A fractional value such as 2.5 is refused rather than truncated to 2.
        if (value != Math.Floor(value))
        {
            throw Wrong(clause, "a whole number");
        }

        return (int)value;
    }

    /// <summary>The clause as text.</summary>
    public string Text(FamilyClause clause)
        => Entry(clause).Text ?? throw Wrong(clause, "a text value");

    /// <summary>The clause as its list of numbers.</summary>
    public IReadOnlyList<double> Numbers(FamilyClause clause)
        => Entry(clause).Numbers ?? throw Wrong(clause, "a list of numbers");

    /// <summary>The clause as its list of texts.</summary>
    public IReadOnlyList<string> Texts(FamilyClause clause)
        => Entry(clause).Texts ?? throw Wrong(clause, "a list of text values");

    /// <summary>The clause as a true/false flag.</summary>
    public bool Flag(FamilyClause clause)
        => Entry(clause).Flag is { } value ? value : throw Wrong(clause, "a true/false flag");

    /// <summary>The clause as a table of labels to values, keys compared ignoring letter case.</summary>
    public IReadOnlyDictionary<string, string> Map(FamilyClause clause)
        => Entry(clause).Map ?? throw Wrong(clause, "a map of labels to values");

    /// <summary>Which clause or practice the table says a value comes from.</summary>
    public string? Provenance(FamilyClause clause) => Entry(clause).From;

    /// <summary>
    /// The clause's text used as a format string, filled with the given value under the
    /// invariant culture.
    /// </summary>
    public string Format(FamilyClause clause, object value)
        => string.Format(CultureInfo.InvariantCulture, Text(clause), value);

    /// <summary>The paper size behind a token: null for a token the table does not declare.</summary>
    public FamilyPaperSize? PaperSize(string token)
        => token is not null && _paperByToken.TryGetValue(token, out var size) ? size : null;

    /// <summary>
    /// A portrait entry must point at a landscape token declared in the same table. If it does not,
    /// loading fails with the offending token named.
    /// </summary>
    private static FamilyPaperSize LandscapeOf(
        string sizeClass,
        string token,
        IReadOnlyDictionary<string, FamilyPaperSize> landscapes,
        string resourceName)
        => landscapes.TryGetValue(sizeClass, out var landscape)
            ? landscape
            : throw new InvalidOperationException(
                $"Paper size '{token}' in {resourceName} is the portrait of '{sizeClass}', which the table does not declare.");

    /// <summary>
    /// A clause missing from the table throws rather than falling back to a default, so no drafting
    /// value can silently come from code.
    /// </summary>
    private FamilyClauseEntry Entry(FamilyClause clause)
        => _clauses.TryGetValue(clause.Name, out var entry)
            ? entry
            : throw new InvalidOperationException(
                $"The {Family} family table has no clause '{clause.Name}'. Every drafting value the writers use is "
                + $"declared in {ResourceName} with the clause or practice it comes from; add it there rather than "
                + $"writing the number into the code. The table declares {_clauses.Count} clause(s).");

    /// <summary>
    /// Raised when a clause exists but carries a different kind from the one asked for, such as a
    /// text read as millimetres.
    /// </summary>
    private InvalidOperationException Wrong(FamilyClause clause, string wanted)
        => new(
            $"Clause '{clause.Name}' in the {Family} family table was asked for {wanted}, which it does not carry. "
            + $"Fix its entry in {ResourceName}.");

    private void Validate(string name, FamilyClauseEntry entry)
    {
        // Every clause must say where its value comes from. An empty or whitespace "from" stops
        // the table from loading.
        if (string.IsNullOrWhiteSpace(entry.From))
        {
            throw new InvalidOperationException(
                $"Clause '{name}' in {ResourceName} states no provenance. Say which clause or practice the value "
                + "comes from, or say plainly that it was chosen.");
        }

        var kinds = entry.Kinds();
        // Zero kinds means an entry with no value; two or more means the reader could not tell
        // which one is meant. Both are refused.
        if (kinds != 1)
        {
            throw new InvalidOperationException(
                $"Clause '{name}' in {ResourceName} carries {kinds} value kinds; it must carry exactly one of "
                + "mm, number, text, numbers, texts, flag or map.");
        }
    }
}

/// <summary>The wire shape of one family's embedded table, exactly as the JSON file reads.</summary>
public sealed class FamilyTableFile
{
    /// <summary>
    /// The JSON file's field names; FamilyTables also reads them ignoring letter case.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("family")]
    public string Family { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("aliases")]
    public List<string> Aliases { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("clauses")]
    public Dictionary<string, FamilyClauseEntry> Clauses { get; set; } = new(StringComparer.Ordinal);

    [System.Text.Json.Serialization.JsonPropertyName("paperSizes")]
    public Dictionary<string, FamilyPaperSizeEntry> PaperSizes { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>One clause's value, carrying exactly one kind, with where it came from.</summary>
public sealed class FamilyClauseEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("mm")]
    public double? Mm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("number")]
    public double? Number { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("text")]
    public string? Text { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("numbers")]
    public List<double>? Numbers { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("texts")]
    public List<string>? Texts { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("flag")]
    public bool? Flag { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("map")]
    public Dictionary<string, string>? Map { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("from")]
    public string From { get; set; } = "";

    /// <summary>How many value kinds the entry carries: the loader insists this is exactly one.</summary>
    public int Kinds()
        => (Mm is null ? 0 : 1) + (Number is null ? 0 : 1) + (Text is null ? 0 : 1)
            + (Numbers is null ? 0 : 1) + (Texts is null ? 0 : 1) + (Flag is null ? 0 : 1) + (Map is null ? 0 : 1);
}

/// <summary>One paper size's entry in a family's table.</summary>
public sealed class FamilyPaperSizeEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("enumName")]
    public string EnumName { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("paperSizeValue")]
    public int PaperSizeValue { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("portraitOf")]
    public string? PortraitOf { get; set; }

    /// <summary>
    /// Inch and millimetre dimensions are both optional here; which ones a size carries is left to
    /// FamilyPaperSize.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("widthIn")]
    public double? WidthIn { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("heightIn")]
    public double? HeightIn { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("widthMm")]
    public double? WidthMm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("heightMm")]
    public double? HeightMm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("stockFormatFile")]
    public string? StockFormatFile { get; set; }
}
