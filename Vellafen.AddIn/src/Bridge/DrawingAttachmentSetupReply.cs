using Vellafen.AddIn.Core.Drawings;
using Vellafen.Drawings.Contracts;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What the host says to the user when an attachment decides what draws this
/// time.
/// </summary>
internal static class DrawingAttachmentSetupReply
{
    /// <summary>
    /// Something counts as unused when a reference could not be read, or when nothing draws at all
    /// because there is neither a reference drawing nor a used template.
    /// </summary>
    public static bool LeavesSomethingUnused(DrawingAttachmentRoles roles, bool templateUsed)
    {
        ArgumentNullException.ThrowIfNull(roles);
        return roles.UnreadableReferences.Count > 0
            || (roles.ReferenceDrawings.Count == 0 && !templateUsed);
    }

    /// <summary>
    /// The lines that tell the user what this request left unused.
    ///
    /// The dynamic values (file kinds, counts) ride as <c>Params</c>.
    /// </summary>
    public static IReadOnlyList<LocalizedText> For(DrawingAttachmentRoles roles, bool templateUsed)
    {
        ArgumentNullException.ThrowIfNull(roles);
        // The closing prompt to attach a learnable drawing is always appended, even when the only
        // problem is an unreadable file.
        return
        [
            .. (roles.HasTemplate && !templateUsed ? new[] { TemplateWaitsForAReference } : Array.Empty<LocalizedText>()),
            .. CannotRead(roles.UnreadableReferences),
            AttachALearnableDrawing
        ];
    }

    private static readonly LocalizedText TemplateWaitsForAReference = new(
        "drawings.templateWaitsForAReference",
        "A drawing template (" + ".drwdot".ToUpperInvariant() + ") is used in a chat once a reference "
            + "drawing is attached there.",
        null);

    private static readonly LocalizedText AttachALearnableDrawing = new(
        "drawings.attachALearnableDrawing",
        "Attach a " + ".slddrw".ToUpperInvariant()
            + " drawing or a " + ".pdf".TrimStart('.').ToUpperInvariant() + " of one and I'll draw "
            + "from it in this chat.",
        null);

    /// <summary>
    /// Files with no extension are left out here, since a kind message needs a kind to name.
    /// </summary>
    private static IEnumerable<LocalizedText> CannotRead(IReadOnlyList<ReferenceFile> unreadable)
        => unreadable
            // Grouped by file extension, in a stable order, so that more files
            // posted later do not reorder what is already spoken.
            .GroupBy(file =>
                Path.GetExtension(file.FileName ?? file.LocalPath ?? "").ToUpperInvariant(),
                StringComparer.Ordinal)
            .Where(kind => kind.Key.Length > 0)
            .OrderBy(kind => kind.Key, StringComparer.Ordinal)
            .Select(kind => new LocalizedText(
                "drawings.cannotReadKind",
                // Count-dependent pronoun inside one authored line —
                // substitution cannot carry the agreement.
                $"VELLAFEN cannot read {kind.Key} files, so nothing was learned "
                    + $"from {(kind.Count() == 1 ? "it" : "them")}.",
                new JObject { ["kind"] = kind.Key, ["count"] = kind.Count() }));
}
