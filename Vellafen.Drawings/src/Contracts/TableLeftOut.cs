using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// One of a reference part's drafting tables VELLAFEN did not draw, and why.
/// <see cref="English"/> says it as a sentence.
/// </summary>
public sealed record TableLeftOut(
    [property: JsonPropertyName("table")] string Table,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("title"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Title = null)
{
    /// <summary>
    /// Kept out of the JSON; it is rebuilt from Table, Title and Reason, and throws for a reason
    /// English does not know.
    /// </summary>
    [JsonIgnore]
    public string English => $"{LeftOutTables.Noun(Table, Title)}: {TableLeftOutReasons.English(Reason)}";
}

/// <summary>
/// The keys a <see cref="TableLeftOut"/> can carry as its table.
/// </summary>
public static class LeftOutTables
{
    /// <summary>
    /// These strings are the serialized table keys; renaming one changes the wire format and what
    /// Noun matches.
    /// </summary>
    public const string Bend = "bend";
    public const string Weld = "weld";
    public const string Punch = "punch";
    public const string Tolerance = "tolerance";
    /// <summary>
    /// A general table without a title falls through to CarriedTableNouns, just as the other keys
    /// in All that have no case here do.
    /// </summary>
    public const string Other = "other";

    /// <summary>
    /// What a table is called in a sentence — "the bend table", never "the bend".
    /// A general table with a title is named by that title.
    /// </summary>
    public static string Noun(string table, string? title) => table switch
    {
        "general" when title is not null and not "" => $"general table `{title}`",
        Bend => "bend table",
        Weld => "weld table",
        Punch => "punch table",
        Tolerance => "general tolerance table",
        Other => "table",
        _ => CarriedTableNouns.Of(table),
    };

    /// <summary>Every key a left-out table can carry.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        "revision", "bom", "hole", "weldment", "general",
        Bend, Weld, Punch, Tolerance, Other,
    ];
}

/// <summary>
/// Why a reference's table was left out.
/// </summary>
public static class TableLeftOutReasons
{
    /// <summary>
    /// Each value is a serialized reason key; English throws for any key not listed here, so a new
    /// reason needs a case there and an entry in All.
    /// </summary>
    public const string OwnValues = "ownValues";
    public const string NotForThisModel = "notForThisModel";
    public const string NoView = "noView";
    public const string HolesUnread = "holesUnread";
    public const string CompanyTemplate = "companyTemplate";
    public const string NotRecorded = "notRecorded";
    public const string SecondOfAKind = "secondOfAKind";
    public const string NotDrawn = "notDrawn";

    /// <summary>The table's headings could not be told apart from the
    /// reference's values.</summary>
    public const string NoHeadings = "noHeadings";

    /// <summary>The reason as a sentence, with no table in it.</summary>
    public static string English(string reason) => reason switch
    {
        OwnValues => "it lists your reference part’s own values",
        NotForThisModel => "it does not apply to this model",
        NoView => "no view of this drawing can carry it",
        HolesUnread => "this model’s holes were not read",
        CompanyTemplate => "VELLAFEN adds none to a drawing on your company’s own template",
        NotRecorded => "its place on your reference’s sheet was not recorded",
        SecondOfAKind => "one of each table is drawn on a sheet",
        NotDrawn => "VELLAFEN does not draw that kind of table",
        NoHeadings => "its headings could not be told from your reference’s values",
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "a reason a reference's table is left out"),
    };

    /// <summary>Every reason a table can be left out.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        OwnValues, NotForThisModel, NoView, HolesUnread,
        CompanyTemplate, NotRecorded, SecondOfAKind, NotDrawn, NoHeadings,
    ];
}
