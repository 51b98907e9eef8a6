using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// SolidWorks engine adapter over the shared media contract
/// (<c>Vellafen.Shared.AttachmentMediaTypes</c>).
/// </summary>
public static class AttachmentFormats
{
    /// <summary>Bedrock's per-name ceiling on a document attachment.</summary>
    private const int MaxDocumentNameLength = 64;

    /// <summary>Whether the file is a CAD document.</summary>
    public static bool IsCad(string fileName) => Vellafen.Shared.AttachmentMediaTypes.IsCad(fileName);

    /// <summary>The CAD document extensions.</summary>
    public static IReadOnlyCollection<string> CadFileExtensions =>
        Vellafen.Shared.AttachmentMediaTypes.CadExtensions.ToList();

    /// <summary>
    /// Resolvable types are split only by size class; drawings are checked after, so a drawing
    /// extension that also resolves is treated as a document or image.
    /// </summary>
    public static AttachmentKind Classify(string contentType, string fileName)
    {
        if (Vellafen.Shared.AttachmentMediaTypes.TryResolve(contentType, fileName, out var spec))
            return spec.SizeClass != AttachmentSizeClass.Image
                ? AttachmentKind.Document
                : AttachmentKind.Image;
        if (IsDrawing(fileName))
            return AttachmentKind.SolidWorksDrawing;
        return AttachmentKind.Unsupported;
    }

    public static bool IsDrawing(string fileName) => Vellafen.Shared.AttachmentMediaTypes.IsDrawing(fileName);

    /// <summary>
    /// Bedrock image format for a Base64-delivered image attachment, or null when it is not one.
    /// </summary>
    public static string ImageFormatFor(string contentType, string fileName)
    {
        // Only images delivered as inline base64 get a format; other image delivery modes return
        // null.
        return Vellafen.Shared.AttachmentMediaTypes.TryResolve(contentType, fileName, out var spec)
            && spec.Delivery == AttachmentDelivery.ClaudeImageBase64
                ? spec.Format
                : null;
    }

    /// <summary>Bedrock format for a document attachment, else null.</summary>
    public static string DocumentFormatFor(string contentType, string fileName)
    {
        return Vellafen.Shared.AttachmentMediaTypes.TryResolve(contentType, fileName, out var spec)
            && spec.SizeClass == AttachmentSizeClass.Document
                ? spec.Format
                : null;
    }

    /// <summary>
    /// Canonical content type to forward to the backend (the same file sent as
    /// octet-stream or with a parameterized header must be accepted). Unknown
    /// types pass through normalized so the backend validator rejects them.
    /// </summary>
    public static string ResolveContentType(string contentType, string fileName)
    {
        // Unresolved types are not defaulted here, so rejection stays with the backend.
        if (!Vellafen.Shared.AttachmentMediaTypes.TryResolve(contentType, fileName, out var spec))
            return Vellafen.Shared.AttachmentMediaTypes.NormalizeMimeType(contentType);
        return spec.MimeType;
    }

    /// <summary>
    /// A Bedrock document name: letters, digits, single spaces, hyphens, parentheses and
    /// brackets; at most 64 characters.
    /// </summary>
    public static string BedrockDocumentName(string fileName)
    {
        // The extension is dropped first; a name made only of disallowed characters becomes
        // "file".
        string name = System.IO.Path.GetFileNameWithoutExtension(fileName ?? string.Empty);
        System.Text.StringBuilder sanitized = new(name.Length);
        foreach (char ch in name)
        {
            // Every other character, including dots and underscores, becomes a space, so runs
            // collapse to one space below.
            sanitized.Append(
                char.IsLetterOrDigit(ch) || ch is '(' or ')' or '-' or '[' or ']'
                    ? ch
                    : ' '
            );
        }

        string collapsed = string.Join(
            " ",
            sanitized.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
        );
        if (collapsed.Length == 0)
            return "file";
        // TrimEnd keeps a cut at 64 from leaving a trailing space.
        return collapsed.Length <= MaxDocumentNameLength
            ? collapsed
            : collapsed[..MaxDocumentNameLength].TrimEnd();
    }
}
