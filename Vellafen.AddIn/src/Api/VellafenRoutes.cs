/*
 * Central list of backend paths that are appended to the client's base URL: fixed paths are
 * constants, and the methods fill a template placeholder with a percent-escaped value. Fill
 * escapes the whole value as one segment, while FillPath escapes each slash-separated piece and
 * keeps the slashes. A null value is treated as empty, so ChatMessages(null) gives
 * "/api/v1/chats//messages".
 */
using System;
using System.Linq;

namespace Vellafen.AddIn.Core.Api;

public static class VellafenRoutes
{
    public static string ModelTurnJob(string jobId) =>
        Fill("/api/v1/model/turn-jobs/{jobId}", "{jobId}", jobId);

    public static string Chat(string chatId) =>
        Fill("/api/v1/chats/{chatId}", "{chatId}", chatId);

    public static string ChatMessages(string chatId) =>
        Fill("/api/v1/chats/{chatId}/messages", "{chatId}", chatId);

    public static string ChatTitle(string chatId) =>
        Fill("/api/v1/chats/{chatId}/title", "{chatId}", chatId);

    public static string ChatEditUserMessage(string chatId) =>
        Fill("/api/v1/chats/{chatId}/edit-user-message", "{chatId}", chatId);

    /// <summary>
    /// FillPath keeps the key's folders as path segments: "docs/my file.pdf" becomes
    /// "docs/my%20file.pdf", whereas Fill would give "docs%2Fmy%20file.pdf".
    /// </summary>
    public static string Attachment(string objectKey) =>
        FillPath("/api/v1/attachments/{**s3KeyPath}", "{**s3KeyPath}", objectKey);

    public static string DrawingStandard(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}", "{standardId}", standardId);

    public static string DrawingStandardActivate(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/activate", "{standardId}", standardId);

    public static string DrawingStandardActiveTemplate(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/active-template", "{standardId}", standardId);

    /// <summary>
    /// The standard id is filled first. Its braces are percent-encoded, so it cannot create a
    /// second "{artifactId}" for the outer Fill to replace.
    /// </summary>
    public static string DrawingStandardArtifact(string standardId, string artifactId) =>
        Fill(
            Fill("/api/v1/drawing-standards/{standardId}/artifacts/{artifactId}", "{standardId}", standardId),
            "{artifactId}",
            artifactId);

    public static string DrawingStandardArtifactPartType(string standardId, string artifactId) =>
        Fill(
            Fill("/api/v1/drawing-standards/{standardId}/artifacts/{artifactId}/part-type", "{standardId}", standardId),
            "{artifactId}",
            artifactId);

    public static string DrawingStandardReferences(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/references", "{standardId}", standardId);

    public static string DrawingStandardRules(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/rules", "{standardId}", standardId);

    public static string DrawingStandardRulesMine(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/rules/mine", "{standardId}", standardId);

    public static string DrawingStandardReadings(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/readings", "{standardId}", standardId);

    public static string DrawingStandardReextractions(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/reextractions", "{standardId}", standardId);

    public static string DrawingStandardArtifacts(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/artifacts", "{standardId}", standardId);

    public static string DrawingStandardReadiness(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/readiness", "{standardId}", standardId);

    public static string DrawingStandardActiveTemplateContent(string standardId) =>
        Fill("/api/v1/drawing-standards/{standardId}/active-template/content", "{standardId}", standardId);

    public static string Prompt(string name) =>
        Fill("/api/v1/prompts/{name}", "{name}", name);

    /// <summary>
    /// Fixed paths with no parameters, used as they stand.
    /// </summary>
    public const string SignIn = "/api/auth/signin";
    public const string SignOut = "/api/auth/signout";
    public const string RefreshSession = "/api/auth/refresh";
    public const string MfaRespond = "/api/auth/mfa/respond";
    public const string SsoStart = "/api/auth/sso/start";
    public const string SsoRefresh = "/api/auth/sso/refresh";
    public const string Me = "/api/me";
    public const string MyPreferences = "/api/me/preferences";
    public const string MyPreferredModel = "/api/me/preferences/model";
    public const string ActivateDevice = "/api/me/devices/activate";
    public const string Version = "/api/v1/version";
    public const string UsageLimit = "/api/v1/usage/limit";
    public const string UsageReport = "/api/v1/usage/report";
    public const string Models = "/api/v1/models";
    public const string CompanyRules = "/api/v1/company-rules";
    public const string DrawingInstructions = "/api/v1/drawing-instructions";
    public const string ProtectedPaths = "/api/v1/protected-paths";
    public const string Concepts = "/api/v1/concepts";
    public const string DrawingStandardsRoot = "/api/v1/drawing-standards";
    public const string DrawingStandardCreate = "/api/v1/drawing-standards/create";
    public const string DrawingStandardsDeactivate = "/api/v1/drawing-standards/deactivate";
    public const string DrawingStandardActive = "/api/v1/drawing-standards/active";
    public const string Chats = "/api/v1/chats";
    public const string AttachmentDelete = "/api/v1/attachments/delete";
    public const string ModelTurn = "/api/v1/model/turn";
    public const string ModelTurnStream = "/api/v1/model/turn-stream";
    public const string Embeddings = "/api/v1/embeddings";
    public const string RagIndex = "/api/v1/rag/index";
    public const string RagSearch = "/api/v1/rag/search";
    public const string WebSearch = "/api/v1/web-search";
    public const string Telemetry = "/api/v1/telemetry";
    public const string Diagnostics = "/api/v1/diagnostics";
    public const string ObservabilityTrace = "/api/v1/observability/trace";

    public const string Feedback = "/api/v1/feedback";

    /// <summary>
    /// Throws when the template lacks the placeholder, so an edited template fails loudly instead
    /// of sending its literal braces. Every occurrence is replaced.
    /// </summary>
    private static string Fill(string template, string placeholder, string? value)
    {
        if (!template.Contains(placeholder, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Route template '{template}' no longer contains '{placeholder}'.");

        // EscapeDataString encodes '/', spaces and braces, so "a/b c" becomes "a%2Fb%20c" and
        // stays one segment.
        return template.Replace(placeholder, Uri.EscapeDataString(value ?? string.Empty), StringComparison.Ordinal);
    }

    private static string FillPath(string template, string placeholder, string? value)
    {
        if (!template.Contains(placeholder, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Route template '{template}' no longer contains '{placeholder}'.");

        // Splitting on '/' and joining again keeps empty pieces, so a leading, trailing or doubled
        // slash in the key survives into the path.
        string escapedKey = string.Join(
            "/",
            (value ?? string.Empty)
                .Split('/')
                .Select(Uri.EscapeDataString));

        return template.Replace(placeholder, escapedKey, StringComparison.Ordinal);
    }
}
