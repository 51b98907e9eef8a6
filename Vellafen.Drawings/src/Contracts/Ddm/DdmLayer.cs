namespace Vellafen.Drawings.Contracts.Ddm;

/// <summary>A drawing element's hidden-shown state, one name per state.</summary>
public static class DdmVisibility
{
    /// <summary>
    /// A state, not a flag: there are three shown states plus Unknown for anything outside them.
    /// </summary>
    public const string Visible = "visible";

    public const string HalfHidden = "half_hidden";

    public const string Hidden = "hidden";

    /// <summary>A hidden-shown value outside the known states.</summary>
    public const string Unknown = "unknown";
}

/// <summary>The entity kinds an annotation can be attached to.</summary>
public static class DdmAttachmentKinds
{
    public const string Edge = "edge";

    public const string Face = "face";

    public const string Vertex = "vertex";

    /// <summary>An attachment to a silhouette edge.</summary>
    public const string Silhouette = "silhouette";

    /// <summary>An attachment to a sketch segment.</summary>
    public const string SketchSegment = "sketch_segment";

    /// <summary>An attachment to a sketch point.</summary>
    public const string SketchPoint = "sketch_point";

    /// <summary>
    /// Kept apart from Unresolved below, which is kept for an attachment no entity can be resolved
    /// from.
    /// </summary>
    public const string Unknown = "unknown";

    /// <summary>An attachment no entity can be resolved from.</summary>
    public const string Unresolved = "unresolved";
}

/// <summary>
/// An annotation that carries a layer and a colour.
/// </summary>
public interface IDdmLayered
{
    /// <summary>The annotation's layer.</summary>
    public string? Layer { get; set; }

    /// <summary>The annotation's layer override; null where it has not been read.</summary>
    public int? LayerOverride { get; set; }

    /// <summary>The annotation's colour.</summary>
    public int? Color { get; set; }
}

/// <summary>A drawing annotation's hidden-shown state.</summary>
public interface IDdmShown
{
    /// <summary>
    /// A string rather than a bool, since a hidden-shown state is not two-valued.
    /// </summary>
    public string? Visible { get; set; }
}

/// <summary>What a drawing annotation is owned by.</summary>
public interface IViewOwned
{
    /// <summary>The name of the view an annotation is owned by.</summary>
    public string OwnerView { get; set; }
}

/// <summary>A symbol attached to entities by its leaders.</summary>
public interface IAttachedSymbol
{
    /// <summary>The reading of what each leader is attached to.</summary>
    public List<DdmAttachment> Attachments { get; set; }

    /// <summary>One summary, so a reader does not reassemble it from the attachment list.</summary>
    public string AttachmentStatus { get; set; }
}
