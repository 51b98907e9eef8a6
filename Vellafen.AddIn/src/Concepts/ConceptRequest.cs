using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using Newtonsoft.Json;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// The turn's situation for the concepts seam, in the vocabulary the service's request already speaks (Api.md
/// §generate-concepts): what passes the relevance model as a typed field travels as its own field here, everything
/// else (environment, work mode, scale, live document and part data) as the same <see cref="DocumentDigest"/> a
/// reasoning turn carries as live situation.
///
/// One record rather than a loose set of optional parameters, so the host, the replay tool and the evaluation ask
/// have one definition of the request.
/// </summary>
public sealed class ConceptRequest
{
    /// <summary>The user's brief, verbatim.</summary>
    [JsonPropertyName("brief")]
    public required string Brief { get; init; }

    /// <summary>How many distinct concepts the set should hold.</summary>
    [JsonPropertyName("count")]
    public required int Count { get; init; }

    /// <summary>The chat the turn belongs to.</summary>
    [JsonPropertyName("chat_id")]
    public string? ChatId { get; init; }

    /// <summary>The model the user picked for this turn, so the concepts arrive on the same model the reasoning does.</summary>
    [JsonPropertyName("model_id")]
    public string? ModelId { get; init; }

    /// <summary>The document around the request, rendered the way the rest of the add-in renders it on screen.</summary>
    [JsonPropertyName("document_digest")]
    public string? DocumentDigest { get; init; }

    /// <summary>The admin-set company rules, verbatim where they fit the cap.</summary>
    [JsonPropertyName("company_rules")]
    public string? CompanyRules { get; init; }

    /// <summary>
    /// What an office is allowed to cut and how the material library reads it, the same catalog a reasoning turn reads
    /// (<see cref="Vellafen.AddIn.Core.DynamicContext.MaterialLibraryPromptSection.Catalog"/>), so a loosened limit set
    /// from the library reaches the concepts too.
    /// </summary>
    [JsonPropertyName("material_library")]
    public string? MaterialLibrary { get; init; }

    /// <summary>The user's adjustment on a refinement turn, forwarded verbatim.</summary>
    [JsonPropertyName("refine_instruction")]
    public string? RefineInstruction { get; init; }

    /// <summary>
    /// Imagine or Build ("plan" does not reach this seam). A planning turn builds no gallery at all, so an unknown
    /// word is sent as imagine rather than failing the request; imagine is also the default.
    /// </summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; init; } = "imagine";

    /// <summary>
    /// What an implementation can build (<see cref="Vellafen.AddIn.Core.DynamicContext.NativeToolPromptComposer.BuildableCapabilityLines"/>),
    /// or empty when the section is off or unreadable. The service grounds its brief on it so a concept is shaped by
    /// what this office can actually build.
    /// </summary>
    [JsonPropertyName("buildable_features")]
    public IReadOnlyList<string> BuildableFeatures { get; init; } = [];

    /// <summary>
    /// What an implementation cannot build (<see cref="Vellafen.AddIn.Core.DynamicContext.NativeToolPromptComposer.UnbuildableCapabilityLines"/>),
    /// or empty when the section is off or unreadable. Sent as a verbatim boundaries section.
    /// </summary>
    [JsonPropertyName("boundaries")]
    public IReadOnlyList<string> Boundaries { get; init; } = [];

    /// <summary>The images the user attached this turn, clamped before they leave the office. Built by the host.</summary>
    [JsonPropertyName("reference_images")]
    public IReadOnlyList<ConceptReferenceImage> ReferenceImages { get; init; } = [];

    /// <summary>The cards a refinement keeps, the user's own picks; empty on a fresh set.</summary>
    [JsonPropertyName("refine_from")]
    public IReadOnlyList<ConceptsApiClient.ConceptOption> RefineFrom { get; init; } = [];
}

/// <summary>
/// Assembles a <see cref="ConceptRequest"/> from the values the host already holds at the same seams a reasoning
/// turn reads them from, so the concepts call and the turn it leads to see one situation rather than two versions
/// of it.
/// </summary>
public static class ConceptRequestComposer
{
    /// <summary>
    /// Every value an office can supply here, so the composer has one reading of each and takes no host internals.
    ///
    /// Intentionally limited to modeling-turn-owned live situation plus shared turn metadata. Unrelated host state,
    /// credentials, tokens, or OAuth state must not be passed into concept generation.
    /// </summary>
    public static ConceptRequest Compose(
        string brief,
        int count,
        string? chatId,
        string? modelId,
        IReadOnlyDictionary<string, object>? liveSituation,
        string? companyRules,
        IReadOnlyList<FileAttachment> turnAttachments,
        IReadOnlyList<ConceptsApiClient.ConceptOption>? refineFrom = null,
        string? refineInstruction = null,
        string? mode = null) => new()
        {
            Brief = brief,
            Count = count,
            Mode = Shared.VellafenModes.TryParse(mode, out var parsed) ? parsed : "imagine",
            ChatId = chatId,
            ModelId = modelId,
            DocumentDigest = DocumentDigest(liveSituation),
            CompanyRules = Clamped(companyRules, 4000),
            MaterialLibrary = Clamped(
                DynamicContext.MaterialLibraryPromptSection.Catalog(),
                4000),
            // The same buildable capability section a reasoning turn carries, sent as its entries so the service can
            // ground its own brief on them.
            BuildableFeatures = DynamicContext.NativeToolPromptComposer.BuildableCapabilityLines(),
            // The same unbuildable boundaries a reasoning turn carries, so a concept and the turn it leads to agree on
            // what is off the table.
            Boundaries = DynamicContext.NativeToolPromptComposer.UnbuildableCapabilityLines(),
            ReferenceImages = ReferenceImages(turnAttachments),
            RefineFrom = refineFrom ?? [],
            RefineInstruction = Clamped(refineInstruction, 1000),
        };

    /// <summary>Trimmed and clamped to <paramref name="maxChars"/>, marked when cut; null when blank.</summary>
    private static string? Clamped(string? text, int maxChars) =>
        string.IsNullOrWhiteSpace(text) ? null : DynamicContext.TextTruncation.MarkTruncated(text.Trim(), maxChars);

    /// <summary>
    /// The live-situation map rendered compactly. A render that fails to serialise is dropped with a warning rather
    /// than failing the concepts call: the brief and its constraints are the part the call cannot go without.
    /// </summary>
    internal static string? DocumentDigest(IReadOnlyDictionary<string, object>? liveSituation)
    {
        // No live situation means no digest field at all rather than an empty map.
        if (liveSituation is null) return null;
        try
        {
            // Capped at 6000 characters after serialising, so a large document cannot crowd out
            // the brief and its constraints.
            return Clamped(Newtonsoft.Json.JsonConvert.SerializeObject(liveSituation), 6000);
        }
        catch (JsonException ex)
        {
            // Only serialisation failures are caught here; anything else still fails the call.
            Logger.Warn($"[Concepts] the open document digest could not be serialised for the brief: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The turn's image attachments the concepts seam forwards: at most
    /// <see cref="Shared.ConceptRequestLimits.MaxReferenceImages"/>, each clamped on its long edge.
    /// </summary>
    internal static IReadOnlyList<ConceptReferenceImage> ReferenceImages(IEnumerable<FileAttachment> turnAttachments)
    {
        // Attachments are taken in turn order, so when there are more images than the cap, the
        // later ones are dropped.
        var accepted = new List<ConceptReferenceImage>();
        foreach (var attachment in turnAttachments)
        {
            // Checked before decoding, so attachments past the cap are never decoded or clamped.
            if (accepted.Count >= Shared.ConceptRequestLimits.MaxReferenceImages) break;
            var mediaType = Shared.AttachmentMediaTypes.NormalizeMimeType(attachment.ContentType);
            // Blank data, an unrecognised MIME type and non-image media such as documents are
            // skipped silently, with no warning.
            if (string.IsNullOrWhiteSpace(attachment.Data)
                || !Shared.AttachmentMediaTypes.TryFromMimeType(mediaType, out var media)
                || media.Delivery != Shared.AttachmentDelivery.Image) continue;
            // A clamp that returns null has already logged why, so the image is just left out.
            var clamped = Clamp(attachment.Data, media);
            if (clamped is not null) accepted.Add(clamped);
        }
        return accepted;
    }

    /// <summary>One reference image, its long edge clamped into the concepts allowance and its base64 measured.</summary>
    private static ConceptReferenceImage? Clamp(string base64, Shared.AttachmentMediaType media)
    {
        byte[] bytes;
        // Undecodable base64 drops this one image and keeps the rest of the turn's attachments.
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { Logger.Warn("[Concepts] a reference image on this turn is not decodable base64 and was not sent."); return null; }

        // 1024 is the long-edge limit in pixels; the clamp may also change the format, which is
        // why its content type is returned.
        var (clamped, contentType) = BedrockImageGuard.ClampToLongEdge(
            bytes, media.Format, 1024, "concept reference image");
        // An image the clamp did not shrink is sent as it arrived rather than re-encoded here.
        var outgoing = clamped.Length < bytes.Length ? Convert.ToBase64String(clamped) : base64;
        // The budget is checked on the base64 text that will actually be sent, after clamping; for
        // example a 1.5 MB image is about 2,000,000 base64 chars and is dropped unless the clamp
        // shrinks it.
        if (outgoing.Length > 1400000)
        {
            Logger.Warn($"[Concepts] a reference image is {outgoing.Length} base64 chars after clamping, over the " +
                        $"{1400000} char request budget, and was not sent.");
            return null;
        }
        // The type follows the bytes: a re-encoded image takes the clamp's format when it maps to
        // a known media type, otherwise it keeps the type it arrived with.
        var outgoingType = clamped.Length < bytes.Length
            ? (Shared.AttachmentMediaTypes.TryFromFormat(contentType, out var converted) ? converted.MimeType : media.MimeType)
            : media.MimeType;
        return new ConceptReferenceImage { ContentType = outgoingType, Base64 = outgoing };
    }
}
