namespace Vellafen.Shared;

/// <summary>
/// The role a stored artifact type plays beside a drawing: the drawing itself, its model, or its template.
/// </summary>
public static class DrawingReferenceRoles
{
    /// <summary>
    /// The legacy reference_document type also maps to the drawing role, so references saved under
    /// that type keep it.
    /// </summary>
    public const string Drawing = "drawing";
    public const string Model = "model";
    public const string Template = "template";

    /// <summary>The role of a stored artifact type, or null when it plays none.</summary>
    public static string? Of(string? artifactType) => artifactType switch
    {
        "reference_drawing" or DrawingReferenceKinds.LegacyReferenceDocumentType => Drawing,
        "source_model" => Model,
        "drawing_template" or "sheet_format" => Template,
        _ => null,
    };
}
