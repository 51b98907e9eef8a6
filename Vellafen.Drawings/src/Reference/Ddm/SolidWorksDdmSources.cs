namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>An attachment's lead: the element it resolved to, or <c>unresolved</c>.</summary>
public static class AttachmentResolutions
{
    /// <summary>A model component.</summary>
    public const string Component = "component";

    /// <summary>A model feature.</summary>
    public const string Feature = "feature";

    /// <summary>A model body.</summary>
    public const string Body = "body";

    /// <summary>A model entity of any other kind.</summary>
    public const string Entity = "entity";

    /// <summary>The token names nothing the model has.</summary>
    public const string Unresolved = "unresolved";
}

/// <summary>The container an annotation is attached to.</summary>
public static class DdmNoteOwners
{
    /// <summary>
    /// Same string as CritiqueMarkKinds.View and QueryFilters.View, but a separate vocabulary:
    /// changing one leaves the others as they are.
    /// </summary>
    public const string View = "view";

    /// <summary>Attached to the sheet.</summary>
    public const string Sheet = "sheet";

    /// <summary>Attached to the sheet format.</summary>
    public const string Format = "format";
}

/// <summary>
/// Why a component is absent from what the sheet draws.
/// </summary>
public enum DdmUnshown
{
    /// <summary>Hidden by the model's own state, so shown in no view.</summary>
    Hidden,

    /// <summary>Shown in no view, so nothing of it reaches the sheet, yet a dimension still refers to it.</summary>
    DanglingWithNothingDrawn,

    /// <summary>Not shown: hidden by the model's own state.</summary>
    NotShown = Hidden,

    /// <summary>Dangling, with nothing of it drawn.</summary>
    Dangling = DanglingWithNothingDrawn,
}
