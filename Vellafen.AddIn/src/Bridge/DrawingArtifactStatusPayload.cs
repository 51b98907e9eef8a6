namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Host→JS status for a staged drawing card in the side panel: AttachmentId
/// and FileName identify the card; the remaining fields are optional details
/// the panel renders (status, standard, account, reason, limit, namesake path,
/// whether a drawing already exists, and the current stage).
/// </summary>
internal sealed record DrawingArtifactStatusPayload(
    string AttachmentId,
    string FileName,
    string? Status,
    string? StandardId,
    string? Account,
    string? Reason,
    int? Limit,
    string? NamesakePath,
    bool PairsWithADrawing,
    string? Stage);
