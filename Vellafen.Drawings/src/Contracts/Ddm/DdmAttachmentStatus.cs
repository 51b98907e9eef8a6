namespace Vellafen.Drawings.Contracts.Ddm;

/// <summary>The spellings of what an annotation is attached to.</summary>
public static class DdmAttachmentStatus
{
    public const string Entities = "entities";
    public const string Partial = "partial";
    public const string ModelItem = "model_item";
    public const string None = "none";
    public const string Unread = "unread";
    public const string Unclassified = "unclassified";
    public const string NoAnnotation = "no_annotation";

    /// <summary>Whether the status names at least one entity.</summary>
    public static bool NamesAnEntity(string status)
    {
        // Unread, unclassified, none, model_item and no_annotation all count as naming no entity.
        return status == Entities || status == Partial;
    }
}
