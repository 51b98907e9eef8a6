using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Vellafen.Drawings.Families;

/// <summary>
/// The drafting clause tables, one per family, read from embedded JSON resources. Each table
/// holds the values the completion writers draw with, each citing the clause it comes from.
/// A family is looked up by its name or any of its aliases, ignoring letter case; a family with
/// no table shipped is refused.
/// </summary>
public static class FamilyTables
{
    private const string ResourcePrefix = "Vellafen.Drawings.Families.";

    /// <summary>
    /// Loading order is fixed here and becomes the order of All and of the combined PaperSizes.
    /// </summary>
    private static readonly string[] Files = { "asme.json", "iso.json" };

    /// <summary>
    /// Every table is read and validated when the class is first touched. A bad table surfaces as a
    /// type-initialisation failure on first use.
    /// </summary>
    private static readonly IReadOnlyList<FamilyTable> Loaded = Files.Select(Load).ToList();

    /// <summary>
    /// Family names and aliases share one case-insensitive key space across all tables. A name or
    /// alias claimed twice, even across families, fails loading.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FamilyTable> ByName = Loaded
        .SelectMany(table => new[] { table.Family }.Concat(table.Aliases).Select(name => (name, table)))
        .ToDictionary(pair => pair.name, pair => pair.table, StringComparer.OrdinalIgnoreCase);

    private static readonly IReadOnlyList<FamilyPaperSize> Papers = Loaded.SelectMany(table => table.PaperSizes).ToList();

    /// <summary>
    /// Tokens must be unique across all shipped tables, not only within one, or building this index
    /// throws.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FamilyPaperSize> PapersByToken = Papers
        .ToDictionary(size => size.Token, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// User-defined sizes are left out of the enum index, so several of them may share an enum
    /// name. Every other enum name must be unique and is matched case-sensitively.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FamilyPaperSize> PapersByEnum = Papers
        .Where(size => !size.IsUserDefined)
        .ToDictionary(size => size.EnumName, StringComparer.Ordinal);

    /// <summary>Every shipped family table, in shipping order.</summary>
    public static IReadOnlyList<FamilyTable> All => Loaded;

    /// <summary>Every family name and alias a model may state.</summary>
    public static IReadOnlyList<string> Families => ByName.Keys.ToList();

    /// <summary>Every paper size the shipped tables draw with.</summary>
    public static IReadOnlyList<FamilyPaperSize> PaperSizes => Papers;

    /// <summary>The table an executor reads when the model does not say which family it means.</summary>
    public static FamilyTable Default => For("ASME");

    /// <summary>The table for a family a model (or a carrier) names, by its name or any alias of it.</summary>
    /// <exception cref="InvalidOperationException">The family has no table shipped.</exception>
    public static FamilyTable For(string family)
        => ByName.TryGetValue(family, out var table)
            ? table
            : throw new InvalidOperationException($"No family table answers to '{family}'. The tables shipped are {string.Join(", ", ByName.Keys.OrderBy(name => name, StringComparer.Ordinal))}. Add a "
            + "Families/<family>.json and register it, or ask for one of those.");

    /// <summary>
    /// The table for the drafting standard a model names verbatim, after reducing it to its
    /// canonical family name.
    /// </summary>
    public static FamilyTable ForDraftingStandard(string draftingStandard)
        => For(FamilyNames.Canonical(draftingStandard));

    /// <summary>The paper size behind a token: null for a token outside the shipped tables.</summary>
    public static FamilyPaperSize? PaperSize(string? token)
        => token is not null && PapersByToken.TryGetValue(token, out var size) ? size : null;

    /// <summary>The paper size behind an enum name: null for a name outside the shipped tables.</summary>
    public static FamilyPaperSize? PaperSizeForEnum(string? enumName)
        => enumName is not null && PapersByEnum.TryGetValue(enumName, out var size) ? size : null;

    /// <summary>Which family's table owns a paper size: an unknown token falls back to the default family's table.</summary>
    public static FamilyTable OwnerOf(string? token)
        => PaperSize(token) is { } size ? For(size.Family) : Default;

    private static FamilyTable Load(string file)
    {
        var resourceName = ResourcePrefix + file;
        // The resource name is the namespace prefix plus the file name, so the JSON must be
        // embedded under this exact path.
        using var stream = typeof(FamilyTables).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded family table '{resourceName}' not found.");
        using var reader = new StreamReader(stream);
        var json = reader.ReadToEnd();
        var content = JsonSerializer.Deserialize<FamilyTableFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException($"Family table '{resourceName}' could not be parsed.");
        // The table receives the bare file name, and that is what its error messages print.
        return new FamilyTable(file, content);
    }
}
