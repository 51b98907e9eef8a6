namespace Vellafen.Drawings.Contracts;

/// <summary>Where the drawing's date came from.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum DateStampSource
{
    /// <summary>
    /// Serialized by name through the string converter, so renaming a member changes the JSON while
    /// reordering does not.
    /// </summary>
    Asked,
    Table,
    TableInTitleBlockOrder,
    TableInStandardOrder,
    /// <summary>The standard's own date format, with no dated row to follow.</summary>
    Settings,
    TitleBlock,
    AmbiguousTable,
    /// <summary>
    /// Default is the fallback, used when nothing more specific supplied a date.
    /// </summary>
    Default,

    // The names the revision-date record gives the same sources.
    Requested = Asked,
    Reference = Table,
    Drawing = TableInTitleBlockOrder,
    Standard = TableInStandardOrder,
    Title = TitleBlock,
    Ambiguous = AmbiguousTable,
}

/// <summary>Where the date order used came from.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum DateOrderSource
{
    Reference, Standard, Model, DraftingStandard, Computer,

    /// <summary>The notation family the drafting standard belongs to.</summary>
    Family = DraftingStandard,
    Machine = Computer,

    /// <summary>The reference's own dates, written with numbers or with month names.</summary>
    ReferenceNumeric = Reference,
    ReferenceTextual = Reference,
}
