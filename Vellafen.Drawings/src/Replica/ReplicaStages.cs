namespace Vellafen.Drawings.Replica;

/// <summary>
/// The names of the recreation's stages, and what each drawing step does
/// in words for a reader.
/// </summary>
public static class ReplicaStages
{
    /// <summary>Opening the drawing.</summary>
    public const string Open = "open";

    /// <summary>The reference sheet's style.</summary>
    public const string Style = "style";

    /// <summary>A sheet of the reference drawing.</summary>
    public const string Sheet = "sheet";

    /// <summary>The views.</summary>
    public const string Views = "views";

    /// <summary>The tables.</summary>
    public const string Tables = "tables";

    /// <summary>The notes.</summary>
    public const string Notes = "notes";

    /// <summary>The dimensions.</summary>
    public const string Dimensions = "dimensions";

    /// <summary>Finishing the drawing.</summary>
    public const string Settle = "settle";

    /// <summary>Saving the unfinished drawing.</summary>
    public const string Save = "save";

    /// <summary>Closing the kept unfinished drawing.</summary>
    public const string Discard = "discard";

    /// <summary>
    /// What a drawing step does, in words for a reader rather than its
    /// internal name.
    /// </summary>
    public static string Doing(string stage) => stage switch
    {
        Style => "applying the reference's style",
        Sheet => "adding the sheet",
        Views => "placing the views",
        Tables => "adding the tables",
        Notes => "adding the notes",
        Dimensions => "adding the dimensions",
        Settle => "finishing the drawing",
        _ => throw new ArgumentOutOfRangeException(nameof(stage),
            stage, "not a drawing step of the recreation"),
    };
}
