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
    Standard,
    TitleBlock,
    AmbiguousTable,
    /// <summary>
    /// Default is the fallback, used when nothing more specific supplied a date.
    /// </summary>
    Default,
}

/// <summary>Where the date order used came from.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum DateOrderSource { Reference, Standard, Model, DraftingStandard, Computer }
