/*
 * Merges a list of attachment slots into one AttachedTo. It keeps only the resolved slots. For
 * each field, it takes the first non-empty value across those slots, in list order. Resolves names
 * the most specific field that was found, checked in the order component, feature, body, kind.
 */
using Vellafen.Drawings.Contracts;

using Vellafen.Drawings.Contracts.Ddm;



namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>Resolution of a <see cref="DdmAttachment"/> list into <see cref="AttachedTo"/>.</summary>
public static class DdmAttachments
{
    public static AttachedTo Read(IReadOnlyList<DdmAttachment>? slots)
    {
        // A null list counts as empty, so it returns Nothing.
        var attachments = (slots ?? []).Where(slot => slot.Resolved).ToList();
        if (attachments.Count == 0)
        {
            return AttachedTo.Nothing;
        }

        var component = First(attachments, a => a.Component);
        // A slot with no feature falls back to its own first adjacent feature before the next slot
        // is read. Slots A (adjacent F2) and B (feature F1) give F2. Feature and type may come
        // from different slots.
        var feature = First(attachments, a => a.Feature ?? a.AdjacentFeatures.FirstOrDefault());
        var featureType = First(attachments, a => a.FeatureType ?? a.AdjacentFeatureTypes.FirstOrDefault());
        var body = First(attachments, a => a.Body);
        var kind = First(attachments, a => a.Kind);

        return new AttachedTo(
            component is not null ? "component"
            : feature is not null ? "feature"
            : body is not null ? "body"
            : kind is not null ? "entity" : "unresolved",
            component,
            ComponentFiles.StemOf(First(attachments, a => a.ComponentPath)),
            feature,
            featureType,
            body,
            kind,
            First(attachments, a => a.Curve),
            attachments.Count);
    }

    /// <summary>
    /// Empty strings count as missing, the same as null.
    /// </summary>
    private static string? First(IReadOnlyList<DdmAttachment> attachments, Func<DdmAttachment, string?> read)
    {
        foreach (var attachment in attachments)
        {
            var value = read(attachment);
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }
        return null;
    }
}
